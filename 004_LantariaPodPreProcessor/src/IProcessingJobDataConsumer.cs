using System.IO;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// This interface represents a component that consumes processing jobs from processing job provider(s)
	/// </summary>
	internal interface IProcessingJobDataConsumer
	{		
		/// <summary>
		/// Called by the IProcessingJobDataProvider when a new processing job is available
		/// </summary>
		/// <param name="br">A Stream to read the processing job from</param>
		/// <param name="configName">A configname that is to be paired with incoming processing job. This information could be retrieved from the stream but..</param>
		/// <param name="originalFileName">The original filename to 'label' the stream</param>
		void OnProcessingJobDataAvailable (BinaryReader br, string configName, string originalFileName);

	}
}
