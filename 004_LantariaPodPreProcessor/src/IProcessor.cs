namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Represents an interface for a job processor
	/// </summary>
	internal interface IProcessor
	{
		/// <summary>
		/// Processes the specified job; the outcome is stored in the job's status and properties
		/// </summary>
		/// <param name="job">The job to process</param>
		void Process(ProcessingJob job);
	}
}
