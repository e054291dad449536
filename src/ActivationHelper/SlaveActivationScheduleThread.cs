/*
 * Runs a recurring background round for the slave manager. Each round waits for the manager's
 * lock, loads its data, asks each waiting task of the current group to recalculate its pending
 * activation count, and saves only if some task reported a change. Unlike the master round, Run
 * sends no activations. After loading, whether or not it succeeded, the lock is released, and it
 * is released again from the exception handler.
 */
using System;
using System.Collections;

using MelsaVex.Helper.BaseThread;
using MelsaVex.Helper.Logger;

using MelsaVex.Provider;

namespace MelsaVex.Provider.ActivationHelper
{
	/// <summary>
	/// Summary description for SlaveActivationScheduleThread.
	/// </summary>
	public class SlaveActivationScheduleThread : BaseThreadObj
	{
		/// <summary>
		/// Manager whose lock, data and current task group each round uses; a null value makes Run
		/// return at once.
		/// </summary>
		private SlaveActivationManager 		m_SlaveActivationManager = null;

		/// <summary>
		/// 600 * 1000 is 600,000 milliseconds, the ten minutes noted beside the base call, with an
		/// STA apartment.
		/// </summary>
		public SlaveActivationScheduleThread(SlaveActivationManager slaveActivationManager)
			: base(600 * 1000, System.Threading.ApartmentState.STA) // 10 minutes
		{
			m_SlaveActivationManager = slaveActivationManager;
		}

		public override void OnStart()
		{
			base.OnStart();
			// The 20-second pause comes after base.OnStart and before the start message is logged.
			System.Threading.Thread.Sleep(20*1000); // Sleep for 20 seconds
			ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "SlaveActivationScheduleThread.OnStart()", "{0}", "Routine thread is start");
		}

		public override void OnStop()
		{
			base.OnStop();
			ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "SlaveActivationScheduleThread.OnStop()", "{0}", "Routine thread is stopped");
		}

		public override void Run()
		{
			enumLockResult	locked;

			try
			{
				// Returning inside the try skips the round-completed message at the end as well.
				if (m_SlaveActivationManager == null)
					return;

				ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
					"SlaveActivationScheduleThread.Run()", "{0}", "Acquiring log file lock");
				locked = enumLockResult.InUse;
				// Polls every five seconds while the lock is InUse; the loop ends once Lock
				// returns Available.
				while ((locked = m_SlaveActivationManager.Lock()) == enumLockResult.InUse)
				{
					System.Threading.Thread.Sleep(5000);
				}

				if (locked == enumLockResult.Available)
				{
					ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
						"SlaveActivationScheduleThread.Run()", "{0}", "Obtained log file lock");
					// If Load returns false, no counts are recalculated and nothing is saved, but
					// Unlock still runs below.
					if (m_SlaveActivationManager.Load())
					{
						// Save is called only when at least one task reported that its pending
						// count changed.
						if (CalcPendingTaskActivationCount())
						{
							ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, 
								"SlaveActivationScheduleThread.Run()", "{0}", "Save to log file");
							m_SlaveActivationManager.Save();
						}
					}
					ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, 
						"SlaveActivationScheduleThread.Run()", "{0}", "Release the log file lock");
					m_SlaveActivationManager.Unlock();
				}
			}
			catch (Exception err)
			{
				// Only the exception message is logged, then Unlock is called so an error part-way
				// through does not leave the lock held.
				ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, 
					"SlaveActivationScheduleThread.Run()", "Exception -- {0}", err.Message);
				
				m_SlaveActivationManager.Unlock();
			}

			ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
				"SlaveActivationScheduleThread.Run()", "{0}", "A round of routine thread is completed");
		}

		/// <summary>
		/// Returns true if any waiting task of the current group reported a change; |= keeps that
		/// true once set, and a null manager, group or list gives false.
		/// </summary>
		private bool CalcPendingTaskActivationCount()
		{
			bool bSaveLog = false;

			if (m_SlaveActivationManager != null)
			{
				ActivationTaskGroup theActivationTaskGroup = m_SlaveActivationManager.GetCurrentActivationManagerTaskGroup();
				if (theActivationTaskGroup != null)
				{
					ArrayList waitingTasks = theActivationTaskGroup.WaitingTaskListProperty;
					if (waitingTasks != null)
					{
						foreach (BaseActivationTask theActivationTask in waitingTasks)
						{
							bSaveLog |= theActivationTask.CalcPendingActivationCount();
						}
					}
				}
			}

			return bSaveLog;
		}

		private BaseActivationTask GetReadyTask()
		{
			BaseActivationTask		theActivationTask = null;

			if (m_SlaveActivationManager != null)
			{
				ActivationTaskGroup theActivationTaskGroup = m_SlaveActivationManager.GetCurrentActivationManagerTaskGroup();
				if (theActivationTaskGroup != null)
				{
					ArrayList waitingTasks = theActivationTaskGroup.WaitingTaskListProperty;
					if (waitingTasks != null)
					{
						foreach (BaseActivationTask aTask in waitingTasks)
						{
							if (aTask.ReadyToSendActivation())
								theActivationTask = aTask;
						}
					}
				}
				
			}

			return theActivationTask;
		}
	}
}
