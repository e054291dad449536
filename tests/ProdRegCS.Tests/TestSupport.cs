using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

using MelsaVex.Helper.BaseThread;
using MelsaVex.Provider.ActivationHelper;

// Master and slave share one static instance and one log file: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProdRegCS.Tests
{
    /// <summary>
    /// Clears the managers' shared instance, which only a derived class may reach.
    /// </summary>
    internal class ManagerReset : BaseActivationManager
    {
        private ManagerReset() : base(null)
        {
        }

        /// <summary>
        /// Deletes the current manager and, with bFreshLog, the log beside ProdRegCS.dll.
        /// </summary>
        public static void Clear(bool bFreshLog)
        {
            if (m_insActivationMgr != null)
            {
                m_insActivationMgr.DeleteActivationManager();
                m_insActivationMgr = null;
            }
            if (bFreshLog)
            {
                File.Delete(LogPath);
            }
        }

        public static string LogPath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(BaseActivationManager).Assembly.Location), "ActivationLog"); }
        }
    }

    internal static class TestSupport
    {
        public static bool WaitFor(Func<bool> condition, int nTimeoutMs)
        {
            DateTime dtEnd = DateTime.Now.AddMilliseconds(nTimeoutMs);
            while (!condition())
            {
                if (DateTime.Now > dtEnd)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Reads the log under the manager's own file lock, waiting out a master round that holds it.
        /// </summary>
        public static ArrayList ReadGroups(BaseActivationManager mgr)
        {
            Assert.True(WaitFor(() => mgr.Lock() == enumLockResult.Available, 60000), "log file lock");
            try
            {
                mgr.Load();
                return new ArrayList(mgr.ActivationTaskGroupsProperty);
            }
            finally
            {
                mgr.Unlock();
            }
        }

        public static ActivationTaskGroup FindGroup(ArrayList groups, string strName)
        {
            foreach (ActivationTaskGroup group in groups)
            {
                if (group.GroupNameProperty == strName)
                    return group;
            }
            return null;
        }

        public static BaseActivationTask FindWaiting(BaseActivationManager mgr, string strOwner, string strTaskID)
        {
            ActivationTaskGroup group = FindGroup(ReadGroups(mgr), strOwner);
            return (group == null) ? null : group.GetWaitingTaskByID(strTaskID);
        }

        /// <summary>
        /// The owner's waiting tasks in the log; -1 while the log has no group of that owner yet.
        /// </summary>
        public static int CountWaiting(BaseActivationManager mgr, string strOwner)
        {
            ActivationTaskGroup group = FindGroup(ReadGroups(mgr), strOwner);
            return (group == null) ? -1 : group.WaitingTaskListProperty.Count;
        }

        public static BaseThreadObj Scheduler(BaseActivationManager mgr, string strField)
        {
            return (BaseThreadObj)mgr.GetType().GetField(strField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mgr);
        }
    }
}
