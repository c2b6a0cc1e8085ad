/*
 * Prints a job's files by running lpr.exe once per file against a printer host and queue, and
 * turns each outcome into the job's status. Process first picks the target: the job property named
 * by an override field, if present, is used in place of the injected default. It then checks that
 * each file exists, prints it through PrintFile, and stops at the first file that does not end in
 * SUCCESS. PrintFile reports 0, 1 or 2, which Process maps to SUCCESS, RETRY_LATER or FAILURE.
 * Logger must be set before Process runs.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Summary description for PrintAgent.
	/// </summary>
	internal class DirectPrintAgent : IProcessor
	{
        /// <summary>
        /// Return codes of PrintFile: SUCCESS marks the file done, ERROR asks for a later retry,
        /// and FATAL fails the job for good.
        /// </summary>
        const int PRINT_STATUS_SUCCESS = 0;
		const int PRINT_STATUS_ERROR   = 1;
		const int PRINT_STATUS_FATAL   = 2;

		private log4net.ILog logger;

		private string strPrinterHost;
		private string strPrinterName;

		/// <summary>
		/// When these are null, the injected PrinterHost and PrinterName are used for every job.
		/// </summary>
		private string strOverrideHostField;
		private string strOverrideNameField;

		public log4net.ILog Logger
		{
			set { logger = value; }
		}

		public string PrinterHost
		{
			set { strPrinterHost = value; }
		}

		public string PrinterName
		{
			set { strPrinterName = value; }
		}

		public string PrinterHostOverrideField
		{
			set { strOverrideHostField = value; }
		}

		public string PrinterNameOverrideField
		{
			set { strOverrideNameField = value; }
		}

        public void Process(ProcessingJob job)
        {
            string[] filePaths = job.GetStringArrayProperty("FilesToPrint");
            // The override fields name job properties that choose the printer for the job
            string printerHost = strOverrideHostField != null && job.HasProperty(strOverrideHostField) ? job.GetStringProperty(strOverrideHostField) : strPrinterHost;
            string printerName = strOverrideNameField != null && job.HasProperty(strOverrideNameField) ? job.GetStringProperty(strOverrideNameField) : strPrinterName;
            foreach (string filePath in filePaths)
            {
                // A missing file fails the whole job at once, even though files earlier in the
                // list have already been sent to the printer.
                if (!File.Exists(filePath))
                {
                    logger.Error("DirectPrintAgent::Process, File does not exist: " + filePath);
                    job.Status = ProcessingJob.JobStatus.FAILURE;
                    return;
                }

                logger.Debug("DirectPrintAgent::Process(), about to print: " + filePath);

                // Status is rewritten for each file, so after the loop it reflects the last file.
                // Any return value other than 1 or 2 counts as SUCCESS.
                int res = PrintFile(printerHost, printerName, filePath);
                switch (res)
                {
                    case PRINT_STATUS_ERROR:
                        job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                        break;
                    case PRINT_STATUS_FATAL:
                        job.Status = ProcessingJob.JobStatus.FAILURE;
                        break;
                    default:
                        job.Status = ProcessingJob.JobStatus.SUCCESS;
                        break;
                }
                // Stopping at the first unsuccessful file keeps its retry or failure status for
                // the caller. Later files are not tried.
                if (job.Status != ProcessingJob.JobStatus.SUCCESS)
                {
                    return;
                }
            }
        }

        public int PrintFile(string prnNameOrIp, string prnQueue, string filePath)
        {
            try
            {

                // Use lpr to print
                Process p = new Process();

                p.StartInfo.FileName = "lpr.exe";
                // Each value is quoted so that hosts, queues or paths containing spaces stay
                // single arguments, e.g. -S "prn01" -P "lp" -d "C:\jobs\a.ps".
                p.StartInfo.Arguments = "-S " + QuoteArgument(prnNameOrIp) + " -P " + QuoteArgument(prnQueue) + " -d " + QuoteArgument(filePath);
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();

                // Only standard output is read. Success is decided by the absence of the text
                // "Error:" in it, not by lpr's exit code.
                string errtxt = p.StandardOutput.ReadToEnd();

                p.WaitForExit();
                p.Close();

                if (errtxt != null && errtxt.IndexOf("Error:") != -1)
                {
                    logger.Error("DirectPrintAgent::PrintFile, Error printing " + filePath + " on " + prnNameOrIp
                        + ":" + prnQueue + ", Err msg: " + errtxt);
                    return PRINT_STATUS_ERROR;
                }
                else
                {
                    logger.Info("DirectPrintAgent::PrintFile, Printing of " + filePath + " on " + prnNameOrIp
                        + ":" + prnQueue + " was successful!");
                    return PRINT_STATUS_SUCCESS;
                }
            }
            catch (Exception e)
            {
                // Any exception, such as lpr.exe failing to start, becomes FATAL, which Process
                // turns into a permanent FAILURE rather than a retry.
                logger.Fatal("DirectPrintAgent::PrintFile, Exception printing " + filePath + " on " + prnNameOrIp
                    + ":" + prnQueue, e);
                return PRINT_STATUS_FATAL;
            }
        }

        private static string QuoteArgument(string value)
        {
            // Double quotes are dropped and trailing backslashes trimmed, because a backslash just
            // before the closing quote would escape it. For example, C:\out\ becomes "C:\out".
            // Null becomes an empty quoted argument.
            string text = value == null ? "" : value.Replace("\"", "").TrimEnd('\\');
            return "\"" + text + "\"";
        }
	}
}
