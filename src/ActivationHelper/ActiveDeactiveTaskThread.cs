/*
 * Runs once on a worker thread to turn one task's active flag on or off while holding the
 * manager's file lock. Run polls Lock every 200 ms until the result is no longer InUse. Only on
 * Available does it go on: it loads the manager's state, flips the matching waiting task through
 * ActiveTask, and saves only when that call reports a change. It then forwards the same request to
 * the manager's registering list when that list is non-empty, and unlocks. Exceptions are logged
 * and followed by an Unlock.
 */
using System;
using System.Threading;
using MelsaVex.Helper.BaseThread;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.Setting;
using MelsaVex.Helper.Logger;
using MelsaVex.Provider.DataType;
using MelsaVex.Provider.ConfigProvider;


namespace MelsaVex.Provider.ActivationHelper
{
    public class ActiveDeactiveTaskThread : BaseThreadObj
    {
        private BaseActivationManager m_BaseActivationManager;
        // This is the specified task going to be activated/deactivated
        private string m_strTaskID;
        /// <summary>
        /// True to activate and false to deactivate; the same value goes to ActiveTask and to
        /// ActiveDeactiveTaskInRegisterList.
        /// </summary>
        private bool m_bActive;

        public ActiveDeactiveTaskThread(BaseActivationManager baseActivationManager, string strTaskID, bool bActive)
            : base(0)
        {
            m_BaseActivationManager = baseActivationManager;
            m_strTaskID = strTaskID;
            m_bActive = bActive;
        }

        public override void OnStart()
        {
            base.OnStart();
            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "DeactiveTaskThread.OnStart()", "{0}", "Routine thread is start");
        }

        public override void OnStop()
        {
            base.OnStop();
            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "DeactiveTaskThread.OnStop()", "{0}", "Routine thread is stopped");
        }

        public override void Run()
        {

            // A null or empty ID ends the run before any lock is requested.
            if (string.IsNullOrEmpty(m_strTaskID))
            {
                return;
            }

            try
            {
                // Lock the log file (Prevent from multiple writes)
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
                    "DeactiveTaskThread.Run()", 
                    "{0}", "Acquiring log file lock");

                // Starts at InUse so the loop keeps polling; only Available proceeds, and any other lock
                // result skips the whole update without calling Unlock.
                enumLockResult eLockResult = enumLockResult.InUse;
                // The loop has no retry limit; it ends only when Lock returns something other than
                // InUse.
                while (true)
                {
                    eLockResult = m_BaseActivationManager.Lock();
                    if (eLockResult != enumLockResult.InUse)
                    {
                        break;
                    }
                    // Delay for the other instance to complete
                    Thread.Sleep(200);
                }

                if (eLockResult == enumLockResult.Available)
                {
                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
                        "DeactiveTaskThread.Run()",
                        "{0}", "Obtained log file lock");

                    // If Load fails, the waiting-list update is skipped, but the registering-list
                    // step and Unlock still run.
                    if (m_BaseActivationManager.Load())
                    {
                        ActivationTaskGroup curActivationTaskGroup = m_BaseActivationManager.GetCurrentActivationManagerTaskGroup();

                        // Set Active flag
                        if (null != curActivationTaskGroup)
                        {
                            bool bActiveDeactive = false;

                            // Find the task in the waiting list
                            BaseActivationTask curTask = curActivationTaskGroup.GetWaitingTaskByID(m_strTaskID);

                            if (null != curTask)
                            {
                                // With the flag starting false, this is simply ActiveTask's
                                // result. The base class always returns false, so only an
                                // overriding task can trigger a Save. For example, an active
                                // DailyActivationTask with m_bActive false returns true, and the
                                // group is saved.
                                bActiveDeactive = bActiveDeactive | curTask.ActiveTask(m_bActive);
                                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
                                    "DeactiveTaskThread.Run()", 
                                    "Deactive task from log file - ID: {0}", curTask.TaskIDProperty
                                    );
                            }
                            if (bActiveDeactive)
                            {
                                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
                                    "DeactiveTaskThread.Run()", 
                                    "{0}", "Save to log file");

                                m_BaseActivationManager.Save();
                            }
                        }

                    }

                    // if task list is not empty and start to send activation
                    System.Collections.ArrayList taskList = m_BaseActivationManager.GetRegisteringTaskList();
                    if (taskList.Count > 0)
                    {
                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
                           "DeactiveTaskThread.Run()",
                           "{0}", "Going to deactive tasks in register list");

                        m_BaseActivationManager.ActiveDeactiveTaskInRegisterList(m_strTaskID, m_bActive);
                    }

                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
                       "DeactiveTaskThread.Run()",
                       "{0}", "Release the log file lock");

                    // Unlock is reached only on the Available path or from the catch, so each Unlock
                    // pairs with a successful Lock.
                    m_BaseActivationManager.Unlock();
                }
            }
            catch (Exception e)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error,
                    "DeactiveTaskThread.Run()",
                    "Exception -- {0}", e.Message);

                // Release the log file lock
                m_BaseActivationManager.Unlock();
            }
        }
    }
}
