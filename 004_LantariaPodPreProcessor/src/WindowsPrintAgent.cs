using System;
using System.IO;
using System.Diagnostics;
using log4net;

namespace Lantaria.Pod.PreProcessor
{

	/// <summary>
	/// This Processor uses the Windows OS to send jobs to printers
	/// It sends a RAW-formatted file in order to make the OS bypass
	/// all rasterization/transformation stuff and do an RPC-like 
	/// direct raw send.
	/// </summary>
	class WindowsPrintAgent : IProcessor
	{
    private const bool PRINT_STATUS_SUCCESS = true;
    private const bool PRINT_STATUS_ERROR   = false;

		ILog logger;


		string strPrinterName;
		string strOverrideNameField;

    /// <summary>
    /// Property for reading/writing the ILog logger instance
    /// </summary>
		public ILog Logger
		{
			set{ logger = value; }
		}

    /// <summary>
    /// Property for reading/writing the printers name
    /// </summary>
		public string PrinterName
		{
			get{ return strPrinterName; } 
			set{ strPrinterName = value; } 
		}

    /// <summary>
    /// Property for reading/writing the name of the field to override
    /// </summary>
		public string PrinterNameOverrideField
		{
			set{ strOverrideNameField = value; } 
		}

    /// <summary>
    /// Implements the Process interface function
    /// </summary>
		public void Process(ProcessingJob job)
		{
      if( job.IsPrinted )
      {
        logger.Info("WindowsPrintAgent::Process(), job has already been printed.");
        return;
      }

      string[] strArFilesToPrint = job.GetStringArrayProperty("FilesToPrint");

			// Check for file errors

			if( !File.Exists(strArFilesToPrint[0]) )
			{
				logger.Error("WindowsPrintAgent::Process, File does not exist: "+strArFilesToPrint[0]);
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			}

			logger.Debug("WindowsPrintAgent::Process(), about to print: "+strArFilesToPrint[0]+" ("+(new FileInfo(strArFilesToPrint[0])).Length/1024+" kB)");
    
			string printerName = strPrinterName;
			
			if( job.HasProperty("PrinterName") )
			{
				printerName = job.GetStringProperty("PrinterName"); 
			}
      string formName = string.Join(", ", job.Labels);
      if (formName == "")
      {
        formName = string.Join(", ", job.PatternIds);
      }

      int numCopies = 1;

      // Only print multiple copies if the pattern is copied. Unique patterns have
      // one pattern id allocated per copy by the pod preprocessor.
      if(job.FormConfig.PatternType == ProcessingConfig.PatternType.Copied)
      {
        numCopies = job.NumCopies;
      }

      // To Copy or Not To Copy, That is the Question:
      // We cannot count on the SendChunkedFileToPrinter function to return
      // 'false' when there is an error from the native raw-printing function.
      // The function's returned bool value merely means 'the file was at least
      // somewhere sent to the printer' (or NOT, if it returns false of course).
      // No check is done to see that the printer in question received the data
      // in a well-behaved manner.
      int numCopyPrintsSent = 0;

      try
      {
        for(int i = 0; i < numCopies; ++i)
        {
          if( RawPrinterHelper.SendChunkedFileToPrinter(
                printerName,
                strArFilesToPrint[0],
                formName) ) // Print first labels. As long as there is at least one in the list.
          {
            job.Status = ProcessingJob.JobStatus.SUCCESS;
            ++numCopyPrintsSent;
          }
        }
      }
      catch (Exception ex)
      {
        logger.Error( "WindowsPrintAgent::Process, caught exception when sending file to printer:"+ex.Message );
        job.Status = ProcessingJob.JobStatus.RETRY_LATER;
        return;
      }



      if (numCopyPrintsSent == 0)
      {
        logger.Error("WindowsPrintAgent::Process, printing of form named '" + formName + "' to printer '" + printerName + "' FAILED!");
        job.Status = ProcessingJob.JobStatus.RETRY_LATER;
        return;
      }

      string msg = "WindowsPrintAgent::Process, printed form named '" + formName + "' on '" + printerName + "'";

      if (numCopies > 1)
      {
        msg += " ("+numCopyPrintsSent+" of "+numCopies+" successfully)"; 
      }

			logger.Info(msg);
      job.IsPrinted = true;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public WindowsPrintAgent()
		{
		}
	}
}
