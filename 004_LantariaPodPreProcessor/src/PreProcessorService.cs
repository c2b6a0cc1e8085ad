using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using log4net;
using System.Timers;

namespace Lantaria.Pod.PreProcessor
{
	// Service class
	internal class PreProcessorService : System.ServiceProcess.ServiceBase
	{
		private ProcessingDirector pd;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public PreProcessorService()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		} // PreProcessorService

		// Process Start/Stop-execution of service ...
		protected override void OnStart(string[] args)
		{
			try 
			{
				if( System.Environment.GetEnvironmentVariable( "USERNAME", EnvironmentVariableTarget.Process ) == null )
				{
					string username = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
					System.Environment.SetEnvironmentVariable( "USERNAME", username, EnvironmentVariableTarget.Process );
				}
				pd = ProcessingDirector.InitApplication();
				ProcessingDirector.Startup( pd );
				this.LogInfo("PreProcessorService::OnStart(), PreProcessorService has started successfully!");
			} 
			catch (Exception e) 
			{
				LogFatal("PreProcessorService::OnStart(), PreProcessorService is unable to start!", e);
				throw e;
			}
		} // OnStart

		protected override void OnStop()
		{
			try 
			{
				pd.Shutdown();
				this.LogInfo("PreProcessorService::OnStop(), PreProcessorService has been shut down!");
			} 
			catch (Exception e) 
			{
				LogFatal("PreProcessorService::OnStop(), Unhandled exception!", e);
				throw e;
			}
		} // OnStop

		// Common logger for PreProcessorService-class
		private void LogFatal(string strMsg, Exception e)
		{
			ILog log = LogManager.GetLogger("PreProcessorService");
			log.Fatal(strMsg,e);
		} // LogFatal

		private void LogInfo(string strMsg)
		{
			ILog log = LogManager.GetLogger("PreProcessorService");
			log.Info(strMsg);
		} // LogInfo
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
			// 
			// NOTE! The values of these properties MUST be the same as those in 
			// ProjectInstaller.PreProcessorServiceInstaller. 
			// 
			this.AutoLog = false;
			this.ServiceName = "Evmetix Live Forms PrintProcessor";
		}
		#endregion
	} // PreProcessorService
	
} // namespace
