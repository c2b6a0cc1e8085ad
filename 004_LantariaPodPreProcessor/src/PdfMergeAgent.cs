using System;
using System.Web;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// PdfMergeAgent merges a number of pdfs, it is based on the iTextSharp library
	/// </summary>
	internal class PdfMergeAgent : IProcessor
	{
		#region Instance variables and properties
		// Logger instance
		private ILog logger;

		// Holds a reference to TempFileService
		private TempFileService tempFileService;
		#endregion
		#region Properties
		/// <summary>
		/// Logger for this class
		/// </summary>
		public ILog Logger
		{
			set { logger = value; }
		}

		/// <summary>
		/// Sets the reference to this plugins temp/output file service
		/// </summary>
		public TempFileService TmpFileService
		{
			set { this.tempFileService = value; }
		}
		#endregion
		#region Public methods
		/// <summary>
		/// Merges a background pdf with a foreground pdf according to the entries
		/// in the ProcessingJob
		/// </summary>
		/// <param name="job">A fully populated ProcessingJob</param>
		public void Process(ProcessingJob job)
		{
			logger.Info("PdfMergeAgent::Process, Starting processing jobId: " + job.JobId);

			// Get inFile
			string background = job.GetStringProperty("BackgroundPdf");
			string foreground = job.GetStringProperty("ForegroundPdf");

            // Construct destination
            string outFile = tempFileService.AllocateFile(job.JobId, job.ConfigName, ".pdf");

			logger.Debug("PdfMergeAgent::Process, merging background file " + background + " with foreground file " + foreground + " to file " + outFile);

			// Do the merge
			try 
			{
				PdfUtils.PdfMergeFiles(background, foreground, outFile);
				logger.Debug("PdfMergeAgent::Process(), merge succeeded.");

				job.SetProperty("PdfMergedFile", outFile);
			}
			catch (Exception e)
			{
				logger.Error("PdfMergeAgent::Process, merge FAILED: " + e);
				job.Status = ProcessingJob.JobStatus.FAILURE;
			}
		}
		#endregion
	}
}
