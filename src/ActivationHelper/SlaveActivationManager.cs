/*
 * Provides one slave activation manager, kept in the base class's static instance field and
 * created under a lock. It ties a slave schedule thread to its lifetime: the thread is created and
 * started in the constructor and stopped when the manager is deleted.
 */
using System.Net.Sockets;
using System.Web;
using System.Windows.Forms;

using MelsaVex.Helper.Logger;

namespace MelsaVex.Provider.ActivationHelper
{
	/// <summary>
	/// Summary description for SlaveActivationManager.
	/// </summary>
	public class SlaveActivationManager : BaseActivationManager
	{
		/// <summary>
		/// Background thread that runs this manager's periodic lock, load and count round; created
		/// and stopped only by this class.
		/// </summary>
		protected SlaveActivationScheduleThread 	m_SlaveActivationScheduler = null;
	
		#region Construction and Destructor Functions...
		protected SlaveActivationManager(string strOwner) : base(strOwner)
		{
			// The thread is started from inside the constructor, so its first round can begin
			// before GetActivationManager has returned the instance.
			m_SlaveActivationScheduler = new SlaveActivationScheduleThread(this);
			m_SlaveActivationScheduler.Start();
		}
		#endregion Construction and Destructor Functions

		#region Public Functions...
		/// <summary>
		/// Obtain singleton instance...
		/// </summary>
		/// <returns></returns>
		public static BaseActivationManager GetActivationManager(string strOwner)
		{
			// The lock makes only one caller create the instance even when several call at once;
			// strOwner is used only by that creating call, and later calls get the existing
			// manager whatever owner they pass.
			lock (BaseActivationManager.m_objInsLocker)
			{
				if (SlaveActivationManager.m_insActivationMgr == null)
				{
					SlaveActivationManager.m_insActivationMgr = new SlaveActivationManager(strOwner);
				}
			}
			return SlaveActivationManager.m_insActivationMgr;
		}

		public static BaseActivationManager GetActivationManager()
		{
			// Returns null until the overload taking an owner has created the instance.
			return SlaveActivationManager.m_insActivationMgr;
		}

		public override void DeleteActivationManager()
		{
			ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, 
				"SlaveActivationManager.DeleteActivationManager()", "{0}", "Delete slave activation manager is invoked");
			if (m_SlaveActivationScheduler != null)
			{
				// The schedule thread is asked to stop with ST_DELAY before the base cleanup runs.
				m_SlaveActivationScheduler.Stop(Helper.BaseThread.BaseThreadObj.enumStopType.ST_DELAY);
			}
			base.DeleteActivationManager();
		}
		#endregion Public Functions
	}
}
