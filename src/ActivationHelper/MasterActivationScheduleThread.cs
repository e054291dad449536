/*
 * Runs a recurring background round that waits for the activation manager's lock, loads its task
 * data, recalculates pending activation counts and sends activations for ready tasks one at a
 * time. The round ends when no task is ready or a send does not succeed. On the normal path, once
 * Lock returns Available, Unlock is called at the end. Save runs only when a count recalculation,
 * OnSuccess or OnFailed reported a change. Pending counts come only from the current task group,
 * while ready tasks are searched across every group the manager holds.
 */
using System;
using System.Collections;

using MelsaVex.Helper.BaseThread;
using MelsaVex.Helper.Logger;

using MelsaVex.Provider;

namespace MelsaVex.Provider.ActivationHelper
{
	/// <summary>
	/// Summary description for MasterActivationScheduleThread.
	/// </summary>
	public class MasterActivationScheduleThread : BaseThreadObj
	{
		/// <summary>
		/// Manager whose lock, load/save and task groups each round works on; set once by the
		/// constructor, and a null value makes Run return at once.
		/// </summary>
		private MasterActivationManager	m_MasterActivationManager = null;

		/// <summary>
		/// 600 * 1000 is 600,000 milliseconds, the ten minutes noted beside the base call; the
		/// thread is created with an STA apartment.
		/// </summary>
		public MasterActivationScheduleThread(MasterActivationManager masterActivationManager)
			: base(600 * 1000, System.Threading.ApartmentState.STA) // 10 minutes
		{
			m_MasterActivationManager = masterActivationManager;
		}

		public override void OnStart()
		{
			base.OnStart();
			// The 30-second pause comes after base.OnStart and before the start message is logged.
			System.Threading.Thread.Sleep(30*1000); // Sleep for 30 seconds
			ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "MasterActivationScheduleThread.OnStart()", "{0}", "Routine thread is start");
		}

		public override void OnStop()
		{
			base.OnStop();
			ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "MasterActivationScheduleThread.OnStop()", "{0}", "Routine thread is stopped");
		}

		public override void Run()
		{
			enumLockResult	locked;

			try
			{
				// Returning here leaves the try before any lock is taken, so the round-completed
				// message at the end is not logged either.
				if (m_MasterActivationManager == null)
					return;

				ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
					"MasterActivationScheduleThread.Run()", "{0}", "Acquiring log file lock");
				locked = enumLockResult.InUse;
				// Polls every five seconds while the lock is InUse; with only Available and InUse
				// defined, the loop ends once Lock returns Available.
				while ((locked = m_MasterActivationManager.Lock()) == enumLockResult.InUse)
				{
					System.Threading.Thread.Sleep(5000);
				}

				if (locked == enumLockResult.Available)
				{
					ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
						"MasterActivationScheduleThread.Run()", "{0}", "Obtained log file lock");
					// If Load returns false, nothing is sent or saved, but the lock is still
					// released below.
					if (m_MasterActivationManager.Load())
					{
						bool bSaveLog = false;

						// Each pass first refreshes pending counts, then sends one ready task; a
						// success goes on to another pass, while a failure or an unsent task ends
						// the loop, and any change flagged along the way leads to a single Save
						// afterwards.
						while (true)
						{
							// |= keeps the flag set once any call has reported a change, so a
							// later false result cannot clear it.
							bSaveLog |= CalcPendingTaskActivationCount();
							BaseActivationTask theActivationTask = GetReadyTask();
							if (theActivationTask == null)
							{
								ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, 
									"MasterActivationScheduleThread.Run()", "{0}", "No task ready to go");
								break;
							}
							
							enumActivationResult eResult	= theActivationTask.SendActivation();
							if (eResult == enumActivationResult.Successful)
							{
								bSaveLog |= theActivationTask.OnSuccess(m_MasterActivationManager);

								ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, 
									"MasterActivationScheduleThread.Run()", "Successfully sent activation -- ID: {0}",
									theActivationTask.TaskIDProperty);
								// Continuing lets several ready tasks be sent in one round, each
								// chosen after a fresh count recalculation.
								continue;
							}
							else if (eResult == enumActivationResult.Failed)
							{
								// A failed send records the failure on the task and ends the round
								// instead of trying other ready tasks.
								bSaveLog |= theActivationTask.OnFailed();
								ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
									"MasterActivationScheduleThread.Run()", "{0}", "Failed to send activation");
								break;
							}

							// Reached for NotStart, the remaining result: the task was ready but
							// not sent, and neither OnSuccess nor OnFailed is called.
							ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
								"MasterActivationScheduleThread.Run()", "A ready to go task was NOT sent. Task ID:{0}",
								theActivationTask.TaskIDProperty);
							break;
						}

						// Save happens at most once per round, after all sends and while the lock
						// is still held.
						if (bSaveLog)
						{
							ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, 
								"MasterActivationScheduleThread.Run()", "{0}", "Save to log file");
							m_MasterActivationManager.Save();
						}
					}
					ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, 
						"MasterActivationScheduleThread.Run()", "{0}", "Release the log file lock");
					m_MasterActivationManager.Unlock();
				}
			}
			catch (Exception err)
			{
				// Only the exception message is logged; Unlock follows so an error part-way
				// through the round does not leave the lock held.
				ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, 
					"MasterActivationScheduleThread.Run()", "Exception -- {0}", err.Message);
				
				m_MasterActivationManager.Unlock();
			}

			ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information,
				"MasterActivationScheduleThread.Run()", "{0}", "A round of routine thread is completed");
		}

		/// <summary>
		/// Asks each waiting task of the manager's current task group to recalculate its pending
		/// activation count and returns true if any reported a change; a null manager, group or
		/// list gives false.
		/// </summary>
		private bool CalcPendingTaskActivationCount()
		{
			bool bSaveLog = false;

			if (m_MasterActivationManager != null)
			{
				ActivationTaskGroup theActivationTaskGroup = m_MasterActivationManager.GetCurrentActivationManagerTaskGroup();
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

		/// <summary>
		/// Walks the waiting list of every task group and returns the last task, in list order,
		/// whose ReadyToSendActivation is true, or null if none is; every task is checked, so later
		/// matches replace earlier ones.
		/// </summary>
		private BaseActivationTask GetReadyTask()
		{
			BaseActivationTask		theActivationTask = null;

			if (m_MasterActivationManager != null)
			{
				ArrayList theActivationTaskGroups = m_MasterActivationManager.ActivationTaskGroupsProperty;
				if (theActivationTaskGroups != null)
				{
					foreach (ActivationTaskGroup theActivationTaskGroup in theActivationTaskGroups)
					{
						ArrayList theWaitingTaskList = theActivationTaskGroup.WaitingTaskListProperty;
						if (theWaitingTaskList != null)
						{
							foreach (BaseActivationTask aTask in theWaitingTaskList)
							{
								if (aTask.ReadyToSendActivation())
									theActivationTask = aTask;
							}
						}
					}
				}
			}

			return theActivationTask;
		}
	}
}
