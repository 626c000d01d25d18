/*
 * Drives the service through TestService, which calls its protected OnStart, OnStop, OnShutdown
 * and OnSessionChange handlers directly, and observes the results as real SaSession processes and
 * as lines in the file log. Every test points environment variables at its own temporary folder
 * for the session list, the file log and the event folder, rewrites the ScreenAgentSvc.xml beside
 * the test binaries when it needs other settings, and in Dispose kills its agents and restores the
 * shipped settings. Parallel runs are turned off because the environment, that settings file and
 * the process list are shared by all tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using SAInstanceManager;
using ScreenAgentSvc;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Calls the service's handlers as the Service Control Manager would.
    /// </summary>
    public class TestService : SAService
    {
        public void StartService() { OnStart(new string[0]); }
        public void StopService() { OnStop(); }
        public void ShutdownService() { OnShutdown(); }

        public void SessionChange(SessionChangeReason reason, int sessionId)
        {
            // SessionChangeDescription has no public constructor, so reflection calls the
            // non-public one with the reason and session id.
            OnSessionChange((SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { reason, sessionId }, null));
        }
    }

    /// <summary>
    /// Each test has its own sessions file, file log and stop event folder, which the native
    /// stand-ins read from the environment.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "sa-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScreenAgentSvc.xml");
        private readonly string shippedSettings;
        private readonly TestService service = new TestService();

        public ServiceTests()
        {
            Directory.CreateDirectory(dir);
            // Kept so Dispose can restore the file that Settings and
            // FileLogKeepsTheLevelsOfTheFileFilter overwrite.
            shippedSettings = File.ReadAllText(settingsFile);
            Environment.SetEnvironmentVariable("WTS_SESSIONS_FILE", Path.Combine(dir, "sessions"));
            Environment.SetEnvironmentVariable("XLS_LOG_FILE", Path.Combine(dir, "xls.log"));
            Environment.SetEnvironmentVariable("WIN32_EVENT_DIR", dir);
            // An empty sessions file, so no session is logged on until a test calls LogOn with
            // ids.
            LogOn();
        }

        public void Dispose()
        {
            foreach (KeyValuePair<Process, int> agent in Agents())
            {
                agent.Key.Kill();
            }
            File.WriteAllText(settingsFile, shippedSettings);
            Directory.Delete(dir, true);
        }

        private void LogOn(params int[] sessions)
        {
            // One session id per line; calling it again replaces the whole list.
            File.WriteAllLines(Path.Combine(dir, "sessions"), sessions.Select(s => s.ToString()).ToArray());
        }

        private void Settings(string fileFilter, bool maintenance)
        {
            // The bool formats as "True" or "False", which the manager's Convert.ToBoolean
            // accepts.
            File.WriteAllText(settingsFile, string.Format("<ScreenAgentSvc><Logging FileFilter=\"{0}\"/><Maintenance Enabled=\"{1}\"/></ScreenAgentSvc>", fileFilter, maintenance));
        }

        private string Log()
        {
            string file = Path.Combine(dir, "xls.log");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>
        /// This test's running agents, each with the session it was started in.
        /// </summary>
        private List<KeyValuePair<Process, int>> Agents()
        {
            List<KeyValuePair<Process, int>> agents = new List<KeyValuePair<Process, int>>();
            foreach (Process process in Process.GetProcessesByName("SaSession"))
            {
                string[] environment;
                try
                {
                    // Agents are told apart by their environment; reading it fails with
                    // IOException when the process has already exited, and that process is then
                    // skipped.
                    environment = File.ReadAllText("/proc/" + process.Id + "/environ").Split('\0');
                }
                catch (IOException)
                {
                    continue;
                }
                string session = environment.FirstOrDefault(v => v.StartsWith("WTS_SESSION_ID="));
                // Only agents carrying this test's WIN32_EVENT_DIR count, so agents left by other
                // runs are ignored; Substring(15) skips the 15 characters of "WTS_SESSION_ID=".
                if (environment.Contains("WIN32_EVENT_DIR=" + dir) && session != null)
                {
                    agents.Add(new KeyValuePair<Process, int>(process, int.Parse(session.Substring(15))));
                }
            }
            return agents;
        }

        private int[] AgentSessions()
        {
            return Agents().Select(a => a.Value).OrderBy(s => s).ToArray();
        }

        /// <summary>
        /// Polls every 100 ms and returns false once more than the given milliseconds have passed
        /// with the condition still false.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        [Fact]
        public void StartRunsOneAgentInEachUserSessionAtOnce()
        {
            LogOn(0, 1, 2);
            service.StartService();

            // The test expects agents in sessions 1 and 2 but none in session 0.
            Assert.True(WaitFor(() => AgentSessions().SequenceEqual(new[] { 1, 2 }), 5000), string.Join(",", AgentSessions()));
            // Checked again after half a second so that a second agent started late in the same
            // session would show up.
            Thread.Sleep(500);
            Assert.Equal(new[] { 1, 2 }, AgentSessions());
            Assert.Contains("InstanceManager is initialized", Log());
            service.StopService();
        }

        [Fact]
        public void MaintenanceStartsMissingAgentsAfterTwoSweeps()
        {
            Settings("504", true);
            LogOn(1);
            service.StartService();
            Assert.True(WaitFor(() => AgentSessions().SequenceEqual(new[] { 1 }), 5000));
            Agents()[0].Key.Kill();
            LogOn(1, 3);

            // The first sweep, at 30 s, only lists the two sessions; the second, at 60 s, starts them.
            Thread.Sleep(45000);
            // At 45 s only the first sweep has run, so the killed agent in session 1 and the new
            // session 3 still have none.
            Assert.Empty(AgentSessions());
            // Waits until 70 s in all, which covers the sweep at 60 s.
            Assert.True(WaitFor(() => AgentSessions().SequenceEqual(new[] { 1, 3 }), 25000), string.Join(",", AgentSessions()));
            service.StopService();
        }

        [Fact]
        public void MaintenanceOffLeavesTimedSweepsIdle()
        {
            Settings("504", false);
            LogOn(1);
            service.StartService();
            Assert.True(WaitFor(() => AgentSessions().SequenceEqual(new[] { 1 }), 5000));
            Agents()[0].Key.Kill();

            object manager = typeof(SAService).GetField("mInstanceManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            // A timed sweep that listed the session would have Run start its agent at once, as
            // mIsFirstRun still holds.
            typeof(InstanceManager).GetMethod("MaintainScreenAgentsInAllOpenSessions", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, new object[] { false });
            Thread.Sleep(1000);
            // With maintenance off the invoked sweep returns at once, so no session is listed and
            // no agent appears.
            Assert.Empty(AgentSessions());
            service.StopService();
        }

        [Fact]
        public void SessionLogonStartsAnAgentAtOnceUnlessOneRuns()
        {
            Settings("508", false);
            service.StartService();
            // Logged on once the first sweep, which would start the agent too, has found no session.
            Thread.Sleep(1000);
            LogOn(1, 2);

            service.SessionChange(SessionChangeReason.SessionLogon, 1);
            Assert.True(WaitFor(() => AgentSessions().SequenceEqual(new[] { 1 }), 3000));
            // A second logon in session 1 must start no further agent, and a lock in session 2
            // must start none at all.
            service.SessionChange(SessionChangeReason.SessionLogon, 1);
            service.SessionChange(SessionChangeReason.SessionLock, 2);
            Thread.Sleep(1000);

            Assert.Equal(new[] { 1 }, AgentSessions());
            // The session id in parentheses is the one passed to SessionChange.
            Assert.Contains("The SaSession process is already running in this session (1).", Log());
            Assert.Contains("Session Lock. [SessionId: 2]", Log());
            service.StopService();
        }

        [Fact]
        public void StopEndsTheAgentsAndFinalizesWithinTheWait()
        {
            LogOn(1, 2);
            service.StartService();
            Assert.True(WaitFor(() => AgentSessions().Length == 2, 5000));

            Stopwatch watch = Stopwatch.StartNew();
            service.StopService();

            // The stop wait is 3000 ms, so 4000 ms leaves room for finalization.
            Assert.True(watch.ElapsedMilliseconds < 4000, watch.ElapsedMilliseconds + " ms");
            Assert.Empty(AgentSessions());
            InstanceManager.WriteLog("Tests", LogLevel.Error, "written after stop");
            // A line written after stop is absent, which shows the file log was finalized.
            Assert.DoesNotContain("written after stop", Log());
        }

        [Fact]
        public void ShutdownFinalizesWithoutWaitingForTheAgents()
        {
            LogOn(1);
            service.StartService();
            Assert.True(WaitFor(() => AgentSessions().Length == 1, 5000));

            service.ShutdownService();

            // Shutdown leaves the agent running yet still finalizes the log, as the next two lines
            // check.
            Assert.Equal(new[] { 1 }, AgentSessions());
            InstanceManager.WriteLog("Tests", LogLevel.Error, "written after shutdown");
            Assert.DoesNotContain("written after shutdown", Log());
        }

        [Fact]
        public void ErrorsGoToTheEventLogThroughTheLogger()
        {
            StringWriter events = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(events);
            Trace.Listeners.Add(listener);
            try
            {
                // Not started: the manager is missing, and the handler logs the failure.
                service.SessionChange(SessionChangeReason.SessionLogon, 1);
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // Trace.WriteLine with a category writes "category: message", so this prefix shows the
            // logger was given the EventLog category.
            Assert.Contains("EventLog: ", events.ToString());
            Assert.Contains("Error ScreenAgentSvc::OnSessionChange: Error while handling session change", events.ToString());
        }

        [Theory]
        [InlineData("<ScreenAgentSvc><Logging FileFilter=\"508\"/></ScreenAgentSvc>", true)]
        [InlineData("<ScreenAgentSvc><Logging/></ScreenAgentSvc>", false)]
        [InlineData("<ScreenAgentSvc/>", false)]
        public void FileLogKeepsTheLevelsOfTheFileFilter(string settings, bool debugKept)
        {
            File.WriteAllText(settingsFile, settings);
            service.StartService();
            InstanceManager.WriteLog("Tests", LogLevel.Debug, "debug line");
            InstanceManager.WriteLog("Tests", LogLevel.Info, "info line");
            service.StopService();

            // A FileFilter of 508 keeps debug lines, while a Logging element without the
            // attribute, or no Logging element at all, drops them; info lines are kept in every
            // case.
            Assert.Equal(debugKept, Log().Contains("Debug Tests debug line"));
            Assert.Contains("Information Tests info line", Log());
        }
    }
}
