/*
 * Registers the service with the installer. It runs under the LocalSystem account and starts
 * automatically, with the name "Tallavel Agent Shell Service" that AgentServiceRestartJob looks
 * up.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Tallavel.AgentShellService
{
    /// <summary>
    /// The installer class that handles the installation of this service
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Releases the designer container when disposing, then the base installer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
        this.serviceProcessInstaller1 = new ServiceProcessInstaller();
        this.serviceInstaller1 = new ServiceInstaller();
        // 
        // serviceProcessInstaller1
        // 
        this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
        this.serviceProcessInstaller1.Password = null;
        this.serviceProcessInstaller1.Username = null;
        // 
        // serviceInstaller1
        // 
        this.serviceInstaller1.ServiceName = "Tallavel Agent Shell Service";
        this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
        // 
        // ProjectInstaller
        // 
        this.Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }

        /// <summary>
        /// Never assigned in InitializeComponent, so Dispose finds it null.
        /// </summary>
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        #endregion
    }
}
