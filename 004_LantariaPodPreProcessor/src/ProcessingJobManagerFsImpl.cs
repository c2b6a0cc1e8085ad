using System;
using System.Collections;
using System.IO;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// This class implements IProcessingJobManager interface with file system
	/// based job directories
	/// </summary>
	class ProcessingJobManagerFsImpl : IProcessingJobManager, IProcessingJobDataConsumer
	{
		// Home directory
		private string strHomeDir;
		// Job directories
		private string strInprocessDir;
		private string strFailedDir;
		private string strSuccessDir;

		private ILog logger;

		private ArrayList providerList;
		private ProcessingConfigManager configMgr;

		private JobQueue theJobQueue;

		private object newJobLock =  new Object();

		private TempFileService tmpFileSrvc;

		/// <summary>
		/// Set job resubmission interval
		/// </summary>
		int retrySeconds = 300;

		/// <summary>
		/// Default constructor
		/// </summary>
		public ProcessingJobManagerFsImpl()
		{
			this.providerList = new ArrayList();

			this.theJobQueue = new JobQueue();
		}

		/// <summary>
		/// Set configuration manager
		/// </summary>
		public ProcessingConfigManager ConfigManager
		{
			set
			{
				this.configMgr = value;
			}
		}

		/// <summary>
		/// Set temp file service
		/// </summary>
		public TempFileService TempFileService
		{
			set
			{
				this.tmpFileSrvc = value;
			}
		}

		/// <summary>
		/// Set logger
		/// </summary>
		public ILog Logger
		{
			set
			{
				this.logger = value;
				this.theJobQueue.Logger = value;
			}
		}

		/// <summary>
		/// Set job resubmission interval
		/// </summary>
		public int RetryInterval
		{
			set
			{
				this.retrySeconds = value;
			}
		}

		/// <summary>
		/// Set home directory for job manager storage
		/// </summary>
		public String HomeDirectory
		{
			set
			{
				// Check that the home directory exists, otherwise create it
				this.strHomeDir = value.EndsWith(Path.DirectorySeparatorChar.ToString()) ? value : value + Path.DirectorySeparatorChar;
				DirectoryInfo homeDirInfo = new DirectoryInfo(this.strHomeDir);
				this.strHomeDir = homeDirInfo.FullName;
				if (!Directory.Exists(this.strHomeDir))
				{
					Directory.CreateDirectory(this.strHomeDir);
				}

				this.strInprocessDir = this.strHomeDir + "inprocess";
				this.strFailedDir = this.strHomeDir + "failed";
				this.strSuccessDir = this.strHomeDir + "success";
				logger.Debug("ProcessingJobManagerFsImpl::HomeDirectory_Set(), Directory path: " + this.strHomeDir);
			}
		}

		/// <summary>
		/// Implementation IProcessingJobManager interface
		/// </summary>
		public void Startup()
		{
			Initialize();

			// Load pending processing jobs
			ProcessingJob[] pendingJobs = GetPendingJobs();
			for (int i = 0; i < pendingJobs.Length; i++)
			{
				this.theJobQueue.Enqueue(pendingJobs[i]);
			}

			// Start processing job data providers
			StartProviders();
		}

		/// <summary>
		/// Shutdown processing job manager
		/// </summary>
		public void Shutdown()
		{
			// Shutdown data providers
			for (int i = 0; i < this.providerList.Count; i++)
			{
				((IProcessingJobDataProvider)this.providerList[i]).Shutdown();
			}
		}

		/// <summary>
		/// Retrieve next job
		/// </summary>
		/// <returns>next job from the queue</returns>
		public ProcessingJob GetNextJob()
		{
			return this.theJobQueue.Dequeue();
		}

		/// <summary>
		/// Get number of more jobs in the queue
		/// </summary>
		public int JobCount
		{
			get
			{
				return this.theJobQueue.Count;
			}
		}

		/// <summary>
		/// Persist job information in the file system
		/// </summary>
		/// <param name="job"></param>
		public void PersistJob(ProcessingJob job)
		{
			this.WriteJobInfoFile(job.JobId, job.ConfigName, job.Serialize());
		}

		/// <summary>
		/// Handle end of job processing
		/// </summary>
		/// <param name="job">job</param>
		public void ProcessingFinished(ProcessingJob job)
		{
			ProcessingConfig appConfig = this.configMgr.GetProcessingConfig(job.ConfigName);
			if (appConfig == null)
			{
				this.logger.Error("JobManager::ProcessingFinished, configuration for app "
					+ job.ConfigName + " not found!");
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			}

			IList postProcessors = appConfig.PostProcessors;		
			if (postProcessors != null)
			{
				try
				{
					for (int i = 0; i < postProcessors.Count; i++)
					{
						IProcessor pp = (IProcessor)postProcessors[i];
						pp.Process(job);
					}
				}
				catch (Exception e)
				{
					logger.Error("ProcessingJobManagerFsImpl::ProcessingFinished, caught exception performing "
						+ "postprocessing job! Failing.", e);

					job.Status = ProcessingJob.JobStatus.FAILURE;
				}
			}		

			if (job.Status == ProcessingJob.JobStatus.SUCCESS)
			{
				this.MoveToSuccess(job);
				this.tmpFileSrvc.DeleteTempFiles(job.JobId, job.ConfigName);

				TimeSpan ts = DateTime.Now - (DateTime)job.GetObjectProperty("StartTime");
				this.logger.Info("JobManager::ProcessingFinished, Job: " + job.JobId + ", application ID: "
					+ job.ConfigName + " moved to success folder!. Processing time (s): "
					+ (int)ts.TotalSeconds + "." + ts.Milliseconds);
			}
			else if (job.Status == ProcessingJob.JobStatus.FAILURE)
			{
				this.MoveToFailed(job);
				this.tmpFileSrvc.DeleteTempFiles(job.JobId, job.ConfigName);
				this.logger.Warn("JobManager::ProcessingFinished, Job: " + job.JobId + ", application ID: "
					+ job.ConfigName + " moved to failed folder!");
			}
			else if (job.Status == ProcessingJob.JobStatus.RETRY_LATER)
			{
				if (job.MaxRetries != ProcessingJob.RETRIES_UNLIMITED
					&& job.RetryCount >= job.MaxRetries)
				{
					job.Status = ProcessingJob.JobStatus.FAILURE;

					this.MoveToFailed(job);
					this.tmpFileSrvc.DeleteTempFiles(job.JobId, job.ConfigName);
					this.logger.Warn("JobManager::ProcessingFinished, Job " + job.JobId + "/"
						+ job.ConfigName + " has reached its maximum amount of allowed retries! ("
						+ job.MaxRetries + ") . Moved to failed folder!");
				}
				else
				{
					DateTime retryDateTime = DateTime.Now.AddSeconds(retrySeconds);
					job.RetryTicksTimestamp = retryDateTime.Ticks;
					this.logger.Info("JobManager::ProcessingFinished, Will retry Job: " + job.JobId +
						" application ID: " + job.ConfigName + " at " + retryDateTime + "! Retry number: "
						+ (++job.RetryCount) + ". Max retries: "
						+ (job.MaxRetries != ProcessingJob.RETRIES_UNLIMITED ?
							"" + job.MaxRetries : "unlimited"));

					this.theJobQueue.Enqueue(job);
				}
			}
			else if (job.Status == ProcessingJob.JobStatus.UPDATE_REQUIRED)
			{

				int newVersion = this.configMgr.UpdateProcessingConfig(job.ConfigName);
				this.configMgr.FormInstaller.updateFormConfig(job.ConfigName, job);
				job.SetProperty("version", newVersion.ToString());
				job.Status = ProcessingJob.JobStatus.RETRY_LATER;
				job.RetryTicksTimestamp = DateTime.Now.Ticks;
				this.logger.Info("JobManager::ProcessingFinished, Will retry Job: " + job.JobId + " application ID: "
								 + job.ConfigName + " immediately");
				this.theJobQueue.Enqueue(job);
			}
		}



		/// <summary>
		/// Implement IProcessingJobDataConsumer
		/// </summary>
		/// <param name="br">BinaryReader object</param>
		/// <param name="configName">configuration name</param>
		/// <param name="originalFileName">original input file path</param>
		public void OnProcessingJobDataAvailable(BinaryReader br, string configName, string originalFileName)
		{

			// Create new job
			int jobId = this.NewJobId();

			// Look up job properties
			ProcessingConfig appConfig = this.configMgr.GetProcessingConfig(configName);

			ProcessingJob job = new ProcessingJob(jobId, configName, logger);



			job.Properties = new Hashtable(appConfig.Properties);

			// Persist job info and job data 
			string jobDataFile = this.CreateJobDataFile(jobId, configName, br);
			job.JobDataFile = jobDataFile;

			job.InputFilePath = originalFileName;

			this.PersistJob(job);

			// Add job to the queue
			this.theJobQueue.Enqueue(job);

			

		}

		/// <summary>
		/// Get list of written jobs
		/// </summary>
		/// <returns></returns>
		private ProcessingJob[] GetPendingJobs()
		{
			ArrayList pendingJobs = new ArrayList();

			// Read list of pji files in inprocess directory, each one will 
			// represent a pending job
			DirectoryInfo dirInfo = new DirectoryInfo(this.strInprocessDir);
			FileInfo[] fileInfoList = dirInfo.GetFiles("*.pji");
			for (int i = 0; i < fileInfoList.Length; i++)
			{
				string jobInfoFilePath = fileInfoList[i].FullName;
				try
				{
					// Load processing job info
					ProcessingJob job = new ProcessingJob(ReadJobInfoFile(jobInfoFilePath), logger);

					// Lookup processing configuration for this job,
					// it may have changed since last
					ProcessingConfig config = this.configMgr.GetProcessingConfig(job.ConfigName);
					if (config == null)
					{
						this.logger.Warn("ProcessingJobManagerFsImpl::GetPendingJobs(), unable to load job with jobid: " + job.JobId
							+ ", since the form '" + job.ConfigName + "' could not be found.");
						continue;
					}
					job.OverrideProperties(config.Properties);

					this.logger.Debug("ProcessingJobManagerFsImpl::GetPendingJobs(), Found a pending job, jobId: " + job.JobId
						+ ", cfgName: " + job.ConfigName);

					// Verify that job data exists
					if (File.Exists(job.JobDataFile))
					{
						this.logger.Debug("ProcessingJobManagerFsImpl::GetPendingJobs(), and jobDataFile: " + job.JobDataFile);
					}
					else
					{
						this.logger.Error("ProcessingJobManagerFsImpl::GetPendingJobs(), but Non-Existent jobDataFile: "
							+ job.JobDataFile + "!");
						continue;
					}

					pendingJobs.Add(job);
				}
				catch (Exception e)
				{
					this.logger.Error("ProcessingJobManagerFsImpl::GetPendingJobs(), Caught exception while loading job from file '"
						+ jobInfoFilePath + "'. Will move to failed folder.", e);
					try
					{
						File.Move(jobInfoFilePath, this.strFailedDir + Path.DirectorySeparatorChar + fileInfoList[i].Name);
					}
					catch (Exception e2)
					{
						this.logger.Error("ProcessingJobManagerFsImpl::GetPendingJobs(), Can not move job to failed folder: "
							+ jobInfoFilePath, e2);
					}
				}
			}

			return (ProcessingJob[])pendingJobs.ToArray(typeof(ProcessingJob));
		}

		/// <summary>
		/// Start processing job data providers
		/// </summary>
		private void StartProviders()
		{
			// Retrieve application configuration
			ProcessingConfig[] appCfgArr = this.configMgr.GetProcessingConfigs();

			// Start application data providers
			for (int i = 0; i < appCfgArr.Length; i++)
			{
				IList applProviders = appCfgArr[i].Providers;
				for (int j = 0; j < applProviders.Count; j++)
				{
					IProcessingJobDataProvider provider = (IProcessingJobDataProvider)applProviders[j];
					this.providerList.Add(provider);
					provider.SetProcessingJobDataConsumer(this);
					provider.SetConfigName(appCfgArr[i].Name);
					provider.Startup();
				}
			}
		}

		/// <summary>
		/// Move job and data files to success folder
		/// </summary>
		/// <param name="job">job</param>
		private void MoveToSuccess(ProcessingJob job)
		{
			string jobInfoFile = this.GetJobInfoFileName(job.JobId, job.ConfigName);
			try
			{
				File.Move(jobInfoFile, this.GetJobInfoFileName(job.JobId, job.ConfigName, this.strSuccessDir));
			}
			catch (Exception e)
			{
				this.logger.Error("ProcessingJobManagerFsImpl::MoveToSuccess, Can not move job to success folder: "
					+ jobInfoFile, e);
			}

			string jobDataFile = this.GetJobDataFileName(job.JobId, job.ConfigName);
			try
			{
				File.Move(jobDataFile, this.GetJobDataFileName(job.JobId, job.ConfigName, this.strSuccessDir));
			}
			catch (Exception e)
			{
				this.logger.Error("ProcessingJobManagerFsImpl::MoveToSuccess, Can not move job to success folder: "
					+ jobDataFile, e);
			}
		}

		/// <summary>
		/// Move job and data files to failed folder
		/// </summary>
		/// <param name="job">job</param>
		private void MoveToFailed(ProcessingJob job)
		{
			string jobInfoFile = this.GetJobInfoFileName(job.JobId, job.ConfigName);
			try
			{
				File.Move(jobInfoFile, this.GetJobInfoFileName(job.JobId, job.ConfigName, this.strFailedDir));
			}
			catch (Exception e)
			{
				this.logger.Error("ProcessingJobManagerFsImpl::MoveToSuccess, Can not move job to failed folder: "
					+ jobInfoFile, e);
			}

			string jobDataFile = this.GetJobDataFileName(job.JobId, job.ConfigName);
			try
			{
				File.Move(jobDataFile, this.GetJobDataFileName(job.JobId, job.ConfigName, this.strFailedDir));
			}
			catch (Exception e)
			{
				this.logger.Error("ProcessingJobManagerFsImpl::MoveToSuccess, Can not move job to failed folder: "
					+ jobDataFile, e);
			}
		}

		/// <summary>
		/// Create data file for specified job
		/// </summary>
		/// <param name="jobId">unique job id</param>
		/// <param name="configName">job configuration name</param>
		/// <param name="br">BinaryReader containing job data</param>
		/// <returns></returns>
		private string CreateJobDataFile(int jobId, string configName, BinaryReader br)
		{
			string outFile = GetJobDataFileName(jobId, configName);
			try
			{
				byte[] bufIn = new byte[1024];
				using (BinaryWriter bw = new BinaryWriter(new FileStream(outFile, FileMode.CreateNew)))
				{
					int readBytes;
					while ((readBytes = br.Read(bufIn, 0, bufIn.Length)) != 0)
					{
						bw.Write(bufIn, 0, readBytes);
					}
				}
			}
			catch (Exception e)
			{
				logger.Fatal("ProcessingJobManagerFsImpl::CreateJobDataFile(), Can not create job data file: " + outFile, e);
				// no job is made: the provider keeps the data and offers it again
				throw;
			}
			return outFile;
		}

		/// <summary>
		/// Write job info file
		/// </summary>
		/// <param name="jobId">unique job id</param>
		/// <param name="configName">job configuration name</param>
		/// <param name="serializedJob">serialized job info</param>
		private void WriteJobInfoFile(int jobId, string configName, string serializedJob)
		{
			string outFile = GetJobInfoFileName(jobId, configName);
			try
			{
				using (StreamWriter sw = new StreamWriter(outFile, false))
				{
					sw.WriteLine(serializedJob);
				}
			}
			catch (Exception e)
			{
				logger.Fatal("ProcessingJobManagerFsImpl::WriteJobInfoFile(), Can not write job info file: "
					+ outFile, e);
			}
		}

		/// <summary>
		/// Read job info file
		/// </summary>
		/// <param name="jobId">unique job id</param>
		/// <param name="configName">job configuration name</param>
		/// <returns>serialized job info</returns>
		private string ReadJobInfoFile(int jobId, string configName)
		{
			string jobInfoFile = GetJobInfoFileName(jobId, configName);
			return ReadJobInfoFile(jobInfoFile);
		}

		/// <summary>
		/// Read job info file
		/// </summary>
		/// <param name="strJobInfoFile">job info file path</param>
		/// <returns>serialized job info</returns>
		private string ReadJobInfoFile(string strJobInfoFile)
		{
			string serializedJob = null;
			try
			{
				using (StreamReader sr = new StreamReader(strJobInfoFile))
				{
					serializedJob = sr.ReadLine();
				}
			}
			catch (Exception e)
			{
				logger.Fatal("ProcessingJobManagerFsImpl::ReadJobInfoFile(), Can not read job info file: "
					+ strJobInfoFile, e);
			}
			return serializedJob;
		}

		/// <summary>
		/// Create new job id
		/// </summary>
		/// <returns>new job ID</returns>
		private int NewJobId()
		{
			string jidFile = strHomeDir + "jid";
			int nextId = -1;
			// Single thread access
			lock (this.newJobLock)
			{
				try
				{
					using (StreamReader sr = new StreamReader(jidFile))
					{
						string strLine = sr.ReadLine();
						if (strLine != null)
						{
							nextId = Int32.Parse(strLine);
						}
					}
				}
				catch (Exception e)
				{
					logger.Fatal("ProcessingJobManagerFsImpl::NewJobId(), Can not read jid-file: " + jidFile, e);
				}
				if (nextId != -1)
				{
					try
					{
						using (StreamWriter sw = new StreamWriter(jidFile, false))
						{
							sw.Write("" + (nextId + 1));
						}
					}
					catch (Exception e)
					{
						logger.Fatal("ProcessingJobManagerFsImpl::NewJobId(), Can not write jid-file: " + jidFile, e);
					}
				}

				return nextId;
			}
		}

		/// <summary>
		/// Initialize job manager directories
		/// </summary>
		private void Initialize()
		{
			Directory.CreateDirectory(this.strInprocessDir);
			Directory.CreateDirectory(this.strFailedDir);
			Directory.CreateDirectory(this.strSuccessDir);

			CreateJidFile();
		}

		/// <summary>
		/// Create file to keep track of last used job id
		/// </summary>
		private void CreateJidFile()
		{
			string jidFile = this.strHomeDir + "jid";

			if (!File.Exists(jidFile))
			{
				using (StreamWriter sw = new StreamWriter(jidFile))
				{
					sw.Write("1");
				}
			}
		}

		/// <summary>
		/// Return fully qualified job data file name in processing directory
		/// </summary>
		/// <param name="jobId">unique job id</param>
		/// <param name="configName">job configuration name</param>
		/// <returns>Fully qualified job data file name</returns>
		private string GetJobDataFileName(int jobId, string configName)
		{
			return this.GetJobDataFileName(jobId, configName, this.strInprocessDir);
		}

		/// <summary>
		/// Return fully qualified job info file name in processing directory
		/// </summary>
		/// <param name="jobId">unique job id</param>
		/// <param name="configName">job configuration name</param>
		/// <returns>Fully qualified job info file name</returns>
		private string GetJobInfoFileName(int jobId, string configName)
		{
			return this.GetJobInfoFileName(jobId, configName, this.strInprocessDir);
		}

		/// <summary>
		/// Return fully qualified job data file name in specified directory
		/// </summary>
		/// <param name="jobId"></param>
		/// <param name="strDirectory"></param>
		/// <returns>Fully qualified job data file name</returns>
		private string GetJobDataFileName(int jobId, string configName, string strDirectory)
		{
			return strDirectory + Path.DirectorySeparatorChar + jobId + "_" + configName + ".pjd";
		}

		/// <summary>
		/// Return fully qualified job info file name in specified directory
		/// </summary>
		/// <param name="jobId"></param>
		/// <param name="strDirectory"></param>
		/// <returns>Fully qualified job info file name</returns>
		private string GetJobInfoFileName(int jobId, string configName, string strDirectory)
		{
			return strDirectory + Path.DirectorySeparatorChar + jobId + "_" + configName + ".pji";
		}
	}
}
