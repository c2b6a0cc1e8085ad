using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// This interface represents a component that provides processing jobs to a processing job consumer
	/// </summary>
	internal interface IProcessingJobDataProvider
	{
		/// <summary>
		/// Sets configuration name for this IProcessingJobDataProvider
		/// </summary>
		void SetConfigName( string name );

		/// <summary>
		/// Sets a IProcessingJobDataConsumer to tell when a Processing Job is available
		/// </summary>
		/// <param name="aConsumer">Interested IProcessingJobDataConsumer</param>
		void SetProcessingJobDataConsumer(IProcessingJobDataConsumer aConsumer);

		/// <summary>
		/// Inform this IProcessingJobDataProvider to boot up and start providing data as soon as availability shows out
		/// </summary>
		void Startup();

		/// <summary>
		/// Inform this IProcessingJobDataProvider to immediately stop the generation of new processing jobs e.g. shutdown
		/// </summary>
		void Shutdown();

	}
}
