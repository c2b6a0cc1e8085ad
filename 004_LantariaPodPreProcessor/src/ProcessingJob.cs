/*
 * Holds one print job: its id, configuration name, input file path, status, retry data, and a
 * property table whose keys the accessors lower-case. Serialize saves a job as text, and the
 * string constructor rebuilds it through InitFromSerialized. Only string properties are carried
 * over; status, retry data and object properties such as FormConfig or the overlay tables are not.
 * Setting JobDataFile also parses that XML file into JobDataFileSettings, which Print reads, and
 * SubstituteTokenWithProperties fills $name$ tokens from the properties.
 */
using System;
using System.Collections;
using System.Text;
using System.Web;
using System.Xml;
using System.IO;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Represents a print-job and associated properties.
	/// </summary>
	internal class ProcessingJob
	{
		// You have to update the version of the prop-file setting namespace whenever
		// you change something. This to make sure that the files correspond to the same version.
		public const string SettingsNamespace    = "http://www.velrimex.se/printprocessor";

		/// <summary>
		/// '&amp;' separates serialized fields, and '|' separates the items of array-valued
		/// properties, e.g. PatternId "p1|p2".
		/// </summary>
		private static char SER_PROPERTY_SEP = '&';
		private static char ARR_PROPERTY_SEP = '|';

		public static int RETRIES_UNLIMITED = -1;

		private log4net.ILog logger;

		// Mandatory
		private int			jobId;
		private string		strCfgName;

		/// <summary>
		/// The string constructor creates this table. The other constructor leaves it null until
		/// Properties is assigned, so Properties must be set before any property call.
		/// </summary>
		private IDictionary propsTable;

		private JobStatus	status;
		private string		statusMessage = "";

		/// <summary>
		/// This holds a DateTime tick count, which JobQueue compares with DateTime.Now.Ticks.
		/// </summary>
		private long		retryTimestamp;
		private int			retryCount;

		private string      SUBST_TOKEN = "$";

		private string		inputFilePath = "";

		private Hashtable   jobDataFileSettings;

		public ProcessingJob(int jobId, string configName, log4net.ILog log)
		{
			this.jobId = jobId;
			strCfgName = configName;
			logger = log;
		}

		public ProcessingJob(string serializedJob, log4net.ILog log)
		{
			this.logger = log;
			this.propsTable = new Hashtable();
			InitFromSerialized(serializedJob);

			// Re-assigning the loaded value parses the referenced XML file. With no JobDataFile
			// property the parse fails and is logged, and the settings stay an empty table.
			JobDataFile			= GetStringProperty("JobDataFile");
		}

		public Hashtable JobDataFileSettings
		{
			get { return jobDataFileSettings; }
		}

		public string JobDataFile
		{
			get { return GetStringProperty("JobDataFile"); }
			set
			{
				try 
				{
					// A parse error is logged and the path is still stored, leaving
					// JobDataFileSettings empty or only partly filled.
					this.ParseJobDataFileSettings(value);
				}
				catch(Exception e)
				{
					logger.Error("ProcessingJob::SetJobDataFile, error calling ParseJobDataFileSettings: " + e.Message);
				}
				SetProperty("JobDataFile", value);
			}
		}

		public FormConfig FormConfig
		{
			get
			{
				if (!HasProperty("FormConfig"))
				{
					// The FormConfig is built once from the FormConfigFile property and kept as an
					// object property, so it is not serialized.
					FormConfig = new FormConfig(GetStringProperty("FormConfigFile"));
				}
				return (FormConfig)GetObjectProperty("FormConfig");
			}
			set { SetProperty("FormConfig", value); }
		}
		
		public JobDataMap[] PrepopDocuments
		{
			get { return (JobDataMap[])this.GetObjectProperty("JobData"); }
		}
		
		public string[] PatternIds
		{
			get { return GetStringArrayProperty("PatternId"); }
			set { SetStringArrayProperty("PatternId", value); }
		}
        		
		public string[] Labels
		{
			get 
			{
				string labelField = this.GetStringProperty("IdentifierField");
				ArrayList labels = new ArrayList();
				
				// There is one label per document, in document order, so labels line up by index
				// with PrepopDocuments. A missing field or an unset IdentifierField gives an empty
				// string.
				foreach (JobDataMap srcdoc in this.PrepopDocuments)
				{
					if (labelField != null && srcdoc.Contains(labelField))
					{
						labels.Add(srcdoc.GetValue(labelField));
					}
					else
					{
						labels.Add("");
					}
				}
				return (string[])labels.ToArray(typeof(string));
			}
		}

		public long RetryTicksTimestamp
		{
			get { return retryTimestamp; }
			set { retryTimestamp = value; }
		}

		public int RetryCount
		{
			get { return retryCount; }
			set { retryCount = value; }
		}

		public int MaxRetries
		{
			get
			{
				// A missing MaxRetries means RETRIES_UNLIMITED (-1). The value is stored as a
				// string so that it survives Serialize.
				return HasProperty("MaxRetries") ? GetIntProperty("MaxRetries") : RETRIES_UNLIMITED;
			}
			set { SetProperty("MaxRetries", value.ToString()); }
		}

		public JobStatus Status
		{
			get { return status; }
			set { status = value; }
		}

		public string StatusMessage
		{
			get { return statusMessage; }
			set { statusMessage = value; }
		}

		public string ConfigName
		{
			get { return strCfgName; }
		}
		
		public string InputFilePath
		{
			get { return inputFilePath; }
			set
			{
				inputFilePath = value;
				// The bare file name is recorded as well, e.g. C:\jobs\in.ps stores InputFileName
				// "in.ps".
				SetProperty("InputFileName", new FileInfo(value).Name);
			}
		}

		public int JobId
		{
			get { return jobId; }
		}

		public IDictionary Properties
		{
			set { propsTable = value; }
		}

		public bool HasProperty(string key)
		{
			// Every accessor lower-cases the key, so "JobDataFile" and "jobdatafile" name the same
			// property.
			return propsTable.Contains(key.ToLower());
		}

		public void RemoveProperty(string key)
		{
			propsTable.Remove(key.ToLower());
		}

		public void SetProperty(string key, object value)
		{
			propsTable[key.ToLower()] = value;
		}

		public void AppendPropertyValue(string key, object value)
		{
			if (HasProperty(key))
			{
				// The new value is appended with '|', so "a" followed by "b" becomes "a|b", which
				// GetStringArrayProperty splits again.
				SetProperty(key, GetStringProperty(key) + ARR_PROPERTY_SEP + value);
			}
			else
			{
				SetProperty(key, value);
			}
		}

		public void SetStringArrayProperty(string key, string[] array)
		{
			SetProperty(key, string.Join(ARR_PROPERTY_SEP.ToString(), array));
		}

		public bool GetBoolProperty(string key)
		{
			// Accepts true or false in any case, and any other value throws. A missing key fails
			// at ToLower, so optional flags should use the overload that takes a default.
			String value = ((string)propsTable[key.ToLower()]).ToLower();
			if ("true".Equals(value))
			{
				return true;
			}
			else if("false".Equals(value))
			{
				return false;
			}

			throw (new Exception("Illegal boolean value: '" + value + "'"));
		}

		public bool GetBoolProperty(string key, bool defaultValue)
		{
			return HasProperty(key) ? GetBoolProperty(key) : defaultValue;
		}

		public string GetStringProperty(string key)
		{
			// Int values are returned as text, other non-string objects fail the cast, and a
			// missing key gives null.
			if (propsTable[key.ToLower()] is int)
				return propsTable[key.ToLower()].ToString();
			return (string)propsTable[key.ToLower()];
		}

		public string[] GetStringArrayProperty(string key)
		{
			return GetStringArrayProperty(key, ARR_PROPERTY_SEP);
		}

		private string[] GetStringArrayProperty(string key, char delimiter)
		{
			// A missing key gives null, and an empty value gives one empty element.
			return HasProperty(key) ? GetStringProperty(key).Split(delimiter) : null;
		}

		public object GetObjectProperty(string key)
		{
			return propsTable[key.ToLower()];
		}

		public int GetIntProperty(string key)
		{
			return int.Parse(GetStringProperty(key));
		}

		public string Serialize()
		{
			return Serialize(true);
		}
		public void OverrideProperties(IDictionary defaultProps)
		{
			IEnumerator keys = defaultProps.Keys.GetEnumerator();
			while (keys.MoveNext())
			{
				string key = (string)keys.Current;
				// Keys are stored exactly as given, without lower-casing, so the other accessors
				// find them only if they are already lower case. An existing value with the same
				// key is replaced.
				propsTable[key] = defaultProps[key];
			}			
		}
        
		public string Serialize(bool fUrlEncode)
		{
			StringBuilder sb = new StringBuilder();
			HttpServerUtility httpUtil = ServerUtility;
			// The layout is id&config&path& followed by &key=value for each string property. Job 7
			// with config A, path in.ps and one property jobdatafile=x.xml gives
			// "7&A&in.ps&&jobdatafile=x.xml". Keys are written raw; values and the first fields
			// are URL-encoded when requested.
			sb.Append(this.JobId).Append(SER_PROPERTY_SEP);
			sb.Append(fUrlEncode ? httpUtil.UrlEncode(this.ConfigName) : this.ConfigName).Append(SER_PROPERTY_SEP);
			sb.Append(fUrlEncode ? httpUtil.UrlEncode(this.InputFilePath) : this.InputFilePath).Append(SER_PROPERTY_SEP);

			if (propsTable != null)
			{
				IEnumerator keys = propsTable.Keys.GetEnumerator();
				while (keys.MoveNext())
				{
					string key = (string)keys.Current;
					object value = propsTable[key];
					// Values that are not strings, such as FormConfig, JobData or the overlay
					// tables, are left out.
					if (value is string)
					{
						if (fUrlEncode)
						{
							sb.Append(SER_PROPERTY_SEP).Append(key).Append("=").Append(httpUtil.UrlEncode((string)value));
						}
						else
						{
							sb.Append(SER_PROPERTY_SEP).Append(key).Append("=").Append((string)value);
						}
					}
				}
			}

			return sb.ToString();
		}

		private void InitFromSerialized(string serializedJob)
		{
			HttpServerUtility httpUtil = ServerUtility;

			// Assume that SEP does not appear in the URL-escaped strings. Right?
			string[] props = serializedJob.Split(SER_PROPERTY_SEP);
			for (int i = 0; i < props.Length; i++)
			{
				// The fix properties, in specific order
				if (i == 0) // jobid
				{
					jobId = int.Parse(props[i]);
				}
				else if (i == 1) // configName
				{
					// The field is always URL-decoded, so the form that reads back is the output
					// of Serialize(true).
					strCfgName = httpUtil.UrlDecode(props[i]);
				}
				else if (i == 2) // input file path
				{
					inputFilePath = httpUtil.UrlDecode(props[i]);
				}
				else
				{
					// The empty field produced by the doubled '&' after the path has no '=' and is
					// skipped.
					int index = props[i].IndexOf('=');
					if (index != -1)
					{
						if (index < (props[i].Length - 1))
						{
							// Add throws on a repeated key, which aborts construction.
							propsTable.Add(props[i].Substring(0, index), httpUtil.UrlDecode(props[i].Substring(index + 1)));
						}
						else
						{
							propsTable.Add(props[i].Substring(0, index), "");
						}
					}
				}
			}
		}

		private static HttpServerUtility _server;

		public static HttpServerUtility ServerUtility
		{
			get
			{
				// Inside a web request, the live context's Server is used. Otherwise a Server
				// built from a stub UTF-8 request is created on first use and cached in _server.
				if (HttpContext.Current != null)
				{
					return HttpContext.Current.Server;
				}
				else {
					if (_server == null)
					{
						// Under Mono an HttpApplication's Server has no context to take its encodings from
						HttpRequest request = new HttpRequest("", "http://localhost/", "");
						request.ContentEncoding = Encoding.UTF8;
						_server = new HttpContext(request, new HttpResponse(TextWriter.Null)).Server;
					}
				}
				return _server;
			}
		}

		public string SubstituteWithProperties(string paramStr)
		{
			// Substitute tokens ($xx$) with properties and get result.
			return SubstituteTokenWithProperties(paramStr);
		}

		public bool GenerateOverlay
		{
			get  { return GetBoolProperty("GenerateOverlay", false); }
		}

		public bool Print
		{
			get
			{
				// Reads settings["formPrinter"]["properties"]["Enabled"]. No formPrinter entry
				// means false, no Enabled means true, and any value other than exactly "false"
				// (case-sensitive) means true. JobDataFile must have been set first, since the
				// settings table is null until then.
				if (!jobDataFileSettings.ContainsKey("formPrinter"))
				{
					return false;
				}
				Hashtable values = (Hashtable)((Hashtable)this.jobDataFileSettings["formPrinter"])["properties"];
				if (!values.ContainsKey("Enabled"))
				{
					return true;
				}

				return (string)values["Enabled"] != "false";
			}
		}

		public bool IsPrinted
		{
			get { return GetBoolProperty("IsPrinted", false); }
			set
			{
				SetProperty("IsPrinted", value ? "true" : "false");
			}
		}

		public Hashtable OverlayFiles
		{
			get
			{
				if (!this.HasProperty("OverlayFiles"))
				{
					// The table is created on first read and stored as an object property, so
					// later reads share it, but it is not serialized.
					this.OverlayFiles = new Hashtable();
				}
				return (Hashtable)this.GetObjectProperty("OverlayFiles");
			}
			set { this.SetProperty("OverlayFiles", value); }
		}

		public Hashtable OverlayPdfFiles
		{
			get
			{
				if (!this.HasProperty("OverlayPdfFiles"))
				{
					this.OverlayPdfFiles = new Hashtable();
				}
				return (Hashtable)this.GetObjectProperty("OverlayPdfFiles");
			}
			set { this.SetProperty("OverlayPdfFiles", value); }
		}

		public Hashtable Attachments
		{
			get
			{
				if (!this.HasProperty("Attachments"))
				{
					this.Attachments = new Hashtable();
				}
				return (Hashtable)this.GetObjectProperty("Attachments");
			}
			set { this.SetProperty("Attachments", value); }
		}

		public string[] GetOverlayFiles(string patternIdBase)
		{
			if (!this.OverlayFiles.ContainsKey(patternIdBase))
			{
				return new string[0];
			}
			return (string[]) this.OverlayFiles[patternIdBase];
		}

		public string GetOverlayFile(string patternIdBase, int pageNumber)
		{
			if (!this.OverlayFiles.ContainsKey(patternIdBase))
			{
				return null;
			}
			// pageNumber is zero-based: with three overlay files, pages 0 to 2 return a path and
			// page 3 returns null.
			if (pageNumber + 1 > ((string [])this.OverlayFiles[patternIdBase]).Length)
			{
				return null;
			}
			return ((string[])this.OverlayFiles[patternIdBase])[pageNumber];
		}

		public int NumCopies
		{
			get { return HasProperty("NumCopies") ? GetIntProperty("NumCopies") : 1; }
			set { SetProperty("NumCopies", value.ToString()); }
		}

		public bool Duplex
		{
			get { return GetBoolProperty("Duplex", false); }
		}

		public bool SafeColorMode
		{
			get { return GetBoolProperty("SafeColorMode", false); }
		}

		public string PaperPrintCode
		{
			get { return HasProperty("PaperPrintCode") ? this.GetStringProperty("PaperPrintCode") : ""; }
		}

		public string SubstituteTokenWithProperties(string paramStr)
		{
			// Without any '$', the whole string is taken as a property name: its value is returned
			// if present, otherwise the string unchanged.
			if (paramStr.IndexOf(SUBST_TOKEN) == -1)
			{
				if (this.HasProperty(paramStr))
				{
					return this.GetStringProperty(paramStr);
				}
				return paramStr;
			}

			string token;
			string retVal = paramStr;
			// Each pass replaces every occurrence of the first $name$ token, and a lone '$'
			// without a partner ends the loop. With name=x, "$name$_$name$.ps" becomes "x_x.ps".
			// An unknown token is replaced by its bare name.
			while ((token = this.ExtractPropertyVar(retVal)) != null)
			{
				string propName = token.Replace(SUBST_TOKEN, "");
				string value = this.GetStringProperty(propName);

				if (value == null)
				{
					// property does not exist, could be a mistake in the properties-file
					logger.Warn("ProcessingJob::SubstituteWithProperties, Can't substitute " + paramStr +
						" fully. Property " + propName + " does not exist in job!");
				}
				retVal = retVal.Replace(token, value == null ? propName : value);
			}
			return retVal;
		}

		private string ExtractPropertyVar(string str)
		{
			return ExtractPropertyVar(str, SUBST_TOKEN, SUBST_TOKEN);
		}

		private string ExtractPropertyVar(string str, string tokenBegin, string tokenEnd)
		{
			int index;
			if ((index = str.IndexOf(tokenBegin)) != -1)
			{
				int endIndex;
				if ((endIndex = str.IndexOf(tokenEnd, index + 1)) != -1)
				{
					// The token is returned with both delimiters, e.g. "a$dir$b" gives "$dir$".
					return str.Substring(index, endIndex - index + 1);
				}
				else
				{
					// Ending-character not found in string!
					return null;
				}
			}
			else
			{
				// The pattern not found in string
				return null;
			}
		}

		/// <summary>
		/// Extract the processor settings and property mappings from the JobData file.
		/// </summary>
		private void ParseJobDataFileSettings(string jobDataFilePath)
		{
			jobDataFileSettings = new Hashtable();
			Hashtable processorSettings = new Hashtable();
			XmlDocument doc = new XmlDocument();
			// With no resolver, DTDs and external entities referenced by the file are not fetched.
			doc.XmlResolver = null;
			doc.Load(jobDataFilePath);

			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			nsmgr.AddNamespace("ns", SettingsNamespace);
			
			// Find the settings
			foreach(XmlNode settings in doc.DocumentElement.SelectNodes("ns:settings", nsmgr))
			{
				// Get the processors
				foreach(XmlNode node in settings.SelectNodes("ns:processors", nsmgr))
				{
					// Iterate the objects
					foreach(XmlNode n in node.SelectNodes("ns:object", nsmgr))
					{
						// Each object becomes settings[ref], holding "properties" and
						// "propertymappings" tables of name to value. A repeated ref replaces the
						// earlier object, and a missing attribute throws.
						string name = n.Attributes ["ref"].InnerText;
						Hashtable processor = new Hashtable();
						jobDataFileSettings[name] = processor;
						Hashtable propertySettings = new Hashtable();
						processor ["properties"] = propertySettings;
						Hashtable mappingSettings = new Hashtable();
						processor ["propertymappings"] = mappingSettings;

						// Iterate the properties
						foreach (XmlNode property in n.SelectNodes("ns:property", nsmgr))
						{
							string pname = property.Attributes ["name"].InnerText;
							string pvalue = property.Attributes ["value"].InnerText;
							propertySettings[pname] = pvalue;
							logger.Debug("ProcessingJob::ParseJobDataFileSettings(), " + name + " " + pname + ":" + pvalue);
						}

						// Iterate the property mappings
						foreach (XmlNode propertymapping in n.SelectNodes("ns:propertymapping", nsmgr))
						{
							string pname = propertymapping.Attributes ["name"].InnerText;
							string pvalue = propertymapping.Attributes ["value"].InnerText;
							mappingSettings[pname] = pvalue;
							logger.Debug("ProcessingJob::ParseJobDataFileSettings(), " + name + " " + pname + ":" + pvalue);
						}
					}
				}
			}
		}

		public enum JobStatus
		{
			/// <summary>
			/// NEW is 0, the default value of the status field, so a job is NEW until its status is
			/// set.
			/// </summary>
			NEW = 0,
			SUCCESS = 1,
			FAILURE = 2,
			RETRY_LATER = 3,
			UPDATE_REQUIRED = 4
		}
	}
}
