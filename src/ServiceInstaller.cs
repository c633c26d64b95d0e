/*
 * Registers the program as a Windows service that starts automatically and runs as LocalSystem;
 * the constructor builds both installers and adds them to Installers for the install tool to run.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace ROAM_WebDAV_Outlook
{
    [RunInstaller(true)]
    public class ServiceInstaller : System.Configuration.Install.Installer
    {
        private IContainer components;

        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private ServiceProcessInstaller serviceProcessInstaller;

        public ServiceInstaller()
        {
            InitializeComponent();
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
        /// Username and Password stay null because the LocalSystem account needs no credentials.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "ROAM WebDAV Outlook";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = default(string);
            this.serviceProcessInstaller.Username = default(string);

            this.Installers.AddRange(new Installer[] {
				this.serviceInstaller1,
				this.serviceProcessInstaller});
        }
    }
}
