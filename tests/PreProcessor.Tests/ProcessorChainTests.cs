/*
 * Runs one kind of agent at a time in a chain started by DirectorHome.Start, drops a job file in
 * the inbox, and checks where the job ends, what is logged and the files written to dir/out. Step
 * wraps an agent in a ForwardingProcessor whose PropertyMapping is a '|'-separated list of
 * value:Property pairs, where JobDataFile stands for the dropped job's file. SaveAs appends a
 * FileSaveAgent step with Id keep that copies one property's file to out under a given name.
 * RegistryStandIn runs the Python registry script as a child process on a free port;
 * PrintChainTests uses it as a class fixture, and Export here starts one per call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Lantaria.Pod.PreProcessor;
using Xunit;

namespace PreProcessor.Tests
{
	/// <summary>The registry stand-in stubs/registry/registry.py on a free port, its data and forms in a folder of its own; its
	/// https certificate trusted, as start.sh does.</summary>
	public class RegistryStandIn : IDisposable
	{
		/// <summary>
		/// Folder and Url are chosen per instance, and the port comes from ServiceProcess.FreePort.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "ppregistry" + Guid.NewGuid().ToString("N"));
		public readonly string Url = "https://127.0.0.1:" + ServiceProcess.FreePort() + "/";
		private readonly Process process;
		/// <summary>Once for all stand-ins, which share the certificate: cert-syncs at the same time can spoil the store.</summary>
		private static readonly Lazy<bool> trusted = new Lazy<bool>(() => Process.Start(new ProcessStartInfo("cert-sync",
			"--user \"" + DirectorHome.Stubs("registry", "registry.pem") + "\"") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit(30000));

		public RegistryStandIn()
		{
			Directory.CreateDirectory(Folder);
			// The script stores received data under Folder/data and serves forms from Folder.
			process = Process.Start(new ProcessStartInfo("python3", "\"" + DirectorHome.Stubs("registry", "registry.py") + "\" --port " + new Uri(Url).Port
				+ " --data \"" + Path.Combine(Folder, "data") + "\" --forms \"" + Folder + "\"") { UseShellExecute = false, RedirectStandardError = true });
			// Reading stderr asynchronously keeps the child from blocking on a full pipe.
			process.BeginErrorReadLine();
			// The port must accept connections before the certificate check below.
			DirectorHome.WaitFor(() => ServiceProcess.Answers(new Uri(Url).Port));
			// The Lazy runs cert-sync once per test run; WaitForExit returns false after 30
			// seconds, which fails this assertion.
			Assert.True(trusted.Value);
		}

		public void Dispose()
		{
			// WaitForExit follows the Kill so that the process has ended before its folder is
			// deleted.
			if (!process.HasExited) process.Kill();
			process.WaitForExit();
			Directory.Delete(Folder, true);
		}
	}

	/// <summary>Each processor in a configured chain of the director, its result copied out by a FileSaveAgent.</summary>
	public class ProcessorChainTests : DirectorHome
	{
		/// <summary>
		/// Example: Step("run", "JobDataFile:Source", agent) gives the agent the job file's path in
		/// its Source property.
		/// </summary>
		private static string Step(string id, string mapping, string processor) =>
			"<object type='Lantaria.Pod.PreProcessor.ForwardingProcessor, PreProcessor' parent='loggable'><property name='Id' value='" + id
			+ "' /><property name='PropertyMapping' value='" + mapping + "' /><property name='Processor'>" + processor + "</property></object>";

		private static string Agent(string type, string properties) =>
			"<object type='Lantaria.Pod.PreProcessor." + type + ", PreProcessor' parent='loggable'>" + properties + "</object>";

		/// <summary>
		/// Example: SaveAs("PatchedPdf", "patched.pdf") maps
		/// "PatchedPdf:FileToSave|patched.pdf:DestinationFile" and saves into the out folder.
		/// </summary>
		private string SaveAs(string property, string name) =>
			Step("keep", property + ":FileToSave|" + name + ":DestinationFile", Agent("FileSaveAgent", "<property name='DestinationDir' value='" + Out("") + "' />"));

		/// <summary>
		/// Out("") yields the out folder with a trailing separator, which is the form used as
		/// DestinationDir.
		/// </summary>
		private string Out(string name) => Path.Combine(dir, "out") + Path.DirectorySeparatorChar + name;

		[Fact]
		public void ExternalProgramAgentRunsTheProgramWithSubstitutedArgumentsAndFailsOnOtherExitCodesOrAMissingProgram()
		{
			// A bare agent running true precedes the step; in the step, $Source$ in the arguments
			// is replaced by the mapped job file path, so cp copies the dropped file.
			Start(Agent("ExternalProgramAgent", "<property name='ExternalProgram' value='true' />") + Step("run", "JobDataFile:Source", Agent("ExternalProgramAgent",
				"<property name='ExternalProgram' value='cp' /><property name='ExternalProgramArguments' value='$Source$ " + Out("copied.xml") + "' />")));
			Drop("a.xml", "<a/>");
			Assert.True(Ends("success"));
			Assert.Equal("<a/>", File.ReadAllText(Out("copied.xml")));
		}

		/// <summary>
		/// Cases: false exits with 1 where 0 is expected, true exits with 0 where 3 is expected, a
		/// program that does not exist, and sleep 60 with ExternalProgramTimeOut set to 1000.
		/// </summary>
		[Theory]
		[InlineData("false", "0")]
		[InlineData("true", "3")]
		[InlineData("no-such-program", "0")]
		[InlineData("sleep", "0", "60", "1000")]
		public void ExternalProgramAgentFailsTheJob(string program, string successExitCode, string arguments = "", string timeOut = "0")
		{
			Start(Agent("ExternalProgramAgent", "<property name='ExternalProgram' value='" + program + "' /><property name='SuccessExitCode' value='" + successExitCode
				+ "' /><property name='ExternalProgramArguments' value='" + arguments + "' /><property name='ExternalProgramTimeOut' value='" + timeOut + "' />"));
			Drop("a.xml", "<a/>");
			Assert.True(Ends("failed"));
		}

		[Fact]
		public void ExternalProgramAgentTakesAProgramThatWritesMuchToStandardError()
		{
			// (timeout ends dd, should its error stream not be read)
			Start(Agent("ExternalProgramAgent", "<property name='ExternalProgram' value='timeout' /><property name='ExternalProgramArguments' value='30 dd if=/dev/zero of=/dev/stderr bs=1000 count=300' />"));
			Drop("a.xml", "<a/>");
			Assert.True(Ends("success"));
		}

		[Fact]
		public void DirectPrintAgentSpoolsEachFileThroughLprToTheJobsQueueAndRetriesForAnUnknownQueue()
		{
			string spool = Path.Combine(dir, "spool"), extra = Path.Combine(dir, "extra.ps");
			Directory.CreateDirectory(Path.Combine(spool, "printhost", "laser"));
			Directory.CreateDirectory(Path.Combine(spool, "printhost", "chosen"));
			File.WriteAllText(extra, "%!PS");
			Environment.SetEnvironmentVariable("PREPROCESSOR_SPOOL", spool);
			// The job file and extra are both mapped to FilesToPrint, and chosen goes to Queue.
			// PrinterNameOverrideField names Queue, so the jobs are spooled to the chosen queue
			// instead of PrinterName laser.
			Start(Step("print", "JobDataFile:FilesToPrint|" + extra + ":FilesToPrint|chosen:Queue", Agent("DirectPrintAgent",
				"<property name='PrinterHost' value='printhost' /><property name='PrinterName' value='laser' /><property name='PrinterNameOverrideField' value='Queue' />")));
			Drop("a.xml", "<a/>");
			Assert.True(Ends("success"));
			// The job file arrives as 1_x.pjd, while the extra file keeps its own name.
			Assert.Equal("<a/>", File.ReadAllText(Path.Combine(spool, "printhost", "chosen", "1_x.pjd")));
			Assert.Equal("%!PS", File.ReadAllText(Path.Combine(spool, "printhost", "chosen", "extra.ps")));
			Assert.Empty(Directory.GetFiles(Path.Combine(spool, "printhost", "laser")));

			// Without the chosen queue folder, the second job's queue is unknown and job 2 must be
			// retried.
			Directory.Delete(Path.Combine(spool, "printhost", "chosen"), true);
			Drop("b.xml", "<b/>");
			Assert.True(WaitFor(() => Logged("Will retry Job: 2") > 0));
		}

		[Fact]
		public void FileMoveAgentMovesTheFileOverAnOlderOne()
		{
			File.WriteAllText(Path.Combine(dir, "made.txt"), "new");
			// An older file with content old already sits at the destination.
			File.WriteAllText(Out("moved.txt"), "old");
			Start(Step("move", Path.Combine(dir, "made.txt") + ":FileToSave|moved.txt:DestinationFile", Agent("FileMoveAgent", "<property name='DestinationDir' value='" + Out("") + "' />")));
			Drop("a.xml", "<a/>");
			Assert.True(Ends("success"));
			Assert.Equal("new", File.ReadAllText(Out("moved.txt")));
			Assert.False(File.Exists(Path.Combine(dir, "made.txt")));
		}

		[Fact]
		public void TarGzipEncoderPacksTheFilesUnderTheirNamesAndSkipsMissingOnes()
		{
			// Two files are paired with two names. The missing file is skipped, so the archive
			// holds only the job file, under the name data.xml.
			Start(Step("tar", "JobDataFile:FilesToZip|" + Path.Combine(dir, "missing.xml") + ":FilesToZip|data.xml:ZipFileNames|gone.xml:ZipFileNames",
				Agent("TarGzipEncoder", "<property name='TmpFileService' ref='tempFiles' />")) + SaveAs("GZippedFilePath", "job.tar.gz"));
			Drop("a.xml", "<a/>");
			Assert.True(Ends("success"));
			using (TarInputStream tar = new TarInputStream(new GZipInputStream(File.OpenRead(Out("job.tar.gz")))))
			{
				Assert.Equal("data.xml", tar.GetNextEntry().Name);
				Assert.Null(tar.GetNextEntry());
			}
		}

		[Fact]
		public void TarGzipEncoderRetriesWhenNamesAndFilesDontPair()
		{
			// One file against two names makes the job retry instead of succeed.
			Start(Step("tar", "JobDataFile:FilesToZip|one.xml:ZipFileNames|two.xml:ZipFileNames", Agent("TarGzipEncoder", "<property name='TmpFileService' ref='tempFiles' />")));
			Drop("a.xml", "<a/>");
			Assert.True(WaitFor(() => Logged("Will retry Job: 1") > 0));
		}

		[Fact]
		public void FontBBoxPatcherWritesThePatchedPdf()
		{
			Start(Step("bbox", "JobDataFile:PdfToPatch", Agent("FontBBoxPatcher", "<property name='TmpFileService' ref='tempFiles' />")) + SaveAs("PatchedPdf", "patched.pdf"));
			// The dropped file is a PDF fragment. Only the first FontBBox changes, from [0 0 1 1]
			// to [0 0 0.3 0.3]; the second stays as written.
			Drop("a.xml", "1 0 obj<</FontBBox[0 0 1 1]/FontBBox[0.2 -0.1 0.6 0.7]/Widths 2 0 R>>");
			Assert.True(Ends("success"));
			Assert.Equal("1 0 obj<</FontBBox[0 0 0.3 0.3]/FontBBox[0.2 -0.1 0.6 0.7]/Widths 2 0 R>>", File.ReadAllText(Out("patched.pdf")).TrimEnd());
		}

		[Fact]
		public void IsoLatinPatcherReencodesTheFontsBeforeTheEndOfThePrologAndKeepsTheFilesBytes()
		{
			System.Text.Encoding latin1 = System.Text.Encoding.GetEncoding("ISO-8859-1");
			Start(Step("latin", "JobDataFile:FileToPatch", Agent("IsoLatinPatcher", "")) + SaveAs("JobDataFile", "patched.ps"));
			// The file is written as Latin-1 bytes under another name and moved into the inbox
			// whole, so Å stays a single byte.
			File.WriteAllBytes(Path.Combine(dir, "a.part"), latin1.GetBytes("%!PS\n%%EndProlog\n(\u00c5sa) show showpage\n"));
			File.Move(Path.Combine(dir, "a.part"), Path.Combine(dir, "inbox", "a.xml"));
			Assert.True(Ends("success"));
			string patched = File.ReadAllText(Out("patched.ps"), latin1);
			// The original bytes remain at the end, unchanged, when read back as Latin-1.
			Assert.EndsWith("%%EndProlog\n(\u00c5sa) show showpage\n", patched);
			int prolog = patched.IndexOf("%%EndProlog");
			// Each of the three font names must appear before %%EndProlog.
			foreach (string font in new[] { "Courier", "Times-Roman", "Helvetica" })
				Assert.InRange(patched.IndexOf(font), 0, prolog);
			Assert.Contains("ISOLatin1Encoding", patched);
		}

		[Fact]
		public void IsoLatinPatcherFailsForAMissingFile()
		{
			Start(Step("latin", Path.Combine(dir, "missing.ps") + ":FileToPatch", Agent("IsoLatinPatcher", "")));
			Drop("a.xml", "<a/>");
			Assert.True(Ends("failed"));
		}

		[Fact]
		public void PdfMergeAgentStampsTheForegroundOverTheBackground()
		{
			foreach (string name in new[] { "Background", "Foreground" })
				WritePdf(Path.Combine(dir, name + ".pdf"), iTextSharp.text.PageSize.A4, new[] { name + "Text" });
			Start(Step("merge", Path.Combine(dir, "Background.pdf") + ":BackgroundPdf|" + Path.Combine(dir, "Foreground.pdf") + ":ForegroundPdf",
				Agent("PdfMergeAgent", "<property name='TmpFileService' ref='tempFiles' />")) + SaveAs("PdfMergedFile", "merged.pdf"));
			Drop("a.xml", "<a/>");
			Assert.True(Ends("success"), Problems());
			// The "-" argument makes pdftotext write the text to standard output.
			Process text = Process.Start(new ProcessStartInfo("pdftotext", "\"" + Out("merged.pdf") + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
			string merged = text.StandardOutput.ReadToEnd();
			Assert.Contains("BackgroundText", merged);
			Assert.Contains("ForegroundText", merged);
		}

		/// <summary>Runs an HttpExportAgent with that user name against the registry stand-in's export path.</summary>
		private void Export(string user, Action<string> check)
		{
			// A fresh registry process serves each Export call and is disposed after check runs,
			// so its stored exports are deleted with it.
			using (RegistryStandIn registry = new RegistryStandIn())
			{
				// NumPages, Key and PatternId come from the mapping and are expected back as
				// request headers.
				Start(Step("export", "JobDataFile:FileToForward|3:NumPages|k9:Key|21.1971.9.1:PatternId", Agent("HttpExportAgent",
					"<property name='Url' value='" + registry.Url + "export' /><property name='BasicAuthUsername' value='" + user + "' />")));
				Drop("a.xml", "<a/>");
				check(Path.Combine(registry.Folder, "data", "exports", "x", "1_x.pjd"));
			}
		}

		[Fact]
		public void HttpExportAgentUploadsTheFileWithItsHeaders() => Export("pp", stored =>
		{
			Assert.True(Ends("success"), Problems());
			Assert.Equal("<a/>", File.ReadAllText(stored));
			string headers = File.ReadAllText(stored + ".headers");
			// The registry stores the headers beside the upload as name/value text, including the
			// basic-auth user.
			foreach (string header in new[] { "\"x-lantaria-paper-id\": \"21.1971.9.1\"", "\"x-lantaria-numpages\": \"3\"", "\"x-lantaria-key\": \"k9\"", "\"user\": \"pp\"" })
				Assert.Contains(header, headers);
		});

		[Fact]
		public void HttpExportAgentRetriesARefusedUpload() => Export("", stored =>
		{
			// An empty user name gets the upload refused; the job retries and nothing is stored.
			Assert.True(WaitFor(() => Logged("Will retry Job: 1") > 0), Problems());
			Assert.False(File.Exists(stored));
		});

		[Fact]
		public void ForwardingProcessorTakesTheJobFilesRuntimeMappingsAndSkipsAProcessorItDisables()
		{
			// Statically, the stop step runs false, which would fail the job, and keep saves the
			// job to static.xml.
			Start(Step("stop", "JobDataFile:Source", Agent("ExternalProgramAgent", "<property name='ExternalProgram' value='false' />")) + SaveAs("JobDataFile", "static.xml"));
			// The job's own settings disable stop and set keep's DestinationFile to
			// $InputFileName$.runtime, which becomes a.xml.runtime.
			Drop("a.xml", "<job xmlns:s='" + ProcessingJob.SettingsNamespace + "'><s:settings><s:processors><s:object ref='stop'><s:property name='Enabled' value='false' /></s:object>"
				+ "<s:object ref='keep'><s:propertymapping name='DestinationFile' value='$InputFileName$.runtime' /></s:object></s:processors></s:settings></job>");
			Assert.True(Ends("success"), Problems());
			Assert.True(File.Exists(Out("a.xml.runtime")));
			Assert.False(File.Exists(Out("static.xml")));
		}

		[Fact]
		public void PatternManagerFakeImplAllocatesFakePatternsWithoutARegistry()
		{
			string formConfig = Path.Combine(dir, "config.xml");
			// The form is a unique pattern of two pages.
			File.WriteAllText(formConfig, "<Form><PatternType>unique</PatternType><Pages>2</Pages></Form>");
			// The form config is passed to Start as its second argument.
			Start(Step("psGenPreProcessor", "JobDataFile:XmlDataFile", Agent("PsGenPreProcessor",
				"<property name='PatternManager'>" + Agent("PatternManagerFakeImpl", "") + "</property><property name='TmpFileService' ref='tempFiles' />")), formConfig);
			Drop("a.xml", "<root><name>Ann</name><name>Bo</name></root>");
			Assert.True(Ends("success"), Problems());
			string info = File.ReadAllText(Path.Combine(Home("success"), "1_x.pji"));
			// The pattern id is checked in the lowercased text of the job's .pji file in the
			// success folder.
			Assert.Contains("patternid=21.1971.9.0", info.ToLower());
		}
	}
}
