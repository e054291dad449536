/*
 * Merges queued task registrations into the activation log, one round each time the worker runs. A
 * round waits for the manager's file lock, takes a snapshot of the queue and reloads the groups
 * from the file. It then folds each queued task into the owner's group, saves when anything
 * changed, removes the snapshot's tasks from the queue and releases the lock. The manager owns
 * both the queue and the file; this class only calls its internal methods in that order.
 */
using System;
using System.Collections;
using System.Threading;

using MelsaVex.Helper.BaseThread;
using MelsaVex.Helper.Logger;

namespace MelsaVex.Provider.ActivationHelper {
    public class RegisterTaskThread : BaseThreadObj {
        #region Function Section
        #region Public
        public RegisterTaskThread(BaseActivationManager baseActivationManager)
            : base(-1) {
            // The manager whose queue and file every round works on.
            m_BaseActivationManager = baseActivationManager;
        }
        #endregion Public

        #region Override
        public override void OnStart() {
            base.OnStart();

            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "RegisterTaskThread.OnStart()", "{0}", "Routine thread is start"); 
        }

        public override void OnStop() {
            base.OnStop();

            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "RegisterTaskThread.OnStop()", "{0}", "Routine thread is stopped");
        }

        public override void Run() {
            if(m_BaseActivationManager == null) {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Warning, "RegisterTaskThread.Run()", "{0}", "m_BaseActivationManager = null");
                return;
            }

            try {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "RegisterTaskThread.Run()", "{0}", "Acquiring log file lock");
                enumLockResult eLockResult = enumLockResult.InUse;
                // Unlike the constructor's bounded retry, this waits 500 ms between tries with no
                // limit, so the round blocks until Lock succeeds.
                while(true) {
                    eLockResult = m_BaseActivationManager.Lock();
                    if(eLockResult != enumLockResult.InUse)
                        break;

                    Thread.Sleep(500);
                }

                if(eLockResult == enumLockResult.Available) {
                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "RegisterTaskThread.Run()", "{0}", "Obtained log file lock");

                    // The snapshot is taken after the lock is held, so tasks registered later wait
                    // for the next wake.
                    ArrayList regTaskList = m_BaseActivationManager.GetRegisteringTaskList();
                    if(regTaskList.Count > 0) {
                        // Reloading every round means groups written to the file by other holders
                        // since the last round are merged rather than overwritten. If loading
                        // fails, nothing is saved and the queue is kept.
                        if(m_BaseActivationManager.Load()) {
                            bool bNeedSaved = false;

                            ActivationTaskGroup curActivationTaskGroup = m_BaseActivationManager.GetCurrentActivationManagerTaskGroup();
                            if(curActivationTaskGroup != null) {
                                foreach(BaseActivationTask regTask in regTaskList) {
                                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "RegisterTaskThread.Run()"
                                        , "Registering task, ID: {0}", regTask.TaskIDProperty);

                                    // Example: with A waiting in the file, B finished and C new, A
                                    // takes the active flag of its queued copy. B is skipped,
                                    // because finished tasks are not reopened. C is appended to
                                    // the waiting list, and that alone forces a save.
                                    BaseActivationTask curTask = curActivationTaskGroup.GetWaitingTaskByID(regTask.TaskIDProperty);
                                    if(curTask != null) {
                                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "RegisterTaskThread.Run()"
                                            , "Active a existing task - task ID: {0}", curTask.TaskIDProperty);

                                        // Only a true result from ActiveTask marks the file for
                                        // saving, so re-sending an unchanged flag causes no write.
                                        bNeedSaved |= curTask.ActiveTask(regTask.IsActiveProperty);
                                    } else {
                                        curTask = curActivationTaskGroup.GetFinishedTaskByID(regTask.TaskIDProperty);
                                        if(curTask == null) {
                                            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "RegisterTaskThread.Run()"
                                                , "Add a new task - task ID: {0}", regTask.TaskIDProperty);

                                            curActivationTaskGroup.WaitingTaskListProperty.Add(regTask);
                                            bNeedSaved = true;
                                        }
                                    }
                                }
                            }
                            else {
                                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "RegisterTaskThread.Run()"
                                    , "Register tasks into a new task group - group name: {0}", m_BaseActivationManager.ActivationManagerOwnerProperty);

                                // With no group for this owner yet, one is created under the
                                // owner's name and every queued task goes straight into its
                                // waiting list. No duplicate check is needed because the queue
                                // already holds unique IDs.
                                curActivationTaskGroup = new ActivationTaskGroup(m_BaseActivationManager.ActivationManagerOwnerProperty);
                                m_BaseActivationManager.ActivationTaskGroupsProperty.Add(curActivationTaskGroup);

                                foreach(BaseActivationTask regTask in regTaskList) {
                                    curActivationTaskGroup.WaitingTaskListProperty.Add(regTask);
                                }

                                bNeedSaved = true;
                            }

                            if(bNeedSaved) {
                                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "RegisterTaskThread.Run()"
                                    , "{0}", "Save to log file");
                                
                                m_BaseActivationManager.Save();
                            }

                            // Only the tasks in the snapshot are removed, and only once the log
                            // loaded; if it did not, they stay queued for the next round. This is
                            // done by ID, so entries added during the round survive.
                            foreach(BaseActivationTask curTask in regTaskList) {
                                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "RegisterTaskThread.Run()"
                                    , "Remove registering task - ID: {0}", curTask.TaskIDProperty);
                                m_BaseActivationManager.ClearRegisteringTask(curTask.TaskIDProperty);
                            }
                        } //End of if(m_BaseActivationManager.Load())
                    }//End of if(regTaskList.Count > 0)
                    else
                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Warning, "RegisterTaskThread.Run()", "{0}", "No task need to register");

                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "RegisterTaskThread.Run()"
                            , "{0}", "Release the log file lock");
                    // Reached on the empty-queue and failed-load paths as well, so the file is
                    // released whenever Lock succeeded and nothing threw.
                    m_BaseActivationManager.Unlock();
                }
            }
            catch(Exception e) {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "RegisterTaskThread.Run()", "Exception -- {0}", e.Message);
                // Releases the file if the failure came while it was held; Unlock does nothing
                // when no stream is open.
                m_BaseActivationManager.Unlock();
            }

            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "RegisterTaskThread.Run()", "{0}", "A round of routine thread is completed");
        }
        #endregion Override
        #endregion Function Section

        #region Internal
        private BaseActivationManager m_BaseActivationManager;
        #endregion Internal
    }
}
