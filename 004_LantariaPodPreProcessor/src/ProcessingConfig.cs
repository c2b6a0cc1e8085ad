/*
 * Describes one named processing setup: its job providers, processors and post-processors, plus a
 * case-insensitive property table. Properties are copied in with lower-cased keys, and Pages reads
 * the page count from one of them. Logger should be assigned before Properties, since the setter
 * logs when two keys differ only by case.
 */
using System;
using System.Collections;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// The configuration of a print-job processing.
	/// </summary>
    internal class ProcessingConfig
	{
		private log4net.ILog logger;

		private string strCfgName;
		private string strDescription;

		private IDictionary propsTable;

		private IList providerList;
		private IList processorList;
		private IList postProcessorList;

        /// <summary>
        /// Unique name among the configurations.
        /// </summary>
        public string Name
        {
            get
            {
                return strCfgName;
            }
            set
            {
                strCfgName = value;
            }
        }

        /// <summary>
        /// Description for this configuration.
        /// </summary>
        public string Description
        {
            get { return strDescription; }
            set { strDescription = value; }
        }

		public log4net.ILog Logger
		{
			set { logger = value; }
		}

        string appDirectory;
        public string AppDirectory
        {
            get
            {
                return appDirectory;
            }
            set
            {
                appDirectory = value;
            }
        }

        /// <summary>
        /// Properties for this configuration.
        /// </summary>
        public IDictionary Properties
        {
            get { return propsTable; }
            set
            {
                // The table is rebuilt on every assignment, so earlier properties are discarded.
                // The getter returns this internal copy, not the dictionary that was assigned.
                propsTable = new Hashtable();
                IEnumerator e = value.Keys.GetEnumerator();
                while (e.MoveNext())
                {
                    string key = (string)e.Current;
                    // Keys that differ only by case collide, e.g. "Dir" and "DIR". The warning is
                    // logged and the key enumerated later wins. Keys that are not strings fail the
                    // cast.
                    if (propsTable.Contains(key.ToLower()))
                    {
                        logger.Warn("ProcessingConfig::Properties_Set, This configuration already contains the property: "
                                    + key);
                    }
                    propsTable[key.ToLower()] = value[key];
                }
            }
        }

        /// <summary>
        /// List of Job providers.
        /// </summary>
        public IList Providers
		{
			get { return providerList; }
			set { providerList	= value;	}
		}

        /// <summary>
        /// List of Job processors.
        /// </summary>
		public IList Processors
		{
			get { return processorList; }
			set { processorList = value; }
		}

        /// <summary>
        /// List of Job post-processors.
        /// </summary>
		public IList PostProcessors
		{
			get { return postProcessorList; }
			set { postProcessorList = value; }
		}

		public int Pages
		{
			get
			{
				// The key is written in lower case because the setter lower-cased every stored
				// key.
				string pgs = (string)this.Properties["backgroundepsfiles"];
				if (pgs == null)
					return 0;
				// There is one page per '|'-separated entry: "p1.eps|p2.eps" gives 2. An empty
				// string still gives 1, and a missing property gives 0.
				string[] pages = pgs.Split('|');
				return pages.Length;
			}
		}

		public enum PatternType { Copied, Unique };
	}
}
