/*
 * Hosts the screen-agent instance manager as a Windows service: OnStart builds an InstanceManager,
 * hands it an unsignalled AutoResetEvent, and runs its Run method on a separate thread. OnStop
 * asks the manager to stop all screen agents and then finalize, while OnShutdown only finalizes.
 * Both then wait up to FinalizationTimeout for that event and abort the thread if it is not
 * signalled. Session-change notifications are forwarded to the manager, and every handler logs
 * through the static InstanceManager.WriteLog.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using SAInstanceManager;

namespace ScreenAgentSvc
{
    public class SAService : ServiceBase
    {
        /// <summary>
        /// Milliseconds passed to WaitOne, so OnStop and OnShutdown wait at most 4 seconds for
        /// finalization before aborting the manager thread.
        /// </summary>
        private const int FinalizationTimeout = 4000;

        public SAService()
        {
            this.CanStop = true;
            this.CanShutdown = true;
            // Without this flag the Service Control Manager does not deliver session events, so
            // OnSessionChange would never run.
            this.CanHandleSessionChangeEvent = true;
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                InstanceManager.WriteLog("ScreenAgentSvc::OnStart", LogLevel.Info, "Going to start ScreenAgent service...");

                // Created before the manager so the same handle can be given to
                // InitializeInstanceManager and later waited on in OnStop and OnShutdown.
                mInstanceManagerFinalizedEvent = new AutoResetEvent(false);
                mInstanceManager = new InstanceManager();
                mInstanceManager.InitializeInstanceManager(mInstanceManagerFinalizedEvent);
                // Run executes on its own thread so OnStart can return to the Service Control
                // Manager while the manager keeps working.
                mInstanceManagerThread = new Thread(mInstanceManager.Run);
                mInstanceManagerThread.Start();

                InstanceManager.WriteLog("ScreenAgentSvc::OnStart", LogLevel.Success, "ScreenAgent service was started successfully.");
            }
            catch (Exception e)
            {
                InstanceManager.WriteLog("ScreenAgentSvc::OnStart", LogLevel.Error, String.Format("Failed to start ScreenAgent service (Exception: {0}).", e.Message), LogCategory.Notification);
                // Re-throwing exception cause Service Control Manager to report that the ScreenAgent service failed to start
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                InstanceManager.WriteLog("ScreenAgentSvc::OnStop", LogLevel.Info, "Going to stop ScreenAgent service...");

                // Agents are stopped before finalization begins; if OnStart never succeeded these
                // fields are null, and the resulting exception is logged and rethrown.
                mInstanceManager.StopAllScreenAgents();
                mInstanceManager.FinalizeInstanceManager();
                if (!mInstanceManagerFinalizedEvent.WaitOne(FinalizationTimeout))
                {
                    mInstanceManagerThread.Abort();
                }

                InstanceManager.WriteLog("ScreenAgentSvc::OnStop", LogLevel.Success, "ScreenAgent service was stopped successfully.");
            }
            catch (Exception e)
            {
                InstanceManager.WriteLog("ScreenAgentSvc::OnStop", LogLevel.Error, String.Format("Failed to stop ScreenAgent service (Exception: {0}).", e.Message), LogCategory.Notification);
                // Re-throwing exception cause Service Control Manager to report that the ScreenAgent service failed to stop
                throw;
            }
        }

        protected override void OnShutdown()
        {
            try
            {
                InstanceManager.WriteLog("ScreenAgentSvc::OnShutdown", LogLevel.Info, "Going to stop ScreenAgent service...");

                // Reason for not calling InstanceManager.StopAllScreenAgents() is that we don't want to wait for 
                // children processes (ScreenAgent.exe) to exit; in this case ScreenAgent.exe might not have enough 
                // time to exit gracefully (ScreenAgent.Exit() function might be called after the computer is shutdown)
                mInstanceManager.FinalizeInstanceManager();
                // Same bounded wait as OnStop, but a failure anywhere in OnShutdown is only
                // logged, not rethrown.
                if (!mInstanceManagerFinalizedEvent.WaitOne(FinalizationTimeout))
                {
                    mInstanceManagerThread.Abort();
                }

                InstanceManager.WriteLog("ScreenAgentSvc::OnShutdown", LogLevel.Success, "ScreenAgent service is terminating because of a system shutdown.", LogCategory.Notification);
            }
            catch (Exception e)
            {
                InstanceManager.WriteLog("ScreenAgentSvc::OnShutdown", LogLevel.Error, String.Format("Failed to stop ScreenAgent service (Exception: {0}).", e.Message), LogCategory.Notification);
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                // Any exception from the manager is logged with the change reason and swallowed,
                // so a failed session event does not propagate out of OnSessionChange.
                mInstanceManager.OnSessionChange(changeDescription);
            }
            catch (Exception e)
            {
                InstanceManager.WriteLog("ScreenAgentSvc::OnSessionChange", LogLevel.Error, String.Format("Error while handling session change (Change Reason: {0}, Exception: {1}).", changeDescription.Reason, e.Message), LogCategory.Notification);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Must match the ServiceName set by SAServiceInstaller, which registers the service under
        /// the same name.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "ScreenAgentService";
        }

        private InstanceManager mInstanceManager;
        private Thread mInstanceManagerThread;
        private EventWaitHandle mInstanceManagerFinalizedEvent;
        private System.ComponentModel.IContainer components;
    }
}
