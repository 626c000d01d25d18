/*
 * Keeps a list of user sessions in which the screen agent was not found and launches it there,
 * with Run as the worker loop and OnSessionChange feeding it from the service's session
 * notifications. Run waits on the two SyncEvents handles with a 30-second timeout. On a timeout it
 * first calls MaintainScreenAgentsInAllOpenSessions. Then, under mLock, it moves sessions that
 * qualify out of mSessionsWithoutSA and launches them after the lock is released. OnSessionChange
 * adds or refreshes logon sessions under the same lock and signals the new-item event.
 * FinalizeInstanceManager sets the exit event so that Run leaves its loop and runs the shutdown
 * steps.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Threading;
using System.Xml;

namespace SAInstanceManager
{
    /// <summary>
    /// Values start at 1, so Success is 5; both WriteLog overloads return without writing anything
    /// for Success.
    /// </summary>
    public enum LogLevel
    {
        Debug = 1,
        Info,
        Warn,
        Error,
        Success
    }

    /// <summary>
    /// WriteLog routes by exclusion: FileLog goes only to the native logger, EventLog only to the
    /// Enterprise Library Logger, and Both and Notification go to both.
    /// </summary>
    public enum LogCategory
    {
        FileLog = 0,
        EventLog,
        Both,
        Notification
    }

    public class SessionInfo
    {
        public int sessionID;
        /// <summary>
        /// Run launches the agent once this reaches 2, and OnSessionChange sets it straight to 2 on
        /// logon.
        /// </summary>
        public int SANotFoundCounter;

        public SessionInfo(int newSessionID, int newSANotFoundCounter)
        {
            sessionID = newSessionID;
            SANotFoundCounter = newSANotFoundCounter;
        }
    }

    public partial class InstanceManager : IDisposable
    {
        /// <summary>
        /// These level codes are what xlsSendStrVal receives; the LogLevel enum values themselves
        /// are never passed to the native logger.
        /// </summary>
        private const int eLOGLEVEL_Debug = 4;
        private const int eLOGLEVEL_Information = 8;
        private const int eLOGLEVEL_Warning = 16;
        private const int eLOGLEVEL_Error = 32;

        /// <summary>
        /// This flag is static, so it is shared by every instance and read by the static WriteLog
        /// overloads; constructing any instance resets it to false.
        /// </summary>
        private  static bool mLogInitialized = false;
        private EventWaitHandle mFinalizationCompletedEvent;
        private SyncEvents mSyncEvents;
        /// <summary>
        /// Both Run and OnSessionChange read and write this list only while holding mLock.
        /// </summary>
        private List<SessionInfo> mSessionsWithoutSA;
        private Object mLock;

        private string mScreenAgentCmd;

        private string mScreenAgentPath;

        /// <summary>
        /// Run closes this handle at shutdown only if it is non-zero.
        /// </summary>
        private IntPtr mStopAllScreenAgentsEvent = new IntPtr(0);

        private bool mEnableMaintenance;

        /// <summary>
        /// This flag stays true until the first timeout pass. If the first wake-up comes from the
        /// new-item event, every listed session is launched regardless of its counter.
        /// </summary>
        private bool mIsFirstRun;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern UInt32 GetCurrentProcessId();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int ProcessIdToSessionId(UInt32 processId, out UInt32 sessionId);

        public InstanceManager()
        {
            this.mEnableMaintenance = false;
            mLogInitialized = false;
        }

        /// <summary>
        /// Only sets the manual-reset exit event and returns at once; a caller that needs shutdown
        /// finished must wait for mFinalizationCompletedEvent.
        /// </summary>
        public void FinalizeInstanceManager()
        { 
            mSyncEvents.GetExitThreadEvent().Set();
        }

        public void Run()
        {
            MaintainScreenAgentsInAllOpenSessions(true);
            mIsFirstRun = true;
            int sessionInfoIt;
            List<int> sessionsToStartSA = new List<int>();

            while (true)
            {
                List<SessionInfo> newSessionsWithoutSA;
                int waitResult;

                // Index 0 is the new-item event and index 1 is the exit event, as SyncEvents
                // orders them; otherwise the wait returns WaitTimeout after 30 seconds.
                waitResult = WaitHandle.WaitAny(mSyncEvents.GetEventsArray(), 30000);
                if (waitResult == 1)
                {
                    break;
                }

                newSessionsWithoutSA = new List<SessionInfo>();

                // Maintenance runs only on a timeout, not when OnSessionChange signalled a new
                // item; the flag is cleared afterwards, so a timeout pass never uses the first-run
                // shortcut.
                if (waitResult == System.Threading.WaitHandle.WaitTimeout)
                {
                    MaintainScreenAgentsInAllOpenSessions(false);
                    mIsFirstRun = false;
                }
                Monitor.Enter(mLock);
                try
                {
                    int cnt = mSessionsWithoutSA.Count;
                    for (sessionInfoIt = 0; sessionInfoIt < cnt; sessionInfoIt++)
                    {
                        // This skips a second entry with the same session ID in one pass: that
                        // entry is neither launched again nor carried over.
                        if (!sessionsToStartSA.Contains(mSessionsWithoutSA[sessionInfoIt].sessionID))
                        {
                            // Example: an entry with counter 1 after the first run is kept for a
                            // later pass, while an entry with counter 2 moves to the launch list
                            // and leaves mSessionsWithoutSA.
                            if (mIsFirstRun || mSessionsWithoutSA[sessionInfoIt].SANotFoundCounter >= 2)
                            {
                                sessionsToStartSA.Add(mSessionsWithoutSA[sessionInfoIt].sessionID);
                                WriteLog("SAInstanceManager::InstanceManager::Run", LogLevel.Debug, string.Format("SaSession.exe is going to be started in session {0}. mIsFirstRun = {1}, SANotFoundCounter = {2}", mSessionsWithoutSA[sessionInfoIt].sessionID, mIsFirstRun, mSessionsWithoutSA[sessionInfoIt].SANotFoundCounter));
                            }
                            else
                            {
                                newSessionsWithoutSA.Add(mSessionsWithoutSA[sessionInfoIt]);
                                WriteLog("SAInstanceManager::InstanceManager::Run", LogLevel.Debug, string.Format("SaSession.exe is not going to be started in session {0}. mIsFirstRun = {1}, SANotFoundCounter = {2}", mSessionsWithoutSA[sessionInfoIt].sessionID, mIsFirstRun, mSessionsWithoutSA[sessionInfoIt].SANotFoundCounter));
                            }
                        }
                    }

                    // The list is rebuilt from only the kept entries, so a launched session is no
                    // longer tracked here.
                    mSessionsWithoutSA.Clear();

                    //Add the new values
                    mSessionsWithoutSA.AddRange(newSessionsWithoutSA);
                }
                finally
                {
                    Monitor.Exit(mLock);
                }

                // Launches happen after the lock is released, so OnSessionChange is not blocked
                // while processes start.
                foreach (int sessionID in sessionsToStartSA)
                {

                    WriteLog("SAInstanceManager::InstanceManager::Run", LogLevel.Debug, string.Format("Going to start SASession in session {0}.", sessionID));
                    // A failed launch is only logged; this loop does not put the session back in
                    // mSessionsWithoutSA.
                    if (!StartNewScreenAgentInSession(sessionID))
                    {
                        WriteLog("SAInstanceManager::InstanceManager::Run", LogLevel.Debug, string.Format("Can't launch SASession in session {0}, going to retry.", sessionID));
                    }
                }

                sessionsToStartSA.Clear();
            }

            // The flag is cleared before finalizing, so WriteLog calls on other threads skip the
            // native log from then on.
            if (mLogInitialized)
            {
                mLogInitialized = false;
                xlsFinalize();
            }


            // The completion event is set only after native logging and resources are released.
            // The stop-all handle is closed after that event is set.
            ReleaseNativeResources();

            mFinalizationCompletedEvent.Set();

            if (IntPtr.Zero != mStopAllScreenAgentsEvent)
            {
                CloseHandle(mStopAllScreenAgentsEvent);
            }
        }

        /// <summary>
        /// Only SessionLogon changes any state; every other reason is just logged.
        /// </summary>
        public void OnSessionChange(SessionChangeDescription changeDescription)
        {
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.ConsoleConnect:
                    WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Debug, string.Format("Console Connect. [SessionId: {0}]", changeDescription.SessionId));
                    break;

                case SessionChangeReason.ConsoleDisconnect:
                    WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Debug, string.Format("Console Disconnect. [SessionId: {0}]", changeDescription.SessionId));
                    break;
                case SessionChangeReason.RemoteConnect:
                    WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Debug, string.Format("Remote Connect. [SessionId: {0}]", changeDescription.SessionId));
                    break;
                case SessionChangeReason.RemoteDisconnect:
                    WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Debug, string.Format("Remote Disconnect. [SessionId: {0}]", changeDescription.SessionId));
                    break;
                case SessionChangeReason.SessionLogon:
                    WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Info, string.Format("Session Logon. [SessionId: {0}]", changeDescription.SessionId));
                    Monitor.Enter(mLock);
                    try
                    {
                        // This check and the list update happen under mLock, so Run cannot rebuild
                        // the list in between.
                        bool isSARunning = GetIsSARunningInSession(changeDescription.SessionId);
                        if (!isSARunning)
                        {
                            int fndIt = this.FindElement(changeDescription.SessionId);
                            if (fndIt == -1)
                            {
                                // A counter of 2 makes the next Run pass launch this session even
                                // when it is not the first run.
                                SessionInfo sessionInfo = new SessionInfo(changeDescription.SessionId, 2);
                                mSessionsWithoutSA.Add(sessionInfo);
                                WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Debug, string.Format("Session {0} is added to the mSessionsWithoutSA list.", changeDescription.SessionId));
                            }
                            else
                            {
                                mSessionsWithoutSA[fndIt].SANotFoundCounter = 2;
                                WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Debug, string.Format("Session {0} is not added to mSessionsWithoutSA list. SANotFoundCounter is increased and equals to {1}.", changeDescription.SessionId, mSessionsWithoutSA[fndIt].SANotFoundCounter));
                            }

                            // Wakes Run at once instead of leaving it to wait out the rest of the
                            // 30-second timeout.
                            mSyncEvents.GetNewItemEvent().Set();
                        }
                        else
                        {
                            WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Info, string.Format("The SaSession process is already running in this session ({0}).", changeDescription.SessionId));
                        }
                    }
                    finally
                    {
                        Monitor.Exit(mLock);
                    }
                    break;
                case SessionChangeReason.SessionLogoff:
                    WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Info, string.Format("Session Logoff. [SessionId: {0}]", changeDescription.SessionId));
                    break;
                case SessionChangeReason.SessionLock:
                    WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Debug, string.Format("Session Lock. [SessionId: {0}]", changeDescription.SessionId));
                    break;
                case SessionChangeReason.SessionUnlock:
                    WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Debug, string.Format("Session Unlock. [SessionId: {0}]", changeDescription.SessionId));
                    break;
                case SessionChangeReason.SessionRemoteControl:
                    WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Debug, string.Format("Session Remote Control. [SessionId: {0}]", changeDescription.SessionId));
                    break;
                default:
                    WriteLog("SAInstanceManager::InstanceManager::OnSessionChange", LogLevel.Debug, string.Format("Unknown Reason. [SessionId: {0}, Reason: {1}]", changeDescription.SessionId, changeDescription.Reason));
                    break;
            }
        }

        public static void WriteLog(string method, LogLevel logLevel, string message, LogCategory logCategory)
        {

            // Every category except FileLog builds an Enterprise Library entry in the "EventLog"
            // category. Debug through Error map to severities Verbose, Information, Warning and
            // Error with priorities 1 to 4.
            if (logCategory != LogCategory.FileLog)
            {
                LogEntry logEntry = new LogEntry();
                logEntry.Title = method;
                logEntry.Message = message;
                logEntry.Categories.Add("EventLog");
                logEntry.ExtendedProperties.Add("", logLevel.ToString());
                switch (logLevel)
                {
                    case LogLevel.Debug:
                        logEntry.Severity = System.Diagnostics.TraceEventType.Verbose;
                        logEntry.Priority = 1;
                        break;
                    case LogLevel.Info:
                        logEntry.Severity = System.Diagnostics.TraceEventType.Information;
                        logEntry.Priority = 2;
                        break;
                    case LogLevel.Warn:
                        logEntry.Severity = System.Diagnostics.TraceEventType.Warning;
                        logEntry.Priority = 3;
                        break;
                    case LogLevel.Error:
                        logEntry.Severity = System.Diagnostics.TraceEventType.Error;
                        logEntry.Priority = 4;
                        break;
                    default:
                        return;
                }

                Logger.Write(logEntry);
            }

            // The native path needs mLogInitialized, which Run clears before xlsFinalize, so calls
            // made during shutdown skip it. Method and message are copied to ANSI buffers and
            // freed after the send.
            if (logCategory != LogCategory.EventLog && mLogInitialized)
            {
                int logLevelInt;
                IntPtr messagePtr = Marshal.StringToHGlobalAnsi(message);
                switch (logLevel)
                {
                    case LogLevel.Debug:
                        logLevelInt = eLOGLEVEL_Debug;
                        break;
                    case LogLevel.Info:
                        logLevelInt = eLOGLEVEL_Information;
                        break;
                    case LogLevel.Warn:
                        logLevelInt = eLOGLEVEL_Warning;
                        break;
                    case LogLevel.Error:
                        logLevelInt = eLOGLEVEL_Error;
                        break;
                    default:
                        return;
                }
                IntPtr methodPtr = Marshal.StringToHGlobalAnsi(method);
                xlsSendStrVal(xlsDefineLogger(), methodPtr, logLevelInt, messagePtr);
                Marshal.FreeHGlobal(methodPtr);
                Marshal.FreeHGlobal(messagePtr);
            }
        }

        /// <summary>
        /// This overload writes only to the native logger and skips the Enterprise Library Logger
        /// entirely.
        /// </summary>
        public static void WriteLog(string method, LogLevel logLevel, string message)
        {
            if (mLogInitialized)
            {
                int logLevelInt;
                IntPtr messagePtr = Marshal.StringToHGlobalAnsi(message);
                switch (logLevel)
                {
                    case LogLevel.Debug:
                        logLevelInt = eLOGLEVEL_Debug;
                        break;
                    case LogLevel.Info:
                        logLevelInt = eLOGLEVEL_Information;
                        break;
                    case LogLevel.Warn:
                        logLevelInt = eLOGLEVEL_Warning;
                        break;
                    case LogLevel.Error:
                        logLevelInt = eLOGLEVEL_Error;
                        break;
                    default:
                        return;
                }
                IntPtr methodPtr = Marshal.StringToHGlobalAnsi(method);
                xlsSendStrVal(xlsDefineLogger(), methodPtr, logLevelInt, messagePtr);
                Marshal.FreeHGlobal(methodPtr);
                Marshal.FreeHGlobal(messagePtr);
            }
        }

        private bool GetCurrentSessionId(out UInt32 sessionId)
        {
            UInt32 processId = GetCurrentProcessId();
            // ProcessIdToSessionId returns non-zero on success, so 0 means the lookup failed.
            if (ProcessIdToSessionId(processId, out sessionId) == 0)
            {
                WriteLog("SAInstanceManager::InstanceManager::GetCurrentSessionId", LogLevel.Error, string.Format("Failed to get session id from ProcessId. [ProcessId: {0}]", processId));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Linear scan that returns the first matching index, or -1. Callers must hold mLock
        /// because it reads the shared list.
        /// </summary>
        private int FindElement(int sessionId)
        {
            int i = 0;

            while (i < mSessionsWithoutSA.Count)
            {
                if (mSessionsWithoutSA[i].sessionID == sessionId)
                {
                    WriteLog("SAInstanceManager::InstanceManager::FindElement", LogLevel.Debug, string.Format("SessionId ({0}) is found in index {1}", sessionId, i));
                    return i;
                }
                i++;
            }

            WriteLog("SAInstanceManager::InstanceManager::FindElement", LogLevel.Debug, string.Format("SessionId ({0}) is not found.", sessionId));
            return -1;
        }

        /// <summary>
        /// Returns the FileFilter attribute of the first Logging child of the first ScreenAgentSvc
        /// element, parsed as an int. A missing node, empty value or any exception, including a
        /// missing attribute or a non-numeric value, yields 504.
        /// </summary>
        private int GetFileFilterFromConfigFile(string configFile)
        {
            string szValue;
            XmlNode tempNode;
            XmlNode logSettingsNode;

            try
            {
                XmlDocument document = new XmlDocument();
                // With a null resolver, the load does not fetch external DTDs or entities
                // referenced by the file.
                document.XmlResolver = null;
                document.Load(configFile);

                //Get the file filter value.   
                logSettingsNode = document.SelectSingleNode("descendant::ScreenAgentSvc");
                if (null != logSettingsNode)
                {

                    tempNode = logSettingsNode.SelectSingleNode("Logging");
                    if (null != tempNode)
                    {
                        szValue = tempNode.Attributes["FileFilter"].InnerText;
                        if (!string.IsNullOrEmpty(szValue))
                        {
                            return System.Convert.ToInt32(szValue);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return 504;
            }

            return 504;
        }
        /// <summary>
        /// Disposal does no work here; Dispose() only calls this and suppresses finalization.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

}
