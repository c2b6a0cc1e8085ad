/*
 * Uploads the job's file to a configured HTTP endpoint with Basic credentials, an optional proxy
 * and extra headers taken from job properties. Any upload failure marks the job RETRY_LATER
 * instead of throwing, and the server's reply is only logged.
 */
using System;
using System.Net;
using System.Text;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Used to forward a file to a http server using POST.
	/// </summary>
	internal class HttpExportAgent : IProcessor
	{
		private ILog logger;
		private string exportUrl;

		private string basicAuthUsername = "";
		private string basicAuthPassword = "";
		private string proxyAddress = "";
		private string proxyUsername = "";
		private string proxyPassword = "";

		public HttpExportAgent() {}

		public ILog Logger {
			set {logger = value;}
		}

		public string Url {
			get {return exportUrl;}
			set { exportUrl = value; }
		}

		public string BasicAuthUsername {
			get { return basicAuthUsername; }
			set { basicAuthUsername = value; }
		}

		public string BasicAuthPassword {
			get { return basicAuthPassword; }
			set { basicAuthPassword = value; }
		}

		public string ProxyAddress {
			get { return proxyAddress; }
			set { proxyAddress = value; }
		}

		public string ProxyUsername {
			get { return proxyUsername; }
			set { proxyUsername = value; }
		}

		public string ProxyPassword {
			get { return proxyPassword; }
			set { proxyPassword = value; }
		}

		public void Process(ProcessingJob job)
		{
			// The job's configuration name goes into the app query parameter: a Url ending in
			// /upload with configuration A gives /upload?app=A.
			string processorUrl = Url + "?app=" + job.ConfigName;

			logger.Debug("HttpExportAgent::Process(), uploading file to " + Url);

			WebClient client = new WebClient();

			// Use authentication

			CredentialCache pageCredentials = new CredentialCache();
			// The cache keys each credential by URI and scheme, so this credential is offered to
			// requests under processorUrl.
			pageCredentials.Add(new Uri(processorUrl), "Basic", new NetworkCredential( BasicAuthUsername, BasicAuthPassword ));

			// An empty ProxyAddress, which is the default, means a direct connection.
			if (proxyAddress != "") {
				// Use proxy        		
				pageCredentials.Add(new Uri(proxyAddress), "Basic", new NetworkCredential( ProxyUsername, ProxyPassword));
			}

			client.Credentials = pageCredentials;


			// Add Headers

			client.Headers.Add("x-lantaria-paper-id", String.Join("|", job.PatternIds)); // Sent as list
			
			// Together with the pattern ids joined by '|' (ids 7 and 9 become "7|9"), these
			// headers carry the job's NumPages and Key properties.
			client.Headers.Add("x-lantaria-numpages", job.GetStringProperty("NumPages"));
			client.Headers.Add("x-lantaria-key", job.GetStringProperty("Key"));

			if (proxyAddress != "") {
				// Use proxy        		
				client.Proxy = new WebProxy(proxyAddress);
				// The same cache serves the proxy, where the proxy credential is found through the
				// proxy URI.
				client.Proxy.Credentials = pageCredentials;
			}

			try
			{
				// UploadFile sends the file with POST as multipart form data and returns the
				// response body.
				byte[] responseArray = client.UploadFile(processorUrl, job.GetStringProperty("FileToForward")); 

				ASCIIEncoding enc = new ASCIIEncoding();
				// Bytes outside ASCII decode as '?', which is enough for a log line.
				string s = enc.GetString(responseArray);
				logger.Debug("HttpExportAgent::Process(), response to file upload: " + s);

			} catch (WebException e)
			{
				// ProtocolError means the server replied with an error status; other statuses mean
				// there was no usable reply, such as a refused connection or a time-out.
				if (e.Status == WebExceptionStatus.ProtocolError)
				{
					logger.Error("HttpExportAgent::Process, protocol error: '" + e.Message + "'");
				} else {
					logger.Error("HttpExportAgent::Process, connection error: '" + e.Message + "'");
				}

				job.Status = ProcessingJob.JobStatus.RETRY_LATER;
			} catch(Exception e)
			{
				logger.Error("HttpExportAgent::Process, exception: " + e.Message);
				// Exceptions other than WebException also end in RETRY_LATER, never in FAILURE.
				job.Status = ProcessingJob.JobStatus.RETRY_LATER;
			}
		}
	}
}
