/*
 * Runs a ProcessingDirector built by the Spring container from the build's objects.xml and
 * common.xml, rewritten to point into a fresh temp folder. Each test calls Start once with a
 * processor chain, drops job files into the inbox, then polls the jobs folders (success, failed,
 * inprocess) and the captured log until the expected outcome appears or about ten seconds pass.
 * DirectorHome owns the folder, a log4net MemoryAppender and the started director, and Dispose
 * releases all three. The last test drives JobQueue directly, without a director.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Lantaria.Pod.PreProcessor;
using log4net.Appender;
using Xunit;

namespace PreProcessor.Tests
{
	/// <summary>
	/// The director as the service joins it (the shipped objects.xml and common.xml), on a temp home, inbox and app configuration.
	/// Its tests run one at a time, and not beside other tests of process-wide state: the log they count is the process's.
	/// </summary>
	[Collection("process-wide state")]
	public abstract class DirectorHome : IDisposable
	{
		/// <summary>
		/// The folder is named with a new GUID per instance, and xUnit creates one instance per
		/// test, so no two tests share a home.
		/// </summary>
		protected readonly string dir = Path.Combine(Path.GetTempPath(), "pplife" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Collects every event of the director's log4net repository for Problems and Logged; the
		/// events accumulate for the whole test.
		/// </summary>
		private readonly MemoryAppender log = new MemoryAppender();
		/// <summary>
		/// Stays null until Start, so Dispose shuts down only a director that was actually started.
		/// </summary>
		private ProcessingDirector director;

		/// <summary>As start.sh: the programs the processors run come from stubs/bin on the PATH, Mono finds `xpdf\pdftops.exe`
		/// by that name in the working folder (before it starts the build's xpdf/pdftops.exe), and the fonts PsGenerator
		/// registers from %SystemRoot%/Fonts/ are Debian's DejaVu fonts.</summary>
		static DirectorHome()
		{
			// The ":" separator is the Unix PATH form. Prepending stubs/bin makes its programs win
			// over same-named system ones.
			Environment.SetEnvironmentVariable("PATH", Stubs("bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
			// On Unix the backslash is part of the file name, so this creates one file literally
			// named that in the current folder. Overwriting lets a later run replace an earlier
			// copy.
			File.Copy(Stubs("bin", "pdftops.exe"), "xpdf\\pdftops.exe", true);
			// Creates a SystemRoot/Fonts folder beside the build, then sets SystemRoot to its
			// parent, so %SystemRoot%/Fonts resolves there.
			string fonts = Path.Combine(Path.GetDirectoryName(Build("PreProcessor.exe")), "SystemRoot", "Fonts");
			Directory.CreateDirectory(fonts);
			// The pattern has no wildcard, so at most DejaVuSans.ttf is copied, and the dejavu
			// folder must exist or GetFiles throws.
			foreach (string font in Directory.GetFiles("/usr/share/fonts/truetype/dejavu", "DejaVuSans.ttf"))
				File.Copy(font, Path.Combine(fonts, Path.GetFileName(font)), true);
			Environment.SetEnvironmentVariable("SystemRoot", Path.GetDirectoryName(fonts));
		}

		protected DirectorHome()
		{
			// appConfigs receives app_x.xml, inbox is the watched folder and out is the save
			// destination; all must exist before Start.
			foreach (string sub in new[] { "appConfigs", "inbox", "out", "temp" })
				Directory.CreateDirectory(Path.Combine(dir, sub));
			// The appender is attached to the PreProcessor assembly's repository, so the
			// director's loggers feed it; Dispose removes it again.
			log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(ProcessingDirector).Assembly), log);
		}

		public void Dispose()
		{
			// The director is shut down first, so it stops watching and moving job files before
			// the folder is deleted.
			if (director != null) director.Shutdown();
			((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository(typeof(ProcessingDirector).Assembly)).Root.RemoveAppender(log);
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// The shipped objects.xml, common.xml and default.xml are looked up beside the loaded
		/// PreProcessor assembly.
		/// </summary>
		internal static string Build(string name) => Path.Combine(Path.GetDirectoryName(typeof(ProcessingDirector).Assembly.Location), name);

		/// <summary>Writes app_x.xml with the given chain (and app properties) and starts the director from the shipped objects
		/// file, its common.xml's registry at registryUrl when given.</summary>
		protected void Start(string processors, string formConfigFile = "", string properties = "", string registryUrl = null)
		{
			// App x gets MaxRetries 2, Version 1 and one watcher on dir/inbox filtered to *.xml.
			// The processors and properties arguments are spliced in as raw XML, so they must be
			// complete object and entry elements.
			File.WriteAllText(Path.Combine(dir, "appConfigs", "app_x.xml"),
@"<objects xmlns='http://www.springframework.net'>
  <object id='app_x' type='Lantaria.Pod.PreProcessor.ProcessingConfig, PreProcessor' parent='loggable'>
    <property name='Name' value='x' />
    <property name='Properties'><dictionary><entry key='MaxRetries' value='2' /><entry key='Version' value='1' /><entry key='FormConfigFile' value='" + formConfigFile + "' />" + properties + @"</dictionary></property>
    <property name='Providers'><list>
      <object type='Lantaria.Pod.PreProcessor.FsWatcherProcessingJobDataProvider, PreProcessor' parent='loggable'>
        <property name='WatchedFolder' value='" + Path.Combine(dir, "inbox") + @"' />
        <property name='WatchFilter' value='*.xml' />
      </object></list></property>
    <property name='Processors'><list>" + processors + @"</list></property>
  </object>
</objects>");
			// Each Replace matches exact attribute text. If a shipped value is spelled
			// differently, the replacement does nothing and the director uses the original value.
			// The RemoteListener property is removed entirely.
			string objects = File.ReadAllText(Build("objects.xml"))
				.Replace("value=\"appConfigs\"", "value=\"" + Path.Combine(dir, "appConfigs") + "\"")
				.Replace("value=\"common.xml\"", "value=\"" + Path.Combine(dir, "common.xml") + "\"")
				.Replace("value=\"jobs\"", "value=\"" + Path.Combine(dir, "jobs") + "\"")
				.Replace("value=\"temp\"", "value=\"" + Path.Combine(dir, "temp") + "\"")
				.Replace("value=\"300\"", "value=\"0\"")
				.Replace("<property name=\"RemoteListener\" ref=\"remoteListener\" />", "");
			File.WriteAllText(Path.Combine(dir, "objects.xml"), objects);
			// Without registryUrl, the default address is replaced by itself, leaving common.xml's
			// registry unchanged.
			File.WriteAllText(Path.Combine(dir, "common.xml"), File.ReadAllText(Build("common.xml"))
				.Replace("https://127.0.0.1:18080/", registryUrl ?? "https://127.0.0.1:18080/").Replace("value=\"temp\"", "value=\"" + Path.Combine(dir, "temp") + "\""));
			// Startup with a non-null director skips InitApplication, reloads the app
			// configurations, and then starts this director.
			director = (ProcessingDirector)new Spring.Context.Support.XmlApplicationContext(Path.Combine(dir, "objects.xml")).GetObject("director");
			ProcessingDirector.Startup(director);
		}

		/// <summary>
		/// {0} is the destination folder, passed with a trailing separator. The mapping saves the
		/// job data under the input name plus ".saved", for example order.xml becomes
		/// order.xml.saved.
		/// </summary>
		protected const string SaveChain =
@"<object type='Lantaria.Pod.PreProcessor.ForwardingProcessor, PreProcessor' parent='loggable'>
    <property name='Id' value='saver' />
    <property name='PropertyMapping' value='JobDataFile:FileToSave|$InputFileName$.saved:DestinationFile' />
    <property name='Processor'><object type='Lantaria.Pod.PreProcessor.FileSaveAgent, PreProcessor' parent='loggable'>
      <property name='DestinationDir' value='{0}' /></object></property>
  </object>";

		internal static bool WaitFor(Func<bool> condition)
		{
			// Checks up to 200 times, 50 ms apart, which is about ten seconds in all.
			for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
			// The condition is checked once more after the loop, so a state reached during the
			// last sleep still counts.
			return condition();
		}

		/// <summary>Drops a job file into the inbox whole, as a move.</summary>
		protected void Drop(string name, string content) => DropInto(Path.Combine(dir, "inbox"), name, content);

		/// <summary>Writes the job file beside the inbox and moves it in whole.</summary>
		internal static void DropInto(string inbox, string name, string content)
		{
			// The .part name does not match the *.xml filter and lies outside the inbox, so the
			// watcher first sees the finished file. File.Move throws if the inbox already holds
			// that name.
			string part = Path.Combine(Path.GetDirectoryName(inbox), name + ".part");
			File.WriteAllText(part, content);
			File.Move(part, Path.Combine(inbox, name));
		}

		/// <summary>A path under the repository's stubs/ folder.</summary>
		internal static string Stubs(params string[] path) =>
			Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Build("PreProcessor.exe")), "..", "..", "stubs", Path.Combine(path)));

		/// <summary>
		/// Job files there are named id_app, for example 1_x.pji for the job's info and 1_x.pjd for
		/// its data.
		/// </summary>
		protected string Home(string folder) => Path.Combine(dir, "jobs", folder);

		/// <summary>Waits until that job of app x has ended in that folder.</summary>
		protected bool Ends(string folder, int job = 1) => WaitFor(() => File.Exists(Path.Combine(Home(folder), job + "_x.pji")));

		/// <summary>The ForwardingProcessors of default.xml, the chain every installed app gets.</summary>
		protected static string[] DefaultChain() => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(Build("default.xml")),
			"<object type=\"Lantaria.Pod.PreProcessor.ForwardingProcessor.*?</object>", System.Text.RegularExpressions.RegexOptions.Singleline)
			.Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).ToArray();

		/// <summary>Writes a PDF of that page size, a page per text, with these document information entries.</summary>
		internal static void WritePdf(string path, iTextSharp.text.Rectangle size, string[] pages, params string[] info)
		{
			iTextSharp.text.Document document = new iTextSharp.text.Document(size);
			using (FileStream output = new FileStream(path, FileMode.Create))
			{
				iTextSharp.text.pdf.PdfWriter.GetInstance(document, output);
				// The info array is read in key/value pairs, and the headers are added before
				// Open. An odd count indexes past the end and throws.
				for (int i = 0; i < info.Length; i += 2) document.AddHeader(info[i], info[i + 1]);
				document.Open();
				for (int i = 0; i < pages.Length; i++)
				{
					// A new page is started only between texts, so n texts give n pages.
					if (i > 0) document.NewPage();
					document.Add(new iTextSharp.text.Paragraph(pages[i]));
				}
				document.Close();
			}
		}

		/// <summary>
		/// Joins warning-level and higher events with their exceptions; it serves as an assertion
		/// message, so a timed-out wait shows what the director reported.
		/// </summary>
		protected string Problems() => string.Join("\n", log.GetEvents().Where(e => e.Level >= log4net.Core.Level.Warn).Select(e => e.RenderedMessage + " " + e.ExceptionObject));

		/// <summary>
		/// Counts every event whose message contains the text, including repeats from retries.
		/// </summary>
		protected int Logged(string text) => log.GetEvents().Count(e => e.RenderedMessage.Contains(text));

	}

	public class JobLifecycleTests : DirectorHome
	{
		[Fact]
		public void DroppedJobRunsThroughTheChainAndEndsInSuccess()
		{
			Start(string.Format(SaveChain, Path.Combine(dir, "out") + Path.DirectorySeparatorChar));
			Drop("order.xml", "<order>1</order>");

			Assert.True(WaitFor(() => File.Exists(Path.Combine(Home("success"), "1_x.pji"))));
			Assert.True(File.Exists(Path.Combine(Home("success"), "1_x.pjd")));
			Assert.Equal("<order>1</order>", File.ReadAllText(Path.Combine(dir, "out", "order.xml.saved")));
			Assert.Empty(Directory.GetFiles(Home("inprocess")));
			Assert.False(File.Exists(Path.Combine(dir, "inbox", "order.xml")));
		}

		[Fact]
		public void JobThatCannotBeParsedEndsInFailed()
		{
			string formConfig = Path.Combine(dir, "config.xml");
			// The chain forwards the job to the shipped patternAllocator with this unique-pattern
			// form config, and the unterminated "<order>" cannot be parsed.
			File.WriteAllText(formConfig, "<Form><PatternType>unique</PatternType></Form>");
			Start(@"<object type='Lantaria.Pod.PreProcessor.ForwardingProcessor, PreProcessor' parent='loggable'>
    <property name='Id' value='psGenPreProcessor' />
    <property name='PropertyMapping' value='JobDataFile:XmlDataFile' />
    <property name='Processor' ref='patternAllocator' />
  </object>", formConfig);
			Drop("broken.xml", "<order>");

			Assert.True(WaitFor(() => File.Exists(Path.Combine(Home("failed"), "1_x.pji"))));
			Assert.True(File.Exists(Path.Combine(Home("failed"), "1_x.pjd")));
			Assert.Empty(Directory.GetFiles(Home("success")));
		}

		[Fact]
		public void RetryLaterJobIsRetriedMaxRetriesTimesThenFailed()
		{
			// dir/missing is never created, so every save fails. With MaxRetries 2 the job runs
			// three times, logs two retries, and then ends in failed.
			Start(string.Format(SaveChain, Path.Combine(dir, "missing") + Path.DirectorySeparatorChar));
			Drop("order.xml", "<order>1</order>");

			Assert.True(WaitFor(() => File.Exists(Path.Combine(Home("failed"), "1_x.pji"))));
			Assert.Equal(2, Logged("Will retry Job: 1"));
			Assert.Equal(3, Logged("FileSaveAgent::Process(), Starting processing jobId: 1"));
		}

		[Fact]
		public void JobLeftInProcessRunsAtNextStartAndUnreadableJobGoesToFailed()
		{
			Directory.CreateDirectory(Home("inprocess"));
			string data = Path.Combine(Home("inprocess"), "7_x.pjd");
			File.WriteAllText(data, "<order>7</order>");
			// Builds job 7 with 3 copies and an input path of left.xml. It checks that NumCopies
			// survives Serialize, then leaves the job in inprocess next to an empty 8_x.pji that
			// cannot be read.
			ProcessingJob job = new ProcessingJob(7, "x", log4net.LogManager.GetLogger("test"));
			job.Properties = new System.Collections.Hashtable();
			job.JobDataFile = data;
			job.InputFilePath = Path.Combine(dir, "inbox", "left.xml");
			job.NumCopies = 3;
			File.WriteAllText(Path.Combine(Home("inprocess"), "7_x.pji"), job.Serialize());
			Assert.Equal(3, new ProcessingJob(job.Serialize(), log4net.LogManager.GetLogger("test")).NumCopies);
			File.WriteAllText(Path.Combine(Home("inprocess"), "8_x.pji"), "");

			Start(string.Format(SaveChain, Path.Combine(dir, "out") + Path.DirectorySeparatorChar));

			Assert.True(WaitFor(() => File.Exists(Path.Combine(Home("success"), "7_x.pji"))));
			// The saved name comes from the job's stored InputFilePath, not from a file in the
			// inbox.
			Assert.Equal("<order>7</order>", File.ReadAllText(Path.Combine(dir, "out", "left.xml.saved")));
			Assert.True(File.Exists(Path.Combine(Home("failed"), "8_x.pji")));
		}

		[Fact]
		public void JobDataThatCannotBeWrittenUnderItsIdIsOfferedAgainAndRunsUnderTheNext()
		{
			Directory.CreateDirectory(Home("inprocess"));
			// The stale 1_x.pjd blocks job id 1. The dropped job must run as job 2 and leave the
			// stale data untouched.
			File.WriteAllText(Path.Combine(Home("inprocess"), "1_x.pjd"), "<stale/>");
			Start(string.Format(SaveChain, Path.Combine(dir, "out") + Path.DirectorySeparatorChar));
			Drop("order.xml", "<order>2</order>");

			Assert.True(Ends("success", 2), Problems());
			Assert.Equal("<order>2</order>", File.ReadAllText(Path.Combine(dir, "out", "order.xml.saved")));
			Assert.Equal("<stale/>", File.ReadAllText(Path.Combine(Home("inprocess"), "1_x.pjd")));
		}

		[Fact]
		public void QueueWaitsForTheEarliestRetryNotTheFirstQueued()
		{
			JobQueue queue = new JobQueue { Logger = log4net.LogManager.GetLogger("test") };
			// Each job's id equals its delay: job 60 is queued first and job 1 second. Dequeue
			// must return job 1 after about a second, well inside the 10-second wait.
			foreach (int seconds in new[] { 60, 1 })
			{
				ProcessingJob job = new ProcessingJob(seconds, "x", log4net.LogManager.GetLogger("test"));
				job.Properties = new System.Collections.Hashtable();
				job.Status = ProcessingJob.JobStatus.RETRY_LATER;
				job.RetryTicksTimestamp = DateTime.Now.AddSeconds(seconds).Ticks;
				queue.Enqueue(job);
			}
			System.Threading.Tasks.Task<ProcessingJob> next = System.Threading.Tasks.Task.Run(() => queue.Dequeue());
			Assert.True(next.Wait(10000));
			Assert.Equal(1, next.Result.JobId);
		}
	}
}
