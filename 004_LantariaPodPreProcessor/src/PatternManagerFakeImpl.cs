using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// PatternManagerFakeImpl ...
	/// </summary>
	internal class PatternManagerFakeImpl : IPatternManager
	{
		// Logger instance
		private ILog logger;

		/// <summary>
		/// Logger for this class
		/// </summary>
		public ILog Logger
		{
			set { logger = value; }
		}

		/// <summary>
		/// This is a fake method which will return a response as if we vere
		/// allocating patterns, ie. incrementing the pattern count
		/// </summary>
		/// <param name="appName"></param>
		/// <param name="labels"></param>
		/// <param name="host"></param>
		/// <param name="copies"></param>
		/// <param name="pages"></param>
		/// <param name="appVersion"></param>
		/// <returns></returns>
		public PatternManagerResponse AllocatePattern(string appName, string[] labels, string host, int copies, int pages, int appVersion)
		{
			logger.Debug("PatternManagerFakeImpl::AllocatePattern - Constructing fake patternmanager response!");
			PatternManagerResponse pmResponse = new PatternManagerResponse();
			
			// Set number of pages
			pmResponse.NumPages = pages;

			// Allocate the requested number of copies, ie.
			// add new pattern ids
			for (int i=0; i < copies; i++)
			{
				pmResponse.PatternId.Add("21.1971.9." + (i * pmResponse.NumPages)); 
			}
			pmResponse.StatusCode = 200;

			return pmResponse;
		}

		public PatternManagerResponse FetchLicense(string appName, string pattern, string host)
		{
			return new PatternManagerResponse();
		}
	}
}
