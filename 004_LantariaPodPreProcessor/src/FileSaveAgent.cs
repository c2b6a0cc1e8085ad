/*
 * Copies the file named by the job's FileToSave property to a destination path and overwrites any
 * existing file there; a failed copy marks the job RETRY_LATER instead of throwing.
 */
using System;
using System.IO;
using log4net;


namespace Lantaria.Pod.PreProcessor
{

	/// <summary>
	/// Summary description for FileSaveAgent.
	/// </summary>
	internal class FileSaveAgent : IProcessor
	{
		private ILog logger;
		private string destinationDir;

		public FileSaveAgent()
		{
		}


		public ILog Logger
		{
			set { logger = value; }
		}

		public string DestinationDir
		{
			set { destinationDir = value; }
		}


		public void Process(ProcessingJob job)
		{

			logger.Debug("FileSaveAgent::Process(), Starting processing jobId: " + job.JobId);

			string fileToCopy  = job.GetStringProperty("FileToSave");
			string saveFile  = job.SubstituteWithProperties("DestinationFile");

			if (!Path.IsPathRooted(saveFile))
			{
				// This is plain concatenation, so DestinationDir needs its trailing separator:
				// "C:\out\" plus "a.pdf" gives "C:\out\a.pdf", while "C:\out" would give
				// "C:\outa.pdf".
				saveFile = destinationDir + saveFile;
			}

			// Remove any pipes out from the destination file name

			saveFile = saveFile.Replace("|", "_");


			logger.Debug("FileSaveAgent::Process, copying file " +  fileToCopy  + " to " + saveFile);

			try {
				File.Copy(fileToCopy, saveFile, true);
				logger.Debug("FileSaveAgent::Process(), copying succeeded.");
			}
			catch(Exception e) 
			{
				logger.Error("FileSaveAgent::Process, copying FAILED: " + e.Message);
				// The job is not failed here, and the exception goes no further than this log
				// line.
				job.Status = ProcessingJob.JobStatus.RETRY_LATER;
			}


		}

	}
}
