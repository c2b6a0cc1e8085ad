/*
 * Drives jobs through the chain that DefaultChain yields, with the app started against a registry
 * URL, and checks the log, the out folder and the spool folder. The constructor prepares a spool
 * tree with a laser queue, an empty licences folder and a one-page PostScript file, and points
 * PREPROCESSOR_SPOOL at the spool so that printed documents show up as files under spool/laser.
 * StartApp writes the form config and starts the app. Job and BehindTheGate build job files whose
 * settings override processor properties by ref id. Each test drops a job, waits on Ends, then
 * inspects logs, saved files and Printed; the last test calls PsDoctor on files directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Lantaria.Pod.PreProcessor;
using Xunit;

namespace PreProcessor.Tests
{
	/// <summary>A print job through the chain that default.xml gives every app, against the registry stand-in.</summary>
	public class PrintChainTests : DirectorHome, IClassFixture<RegistryStandIn>
	{
		/// <summary>
		/// The fixture is shared by every test in the class, so one registry process serves them
		/// all; StartApp uses its Url unless a test passes another.
		/// </summary>
		private readonly RegistryStandIn registry;
		private readonly string spool;

		public PrintChainTests(RegistryStandIn registry)
		{
			this.registry = registry;
			spool = Path.Combine(dir, "spool");
			Directory.CreateDirectory(Path.Combine(spool, "laser"));
			Directory.CreateDirectory(Path.Combine(dir, "licences"));
			// The variable is process-wide, so it is set again for each test instance before the
			// app starts.
			Environment.SetEnvironmentVariable("PREPROCESSOR_SPOOL", spool);
			// The page has a 200 by 100 bounding box, the same size as the form StartApp writes.
			// The chain tests compare the saved and printed copies against this text.
			File.WriteAllText(Path.Combine(dir, "page.ps"), "%!PS-Adobe-3.0\n%%BoundingBox: 0 0 200 100\n%%EndComments\n"
				+ "/Helvetica findfont 20 scalefont setfont 10 40 moveto (Printed) show showpage\n");
		}

		/// <summary>Starts the app with default.xml's chain, a one-page form of that pattern type and the registry at url.</summary>
		private void StartApp(string patternType = "unique", string url = null)
		{
			// DefaultChain yields XML fragments that are joined into one chain definition.
			string chain = string.Concat(DefaultChain());
			string form = Path.Combine(dir, "config.xml");
			// One page only; the pattern type decides whether NumCopies multiplies the printed
			// documents (see the copies theory).
			File.WriteAllText(form, "<Form><Name>x</Name><PatternType>" + patternType + "</PatternType><Width>200</Width><Height>100</Height><Pages>1</Pages></Form>");
			// LicenseFolder points at the licences folder that the constructor creates and leaves
			// empty.
			Start(chain, form, "<entry key='LicenseFolder' value='" + Path.Combine(dir, "licences") + "' /><entry key='LicenseTemplateId' value='0' />"
				+ "<entry key='DppAddress' value='' /><entry key='IdentifierField' value='' /><entry key='PaperPrintCode' value='' />", url ?? registry.Url);
		}

		/// <summary>A job file whose runtime settings give the processors these objects.</summary>
		private static string Job(string objects) => "<root><settings xmlns='" + ProcessingJob.SettingsNamespace + "'><processors>" + objects + "</processors></settings></root>";

		/// <summary>
		/// psGenerator gets the prepared page as PrintPsFile, pdfSaver and psSaver write
		/// out/name.pdf and out/name.ps, and formPrinter prints to the laser queue; more is
		/// appended after these objects. Unlike the bare &lt;root/&gt; job, a job built this way
		/// ends in success in the tests below.
		/// </summary>
		private string BehindTheGate(string name, string more = "") => Job("<object ref='psGenerator'><property name='PrintPsFile' value='" + Path.Combine(dir, "page.ps") + "' /></object>"
			+ "<object ref='pdfSaver'><propertymapping name='DestinationFile' value='" + Path.Combine(dir, "out", name + ".pdf") + "' /></object>"
			+ "<object ref='psSaver'><propertymapping name='DestinationFile' value='" + Path.Combine(dir, "out", name + ".ps") + "' /></object>"
			+ "<object ref='formPrinter'><property name='PrinterName' value='laser' /></object>" + more);

		/// <summary>
		/// Each file in spool/laser counts as one printed document.
		/// </summary>
		private string[] Printed() => Directory.GetFiles(Path.Combine(spool, "laser"));

		/// <summary>
		/// Each registry status gives its own log text and retry count: 409 fails the job with no
		/// retry, while 410 and 500 are retried twice before the job lands in failed.
		/// </summary>
		[Theory]
		[InlineData(HttpStatusCode.Conflict, "PAM response 409", "failed", 0)]
		[InlineData(HttpStatusCode.Gone, "PAM response 410", "failed", 2)]
		[InlineData(HttpStatusCode.InternalServerError, "PAM HTTP error code 500", "failed", 2)]
		public void RefusedAllocationsFailOrRetryTheJob(HttpStatusCode answer, string logged, string folder, int retries)
		{
			// With Status set, FakeRegistry answers every request with that status.
			using (FakeRegistry refusing = new FakeRegistry { Status = answer })
			{
				StartApp(url: refusing.Url);
				Drop("a.xml", "<root/>");
				Assert.True(Ends(folder, 1), Problems());
				Assert.True(Logged(logged) > 0);
				// Logged is compared as a count, so exactly this many retries must appear.
				Assert.Equal(retries, Logged("Will retry Job: 1"));
			}
		}

		[Fact]
		public void AllocatedJobStopsAtTheLicenceGateAndFailsAfterMaxRetries()
		{
			StartApp();
			Drop("a.xml", "<root/>");
			Assert.True(Ends("failed", 1), Problems());
			// Three failed licence lookups are the first try plus the two retries counted below.
			Assert.Equal(3, Logged("Cannot find license for pattern 21.1971.9."));
			Assert.Equal(2, Logged("Will retry Job: 1"));
			// A job stopped at the licence check must leave the laser queue empty.
			Assert.Empty(Printed());
		}

		[Fact]
		public void BehindTheGateAJobComesOutAsPdfPsAndAPrintedDocumentAndADisabledProcessorIsSkipped()
		{
			StartApp();
			Drop("a.xml", BehindTheGate("a"));
			Assert.True(Ends("success", 1), Problems());
			Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(dir, "out", "a.pdf")));
			// psSaver keeps the PostScript text unchanged, and the spooled document has the same
			// text.
			Assert.Equal(File.ReadAllText(Path.Combine(dir, "page.ps")), File.ReadAllText(Path.Combine(dir, "out", "a.ps")));
			Assert.Equal(File.ReadAllText(Path.Combine(dir, "page.ps")), File.ReadAllText(Printed().Single()));

			// The second job also sets Enabled to false for formPrinter: its PDF is still written,
			// while the spool keeps only the first job's document.
			Drop("b.xml", BehindTheGate("b", "<object ref='formPrinter'><property name='Enabled' value='false' /></object>"));
			Assert.True(Ends("success", 2), Problems());
			Assert.True(File.Exists(Path.Combine(dir, "out", "b.pdf")));
			Assert.Single(Printed());
		}

		/// <summary>
		/// With NumCopies 3, a copied pattern prints three documents and a unique one prints one.
		/// </summary>
		[Theory]
		[InlineData("copied", 3)]
		[InlineData("unique", 1)]
		public void PrinterPrintsNumCopiesOfACopiedPatternAndAUniqueOneOnce(string patternType, int printed)
		{
			StartApp(patternType);
			Drop("a.xml", BehindTheGate("a", "<object ref='psGenPreProcessor'><propertymapping name='NumCopies' value='3' /></object>"));
			Assert.True(Ends("success", 1), Problems());
			Assert.Equal(printed, Printed().Length);
		}

		[Fact]
		public void PsDoctorRotatesThePageFailsWithoutATranslateAndAddsAComment()
		{
			string ps = Path.Combine(dir, "generated.ps"), rotated = Path.Combine(dir, "rotated.ps"), commented = Path.Combine(dir, "commented.ps");
			File.WriteAllText(ps, "%!PS-Adobe-3.0\n%%BoundingBox: 0 0 595 842\n%%EndComments\n%%Page: 1 1\n%%PageHiResBoundingBox: 0 0 595.28 841.89\n"
				+ "%%BeginPageSetup\n/PageSize [595 842]\n%%EndPageSetup\n0 0 translate\nshowpage\n%%Trailer\n%%BoundingBox: 0 0 595 842\n%%EOF\n");
			PsDoctor doctor = new PsDoctor();
			doctor.Rotate(ps, rotated);
			// Rotate swaps width and height in PageHiResBoundingBox, PageSize and the trailer
			// BoundingBox, leaves the header BoundingBox at 595 842, and turns 0 0 translate into
			// a shift by the old width 595.28 followed by -90 rotate.
			Assert.Equal("%!PS-Adobe-3.0\n%%BoundingBox: 0 0 595 842\n%%EndComments\n%%Page: 1 1\n%%PageHiResBoundingBox: 0 0 841.89 595.28\n"
				+ "%%BeginPageSetup\n/PageSize [842 595]\n%%EndPageSetup\n0 595.28 translate -90 rotate\nshowpage\n%%Trailer\n%%BoundingBox: 0 0 842 595\n%%EOF\n", File.ReadAllText(rotated));

			// Twelve gsave grestore lines now stand between %%EndPageSetup and the translate, and
			// Rotate must throw on this file.
			File.WriteAllText(ps, File.ReadAllText(ps).Replace("%%EndPageSetup\n", "%%EndPageSetup\n" + string.Concat(Enumerable.Repeat("gsave grestore\n", 12))));
			Assert.ThrowsAny<Exception>(() => doctor.Rotate(ps, Path.Combine(dir, "unrotated.ps")));

			// The comment must land as the third line, just before %%EndComments.
			doctor.AddComment(rotated, commented, "% PrintProcessorOriginalFile: a.xml");
			Assert.Equal(new[] { "%!PS-Adobe-3.0", "%%BoundingBox: 0 0 595 842", "% PrintProcessorOriginalFile: a.xml", "%%EndComments" }, File.ReadAllLines(commented).Take(4));
		}
	}
}
