/*
 * Process-wide activation manager that owns a scheduler thread. The first
 * GetActivationManager(string) call creates the shared instance under the base class lock, and
 * later calls return that same instance whatever owner they pass. The parameterless overload only
 * reads the instance and can return null. The constructor starts the scheduler immediately;
 * ActivationNow restarts it if it has stopped and wakes it otherwise, and DeleteActivationManager
 * stops it before the base cleanup runs.
 */
using MelsaVex.Helper.BaseThread;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Setting;
using MelsaVex.Provider.DataType;
using MelsaVex.Helper.DataObject;

namespace MelsaVex.Provider.ActivationHelper
{
    public class MasterActivationManager : BaseActivationManager
    {
        protected MasterActivationScheduleThread m_MasterActivationScheduler;

        protected MasterActivationManager(string strOwner)
            : base(strOwner)
        {
            // The scheduler receives this manager and starts while the constructor is still
            // running, before GetActivationManager has stored the shared instance.
            m_MasterActivationScheduler = new MasterActivationScheduleThread(this);
            m_MasterActivationScheduler.Start();
        }

        public static BaseActivationManager GetActivationManager(string strOwner)
        {
            lock (BaseActivationManager.m_objInsLocker)
            {
                if (null == BaseActivationManager.m_insActivationMgr)
                {
                    BaseActivationManager.m_insActivationMgr = new MasterActivationManager(strOwner);
                }
            }
            return BaseActivationManager.m_insActivationMgr;
        }

        public static BaseActivationManager GetActivationManager()
        {
            return BaseActivationManager.m_insActivationMgr;
        }

        public override void DeleteActivationManager()
        {
            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, 
                "MasterActivationManager.DeleteActivationManager()",
                "{0}",
                "Delete master activation manager is invoked");

            // Stop master activation scheduler...
            if (null != m_MasterActivationScheduler)
            {
                m_MasterActivationScheduler.Stop(500);
            }

            base.DeleteActivationManager();
        }

        public override void ActivationNow()
        {
            if (null != m_MasterActivationScheduler)
            {
                if (m_MasterActivationScheduler.ThreadStateProperty == BaseThreadObj.enumState.Stopped)
                {
                    // Restart the thread since the old schedule has been removed
                    // "Server" scenario...
                    m_MasterActivationScheduler.Start();
                }
                else
                {
                    m_MasterActivationScheduler.Wakeup();
                }
            }

        }
    }
}
