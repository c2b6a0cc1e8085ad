/*
 * Uploads a job's overlay data, meaning its pattern ids and zipped file paths, to the pattern
 * manager registry. Logger and Registry must be set before Process is called. Failures are not
 * rethrown: they are logged, and the job is marked RETRY_LATER with unlimited retries.
 */
namespace Lantaria.Pod.PreProcessor {
  using System;
  using System.Timers;

  using log4net;

  using Lantaria.Pod.PreProcessor.PapgenApi;

  using System.Net;

  class RegistryHttpExportAgent : IProcessor
  {
    
    private ILog logger;
    private PatternManagerRegistryImpl registry;

    /// <summary>
    /// Response header read from HTTP error replies; its value replaces the exception message in
    /// the error log.
    /// </summary>
    public const string HEADER_PAPER_DESC = "X-LANTARIA-paper-desc";

    #region Agent Interface
    public ILog Logger
    {
      set { this.logger = value; }
    }

    public PatternManagerRegistryImpl Registry
    {
      set { this.registry = value; }
    }

    public void Process(ProcessingJob job)
    {
      logger.Info("RegistryHttpExportAgent::Process(), uploading overlay data");

      try
      {
        registry.UploadOverlayData(job.PatternIds, job.GetStringArrayProperty("ZippedFilePaths"));
      }
      catch (WebException ex)
      {
          // A protocol error means the server answered with an HTTP error status, so ex.Response
          // holds that reply and its headers. Any other WebException status is logged as a
          // connection error with the same retry outcome.
          if (ex.Status == WebExceptionStatus.ProtocolError)
          {
              HttpWebResponse response = (HttpWebResponse)ex.Response;
              string message = ex.Message;

              if (response.Headers.Get(HEADER_PAPER_DESC) != null)
                  message = response.Headers.Get(HEADER_PAPER_DESC);

              logger.Error("RegistryHttpExportAgent::Process, protocol error: '" + message + "'");
              job.Status = ProcessingJob.JobStatus.RETRY_LATER;
              job.MaxRetries = ProcessingJob.RETRIES_UNLIMITED;
          }
          else
          {
              logger.Error("RegistryHttpExportAgent::Process, connection error: '" + ex.Message + "'");
              job.Status = ProcessingJob.JobStatus.RETRY_LATER;
              job.MaxRetries = ProcessingJob.RETRIES_UNLIMITED;
          }
      }
        catch (Exception ex)
      {
        logger.Error("RegistryHttpExportAgent::Process, exception: " + ex.Message);
        job.Status = ProcessingJob.JobStatus.RETRY_LATER;
        job.MaxRetries = ProcessingJob.RETRIES_UNLIMITED;
      }
    }
    #endregion
  }
}
