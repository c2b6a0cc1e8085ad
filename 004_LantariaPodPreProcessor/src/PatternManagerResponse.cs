/*
 * Carries the result of a pattern allocation: status code, pattern ids, page count, key and
 * signing fields. The single-string constructor fills them by parsing "name:value" lines. The
 * other constructors only keep raw text or a byte stream with a filename, and parse nothing.
 */
using System;
using System.Collections;
using System.IO;
using System.Diagnostics;

namespace Lantaria.Pod.PreProcessor
{
	internal class PatternManagerResponse
	{
		private ArrayList patternId;
		private int numPages;
		private string key;
		private int statusCode;

		string data;
		MemoryStream byteData;
		string filename;
		string signature;
		string timestamp;
		string verification;

		public int StatusCode
		{
			get {return statusCode;}
			set {statusCode=value;}
		}

		public ArrayList PatternId
		{
			get {return patternId;}
			set {patternId = value;}
		}

		public int NumPages
		{
			get { return numPages;}
			set{numPages=value;}
		}
		public string Key
		{
			get {return key;}
			set {key = value;}
		}

		public string Data
		{
			get{return data;}
			set{data=value;}
		}

		public MemoryStream ByteData
		{
			get{return byteData;}
			set{byteData=value;}
		}

		public string Filename
		{
			get{return filename;}
			set{filename=value;}
		}

		public string Signature
		{
			get{return signature;}
		}

		public string Timestamp
		{
			get{return timestamp;}
		}
		public string Verification
		{
			get{return verification;}
		}	

		public PatternManagerResponse(string resultData)
		{
			patternId = new ArrayList();
			ParseResponse( resultData );
		}

		public PatternManagerResponse( string resultData, string filename )
		{
			this.patternId = new ArrayList();
			this.Data = resultData;
			this.Filename = filename;
		}

		public PatternManagerResponse( MemoryStream resultData, string filename )
		{
			this.patternId = new ArrayList();
			this.byteData = resultData;
			this.Filename = filename;
		}
		/// <summary>
		/// Only this constructor sets key, signature and timestamp to empty strings; the other
		/// constructors leave them null unless a parsed line sets them.
		/// </summary>
		public PatternManagerResponse()
		{
			patternId = new ArrayList();
			numPages = 0;
			key = "";
			this.statusCode = 0;
			this.signature = "";
			this.timestamp = "";
		}

		public void ParseResponse(string responseData)
		{
			// Lines are split on '\n' only, so with CRLF input a trailing '\r' stays on each
			// value; lines without a colon are skipped.
			string[] strData = responseData.Split('\n');
			foreach(string line in strData) 
			{
				// Splitting at the first colon only lets a value contain colons, e.g.
				// "timestamp:12:30" gives key "timestamp" and value "12:30".
				string[] pair = line.Split(new char[] {':'}, 2);
				if (pair.Length == 2) 
				{
					string key = pair[0];
					string val = pair[1];
					if ("pattern" == key) 
					{
						// "pattern:7|9" appends "7" and "9"; repeated pattern lines keep
						// appending, whereas other keys overwrite.
						string[] ids = val.Split('|');
						foreach(string id in ids)
							patternId.Add(id);
					} 
					else if ("size" == key) 
					{
						// Int32.Parse throws FormatException on a non-numeric size, and that
						// exception leaves the constructor.
						this.NumPages = Int32.Parse(val);
					} 
					else if ("key" == key) 
					{
						this.Key = val;
					}
					else if ("signature" == key)
					{
						this.signature = val;
					} 
					else if ("timestamp" == key) 
					{
						this.timestamp = val;
					}
					else if ("verification" == key )
					{
						this.verification = val;
					}
					else
					{
						Trace.WriteLine("unknown key value pair:'" + key + "':'" + val + "'");
					}
				}
			}
		} // ParseReponse
	} // PatternManagerResponse
}
