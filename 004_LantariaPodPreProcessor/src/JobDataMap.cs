/*
 * Holds one form's prefill values, keyed by element name, and optionally the XML node they were
 * read from; lookups read the dictionary directly and cast each value to string.
 */
using System;
using System.Collections;
using System.Xml;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Summary description for JobDataMap.
	/// </summary>
	internal class JobDataMap
	{
		private IDictionary theDictionary;
		private XmlNode originalXML;
		private int sourceIndex = -1;

		public JobDataMap(){}

		public XmlNode OriginalXML
		{
			get { return originalXML; }
			set { originalXML = value; }
		}

		public IDictionary PrepopValues
		{
			get {return theDictionary;}
			set { theDictionary = value;}
		}

		public virtual string GetValue(string key)
		{
			// A null key returns an empty string instead of reaching the dictionary.
			if(key != null)
				return (string)theDictionary[key];
			else return "";
		}

		public virtual string GetValue(string key1, string key2)
		{
			return (string)theDictionary[key1];
		}

		public virtual bool Contains(string key)
		{
			return theDictionary.Contains(key);
		}
	}
}
