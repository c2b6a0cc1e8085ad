/*
 * Tests the remoting interface of a separately started PreProcessor service. ServiceProcess copies
 * the build output into a temp folder, edits objects.xml to a free port and common.xml to the
 * registry URL, writes app x, starts mono and waits up to 30 seconds for the port, then gets a
 * cTransfer proxy over a TCP client channel registered once per test process. FakeRegistry is an
 * HttpListener that answers by action, or with a fixed Status that tests change.
 * RemoteServiceTests and RemoteRegistrySettingsTests each share one service per class, so tests in
 * a class see each other's changes to files and settings; their constructors reset Status or
 * insert the exporter object only once.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Remote;
using Xunit;

namespace PreProcessor.Tests
{
	/// <summary>
	/// The service started with `mono PreProcessor.exe standalone` from a copy of the build output in a temp folder
	/// (its own HOME for the credential store, the user's Mono certificate store, a Swedish locale with its decimal comma),
	/// with an app x installed and its registry Url pointing at FakeRegistry.
	/// </summary>
	public class ServiceProcess : IDisposable
	{
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "ppsvc" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Registry stays null when a URL is passed to the protected constructor; Dispose relies on
		/// ?. for that case.
		/// </summary>
		public readonly FakeRegistry Registry;
		public readonly cTransfer Transfer;
		private readonly Process process;
		private static readonly object channelLock = new object();
		/// <summary>
		/// Registering a second TcpClientChannel under the same default name would throw, so the
		/// static flag, guarded by channelLock, lets only the first instance register it.
		/// </summary>
		private static bool channelRegistered;

		public ServiceProcess() : this(null)
		{
		}

		/// <summary>Without a registry Url, a FakeRegistry answers.</summary>
		protected ServiceProcess(string registryUrl)
		{
			if (registryUrl == null)
			{
				Registry = new FakeRegistry();
				registryUrl = Registry.Url;
			}
			string build = Path.GetDirectoryName(JobLifecycleTests.Build("PreProcessor.exe"));
			foreach (string sub in new[] { "appConfigs", "inbox", "out" })
				Directory.CreateDirectory(Path.Combine(Dir, sub));
			// Every file of the build output is copied except .pdb files.
			foreach (string file in Directory.GetFiles(build).Where(f => !f.EndsWith(".pdb")))
				File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
			int port = FreePort();
			// Replaces the port value written in objects.xml with the free port that the service
			// will listen on.
			Edit("objects.xml", "value=\"4711\"", "value=\"" + port + "\"");
			Edit("common.xml", "https://127.0.0.1:18080/", registryUrl);
			File.WriteAllText(Path.Combine(Dir, "appConfigs", "app_x.xml"), AppConfig("x", "Form X"));

			ProcessStartInfo start = new ProcessStartInfo("mono", "PreProcessor.exe standalone") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			start.EnvironmentVariables["HOME"] = Dir;
			// HOME now points at the temp folder, so XDG_CONFIG_HOME keeps the test user's
			// configuration path for the certificate store.
			start.EnvironmentVariables["XDG_CONFIG_HOME"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			// Under a decimal-comma culture, the service still has to read 595.28 from the app
			// config and write 1.5 in jobs.
			start.EnvironmentVariables["LC_ALL"] = "sv_SE.UTF-8";
			process = Process.Start(start);
			// The empty handlers plus BeginOutputReadLine and BeginErrorReadLine drain both pipes
			// so the child never blocks writing.
			process.OutputDataReceived += (s, e) => { };
			process.ErrorDataReceived += (s, e) => { };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			// 300 tries at 100 ms each give up after 30 seconds without failing; a later remote
			// call shows whether the service came up.
			for (int i = 0; i < 300 && !Answers(port); i++) Thread.Sleep(100);

			lock (channelLock)
			{
				if (!channelRegistered) ChannelServices.RegisterChannel(new TcpClientChannel(), false);
				channelRegistered = true;
			}
			Transfer = (cTransfer)Activator.GetObject(typeof(cTransfer), "tcp://localhost:" + port + "/PrintProcessorService");
		}

		/// <summary>
		/// App x is a copied pattern of 595.28 by 841.89 with two background EPS files; the
		/// GetAppList test expects exactly these values back.
		/// </summary>
		public string AppConfig(string name, string description) =>
@"<objects xmlns='http://www.springframework.net'>
  <object id='app_" + name + @"' type='Lantaria.Pod.PreProcessor.ProcessingConfig, PreProcessor' parent='loggable'>
    <property name='Name' value='" + name + @"' />
    <property name='Description' value='" + description + @"' />
    <property name='Properties'><dictionary><entry key='Version' value='3' /><entry key='Modified' value='2026-12-01' />
      <entry key='PatternType' value='copied' /><entry key='FormWidth' value='595.28' /><entry key='FormHeight' value='841.89' />
      <entry key='BackgroundEpsFiles' value='a.eps|b.eps' /></dictionary></property>
    <property name='Providers'><list>
      <object type='Lantaria.Pod.PreProcessor.FsWatcherProcessingJobDataProvider, PreProcessor' parent='loggable'>
        <property name='WatchedFolder' value='" + Path.Combine(Dir, "inbox") + @"' /><property name='WatchFilter' value='*.xml' />
      </object></list></property>
    <property name='Processors'><list>
      <object type='Lantaria.Pod.PreProcessor.ForwardingProcessor, PreProcessor' parent='loggable'>
        <property name='Id' value='pdfSaver' /><property name='PropertyMapping' value='JobDataFile:FileToSave' />
        <property name='Processor'><object type='Lantaria.Pod.PreProcessor.FileSaveAgent, PreProcessor' parent='loggable'>
          <property name='DestinationDir' value='" + Path.Combine(Dir, "out") + Path.DirectorySeparatorChar + @"' /></object></property>
      </object></list></property>
  </object>
</objects>";

		public FormApp[] Apps() => Transfer.GetAppList().appList.Cast<FormApp>().ToArray();

		/// <summary>
		/// A plain text replace: when from is not found, the file is written back unchanged.
		/// </summary>
		public void Edit(string file, string from, string to)
		{
			string path = Path.Combine(Dir, file);
			File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
		}

		/// <summary>
		/// Binding port 0 lets the system pick a free port; the listener stops before returning so
		/// the caller can bind it.
		/// </summary>
		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		internal static bool Answers(int port)
		{
			try { using (new TcpClient("127.0.0.1", port)) return true; }
			catch (SocketException) { return false; }
		}

		public string Log() => File.ReadAllText(Path.Combine(Dir, "log", "PreProcessor.log"));

		/// <summary>
		/// The service is killed and waited for before Dir is deleted, and Registry is disposed
		/// only when this instance created it.
		/// </summary>
		public virtual void Dispose()
		{
			process.Kill();
			process.WaitForExit();
			Registry?.Dispose();
			Directory.Delete(Dir, true);
		}
	}

	/// <summary>Answers the registry's actions: listapps "x", fetchapp 304 (x is current), anything else 200; or Status for all.</summary>
	public class FakeRegistry : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		public readonly string Url = "http://127.0.0.1:" + ServiceProcess.FreePort() + "/";
		/// <summary>
		/// Tests write this field while the server thread reads it on each request.
		/// </summary>
		public HttpStatusCode Status = HttpStatusCode.OK;

		public FakeRegistry()
		{
			listener.Prefixes.Add(Url);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		private void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				// GetContext throws once Dispose stops the listener, which ends the thread.
				try { context = listener.GetContext(); } catch (Exception) { return; }
				string action = context.Request.QueryString["action"];
				// Example: Status Unauthorized answers 401 for every action; with Status OK,
				// fetchapp gets 304 and listapps gets 200 with body x.
				context.Response.StatusCode = (int)(Status != HttpStatusCode.OK ? Status : action == "fetchapp" ? HttpStatusCode.NotModified : HttpStatusCode.OK);
				byte[] body = System.Text.Encoding.UTF8.GetBytes(action == "listapps" ? "x\n" : "");
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		public void Dispose() => listener.Stop();
	}

	public class RemoteServiceTests : IClassFixture<ServiceProcess>
	{
		private readonly ServiceProcess service;
		private readonly cTransfer transfer;

		public RemoteServiceTests(ServiceProcess service)
		{
			this.service = service;
			transfer = service.Transfer;
			// The fixture is shared, and another test leaves Status at Unauthorized, so each test
			// starts from OK.
			service.Registry.Status = HttpStatusCode.OK;
		}

		[Fact]
		public void CallSlaveAnswersWithTheSendersComputer()
		{
			string answer = transfer.CallSlave(new kAction { s_Command = "ping", s_Computer = "desk7" }).s_Result;
			// The reply uses \r\n line endings around the command.
			Assert.Equal("Message from [desk7]:\r\nping\r\n", answer);
		}

		[Fact]
		public void GetAppListDescribesEachLoadedApp()
		{
			FormApp app = service.Apps().Single(a => a.Name == "x");
			Assert.Equal("Form X", app.Description);
			Assert.Equal("3", app.Version);
			// The config gives no page count; the expected 2 matches the two names in
			// BackgroundEpsFiles.
			Assert.Equal(2, app.Pages);
			Assert.Equal("2026-12-01", app.Modified);
			Assert.Equal("copied", app.PatternType);
			// Points convert to millimetres: 595.28 / 72 × 25.4 ≈ 210 and 841.89 / 72 × 25.4 ≈
			// 297, which is A4.
			Assert.Equal(210, app.Width, 0);
			Assert.Equal(297, app.Height, 0);
			Assert.Equal("A4", app.PageSize);
		}

		[Fact]
		public void GetRegistrySettingsReportsRegistryPrinterAndLogFile()
		{
			Hashtable settings = transfer.GetRegistrySettings().hashTable;
			Assert.Equal("127.0.0.1", settings["hostname"]);
			Assert.Equal("", settings["username"]);
			Assert.Equal("NONE", settings["proxyMode"]);
			Assert.Equal(Path.Combine(service.Dir, "log", "PreProcessor.log"), settings["logfile"]);
			// Compared with GetDefaultPrinter rather than a fixed name, because the
			// SetDefaultPrinter test may run first on the same service.
			Assert.Equal(transfer.GetDefaultPrinter().s_Result, settings["defaultPrinter"]);
		}

		[Fact]
		public void SetDefaultPrinterRewritesCommonConfigAndIsWhatGetDefaultPrinterAnswers()
		{
			Assert.True(transfer.SetDefaultPrinter("laser2").success);
			Assert.Equal("laser2", transfer.GetDefaultPrinter().s_Result);
			// The new printer is written into common.xml as a PrinterName property.
			Assert.Contains("<property name=\"PrinterName\" value=\"laser2\" />", File.ReadAllText(Path.Combine(service.Dir, "common.xml")));
		}

		[Fact]
		public void TestConnectionIsTrueForAnAnsweringServerAlsoWhenUnauthorisedAndFalseForNone()
		{
			Assert.True(transfer.TestConnection(service.Registry.Url).success);
			service.Registry.Status = HttpStatusCode.Unauthorized;
			Assert.True(transfer.TestConnection(service.Registry.Url).success);
			// A freshly freed port has no listener, so the connection fails and success is false.
			Assert.False(transfer.TestConnection("http://127.0.0.1:" + ServiceProcess.FreePort() + "/").success);
		}

		[Fact]
		public void PrintFormWritesTheJobIntoTheAppsInboxAndTheServiceRunsIt()
		{
			// App x's only processor copies the job file to out under the destination name, so
			// copy.pdf holds the job XML written by PrintForm, where the settings can be read.
			transfer.PrintForm(new PrintJob { appId = "x", toFile = true, pdf = true, destination = "copy.pdf", numCopies = 2, duplex = true, paperPrintCodeSize = 1.5f });
			string saved = Path.Combine(service.Dir, "out", "copy.pdf");
			Assert.True(DirectorHome.WaitFor(() => File.Exists(saved) && new FileInfo(saved).Length > 0));
			string job = File.ReadAllText(saved);
			Assert.Contains("name=\"NumCopies\" value=\"2\"", job);
			Assert.Contains("name=\"Duplex\" value=\"True\"", job);
			// Under the service's decimal-comma locale, 1.5 must still be written with a point.
			Assert.Contains("name=\"PaperPrintCodeSize\" value=\"1.5\"", job);
		}

		[Fact]
		public void PrintFormForAnUnknownAppWritesNothing()
		{
			// Counts the files under jobs before the call, so files from earlier tests on the
			// shared service don't matter.
			int before = Directory.GetFiles(Path.Combine(service.Dir, "jobs"), "*", SearchOption.AllDirectories).Length;
			transfer.PrintForm(new PrintJob { appId = "nosuch", toFile = true, pdf = true, destination = "none.pdf" });
			// A fixed wait gives the service time to write, if it were to write anything at all.
			Thread.Sleep(500);
			Assert.Empty(Directory.GetFiles(Path.Combine(service.Dir, "inbox")));
			Assert.Equal(before, Directory.GetFiles(Path.Combine(service.Dir, "jobs"), "*", SearchOption.AllDirectories).Length);
		}

		[Fact]
		public void ReloadConfigLoadsNewAppConfigurations()
		{
			// The new app only appears once ReloadConfig reads the appConfigs folder again.
			File.WriteAllText(Path.Combine(service.Dir, "appConfigs", "app_y.xml"), service.AppConfig("y", "Form Y"));
			Assert.True(transfer.ReloadConfig().success);
			Assert.Contains(service.Apps(), a => a.Name == "y");
		}

		[Fact]
		public void DownloadAppsKeepsListedAppsAndReportsAnUnauthorisedRegistry()
		{
			// FakeRegistry lists x and answers fetchapp with 304, so the installed x is kept.
			Assert.True(transfer.DownloadApps(false).success);
			Assert.Contains(service.Apps(), a => a.Name == "x");

			// Under 401 the download fails with an authorization message, yet x stays installed.
			service.Registry.Status = HttpStatusCode.Unauthorized;
			bResponse refused = transfer.DownloadApps(false);
			Assert.False(refused.success);
			Assert.StartsWith("Authorization against", refused.message);
			Assert.Contains(service.Apps(), a => a.Name == "x");
		}
	}

	public class RemoteRegistrySettingsTests : IClassFixture<ServiceProcess>
	{
		private readonly ServiceProcess service;

		public RemoteRegistrySettingsTests(ServiceProcess service)
		{
			// The fixture is shared by all three theory cases, so the exporter object is inserted
			// before the registry object only if it is not there yet.
			this.service = service;
			// another object with a Url and proxy properties before the registry's
			if (!File.ReadAllText(Path.Combine(service.Dir, "common.xml")).Contains("id=\"exporter\""))
				service.Edit("common.xml", "<object id=\"registry\"", "<object id=\"exporter\" type=\"Lantaria.Pod.PreProcessor.HttpExportAgent, PreProcessor\">"
					+ "<property name=\"Url\" value=\"https://export.example/\" /><property name=\"ProxyAddress\" value=\"exportproxy:3128\" /></object>\n  <object id=\"registry\"");
		}

		[Theory]
		[InlineData("CUSTOM", "CUSTOM")]
		[InlineData("NONE", "NONE")]
		[InlineData("AUTO", "DEFAULT")]
		public void SetRegistrySettingsRewritesCommonConfigStoresCredentialsAndUpdatesTheRegistry(string mode, string live)
		{
			// The arguments are host, user, password, proxy address, proxy user, proxy password, a
			// further value and the proxy mode.
			Assert.True(service.Transfer.SetRegistrySettings("forms.example", "ann", "pw1", "proxy:8080", "pat", "pw2", "corp", mode).success);

			string common = File.ReadAllText(Path.Combine(service.Dir, "common.xml"));
			// The host name becomes a full registry URL in common.xml.
			Assert.Contains("value=\"https://forms.example/liveforms/registry/rpc.php\"", common);
			Assert.Contains("<property name=\"ProxyMode\" value=\"" + mode + "\" />", common);
			// The password is written as an empty value in common.xml, yet GetRegistrySettings
			// below returns pw1, so it is kept outside common.xml.
			Assert.Contains("<property name=\"BasicAuthPassword\" value=\"\" />", common);
			Assert.Contains("<property name=\"ProxyUsername\" value=\"pat\" />", common);
			// The exporter's Url and ProxyAddress survive, so the rewrite only touches the
			// registry object.
			Assert.Contains("<property name=\"Url\" value=\"https://export.example/\" />", common);
			Assert.Contains("<property name=\"ProxyAddress\" value=\"exportproxy:3128\" />", common);
			Hashtable settings = service.Transfer.GetRegistrySettings().hashTable;
			Assert.Equal("forms.example", settings["hostname"]);
			Assert.Equal("ann", settings["username"]);
			Assert.Equal("pw1", settings["password"]);
			Assert.Equal("pat", settings["proxyUsername"]);
			Assert.Equal("proxy:8080", settings["proxyAddress"]);
			// The live mode matches the one given, except that AUTO reads back as DEFAULT.
			Assert.Equal(live, settings["proxyMode"]);
		}
	}
}
