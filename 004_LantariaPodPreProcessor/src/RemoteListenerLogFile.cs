using log4net.Appender;

namespace Lantaria.Pod.PreProcessor
{
	partial class RemoteListener
	{
		/// <summary>
		/// The file that log4net's file appender writes, or "" when none is configured.
		/// </summary>
		private string GetLogFilePath()
		{
			foreach (IAppender appender in log4net.LogManager.GetRepository().GetAppenders())
			{
				FileAppender fileAppender = appender as FileAppender;
				if (fileAppender != null)
				{
					return fileAppender.File;
				}
			}
			return "";
		}
	}
}
