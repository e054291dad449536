/*
 * Runs the activation library end to end from the command line. Arguments become parallel arrays
 * of task kinds and REGTYPEs, and all of them are checked before any manager exists. The master or
 * slave manager for the owner then registers normal or daily tasks, or switches existing ones on
 * or off. The program sleeps past the scheduler's first round and polls until that round releases
 * the log. It then prints every group's waiting tasks and which of this run's task IDs are
 * finished, and deletes the manager.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

using MelsaVex.Helper.DataObject;
using MelsaVex.Provider.ActivationHelper;

namespace ActivationExample
{
    /// <summary>
    /// Plays the host's part: gets a master or slave manager, registers and switches tasks, waits
    /// for the schedule thread's first round and prints the log.
    /// </summary>
    public class Program
    {
        private const string Usage = "usage: ActivationExample master|slave OWNER UUID [TASK...] (TASK: REGTYPE, daily:REGTYPE, off:REGTYPE or on:REGTYPE)";

        public static int Main(string[] args)
        {
            // A missing mode, owner or UUID exits with 2 before any manager is created; tasks are
            // optional.
            if (args.Length < 3 || (args[0] != "master" && args[0] != "slave") || args[1].Length == 0 || args[2].Length == 0)
            {
                Console.WriteLine(Usage);
                return 2;
            }

            string[] strKinds = new string[args.Length - 3];
            REGTYPE[] eRegTypes = new REGTYPE[args.Length - 3];
            for (int i = 0; i < strKinds.Length; i++)
            {
                string strTask = args[i + 3];
                int nPos = strTask.IndexOf(':');
                strKinds[i] = (nPos == -1) ? string.Empty : strTask.Substring(0, nPos);
                string strRegType = strTask.Substring(nPos + 1);
                // Enum.IsDefined with a string matches member names exactly, so a wrong case or a
                // number such as "1" is rejected with the usage text.
                if ((strKinds[i] != string.Empty && strKinds[i] != "daily" && strKinds[i] != "off" && strKinds[i] != "on")
                    || !Enum.IsDefined(typeof(REGTYPE), strRegType))
                {
                    Console.WriteLine(Usage);
                    return 2;
                }
                // IsDefined has already passed, so this Parse cannot throw.
                eRegTypes[i] = (REGTYPE)Enum.Parse(typeof(REGTYPE), strRegType);
            }

            bool bMaster = (args[0] == "master");
            string strOwner = args[1];
            string strUUID = args[2];
            // Read once, so the value passed to APPLANGUAGE tasks is the same one printed at the
            // end.
            string strLanguage = ActivationUtility.GetCurrentUILanguage();
            BaseActivationManager mgr = bMaster ? MasterActivationManager.GetActivationManager(strOwner)
                                                : SlaveActivationManager.GetActivationManager(strOwner);

            ArrayList registeredIDs = new ArrayList();
            for (int i = 0; i < strKinds.Length; i++)
            {
                // Only APPLANGUAGE tasks carry a parameter; every other type gets null.
                string strParam = (eRegTypes[i] == REGTYPE.APPLANGUAGE) ? strLanguage : null;
                BaseActivationTask task = null;
                if (strKinds[i] == string.Empty)
                    task = new NormalActivationTask(strUUID, eRegTypes[i], strParam);
                else if (strKinds[i] == "daily")
                    task = new DailyActivationTask(strUUID, eRegTypes[i], strParam);
                else
                    mgr.ActiveDeactiveTask(strUUID, eRegTypes[i], strKinds[i] == "on");

                // For off: and on: kinds the task stays null, so nothing is registered and the ID
                // is not tracked for the finished check.
                if (task != null)
                {
                    mgr.RegisterTask(task);
                    // These IDs are the only ones checked against each group's finished list
                    // below.
                    registeredIDs.Add(task.TaskIDProperty);
                }
            }

            if (bMaster)
                mgr.ActivationNow();

            // The first round starts 30 s (master) or 20 s (slave) after the manager; it holds the
            // log open read/write until its sends are done.
            Thread.Sleep((bMaster ? 30 : 20) * 1000 + 2000);
            // Polls every 500 ms after the fixed wait, which for a master is 32 s in all. A
            // missing log also raises an IOException, so the loop keeps waiting until the file
            // exists.
            while (!IsLogFree(mgr.ActivationLogFilenameProperty))
                Thread.Sleep(500);

            Console.WriteLine("UI language: {0}", strLanguage);
            // Lists all groups in the log, including those of other owners, but reports as
            // finished only the IDs registered in this run.
            foreach (ActivationTaskGroup group in mgr.ActivationTaskGroupsProperty)
            {
                Console.WriteLine("Task group {0}", group.GroupNameProperty);
                foreach (BaseActivationTask task in group.WaitingTaskListProperty)
                    Console.WriteLine("  waiting: {0}", BaseDataObject.Serialize(task));
                foreach (string strTaskID in registeredIDs)
                {
                    if (group.GetFinishedTaskByID(strTaskID) != null)
                        Console.WriteLine("  finished: {0}", strTaskID);
                }
            }

            // Stops the manager's threads before the process exits with 0.
            mgr.DeleteActivationManager();
            return 0;
        }

        /// <summary>
        /// Returns true once the file opens for read/write with read/write sharing. Any
        /// IOException, including a missing file or directory, gives false. Other exceptions, such
        /// as denied access, propagate to Main.
        /// </summary>
        private static bool IsLogFree(string strFilename)
        {
            try
            {
                using (new FileStream(strFilename, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
