/*
 * Registers the VCAgent service with the installer tools. The process installer runs it under the
 * LocalSystem account, and the service installer names it and sets it to start automatically.
 */
#region // Includes
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ServiceProcess;
using System.Configuration.Install;
#endregion
namespace VCAgent
{
    /// <summary>
    /// RunInstaller(true) lets the installer tools find this class and run it.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {

        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        private IContainer components = null;

        public ProjectInstaller()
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
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // serviceProcessInstaller1
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // serviceInstaller1
            this.serviceInstaller1.ServiceName = "VCAgent";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // ProjectInstaller
            this.Installers.AddRange(new Installer[]{ this.serviceProcessInstaller1, this.serviceInstaller1});
        }

    }
}
// EOF
