using System;
using System.Text;
using System.Net;
using System.IO;
using System.Runtime.Remoting;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using log4net;
using System.Collections;
using CredentialManagement;

#pragma warning disable 612

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// PatternManagerRegistryImpl ...
	/// </summary>
	internal class PatternManagerRegistryImpl : IPatternManager
	{
		#region Instance variables & properties

		#region ProxyModeType
		public enum ProxyModeType
		{
			DEFAULT = 0,
			NONE = 1,
			CUSTOM = 2
		}
		#endregion
		// Logger instance
		private ILog logger;

		// The PatternManager/Registry Url.
		private string patternManagerUrl;

		// Registry username
		private string basicAuthUsername;

		// Registry password
		private string basicAuthPassword;

		// Holds a reference to TempFileService
		private TempFileService tempFileService;

		/// <summary>
		/// Whether registration with the registry has been done
		/// </summary>
		private static bool hasRegistered = false;

		/// <summary>
		/// Proxy mode (default, no proxy or custom)
		/// </summary>
		private ProxyModeType proxyMode;

		/// <summary>
		/// Instance of the patternmanager:registry
		/// </summary>
		private static PatternManagerRegistryImpl instance;

		/// <summary>
		/// Instance of the patternmanager:registry
		/// </summary>
		public static PatternManagerRegistryImpl Instance
		{
			get { return instance; }
			set { instance = value; }
		}
		
		/// <summary>
		/// Logger for this class
		/// </summary>
		public ILog Logger
		{
			set { logger = value; }
		}

		/// <summary>
		/// Sets the PatternManagerURL
		/// </summary>
		public string Url
		{
			get { return this.patternManagerUrl; }
			set { this.patternManagerUrl = value; }
		}

		[Obsolete("Not used since version 2.6 - please remove from common.xml")]
		public FormInstaller FormInstaller
		{
			set {}
		}

		/// <summary>
		/// Proxy mode (default, no proxy or custom)
		/// </summary>
		public ProxyModeType ProxyMode
		{
			get { return this.proxyMode; }
			set { this.proxyMode = value; }
		}
		

		/// <summary>
		/// Registry username
		/// </summary>
		public string BasicAuthUsername
		{
			get { return this.basicAuthUsername; }
			set { this.basicAuthUsername = value; }
		}

		/// <summary>
		/// Registry password
		/// </summary>
		public string BasicAuthPassword
		{
			get { return this.basicAuthPassword; }
			set { this.basicAuthPassword = value; }
		}

		/// <summary>
		/// Proxy address, needed if using custom proxy
		/// </summary>
		public string ProxyAddress
		{
			get { return this.proxyAddress; }
			set { this.proxyAddress = value; }
		}

		/// <summary>
		/// Proxy user name (if needed)
		/// </summary>
		public string ProxyUsername
		{
			get { return this.proxyUsername; }
			set { this.proxyUsername = value; }
		}

		/// <summary>
		/// Proxy password (if needed)
		/// </summary>
		public string ProxyPassword
		{
			get { return this.proxyPassword; }
			set { this.proxyPassword = value; }
		}

		/// <summary>
		/// Proxy domain (if need)
		/// </summary>
		public string ProxyDomain
		{
			get { return this.proxyDomain; }
			set { this.proxyDomain = value; }
		}

		/// <summary>
		/// Address of proxy server, if a custom proxy is requred
		/// </summary>
		private string proxyAddress = String.Empty;
		
		/// <summary>
		/// Username if proxy authentication is required
		/// </summary>
		private string proxyUsername = String.Empty;
		
		/// <summary>
		/// Password if proxy authentication is required
		/// </summary>
		private string proxyPassword = String.Empty;
		
		/// <summary>
		/// Domain if proxy authentication is required
		/// </summary>
		private string proxyDomain = String.Empty;
		
		/// <summary>
		/// Network timeout (in seconds)
		/// </summary>
		private int allocationTimeout = 1200;
		#endregion

		
		#region Constructors
		public PatternManagerRegistryImpl()
		{
			// The requests use TLS 1.2
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			instance = this;
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Sets the reference to this plugins temp/output file service
		/// </summary>
		public TempFileService TmpFileService
		{
			set { this.tempFileService = value; }
		}
		
		public int AllocationTimeout
		{
			set { this.allocationTimeout = value; }
		}
		#endregion


		#region Private methods
		/// <summary>
		/// Creates a WebProxy object from the currently set instance variables
		/// </summary>
		/// <returns></returns>
		private WebProxy CreateWebProxy()
		{
			WebProxy proxy = new WebProxy();
		
			if (proxyMode == ProxyModeType.NONE)
			{
				proxy = new WebProxy();

				logger.Debug("PatternManagerRegistryImpl::SetWebProxySettings(), no proxy used");
			}
			else if (proxyMode == ProxyModeType.CUSTOM)
			{
				proxy = new WebProxy(proxyAddress);
					
				if (proxyUsername != String.Empty)
				{
					proxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword, proxyDomain);
				}

				logger.Debug("PatternManagerRegistryImpl::SetWebProxySettings(), using proxy at " + proxyAddress);
			}

			return proxy;
		}

		/// <summary>
		/// Creates a web request with the stored credentials and the proxy settings
		/// </summary>
		private HttpWebRequest GetWebRequest(string url)
		{

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create( url );

			// Timeout is given in seconds
			request.Timeout = this.allocationTimeout * 1000;

			// Fetch credentials
			Credential credential = new Credential { Target = "PrintProcessor" };
			credential.Load();
			
			// Create a credential store using the basic auth data
			CredentialCache cache = new CredentialCache();
			cache.Add(new Uri(url), "Basic", new NetworkCredential(credential.Username, credential.Password));
			request.Credentials = cache;
			
			if (request.Method == "POST")
				request.SendChunked = true;
			else
				request.SendChunked = false;
			
			if (proxyMode == ProxyModeType.DEFAULT)
			{
				request.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
			}
			else
			{
				request.Proxy = CreateWebProxy();
			}

			return request;
		}

		/// <summary>
		/// Creates a web client with the stored credentials and the proxy settings
		/// </summary>
		private WebClient GetWebClient(string url)
		{
			WebClient webClient = new WebClient();

			// Fetch credentials
			Credential credential = new Credential { Target = "PrintProcessor" };
			credential.Load();

			// Create a credential store using the basic auth data
			CredentialCache cache = new CredentialCache();
			cache.Add(new Uri(url), "Basic", new NetworkCredential(credential.Username, credential.Password));
			webClient.Credentials = cache;
			
			if (proxyMode == ProxyModeType.DEFAULT)
			{
				webClient.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
			}
			else
			{
				webClient.Proxy = CreateWebProxy();
			}

			return webClient;
		}

		/// <summary>
		/// Allocates a pattern from a pattern manager
		/// </summary>
		public PatternManagerResponse AllocatePattern(string appId, string[] labels, string host, int copies, int pages, int appVersion)
		{
			if (host == null)
			{
				host = new Uri(patternManagerUrl).Host;
			}
			
			string requestUrl = patternManagerUrl 
				+ "?action=allocate"
				+ "&appid=" + appId
				+ "&host=" + host
				+ "&label=" + HttpUtility.UrlEncode(labels[0]) 
				+ "&copies=" + copies;
			
			if (pages > 0)
			{
				requestUrl += "&pages=" + pages;
			}

			if (appVersion > 0)
			{
				requestUrl += "&appVersion=" + appVersion;
			}

			logger.Debug("PatternManagerRegistryImpl::AllocatePattern - About to contact registry at " + requestUrl);

			// Create a POST request
			HttpWebRequest request = GetWebRequest(requestUrl);
			request.Method = "POST";
			// Keep connection between requests fort reuse
			request.KeepAlive = true;
			request.ContentType = "application/x-www-form-urlencoded";

			// Add the labels
			string postData = "";
			for (int i = 0; i < labels.Length; i++)
			{
				postData += "label[]=" + HttpUtility.UrlEncode(labels[i]) + "&";
			}

			// Convert POST data to a byte array
			byte[] requestArray = Encoding.UTF8.GetBytes(postData);

			// Set length of request
			request.ContentLength = requestArray.Length;

			// Write to webserver
			Stream requestStream = request.GetRequestStream();
			requestStream.Write(requestArray, 0, requestArray.Length);
			requestStream.Close();

			// The pattern manager response object
			PatternManagerResponse pmResponse = new PatternManagerResponse();

			// Fire it off and look at any response
			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse)request.GetResponse(); 
			}
			catch (WebException we)
			{
				if (we.Status == WebExceptionStatus.ProtocolError )
				{
					HttpWebResponse theResponse = (HttpWebResponse) we.Response;
					pmResponse.StatusCode = (int) theResponse.StatusCode;

					logger.Warn("PatternManager::Allocate, protocol error: '" + we.Message + "'");
				}
				else if (we.Status == WebExceptionStatus.Timeout)
				{
					logger.Error("PatternManager::Allocate, time-out occured while allocating pattern! This means that patterns could have been lost: '" + we.Message + "'");

					pmResponse = null;
				}
				else
				{
					logger.Warn("PatternManager::Allocate, connection error: '" + we.Message + "'");
					pmResponse = null;
				}
				return pmResponse;
			}

			pmResponse.StatusCode = (int) response.StatusCode;

			// Log response headers
			WebHeaderCollection headers = response.Headers;
			for (int i=0; i < headers.Count; i++)
			{
				logger.Debug("Response header: " + headers.GetKey(i) + ": " + headers[i]);
			}

			// Get the response's stream as a string
			Stream responseStream = response.GetResponseStream();
			StreamReader responseReader = new StreamReader(responseStream);

			char[] charArray = new char[256];
			int charsRead = responseReader.Read(charArray, 0, charArray.Length);
			string responseData = "";
			while (charsRead > 0)
			{
				responseData += new string(charArray, 0, charsRead);
				charsRead = responseReader.Read(charArray, 0, charArray.Length);
			}

			logger.Debug("Response data: " + responseData); 

			// Parse pattern manager response
			pmResponse.ParseResponse(responseData);

			// Close stuff
			responseReader.Close();
			responseStream.Close();
			response.Close();

			return pmResponse;
		}
		#endregion

		/// <summary>
		/// Retrieves license for printing a specific pattern
		/// </summary>
		/// <param name="appName">Application Name</param>
		/// <param name="pattern">Pattern</param>
		/// <param name="host">Host</param>
		/// <returns>PatternManagerResponse</returns>
		public PatternManagerResponse FetchLicense(string appName, string pattern, string host)
		{
			string retrieveUrl = 
				patternManagerUrl 
				+ "?action=fetchlicense&app=" + appName
				+ "&host=" + host 
				+ "&pattern=" + HttpUtility.UrlEncode(pattern);

			return FetchLicenseFromUrl(retrieveUrl);
		}

		private PatternManagerResponse FetchLicenseFromUrl(string requestUrl)
		{
			logger.Debug("PatternManagerRegistryImpl::FetchLicense - About to fetch license from PAM at " + requestUrl);
						
			// Create a GET request
			HttpWebRequest request = GetWebRequest(requestUrl);
			request.Method = "GET";

			PatternManagerResponse pmResponse = new PatternManagerResponse();
	
			// Fire it off and look at any response
			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse)request.GetResponse(); 
			}
			catch (WebException we)
			{
				if (we.Status == WebExceptionStatus.ProtocolError )
				{
					HttpWebResponse theResponse = (HttpWebResponse) we.Response;
					pmResponse.StatusCode = (int) theResponse.StatusCode;

					logger.Warn("PatternManager::FetchLicense, protocol error: '" + we.Message + "'");
				}
				else
				{
					logger.Warn("PatternManager::FetchLicense, connection error: '" + we.Message + "'");
				}
				return null;
			}

			// Get the response's stream as a string
			Stream responseStream = response.GetResponseStream();
			StreamReader responseReader = new StreamReader(responseStream);

			string filename = GetFileNameFromHeaders(response);

			MemoryStream memStream = new MemoryStream();
			responseStream.CopyTo(memStream);

			// Close stuff
			responseReader.Close();
			responseStream.Close();
			response.Close();

			pmResponse = new PatternManagerResponse(memStream, filename);
	
			return pmResponse;
		}

		private string GetFileNameFromHeaders(HttpWebResponse myHttpWebResponse)
		{
			string contentDisp = myHttpWebResponse.GetResponseHeader("Content-Disposition");
			//Find the filename string
			String filename = contentDisp.Substring(contentDisp.IndexOf("=") + 1).Trim('"');
			logger.Debug("Filename: " + filename);
			return filename;
		}

		/// <summary>
		/// Retrieves a newline seperated list of the supported app ids
		/// </summary>
		public string[] ListApps()
		{
			string requestUrl = patternManagerUrl + "?action=listapps";
			logger.Info("PatternManager::ListApps - About to fetch list of apps from Registry at " + requestUrl);

			// Fetch the data
			WebClient webClient = GetWebClient(requestUrl);
			string retVals = webClient.DownloadString(requestUrl);

			// Split the returned string on new lines
			return retVals.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// Downloads app from a Printsystem PatternManager
		/// </summary>
		/// <param name="appId">Id of the application to fetch</param>
		/// <returns>A hashtable containing info about the application download. The keys 
		/// of the table will be: filename, filedata (the binary content of the application), version and
		/// modified (timestamp of last modification of app). If the function returns null then the application is not updated to
		/// the newest version.
		/// </returns>
		public Hashtable FetchApp(string appId)
		{
			return this.FetchApp(appId, 0);
		}

		/// <summary>
		/// Downloads app from a Printsystem PatternManager
		/// </summary>
		/// <param name="appId">Id of the application to fetch</param>
		/// <param name="currentAppVersion">Version of the application already installed on the machine</param>
		/// <returns>A hashtable containing info about the application download. The keys 
		/// of the table will be: filename, filedata (the binary content of the application), version and
		/// modified (timestamp of last modification of app). If the function returns null then the application is not updated to
		/// the newest version.
		/// </returns>
		public Hashtable FetchApp(string appId, int currentAppVersion)
		{
			string requestUrl = patternManagerUrl + "?action=fetchapp&appid=" + appId;

			if (currentAppVersion > 0)
			{
				requestUrl += "&appVersion=" + currentAppVersion;
			}

			logger.Info("PatternManager::FetchApp - About to fetch app " + appId + " Appversion " + currentAppVersion + " from Registry at " + requestUrl);
			
			WebClient webClient = GetWebClient(requestUrl);
			byte[] stream = null;
			try
			{
				stream = webClient.DownloadData(requestUrl);
			}
			catch (WebException e)
			{
				if (e.Status == WebExceptionStatus.ProtocolError && ( (HttpWebResponse) e.Response).StatusCode == HttpStatusCode.NotModified)
				{
					logger.Debug("PatternManagerRegistryImpl::FetchApp - Application doesn't need to be updated");
					return null;
				}

				throw e;
			}

			string filename = webClient.ResponseHeaders["X-LANTARIA-filename"];
			if (filename == null)
				filename = "unknown.dpp";

			Hashtable retVals = new Hashtable();
			retVals.Add("filename", filename);
			retVals.Add("filedata", stream);
			retVals.Add("version", webClient.ResponseHeaders["X-LANTARIA-version"]);
            retVals.Add("modified", webClient.ResponseHeaders["X-LANTARIA-modified"]);

			return retVals;
		}

		public void init()
		{
			try 
			{
				if (hasRegistered == false)
					hasRegistered = this.RegisterWithRegistry();
			}
			catch (Exception e)
			{
				logger.Error("PatternManagerRegistryImpl::Init, unable to register with register at " + patternManagerUrl + ". Error: " + e.Message);
			}
		}
		#region Connection test methods

		/// <summary>
		/// Tests the connection to PatternManager
		/// Ignores the http status code 
		/// </summary>
		/// <returns>True if we have connection to the registry else false</returns>
		public bool TestConnection(string serverAddress)
		{
			try 
			{				
				//Do a GET request
				HttpWebRequest webRequest = GetWebRequest(serverAddress);
				
				// Don't allow redirects
				webRequest.AllowAutoRedirect = false;
				webRequest.Method = "GET";

				HttpWebResponse myResp = (HttpWebResponse)webRequest.GetResponse();
				myResp.Close();
				return true;
			}
			catch (WebException webX)
			{
				bool isRegistered = false;
				if (webX.Status == WebExceptionStatus.ProtocolError)
				{
					HttpWebResponse myHttpWebResponse = (HttpWebResponse) webX.Response;
					if (myHttpWebResponse.StatusCode == HttpStatusCode.Unauthorized ||
						myHttpWebResponse.StatusCode == HttpStatusCode.Conflict || 
						myHttpWebResponse.StatusCode == HttpStatusCode.Found)
					{
						isRegistered = true;
					}
				}

				if (isRegistered == false)
					logger.Debug("PatternManagerRegistryImpl::TestConnection(), web exception", webX);

				return isRegistered;
			}
			catch (Exception e)
			{
				logger.Debug("PatternManagerRegistryImpl::TestConnection(), connection failed", e);
				return false;
			}
		}
		
		
		/// <summary>
		/// Registers the PP with the specified registry.
		/// </summary>
		/// <returns></returns>
		private bool RegisterWithRegistry()
		{
			// If the PM is on localhost, it doesn't make sense to connect.
			if (patternManagerUrl.StartsWith("https://localhost"))
				return false;

			// Without a stored credential, don't register
			Credential credential = new Credential { Target = "PrintProcessor" };
			credential.Load();
			if (credential.Username.Equals(String.Empty))
				return false;

			// Get the current version
			string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

			// Send registration to PatternManager
			string requestUrl = patternManagerUrl + "?action=registerprintprocessor&version=" + version;
			logger.Debug("PatternManagerRegistryImpl::RegisterWithRegistry - About to register with Registry at " + requestUrl);
			WebClient webClient = GetWebClient(requestUrl);
			webClient.DownloadData(requestUrl);

			return true;
		}
		#endregion

		/// <summary>
		/// Uploads the overlay data files for the given pattern ids to the registry
		/// </summary>
		public void UploadOverlayData(string[] patternIds, string[] overlayDataFiles)
		{
			string requestUrl = patternManagerUrl + "?action=uploadmultioverlaydata";
			logger.Debug("PatternManagerRegistryImpl::UploadOverlayData(), uploading files '" + string.Join(", ", overlayDataFiles) + "' to '" + requestUrl + "'");
									
			// Create a POST request
			HttpWebRequest request = GetWebRequest(requestUrl);
			
			request.Method = "POST";
			request.KeepAlive = false;
			
			string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

			request.ContentType = "multipart/form-data; boundary=" + boundary;

			byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
			string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
			
			Stream rs = request.GetRequestStream();
			
			
			rs.Write(boundaryBytes, 0, boundaryBytes.Length);
			
			for (int i = 0; i < patternIds.Length; ++i)
			{
				var header = string.Format(formdataTemplate, "file_" + i, patternIds[i] );
				byte[] headerbytes = Encoding.UTF8.GetBytes(header);
				rs.Write(headerbytes, 0, headerbytes.Length);
			
				FileStream fileStream = new FileStream(overlayDataFiles[i], FileMode.Open);
				CopyStream(fileStream, rs);


				fileStream.Close();
				rs.Write(boundaryBytes, 0, boundaryBytes.Length);

			}
			rs.Close();
			
			WebResponse wresp = request.GetResponse();
			Stream respstream = wresp.GetResponseStream();
			string response = new StreamReader(respstream).ReadToEnd();
			respstream.Close();
			wresp.Close();

			logger.Debug("PatternManagerRegistryImpl::UploadOverlayData(), response to file upload: " + response);
		}

		public static void CopyStream(Stream input, Stream output)
		{
			byte[]
				buffer = new byte[1024];
			int
				len;
			while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
			{
				output.Write(buffer, 0, len);
			}
		}

        private string UploadFiles(string url, string[] filePaths, string[] patternIds)
        {
            HttpWebRequest webRequest = GetWebRequest(url);
            webRequest.Method = "POST";
            webRequest.KeepAlive = false;

            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            webRequest.ContentType = "multipart/form-data; boundary=" + boundary;

            byte[] postBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";

            Stream s = new MemoryStream();

            s.Write(postBytes, 0, postBytes.Length); // Write boundary

            int i = 1;
            foreach (string filePath in filePaths)
            {
                string header = string.Format(formdataTemplate, "file" + (i++), filePath);
                byte[] headerBytes = Encoding.UTF8.GetBytes(header);
                s.Write(headerBytes, 0, headerBytes.Length);
                byte[] fileData = System.IO.File.ReadAllBytes(filePath);
                s.Write(fileData, 0, fileData.Length);

                s.Write(postBytes, 0, postBytes.Length); // Write boundary
            }
            webRequest.ContentLength = s.Length;
            Stream rs = webRequest.GetRequestStream();
            s.Position = 0;
            byte[] tempBuffer = new byte[s.Length];
            s.Read(tempBuffer, 0, tempBuffer.Length);
            s.Close();
            rs.Write(tempBuffer, 0, tempBuffer.Length);
            rs.Close();

            WebResponse wresp = webRequest.GetResponse();
            Stream respstream = wresp.GetResponseStream();
            string response = new StreamReader(respstream).ReadToEnd();
            respstream.Close();


            wresp.Close();

            return response;
        }
    }
}
