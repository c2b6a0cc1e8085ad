namespace Lantaria.Pod.PreProcessor
{
	internal partial class ProcessingDirector
	{
		/// <summary>
		/// Starts the director: a null director (standalone) initialises the application first.
		/// The app configurations are (re)loaded at each start, so a start after Shutdown sees
		/// the installed applications as they are now.
		/// </summary>
		public static void Startup(ProcessingDirector director)
		{
			if (director == null)
			{
				director = InitApplication();
			}
			director.cfgManager.StartUp();
			director.MyStartup();
		}
	}
}
