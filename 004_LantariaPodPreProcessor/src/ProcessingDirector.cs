/*
 * Runs the service: builds the director from the application's Spring context, then starts a
 * "proc" thread that takes jobs from the job manager. Each job is passed through the processors of
 * its configuration. Run loops while fRun is set, and RunJobProcesses persists the job after every
 * processor and reports the outcome to the job manager. Shutdown clears fRun, interrupts the
 * thread until it ends, then shuts down the job manager. The TRACE define keeps the Trace call in
 * err compiled in.
 */
#define TRACE
using System;
using System.Threading;
using System.Collections;
using System.ServiceProcess;
using System.IO;

using System.Windows.Forms;
using System.Diagnostics;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// So executes some magic processing of print-jobs, with the help of configured
	/// job providers, processors and post-processors.
	/// </summary>
	internal partial class ProcessingDirector
	{
		private log4net.ILog logger;
		private Thread processorThread;
		private bool fRun;
		private IProcessingJobManager jobManager;
		private ProcessingConfigManager cfgManager;
		private RemoteListener remoteListener;

		public RemoteListener RemoteListener
		{
			set { remoteListener = value; }
		}

		public IProcessingJobManager JobManager
		{
			set { jobManager = value; }
		}

		public ProcessingConfigManager ConfigManager
		{
			get { return cfgManager; }
			set { cfgManager = value; }
		}

		public log4net.ILog Logger
		{
			get { return logger; }
			set { logger = value; }
		}

		public static ProcessingDirector InitApplication()
		{
			// The thread is named only if it has no name yet, since a thread's name can be set
			// just once.
			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = "main";
			}

			// Relative paths in the log4net and Spring configuration then resolve against the
			// executable's folder, whatever the starting directory was.
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            log4net.Config.XmlConfigurator.Configure();

			Spring.Context.IApplicationContext ctx = Spring.Context.Support.ContextRegistry.GetContext();
			return (ProcessingDirector)ctx.GetObject("director");
		}

		private static void Main(string[] args)
		{
			if (args != null && args.Length > 0 && args[0].ToLower().IndexOf("standalone") != -1)
			{
				// Run as console application; the main thread stays, so a reload (which stops every
				// other foreground thread for a moment) doesn't end the process
				Startup(null);
				Thread.Sleep(Timeout.Infinite);
			}
			else
			{
				// Run as Windows NT Service
				ServiceBase.Run(new PreProcessorService());
			}
		}

		private void MyStartup()
		{
			// fRun must be set before the thread starts; otherwise Run would see false and exit at
			// once.
			fRun = true;
			jobManager.Startup();
			if (remoteListener != null && !remoteListener.IsStarted)
			{
				remoteListener.StartUp();
			}

			processorThread = new Thread(new ThreadStart(this.Run));
			processorThread.Name = "proc";
			processorThread.Start();
			logger.Debug("ProcessingDirector::Startup(), Processing thread started!");
		}

		public void Shutdown()
		{
			// fRun is cleared first so that Run and RunJobProcesses stop after their current step.
			fRun = false;
			if (processorThread != null)
			{
				// An interrupt takes effect only when the thread blocks; until then it stays
				// pending. Repeating it every second catches a thread that absorbed one interrupt
				// and blocked again.
				processorThread.Interrupt();
				while (!processorThread.Join(1000)) processorThread.Interrupt();
			}
			logger.Debug("ProcessingDirector::Shutdown(), Processing thread shut down!");

			// The job manager is shut down only after the processing thread has ended, so no job
			// is part-way through its processors.
			jobManager.Shutdown();
			logger.Debug("ProcessingDirector::Shutdown(), Job Manager shut down!");
		}
		
		private void Run()
		{
			while (fRun)
			{
				ProcessingJob job = jobManager.GetNextJob();
				if (job != null) 
				{
					logger.Info("ProcessingDirector::Run(), Got a new job with id " + job.JobId +
						" (" + jobManager.JobCount + " jobs in queue).");
					RunJobProcesses(job);
				}
				else
				{
					// A null job just sends the loop back to check fRun.
					logger.Debug("ProcessingDirector::Run(), Got a null job. We are probably shutting down. fRun: " + fRun);
				}
			}
		}

		private void RunJobProcesses(object aJob)
		{
			ProcessingJob job = (ProcessingJob)aJob;
			try
			{
				// For an unknown config name, GetProcessingConfig returns null. The resulting
				// exception ends in the catch below, and the job becomes a FAILURE.
				IList processors = cfgManager.GetProcessingConfig(job.ConfigName).Processors;
				for (int i = 0; i < processors.Count; i++)
				{
					IProcessor p = (IProcessor)processors[i];					
					p.Process(job);
					// During shutdown the job has been persisted at this point, but
					// ProcessingFinished is not called for it.
					jobManager.PersistJob(job);
					// Save job regardless of status.
					if (!fRun)
					{
						// Discontinue job.
						return;
					}
					// A processor that leaves FAILURE, RETRY_LATER or UPDATE_REQUIRED stops the
					// chain. NEW or SUCCESS goes on to the next processor.
					if (job.Status == ProcessingJob.JobStatus.FAILURE ||
						job.Status == ProcessingJob.JobStatus.RETRY_LATER ||
						job.Status == ProcessingJob.JobStatus.UPDATE_REQUIRED)
					{
						break;
					}
				}
				// A job that every processor left as NEW counts as SUCCESS; for example, a config
				// with no processors finishes its jobs as SUCCESS.
				job.Status = (job.Status == ProcessingJob.JobStatus.NEW) ? ProcessingJob.JobStatus.SUCCESS : job.Status;
				jobManager.ProcessingFinished(job);
			}
			catch (Exception e)
			{
				// Deny processing doomed job again...
				logger.Error("ProcessingDirector::Run, Exception while processing job: "
					+ job.JobId + " in configuration " + job.ConfigName, e);
				// The exception text is kept as the job's status message.
				job.Status = ProcessingJob.JobStatus.FAILURE;
				job.StatusMessage = e.ToString();
				jobManager.ProcessingFinished(job);
			}
		}

		private static void err(string str)
		{
			// Trace.WriteLine is conditional on TRACE, which the define at the start of the file
			// turns on.
			Trace.WriteLine(DateTime.Now + " ERROR " + str);
		}

        private void msgbox(string str)
        {
            MessageBox.Show(str, "Message", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }        
    }
}
