using System.Collections;
using NPapgen;
using System.IO;
using System.Web;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.GZip;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// TarGzipEncoder gzip encodes files 
	/// </summary>
	internal class TarGzipEncoder : IProcessor
	{
		#region Instance variables and properties
		// Logger instance
		private ILog logger;

		// Holds a reference to TempFileService
		private TempFileService tempFileService;

		/// <summary>
		/// Sets the reference to this plugins temp/output file service
		/// </summary>
		public TempFileService TmpFileService
		{
			set { this.tempFileService = value; }
		}

		/// <summary>
		/// Logger for this class
		/// </summary>
		public ILog Logger
		{
			set { logger = value; }
		}
		#endregion
		#region Public methods
		/// <summary>
		/// Gzip encodes a set of files.
		/// </summary>
		/// <param name="job">A fully populated processing job</param>
		public void Process(ProcessingJob job)
		{
			logger.Info("TarGzipEncoder::Process, begin");

			// Fetch files to tar
			string[] filesToTar   = job.GetStringArrayProperty("FilesToZip");
			string[] tarFileNames = job.GetStringArrayProperty("ZipFileNames");

			if (tarFileNames != null && filesToTar.Length != tarFileNames.Length)
			{
				logger.Error ("TarGzipEncoder::Process, Number of files to targzip is " + filesToTar.Length + " but number of names is " + tarFileNames.Length);
				job.Status = ProcessingJob.JobStatus.RETRY_LATER;
				return;
			}
			
			// Build hash for the tarring routine
			Hashtable fileNames = new Hashtable();
			for (int i=0; i < filesToTar.Length; i++)
			{
				if (File.Exists(filesToTar[i]))
				{
					fileNames.Add(filesToTar[i], (tarFileNames != null)?tarFileNames[i]:new FileInfo(filesToTar[i]).Name);	
				}
				else
				{
					logger.Warn("TarGzipEncoder::Process, file " + filesToTar[i] + " does not exists! Skipping.");
				}
			}
			
			// Try to TGZ
			string tarFile = tempFileService.AllocateFile(job.JobId, job.ConfigName);
			logger.Debug("TarGzipEncoder::Process(), starting creating tar file " + tarFile);
			ZipUtils.TarCompressFile(fileNames, tarFile);
			logger.Debug("TarGzipEncoder::Process(), finished creating tar file " + tarFile);

			// Try to GZIP
			string gzippedFile = tempFileService.AllocateFile(job.JobId, job.ConfigName);
			logger.Debug("TarGzipEncoder::Process(), starting gzipping to file " + gzippedFile);
			ZipUtils.GzipCompressFile(tarFile, gzippedFile);
			logger.Debug("TarGzipEncoder::Process(), finished gzipping to file " + gzippedFile);
			
			// Set return path of GZIPPED file
			job.SetProperty("GZippedFilePath", gzippedFile);

			logger.Info("TarGzipEncoder::Process, end");
		}
		#endregion
	}
}
