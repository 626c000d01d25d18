/*
 * Registers the service at install time: the RunInstaller attribute exposes this installer, which
 * configures a LocalSystem account, automatic start and a dependency on TermService, under the
 * service name SAService uses.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Security.Principal;

namespace ScreenAgentSvc
{
    [RunInstaller(true)]
    public class SAServiceInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both installers must be added to Installers for these settings to be applied.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();

            // ServiceProcessInstaller
            //
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;

            // ServiceInstaller
            //
            this.serviceInstaller.DisplayName = "Contoso ScreenAgent";
            this.serviceInstaller.ServiceName = "ScreenAgentService";
            this.serviceInstaller.ServicesDependedOn = new string[] { "TermService" };
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;
            this.serviceInstaller.AfterInstall += new InstallEventHandler(serviceInstaller_AfterInstall);

            // Installers
            //
            this.Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});
        }
        public SAServiceInstaller()
        {
            InitializeComponent();
        }

        private void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }
    }
}
