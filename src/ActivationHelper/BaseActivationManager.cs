/*
 * Keeps activation task groups in an encrypted log file in the module's folder, and queues new
 * tasks for a background thread that merges them into that file. An open FileStream on the file
 * serves as a lock between processes. Lock opens it, Load and Save read and rewrite the file
 * through that stream, and Unlock closes it, so Load and Save only work between a successful Lock
 * and its Unlock. The constructor takes the lock with a short retry, loads the groups, marks this
 * owner's waiting tasks inactive and saves if needed. RegisterTask adds to a pending queue under
 * its own lock and starts or wakes a RegisterTaskThread, which empties that queue.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Threading; //for Thread
using System.Reflection; //for Assembly & extraction of Current folder
using System.Collections; //for ArrayList
using System.Security; 
using System.Security.Cryptography;

using MelsaVex.Helper.BaseThread;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Utility;


namespace MelsaVex.Provider.ActivationHelper {
    public class BaseActivationManager {
        #region Property Section
        public string ActivationManagerOwnerProperty {
            get { return m_strOwner; }
        }

        /// <summary>
        /// Returns the live list rather than a copy; RegisterTaskThread adds a newly created group
        /// to it directly.
        /// </summary>
        public ArrayList ActivationTaskGroupsProperty {
            get { return m_ActivationTaskGroups; }
        }

        public string ActivationLogFilenameProperty {
            get { return m_strFilename; }
        }
        #endregion Property Section

        #region Data Section
        /// <summary>
        /// Joined onto the module's folder in the constructor to form m_strFilename.
        /// </summary>
        protected readonly string m_strActivationLogFilenameSuffix = "ActivationLog";
        protected static BaseActivationManager m_insActivationMgr = null;
        protected static Object m_objInsLocker = new Object();

        protected string m_strOwner;
        protected string m_strFilename = string.Empty;
        /// <summary>
        /// In-memory groups as last read from the file or about to be written to it; Load clears
        /// and refills the list, so it matches the file only right after a Load.
        /// </summary>
        protected ArrayList m_ActivationTaskGroups;
        /// <summary>
        /// Tasks not yet merged into the file, unique by TaskID; guarded by
        /// m_objRegisteringTaskListLock because callers add to it while the worker thread reads and
        /// removes.
        /// </summary>
        protected ArrayList m_RegisteringTaskList = new ArrayList();

        /// <summary>
        /// Non-null only while the lock is held; the open stream is what keeps other openers out,
        /// and Load and Save do nothing without it.
        /// </summary>
        protected FileStream m_fsActivationLog;

        /// <summary>
        /// Created on the first registration and reused after that; guarded by
        /// m_objRegTaskThreadLock.
        /// </summary>
        protected RegisterTaskThread m_regTaskThread;
        private Object m_objRegTaskThreadLock = new Object();
        private Object m_objRegisteringTaskListLock = new Object();
        #endregion Data Section

        #region Function Section
        #region Public
        protected BaseActivationManager(string strOwner) {
            m_strOwner = strOwner;
            m_ActivationTaskGroups = new ArrayList();

            // The log file sits in the folder holding ProdRegCS.dll. If the module path has no
            // directory separator, the filename stays empty, Lock fails on every try and nothing is loaded.
            Assembly curDLL = Assembly.GetExecutingAssembly();
            string strFilePath = curDLL.GetModule("ProdRegCS.dll").FullyQualifiedName;
            int intPos = strFilePath.LastIndexOf(Path.DirectorySeparatorChar);
            if(intPos != -1) {
                strFilePath = strFilePath.Substring(0, intPos);
                m_strFilename = strFilePath + Path.DirectorySeparatorChar + m_strActivationLogFilenameSuffix;
            }

            try {
                enumLockResult eLockResult = enumLockResult.InUse;
                int i = 0;
                // Up to 11 attempts are made, because i is incremented before each try and the
                // check lets i reach 10. Each refusal, including the last, is followed by a 200 ms
                // sleep, so a held file delays construction by about 2.2 seconds before it gives
                // up without loading.
                while(i <= 10) {
                    i++;
                    eLockResult = Lock();
                    if(eLockResult != enumLockResult.InUse)
                        break;

                    Thread.Sleep(200);
                }

                // If the lock was never obtained, the group list stays empty and the file is not
                // touched.
                if(eLockResult == enumLockResult.Available) {
                    if(Load()) {
                        bool bNeedSaved = false;
                        ActivationTaskGroup curActivationTaskGroup = GetCurrentActivationManagerTaskGroup();
                        if(curActivationTaskGroup != null) {
                            ArrayList WaitingTaskList = curActivationTaskGroup.WaitingTaskListProperty;
                            if(WaitingTaskList != null) {
                                // ActiveTask's result is OR-ed into bNeedSaved, so the file is
                                // rewritten only when at least one call returns true.
                                foreach(BaseActivationTask curTask in WaitingTaskList) {
                                    //注意：此时是在此程式启动之初（由Constructor调用时），先将等待中的Task设定为Inactive
                                    bNeedSaved |= curTask.ActiveTask(false);
                                }
                            }
                        }

                        if(bNeedSaved) {
                            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "BaseActivationManager.BaseActivationManager()"
                                , "{0}", "Save to log file");

                            Save();
                        }
                    }

                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "BaseActivationManager.BaseActivationManager()"
                            , "{0}", "Release the log file lock");
                    Unlock();
                }
            }
            catch(Exception e) {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "BaseActivationManager.BaseActivationManager()"
                    , "Exception -- {0}", e.Message);

                // Releases the stream if the exception came after Lock succeeded; Unlock does
                // nothing when no stream is open.
                Unlock();
            }

            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "BaseActivationManager.BaseActivationManager()"
                    , "Activation manager owner: {0}; Log filename: {1}", strOwner, m_strFilename);
        }

        /// <summary>
        /// Empty here; derived classes supply the activation work.
        /// </summary>
        public virtual void ActivationNow() {

        }

        /// <summary>
        /// Rejects a task whose TaskID is already pending. Only the pending queue is checked; tasks
        /// already in the file are sorted out by RegisterTaskThread. The worker is started inside
        /// the queue lock, so on this path the thread lock is always taken after the queue lock.
        /// </summary>
        public virtual void RegisterTask(BaseActivationTask newTask) {
            bool bNonDupTask;
            lock(m_objRegisteringTaskListLock) {
                bNonDupTask = true;

                foreach(BaseActivationTask curTask in m_RegisteringTaskList) {
                    if(curTask.TaskIDProperty == newTask.TaskIDProperty) {
                        bNonDupTask = false;
                        break;
                    }
                }

                if(bNonDupTask) {
                    m_RegisteringTaskList.Add(newTask);
                    StartRegTaskThread();
                }
            }
        }

        /// <summary>
        /// Builds the ID from the UUID and registration type and hands the change to a new thread
        /// on each call, so the caller does not wait for the file lock; an empty ID is dropped
        /// without notice.
        /// </summary>
        public virtual void ActiveDeactiveTask(string strUUID, REGTYPE eRegType, bool bActive) {
            string strTaskID = ActivationUtility.GenerateTaskID(strUUID, eRegType);
            if(!string.IsNullOrEmpty(strTaskID)) {
                ActiveDeactiveTaskThread adThread = new ActiveDeactiveTaskThread(this, strTaskID, bActive);
                adThread.Start(); //啟動(附屬)子執行緒
            }
        }

        /// <summary>
        /// Stops the worker with a forced stop; tasks still in the pending queue stay there.
        /// </summary>
        public virtual void DeleteActivationManager() {
            StopRegTaskThread();
        }
        #endregion Public

        #region Internal
        /// <summary>
        /// The first call creates and starts the worker, and every later call only wakes it, so one
        /// worker serves all registrations.
        /// </summary>
        internal void StartRegTaskThread() {
            lock(m_objRegTaskThreadLock) {
                if(m_regTaskThread == null) {
                    m_regTaskThread = new RegisterTaskThread(this);
                    m_regTaskThread.Start();
                }
                else {
                    m_regTaskThread.Wakeup();
                }
            }
        }

        internal void StopRegTaskThread() {
            lock(m_objRegTaskThreadLock) {
                if(m_regTaskThread != null)
                    m_regTaskThread.Stop(BaseThreadObj.enumStopType.Forced);
            }
        }

        /// <summary>
        /// Copies the queue under its lock, so the worker can go through the copy during file work
        /// while RegisterTask still adds; the copy holds the same task objects, not clones.
        /// </summary>
        internal ArrayList GetRegisteringTaskList() {
            ArrayList returnList = new ArrayList();
            lock(m_objRegisteringTaskListLock) {
                foreach(BaseActivationTask curTask in m_RegisteringTaskList) {
                    returnList.Add(curTask);
                }
            }
            return returnList;
        }

        /// <summary>
        /// Removes only the first match, and IDs in the queue are unique because RegisterTask
        /// refuses duplicates. An ID that is not present leaves the queue unchanged.
        /// </summary>
        internal void ClearRegisteringTask(string strTaskID) {
            lock(m_objRegisteringTaskListLock) {
                int i = 0;
                for(; i< m_RegisteringTaskList.Count; i++) {
                    BaseActivationTask curTask = (BaseActivationTask)(m_RegisteringTaskList[i]);
                    if(curTask.TaskIDProperty == strTaskID) {
                        break;
                    }
                }

                if(i < m_RegisteringTaskList.Count) {
                    m_RegisteringTaskList.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Sets the flag on every queued task with this ID, so a change made before the worker
        /// merges a task goes into the file with it; the result of ActiveTask is not used.
        /// </summary>
        internal void ActiveDeactiveTaskInRegisterList(string strTaskID, bool bActive) {
            lock(m_objRegisteringTaskListLock) {
                for(int i = 0; i < m_RegisteringTaskList.Count; i++) {
                    BaseActivationTask regTask = (BaseActivationTask)(m_RegisteringTaskList[i]);
                    if(regTask.TaskIDProperty == strTaskID) {
                        regTask.ActiveTask(bActive);
                    }
                }
            }
        }

        /// <summary>
        /// Finds this owner's group by exact name match and returns null when no group has the
        /// owner's name; the worker then creates one.
        /// </summary>
        internal ActivationTaskGroup GetCurrentActivationManagerTaskGroup() {
            ActivationTaskGroup currentActivationTaskGroup = null;

            if(m_ActivationTaskGroups != null) {
                foreach(ActivationTaskGroup curTaskGroup in m_ActivationTaskGroups) {
                    if(curTaskGroup.GroupNameProperty == ActivationManagerOwnerProperty) {
                        currentActivationTaskGroup = curTaskGroup;
                        break;
                    }
                }
            }

            return currentActivationTaskGroup;
        }

        /// <summary>
        /// Searches every group, not just the owner's, and stops at the first one that removes the
        /// ID. It returns that group's name, or an empty string when no group held the ID, for use
        /// with AddToFinishedList.
        /// </summary>
        internal string RemoveFromWaitingList(string strTaskID) {
            string strGroupName = string.Empty;

            if(m_ActivationTaskGroups != null) {
                foreach(ActivationTaskGroup curTaskGroup in m_ActivationTaskGroups) {
                    if(curTaskGroup.RemoveFromWaitingList(strTaskID)) {
                        strGroupName = curTaskGroup.GroupNameProperty;
                        break;
                    }
                }
            }
            return strGroupName;
        }

        /// <summary>
        /// Adds the task to the first group with the given name. Returns false for a null task,
        /// when no group has that name, or when that group's AddToFinishedList returns false.
        /// </summary>
        internal bool AddToFinishedList(BaseActivationTask newTask, string strGroupName) {
            bool bDone = false;
            if(m_ActivationTaskGroups != null && newTask != null) {
                foreach(ActivationTaskGroup curTaskGroup in m_ActivationTaskGroups) {
                    if(curTaskGroup.GroupNameProperty == strGroupName) {
                        bDone = curTaskGroup.AddToFinishedList(newTask);
                        break;
                    }
                }
            }
            return bDone;
        }

        internal enumLockResult Lock() {
            enumLockResult eLockResult = enumLockResult.InUse;
            try {
                // A FileStream opened with only mode and access shares the file for reading alone,
                // so while this stream is open another open for read and write fails. That is why
                // any exception here counts as InUse for callers to retry. OpenOrCreate creates an
                // empty file on first use.
                m_fsActivationLog = new System.IO.FileStream(m_strFilename, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                eLockResult = enumLockResult.Available;
            }
            catch(Exception e) {
                ISBNHULogger.GetLogger().Log( ISBNHULogLevel.Error
                                    , "BaseActivationManager.Lock()"
                                    , "Exception -- {0}", e.Message);
            }

            return eLockResult;
        }

        /// <summary>
        /// Closing the stream releases the lock; clearing the field tells Load and Save that
        /// nothing is held.
        /// </summary>
        internal void Unlock() {
            try {
                if(m_fsActivationLog != null) {
                    m_fsActivationLog.Close();
                    m_fsActivationLog = null;
                }
            }
            catch(Exception e) {
                ISBNHULogger.GetLogger().Log( ISBNHULogLevel.Error
                                    , "BaseActivationManager.Unlock()"
                                    , "Exception -- {0}", e.Message);
            }
        }

        /// <summary>
        /// The file holds Base64 text of DPAPI-protected bytes, tied to the machine rather than the
        /// user, wrapping XML in the system default encoding. Save must write exactly this chain in
        /// reverse. An empty file, as Lock creates it on first use, loads as no groups; a file that
        /// cannot be decoded reports false, so callers do not save over it.
        /// </summary>
        internal virtual bool Load() {
            bool bDone = true;

            try {
                if(m_fsActivationLog != null && m_fsActivationLog.Length > 0) {
                    // Reading starts at the stream's position, which is the start of the file
                    // right after Lock opened it.
                    StreamReader MyReader = new System.IO.StreamReader(m_fsActivationLog);
                    string strProtectedMsg = MyReader.ReadToEnd();
                    byte[] rawData = Convert.FromBase64String(strProtectedMsg);
                    byte[] rawMsg = AmtProvUtility.UnprotectData(rawData, DataProtectionScope.LocalMachine);
                    string strMsg = Encoding.Default.GetString(rawMsg);

                    XmlDocument xmlDoc = new XmlDocument();
                    // With no resolver, external DTDs or entities named in the text are not
                    // fetched.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(strMsg);

                    // Clearing happens only after the text was decoded and parsed, so a damaged
                    // file leaves the earlier in-memory groups in place.
                    m_ActivationTaskGroups.Clear();
                    XmlElement eleRoot = xmlDoc.DocumentElement;
                    string strMajorVersion = eleRoot.GetAttribute("MajorVersion");
                    string strMinorVersion = eleRoot.GetAttribute("MinorVersion");
                    // Only a 1.7 root has its children read, and each child element becomes one
                    // group.
                    if(IsValidVersion(strMajorVersion, strMinorVersion)) {
                        foreach(XmlElement ele in eleRoot.ChildNodes) {
                            ActivationTaskGroup curActivationTaskGroup = new ActivationTaskGroup();
                            curActivationTaskGroup.Load(ele);

                            m_ActivationTaskGroups.Add(curActivationTaskGroup);
                        }
                    }

                    xmlDoc = null;
                }
            }
            catch(Exception e) {
                bDone = false;
                ISBNHULogger.GetLogger().Log( ISBNHULogLevel.Error
                                    , "BaseActivationManager.Load()"
                                    , "Exception -- {0}", e.Message);
            }

            return bDone;
        }

        /// <summary>
        /// Writes nothing unless the lock is held; errors are only logged, so callers cannot tell
        /// that a save failed.
        /// </summary>
        internal virtual void Save() {
            try {
                if(m_fsActivationLog != null) {
                    XmlDocument xmlDoc = new XmlDocument();

                    XmlElement eleRoot = xmlDoc.CreateElement("ActivationLog");
                    // These values must match IsValidVersion, or the next Load reads no groups.
                    eleRoot.SetAttribute("MajorVersion", "1");
                    eleRoot.SetAttribute("MinorVersion", "7");
                    xmlDoc.AppendChild(eleRoot);

                    foreach(ActivationTaskGroup curActivationTaskGroup in m_ActivationTaskGroups) {
                        eleRoot.AppendChild(curActivationTaskGroup.Save(xmlDoc));
                    }

                    // Encoding.Default and LocalMachine scope mirror Load; changing either on one
                    // side only makes existing files unreadable.
                    byte[] rawMsg = Encoding.Default.GetBytes(xmlDoc.InnerXml);
                    byte[] rawData = AmtProvUtility.ProtectData(rawMsg, DataProtectionScope.LocalMachine);
                    string strData = Convert.ToBase64String(rawData);

                    // The writer is flushed rather than disposed, because disposing it would also
                    // close the stream and drop the lock before Unlock.
                    System.IO.StreamWriter MyWriter = new System.IO.StreamWriter(m_fsActivationLog);
                    // Truncating to zero also moves the position back to the start, so the new
                    // text replaces the old text instead of following what Load read.
                    m_fsActivationLog.SetLength(0);
                    MyWriter.Write(strData);
    				MyWriter.Flush();
                }
            }
            catch(Exception e) {
                ISBNHULogger.GetLogger().Log( ISBNHULogLevel.Error
                                    , "BaseActivationManager.Save()"
                                    , "Exception -- {0}", e.Message);
            }
        }


        /// <summary>
        /// Accepts only the strings "1" and "7", the pair Save writes.
        /// </summary>
        internal bool IsValidVersion(string strMajorversion, string strMinorversion) {
            bool bVer = (strMajorversion == "1" && strMinorversion == "7");
            return bVer;
        }
        #endregion Internal
        #endregion Function Section
    }
}
