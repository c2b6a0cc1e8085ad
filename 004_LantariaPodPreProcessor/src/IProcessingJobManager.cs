namespace Lantaria.Pod.PreProcessor
{	
	/// <summary>
	/// Represents an interface for allocating and persisting jobs
	/// </summary>
	internal interface IProcessingJobManager
	{				
		/// <summary>
		/// Request next job from the job queue
		/// </summary>
		/// <returns>Next job, or null if no job is available</returns>
		ProcessingJob GetNextJob();

		/// <summary>
		/// Returns the number of jobs in the database queue	
		/// </summary>
		int JobCount
		{
			get;
		}

		/// <summary>
		/// Persists (or replaces) an already persisted job
		/// </summary>
		void PersistJob(ProcessingJob job);		

		/// <summary>
		/// Report back what the file manager has done with a job
		/// </summary>
		void ProcessingFinished(ProcessingJob job);

		/// <summary>
		/// Starts up the job manager
		/// </summary>
		void Startup();
		void Shutdown();
	}
}
