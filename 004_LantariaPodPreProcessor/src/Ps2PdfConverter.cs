/*
 * Converts the job's PostScript file to PDF in a temporary file and records that file as the job's
 * PdfFile property. A job that already has an existing PdfFile is skipped, and any conversion
 * failure marks the job FAILURE.
 */
using System;
using System.IO;
using System.ComponentModel;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Summary description for Ps2PdfConverter.
	/// </summary>
	internal class Ps2PdfConverter : IProcessor
	{
		private ILog logger;
		private TempFileService tempFileService;
		private string ps2pdfOptions = "";

		/// <summary>
		/// Win32 error codes that Win32Exception carries when the converter cannot be found or may
		/// not be run.
		/// </summary>
		const int ERROR_FILE_NOT_FOUND = 2;
		const int ERROR_ACCESS_DENIED = 5;

		public Ps2PdfConverter()
		{
		}
		public ILog Logger
		{
			set { logger = value; }
		}

		public TempFileService TmpFileService 
		{
			set { tempFileService = value; }
		}

		public string Ps2PdfOptions
		{
			get { return ps2pdfOptions; }
			set { ps2pdfOptions = value; }
		}

		[Obsolete("Has no effect at all")]
		public string PaperSize
		{
			// The setter discards any value it is given.
			set { }
		}

		public void Process(ProcessingJob job)
		{
			logger.Info("Ps2PdfConverter::Process, start converting Postscript to PDF: " + job.JobId);

			if (!job.HasProperty("FileToConvertToPdf")) 
			{
				logger.Error("Ps2PdfConverter::Process, property FileToConvertToPdf was not set, unable to convert!");
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			}


			// A job that returns here keeps its earlier PdfFile, and no temporary file is
			// allocated.
			if (job.HasProperty("PdfFile") && File.Exists(job.GetStringProperty("PdfFile")))
			{
				logger.Info("Ps2PdfConverter::Process, pdf file seems to already have been generated, skipping.");
				return;
			} 

			string inputFile = job.GetStringProperty("FileToConvertToPdf");
			string outputFile = tempFileService.AllocateFile(job.JobId, job.ConfigName);

			logger.Debug("Ps2PdfConverter::Process(), starting ps2pdf with options: " + this.Ps2PdfOptions);

			try {
				PdfUtils.PS2Pdf(inputFile, outputFile, this.Ps2PdfOptions);
			}
			catch(Win32Exception w) 
			{
                // Win32Exception is caught before Exception because it derives from it; in the
                // reverse order this clause could never be reached and would not compile.
                if (w.NativeErrorCode == ERROR_FILE_NOT_FOUND)
                {
                    logger.Error("Ps2PdfConverter::Process, " + w.Message + ". Check the path.");
                }
                else if(w.NativeErrorCode == ERROR_ACCESS_DENIED)
                {
                    logger.Error("Ps2PdfConverter::Process, " + w.Message + ". Permission denied executing command");
                } else {
                    logger.Error("Ps2PdfConverter::Process, " + w.Message);
                } 
				job.Status = ProcessingJob.JobStatus.FAILURE;
			    return;
			}
			catch(Exception e)
			{
				// Covers the exceptions PdfUtils throws for output on standard error or a non-zero
				// exit code.
				logger.Error("Ps2PdfConverter::Process, " + e.Message);
				job.Status = ProcessingJob.JobStatus.FAILURE;
			    return;
			}

			logger.Debug("Ps2PdfConverter::Process, successfully converted postscript to pdf.");

			// Set only on success, so the check above and later steps find a PdfFile only after a
			// completed conversion.
			job.SetProperty("PdfFile", outputFile);

		}
	}
}
