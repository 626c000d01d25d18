/*
 * Keeps one agent process running in each active user session for a Windows service, and stops
 * them all on demand. InitializeInstanceManager must run first: it creates the shared session list
 * and its lock, reads the XML settings beside the assembly, starts the native file log and creates
 * a named, manual-reset stop event whose security descriptor stays in mSecurityDescriptor until
 * ReleaseNativeResources frees it. MaintainScreenAgentsInAllOpenSessions enumerates the terminal
 * sessions, records under mLock each active session other than the service's own where no agent
 * process runs, and sets the new-item event when it adds an entry. StartNewScreenAgentInSession
 * launches the agent with the session user's token, and StopAllScreenAgents signals the stop event
 * and then polls the agent processes until one shared deadline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;

namespace SAInstanceManager
{
    public partial class InstanceManager
    {
        /// <summary>
        /// Looked up in the folder of the assembly that holds InstanceManager, both for the file
        /// log filter and for the settings.
        /// </summary>
        private const string ConfigFileName = "ScreenAgentSvc.xml";
        /// <summary>
        /// Without ".exe", because Process.GetProcessesByName matches on the bare process name.
        /// </summary>
        private const string ScreenAgentProcessName = "SaSession";
        private const string ScreenAgentFileName = "SaSession.exe";

        /// <summary>
        /// Named in the global namespace, so that the agents in every user session can open it.
        /// </summary>
        private const string StopAllScreenAgentsEventName = @"Global\SaStopAllScreenAgentsEvent";

        /// <summary>
        /// Milliseconds that StopAllScreenAgents waits, in all, for the agents to exit.
        /// </summary>
        private const int StopAllScreenAgentsTimeout = 3000;

        /// <summary>
        /// Passed as a zero IntPtr, which WTSEnumerateSessions takes as the local server.
        /// </summary>
        private const int WTS_CURRENT_SERVER_HANDLE = 0;
        private const uint SECURITY_DESCRIPTOR_REVISION = 1;

        /// <summary>
        /// Large enough for a security descriptor on x86 (20 bytes) and on x64 (40 bytes).
        /// </summary>
        private const int SECURITY_DESCRIPTOR_MIN_LENGTH = 40;

        /// <summary>
        /// Native memory for the stop event's security descriptor. ReleaseNativeResources frees it.
        /// </summary>
        private IntPtr mSecurityDescriptor = IntPtr.Zero;

        /// <summary>
        /// The members keep their implicit values 0 to 9, which must match the native numbering,
        /// because the marshaled State is compared against WTSActive.
        /// </summary>
        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        /// <summary>
        /// Must match the native layout, since its Marshal.SizeOf is the stride used to walk the
        /// array that WTSEnumerateSessions returns; CharSet.Auto with LPTStr reads the name in the
        /// same character width that the Auto import of WTSEnumerateSessions selects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WTS_SESSION_INFO
        {
            public int SessionID;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pWinStationName;
            public WTS_CONNECTSTATE_CLASS State;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// CreateProcessAsUser returns open process and thread handles here, and
        /// StartNewScreenAgentInSession closes both.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("LogSys.dll")]
        private static extern bool xlsInitialize(int fileFilter);

        [DllImport("LogSys.dll")]
        private static extern IntPtr xlsDefineLogger();

        [DllImport("LogSys.dll")]
        private static extern void xlsSendStrVal(IntPtr logger, IntPtr method, int logLevel, IntPtr message);

        [DllImport("LogSys.dll")]
        private static extern void xlsFinalize();

        /// <summary>
        /// Version 1 is passed, and the array returned through ppSessionInfo has to be released
        /// with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(UInt32 sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, UInt32 dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool InitializeSecurityDescriptor(IntPtr pSecurityDescriptor, UInt32 dwRevision);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetSecurityDescriptorDacl(IntPtr pSecurityDescriptor, bool bDaclPresent, IntPtr pDacl, bool bDaclDefaulted);

        /// <summary>
        /// The caller's security attributes control who may open the named event; the handle is
        /// kept in mStopAllScreenAgentsEvent.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr CreateEvent(ref SECURITY_ATTRIBUTES lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetEvent(IntPtr hEvent);

        /// <summary>
        /// Reads the settings beside the service's exe, starts the native file log and creates the
        /// event that stops the agents. Run must not start before this returns.
        /// </summary>
        public void InitializeInstanceManager(EventWaitHandle finalizationCompletedEvent)
        {
            // Each call replaces the shared event, list and lock, so nothing else may use them
            // while this runs.
            mFinalizationCompletedEvent = finalizationCompletedEvent;
            mSyncEvents = new SyncEvents();
            mSessionsWithoutSA = new List<SessionInfo>();
            mLock = new Object();

            // This library lies beside the service's exe.
            string serviceDir = Path.GetDirectoryName(typeof(InstanceManager).Assembly.Location);
            string configFile = Path.Combine(serviceDir, ConfigFileName);
            // The file filter is read from the same settings file by its own helper before the XML
            // below is parsed; whether the native log started is kept in mLogInitialized.
            mLogInitialized = xlsInitialize(GetFileFilterFromConfigFile(configFile));

            // The agent lies beside the service unless the settings name another path.
            mScreenAgentPath = Path.Combine(serviceDir, ScreenAgentFileName);
            try
            {
                XmlDocument document = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                document.XmlResolver = null;
                document.Load(configFile);

                // The descendant axis from the document node also matches the root element, so a
                // file whose root is <ScreenAgentSvc> is found, as in the test settings.
                XmlNode settingsNode = document.SelectSingleNode("descendant::ScreenAgentSvc");
                if (null != settingsNode)
                {
                    // Convert.ToBoolean accepts "True" or "False" in any case and throws
                    // FormatException on other text such as "yes"; the catch then keeps the
                    // defaults, and since the path is read after this, a bad Enabled value also
                    // leaves mScreenAgentPath beside the service.
                    XmlNode tempNode = settingsNode.SelectSingleNode("Maintenance/@Enabled");
                    if (null != tempNode)
                    {
                        mEnableMaintenance = System.Convert.ToBoolean(tempNode.Value);
                    }
                    tempNode = settingsNode.SelectSingleNode("ScreenAgent/@Path");
                    if (null != tempNode)
                    {
                        mScreenAgentPath = tempNode.Value;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, a missing file included, only logs a warning; maintenance keeps its
                // prior value and the agent path whatever was set before the exception.
                WriteLog("SAInstanceManager::InstanceManager::InitializeInstanceManager", LogLevel.Warn, string.Format("Failed to read the settings, defaults are used. [File: {0}, Exception: {1}]", configFile, e.Message));
            }
            // The quotes keep a path with spaces as a single argument on the command line.
            mScreenAgentCmd = "\"" + mScreenAgentPath + "\"";

            // A NULL DACL lets everyone, the agents in user sessions too, open the stop event.
            mSecurityDescriptor = Marshal.AllocHGlobal(SECURITY_DESCRIPTOR_MIN_LENGTH);
            InitializeSecurityDescriptor(mSecurityDescriptor, SECURITY_DESCRIPTOR_REVISION);
            SetSecurityDescriptorDacl(mSecurityDescriptor, true, IntPtr.Zero, false);
            SECURITY_ATTRIBUTES securityAttributes = new SECURITY_ATTRIBUTES();
            securityAttributes.nLength = Marshal.SizeOf(securityAttributes);
            securityAttributes.lpSecurityDescriptor = mSecurityDescriptor;
            // Manual reset and initially unset: once StopAllScreenAgents sets it, it stays
            // signaled so every agent waiting on it sees the signal.
            mStopAllScreenAgentsEvent = CreateEvent(ref securityAttributes, true, false, StopAllScreenAgentsEventName);
            if (IntPtr.Zero == mStopAllScreenAgentsEvent)
            {
                int error = Marshal.GetLastWin32Error();
                WriteLog("SAInstanceManager::InstanceManager::InitializeInstanceManager", LogLevel.Error, string.Format("Failed to create the stop event. [Error: {0}]", error));
                // Thrown after logging; mSecurityDescriptor is still allocated at this point and
                // is only freed by ReleaseNativeResources.
                throw new System.ComponentModel.Win32Exception(error);
            }

            WriteLog("SAInstanceManager::InstanceManager::InitializeInstanceManager", LogLevel.Info, string.Format("InstanceManager is initialized. [ScreenAgent: {0}, Maintenance: {1}]", mScreenAgentPath, mEnableMaintenance));
        }

        /// <summary>
        /// Lists every active session but the service's own where no agent runs: a new entry gets
        /// counter 1, a listed one has its counter raised. With maintenance off only the first sweep
        /// does this.
        /// </summary>
        private void MaintainScreenAgentsInAllOpenSessions(bool isFirstSweep)
        {
            // With maintenance off, timed sweeps return here, so sessions are listed only on the
            // first sweep.
            if (!isFirstSweep && !mEnableMaintenance)
            {
                return;
            }

            UInt32 currentSessionId;
            IntPtr sessionInfoPtr;
            int count;
            // When the service's own session can't be determined, the sweep ends without listing
            // anything.
            if (!GetCurrentSessionId(out currentSessionId))
            {
                return;
            }
            // On failure no array is returned, so there is nothing to free and the method returns
            // before the try.
            if (!WTSEnumerateSessions((IntPtr)WTS_CURRENT_SERVER_HANDLE, 0, 1, out sessionInfoPtr, out count))
            {
                WriteLog("SAInstanceManager::InstanceManager::MaintainScreenAgentsInAllOpenSessions", LogLevel.Error, string.Format("Failed to enumerate the sessions. [Error: {0}]", Marshal.GetLastWin32Error()));
                return;
            }

            // Tracks only new entries; raising the counter of an already listed session does not
            // set the new-item event.
            bool isItemAdded = false;
            try
            {
                // Marshal.SizeOf is the stride between entries: on x64 the struct is 24 bytes
                // (int, padding, name pointer, enum, padding), so entry 2 starts 48 bytes past
                // sessionInfoPtr; on x86 it is 12 bytes. ToInt64 lets the same arithmetic hold on
                // both.
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    WTS_SESSION_INFO sessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(sessionInfoPtr.ToInt64() + i * size), typeof(WTS_SESSION_INFO));
                    // Disconnected, idle and listening sessions are skipped, as is the session the
                    // service runs in.
                    if (sessionInfo.State != WTS_CONNECTSTATE_CLASS.WTSActive || sessionInfo.SessionID == currentSessionId)
                    {
                        continue;
                    }

                    // The lock is taken per session, not across the whole loop, and covers the
                    // process check as well as the list update.
                    Monitor.Enter(mLock);
                    try
                    {
                        if (!GetIsSARunningInSession(sessionInfo.SessionID))
                        {
                            // A result of -1 means the session is not yet in mSessionsWithoutSA.
                            int fndIt = FindElement(sessionInfo.SessionID);
                            if (fndIt == -1)
                            {
                                mSessionsWithoutSA.Add(new SessionInfo(sessionInfo.SessionID, 1));
                                isItemAdded = true;
                            }
                            else
                            {
                                // Each further sweep that still finds no agent adds 1; this method
                                // never removes entries.
                                mSessionsWithoutSA[fndIt].SANotFoundCounter++;
                            }
                        }
                    }
                    finally
                    {
                        Monitor.Exit(mLock);
                    }
                }
            }
            finally
            {
                // Freed even when reading an entry throws.
                WTSFreeMemory(sessionInfoPtr);
            }

            if (isItemAdded)
            {
                // Signaled once per sweep, after the lock is released and the session array freed.
                mSyncEvents.GetNewItemEvent().Set();
            }
        }

        /// <summary>
        /// Any process named SaSession counts, whoever started it; a process whose session query
        /// fails, for example because it has exited, is not counted.
        /// </summary>
        private bool GetIsSARunningInSession(int sessionId)
        {
            foreach (Process process in Process.GetProcessesByName(ScreenAgentProcessName))
            {
                UInt32 processSessionId;
                if (ProcessIdToSessionId((UInt32)process.Id, out processSessionId) != 0 && processSessionId == sessionId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Starts the agent as the session's logged-on user. It logs and returns false on failure.
        /// </summary>
        private bool StartNewScreenAgentInSession(int sessionId)
        {
            IntPtr userToken;
            // The token belongs to the user logged on in that session and is closed whether or not
            // the launch succeeds.
            if (!WTSQueryUserToken((UInt32)sessionId, out userToken))
            {
                WriteLog("SAInstanceManager::InstanceManager::StartNewScreenAgentInSession", LogLevel.Error, string.Format("Failed to get the user token. [SessionId: {0}, Error: {1}]", sessionId, Marshal.GetLastWin32Error()));
                return false;
            }

            STARTUPINFO startupInfo = new STARTUPINFO();
            startupInfo.cb = Marshal.SizeOf(startupInfo);
            // Places the agent on the interactive desktop of the session's window station.
            startupInfo.lpDesktop = @"winsta0\default";
            PROCESS_INFORMATION processInfo;
            // No creation flags and a null environment block, so the child inherits this process's
            // environment; its working directory is the agent's own folder.
            bool isStarted = CreateProcessAsUser(userToken, mScreenAgentPath, mScreenAgentCmd, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, Path.GetDirectoryName(mScreenAgentPath), ref startupInfo, out processInfo);
            // Read at once, because the CloseHandle call below can overwrite the last error.
            int error = Marshal.GetLastWin32Error();
            CloseHandle(userToken);
            if (!isStarted)
            {
                WriteLog("SAInstanceManager::InstanceManager::StartNewScreenAgentInSession", LogLevel.Error, string.Format("Failed to start {0}. [SessionId: {1}, Error: {2}]", mScreenAgentPath, sessionId, error));
                return false;
            }

            // Both handles are closed at once; the agent keeps running, and the manager does not
            // track it by handle.
            CloseHandle(processInfo.hThread);
            CloseHandle(processInfo.hProcess);
            WriteLog("SAInstanceManager::InstanceManager::StartNewScreenAgentInSession", LogLevel.Info, string.Format("SaSession.exe is started. [SessionId: {0}, ProcessId: {1}]", sessionId, processInfo.dwProcessId));
            return true;
        }

        /// <summary>
        /// Sets the stop event and waits, StopAllScreenAgentsTimeout in all, for the agents to exit.
        /// </summary>
        public void StopAllScreenAgents()
        {
            // If the event can't be set, the method returns without waiting for any process.
            if (!SetEvent(mStopAllScreenAgentsEvent))
            {
                WriteLog("SAInstanceManager::InstanceManager::StopAllScreenAgents", LogLevel.Error, string.Format("Failed to set the stop event. [Error: {0}]", Marshal.GetLastWin32Error()));
                return;
            }

            // One deadline for all agents: with three agents and the first taking 2.5 s to exit,
            // the other two share the last 0.5 s; each check waits in 100 ms steps.
            DateTime deadline = DateTime.Now.AddMilliseconds(StopAllScreenAgentsTimeout);
            // Includes SaSession processes in every session, whether or not this service started
            // them.
            foreach (Process process in Process.GetProcessesByName(ScreenAgentProcessName))
            {
                // Polled: Mono can't wait on a process that it did not start.
                while (!process.HasExited && DateTime.Now < deadline)
                {
                    Thread.Sleep(100);
                }
                // A process still running at the deadline is only logged, not killed.
                if (!process.HasExited)
                {
                    WriteLog("SAInstanceManager::InstanceManager::StopAllScreenAgents", LogLevel.Warn, string.Format("SaSession.exe did not exit in time. [ProcessId: {0}]", process.Id));
                }
            }
        }

        /// <summary>
        /// Resets the field to zero, so a second call does nothing.
        /// </summary>
        private void ReleaseNativeResources()
        {
            if (IntPtr.Zero != mSecurityDescriptor)
            {
                Marshal.FreeHGlobal(mSecurityDescriptor);
                mSecurityDescriptor = IntPtr.Zero;
            }
        }
    }
}
