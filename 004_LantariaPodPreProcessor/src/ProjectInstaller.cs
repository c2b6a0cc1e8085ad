/*
 * Registers the service to run as LocalSystem with automatic start, and keeps the installed copy
 * from running during changes. Install and Uninstall stop a running instance first, and Commit
 * starts it once installation is committed. Every step looks the service up by the ServiceName set
 * in InitializeComponent, which matches the name PreProcessorService gives itself.
 */
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Summary description for ProjectInstaller.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller PreProcessorServiceInstaller;

		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}
		public override void Install(IDictionary stateSaver)
		{
			Context.LogMessage("Checking and stopping service..");
			// Check if the PreProcessorService service is installed - if it is - stop it
			ServiceController service = new ServiceController(PreProcessorServiceInstaller.ServiceName);
			// ServiceExists is checked first because reading Status for a service that is not
			// installed throws InvalidOperationException; the && skips the Status read in that
			// case.
			if (this.ServiceExists(PreProcessorServiceInstaller.ServiceName) 
				&& (service.Status == ServiceControllerStatus.Running))
				service.Stop();
			// Unlike Uninstall, Install does not wait for the Stopped state before continuing to
			// base.Install.
			service.Close();

			base.Install(stateSaver);
		}
		public override void Uninstall(IDictionary savedState)
		{
			ServiceController service = new ServiceController(PreProcessorServiceInstaller.ServiceName);
			Context.LogMessage("Stopping service..");
			if (this.ServiceExists(PreProcessorServiceInstaller.ServiceName)
				&& (service.Status == ServiceControllerStatus.Running) )
			{
				service.Stop();
				// Blocks until the service reports Stopped, with no timeout, so base.Uninstall
				// only runs once it is down.
				service.WaitForStatus(ServiceControllerStatus.Stopped);
				service.Close();
			}

			base.Uninstall(savedState);
		}
		public override void Commit(IDictionary savedState)
		{
			ServiceController service = new ServiceController(PreProcessorServiceInstaller.ServiceName);
            
			// Starts the service only if it exists and is Stopped; a service that is already
			// running is not restarted.
			if (this.ServiceExists(PreProcessorServiceInstaller.ServiceName)
				&& (service.Status == ServiceControllerStatus.Stopped) )
				service.Start();
			service.Close();

			base.Commit(savedState);
		}

		private bool ServiceExists(string serviceName)
		{
			ServiceController [] scServices;
			// Scans every installed service with an exact, case-sensitive name comparison; a match
			// is logged to the install context.
			scServices = ServiceController.GetServices();
            
			foreach (ServiceController scTemp in scServices)
				if (scTemp.ServiceName == serviceName)
				{
					Context.LogMessage(serviceName + " service is installed");
					return true;
				}

			return false;
		}

		private void PreProcessorService_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{

		}

		private void PreProcessorService_BeforeInstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{

		}

		private void PreProcessorService_AfterUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{

		}

		private void PreProcessorService_BeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
		{

		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new ServiceProcessInstaller();
			this.PreProcessorServiceInstaller = new ServiceInstaller();
			
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			this.PreProcessorServiceInstaller.Description = "Manages and pre-processes printing of documents with Evmetix functionality";
			this.PreProcessorServiceInstaller.DisplayName="Evmetix Live Forms PrintProcessor";
			this.PreProcessorServiceInstaller.ServiceName="Evmetix Live Forms PrintProcessor";
			this.PreProcessorServiceInstaller.StartType=System.ServiceProcess.ServiceStartMode.Automatic;
			
			this.Installers.AddRange(new Installer[] {this.serviceProcessInstaller1, this.PreProcessorServiceInstaller});
		}
		#endregion
	}
}
