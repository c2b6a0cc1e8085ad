/*
 * Runs a prepopulation chain end to end through the base class's Start and Drop helpers.
 * StartPrepop writes a one-widget form and starts the first two default processors plus the zip
 * and export forwarders, Job builds the dropped job file, and the registry fixture records
 * allocations and uploaded overlays in its folder. Each test then reads those records back:
 * Allocated lists pattern ids, Unzip unpacks an upload, and Gs runs Ghostscript to extract text or
 * render pixels from the overlays.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using Lantaria.Pod.PreProcessor;
using Xunit;

namespace PreProcessor.Tests
{
	/// <summary>
	/// A prepopulated form's chain as FormInstaller makes it (default.xml's pattern allocation and PostScript generation,
	/// then zipGenerator and overlayExporter), against the registry stand-in; the job files hand psGenerator a PostScript
	/// file, so the overlays are made and the licence gate is passed by.
	/// </summary>
	public class PrepopTests : DirectorHome, IClassFixture<RegistryStandIn>
	{
		/// <summary>
		/// zipGenerator maps the overlay PostScript and the job data into FilesToZip under the
		/// names overlay.tar and prepop.xml, and overlayExporter forwards the resulting zip path to
		/// the registry HTTP exporter; each mapping pairs a source property with a target,
		/// separated by |.
		/// </summary>
		private const string Exporters = @"
<object type='Lantaria.Pod.PreProcessor.ForwardingProcessor, PreProcessor' parent='loggable'><property name='Id' value='zipGenerator' />
  <property name='PropertyMapping' value='OverlayPsFile:FilesToZip|JobDataFile:FilesToZip|overlay.tar:ZipFileNames|prepop.xml:ZipFileNames' />
  <property name='Processor' ref='zipFileGenerator' /></object>
<object type='Lantaria.Pod.PreProcessor.ForwardingProcessor, PreProcessor' parent='loggable'><property name='Id' value='overlayExporter' />
  <property name='PropertyMapping' value='ZippedFilePath:FileToForward' /><property name='Processor' ref='registryHttpExporter' /></object>";

		private readonly RegistryStandIn registry;

		public PrepopTests(RegistryStandIn registry)
		{
			this.registry = registry;
			// These are the page each job passes to psGenerator as PrintPsFile and the A4-sized
			// background the configuration lists as BackgroundEpsFiles.
			File.WriteAllText(Path.Combine(dir, "page.ps"), "%!PS-Adobe-3.0\nshowpage\n");
			File.WriteAllText(Path.Combine(dir, "background.eps"), "%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: 0 0 595 842\n");
		}

		private void StartPrepop(string patternType = "unique", string jobDataMapClass = null, string widget = "customer")
		{
			// Only the first two objects of the default chain are kept, and the exporters are
			// appended after them.
			string chain = string.Concat(DefaultChain().Take(2));
			// With a job data map class, the patternAllocator reference is swapped for an inline
			// PsGenPreProcessor that uses the registry as pattern manager and applies the given
			// map class.
			if (jobDataMapClass != null)
				chain = chain.Replace("<property name=\"Processor\" ref=\"patternAllocator\" />", "<property name='Processor'><object type='Lantaria.Pod.PreProcessor.PsGenPreProcessor, PreProcessor' parent='loggable'>"
					+ "<property name='PatternManager' ref='registry' /><property name='TmpFileService' ref='tempFiles' /><property name='JobDataMapClass' value='" + jobDataMapClass + "' /></object></property>");
			string form = Path.Combine(dir, "config.xml");
			File.WriteAllText(form, "<Form prepop='true'><PatternType>" + patternType + "</PatternType><Width>595</Width><Height>842</Height><Pages>1</Pages>"
				+ "<Widget type='textfield' name='" + widget + "' prepop='true' fontSize='14' top='100' left='100' width='800' height='60' /></Form>");
			// IdentifierField names the job field whose value becomes the allocation label, which
			// the first test finds in the allocations file.
			Start(chain + Exporters, form, "<entry key='GenerateOverlay' value='true' /><entry key='IdentifierField' value='customer' /><entry key='DppAddress' value='' />"
				+ "<entry key='BackgroundEpsFiles' value='" + Path.Combine(dir, "background.eps") + "' />", registry.Url);
		}

		/// <summary>A job file: settings (psGenerator's PostScript file and more), a layout, and the prepop documents.</summary>
		private string Job(string layout, params string[] documents) => "<root xmlns:s='" + ProcessingJob.SettingsNamespace + "'><s:settings><s:processors>"
			+ "<s:object ref='psGenerator'><s:property name='PrintPsFile' value='" + Path.Combine(dir, "page.ps") + "' /></s:object>" + "</s:processors>"
			+ (layout == null ? "" : "<s:layout>" + layout + "</s:layout>") + "</s:settings>" + string.Concat(documents.Select(d => "<prepopdocument>" + d + "</prepopdocument>")) + "</root>";

		/// <summary>The pattern ids allocated for the jobs so far, in order.</summary>
		private string[] Allocated() => Regex.Matches(File.ReadAllText(Path.Combine(registry.Folder, "data", "allocations")), "21\\.1971\\.9\\.\\d+").Cast<Match>().Select(m => m.Value).ToArray();

		/// <summary>The entries of the overlay data uploaded for a pattern id, each written to a file of its name.</summary>
		private string Unzip(string patternId)
		{
			string folder = Path.Combine(dir, "upload", patternId);
			// The upload is a zip holding overlay.tar and prepop.xml; the tar is extracted into
			// the same folder, so the zip entries and the tar's overlays end up side by side.
			new FastZip().ExtractZip(Path.Combine(registry.Folder, "data", "overlays", patternId), folder, null);
			using (TarArchive tar = TarArchive.CreateInputTarArchive(File.OpenRead(Path.Combine(folder, "overlay.tar")), null))
				tar.ExtractContents(folder);
			return folder;
		}

		private static string Gs(string device, string file, string options = "")
		{
			Process gs = Process.Start(new ProcessStartInfo("gs", "-q -dNOPAUSE -dBATCH -dSAFER -sDEVICE=" + device + " " + options + " -sOutputFile=- \"" + file + "\"")
				{ UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.GetEncoding("ISO-8859-1") });
			// Standard output is read to its end before waiting, so a full pipe cannot stall
			// Ghostscript; ISO-8859-1 maps each byte to one char, which keeps binary device output
			// intact.
			string output = gs.StandardOutput.ReadToEnd();
			gs.WaitForExit();
			return output;
		}

		/// <summary>The colour of the pixel at x, y (pt from the top left) of the EPS rendered at 72 dpi.</summary>
		private static string Pixel(string eps, int x, int y)
		{
			string ppm = Gs("ppmraw", eps, "-r72");
			// The P6 header may carry one comment line before the width and height, and the match
			// length marks where pixel data starts.
			Match header = Regex.Match(ppm, "^P6\\s+(?:#[^\\n]*\\n)?(\\d+)\\s+(\\d+)\\s+255\\s");
			// Three bytes per pixel, row by row: with width 100, pixel (2, 1) starts at header +
			// (1 × 100 + 2) × 3 = header + 306.
			int at = header.Length + (y * int.Parse(header.Groups[1].Value) + x) * 3;
			return (int)ppm[at] + "," + (int)ppm[at + 1] + "," + (int)ppm[at + 2];
		}

		/// <summary>The file gzipped, in base64.</summary>
		private static string Gzipped(string file)
		{
			MemoryStream gzipped = new MemoryStream();
			byte[] bytes = File.ReadAllBytes(file);
			// The gzip stream is disposed before ToArray so its final block and trailer are in the
			// buffer.
			using (GZipStream gzip = new GZipStream(gzipped, CompressionMode.Compress)) gzip.Write(bytes, 0, bytes.Length);
			return Convert.ToBase64String(gzipped.ToArray());
		}

		[Fact]
		public void PrepopDocumentsGetOverlaysWithTheLayoutsWidgetsAndBackgroundsZippedAndUploaded()
		{
			string png = Path.Combine(dir, "red.png"), refBackground = Path.Combine(dir, "ref.eps");
			// Ghostscript paints an 8 by 8 red PNG, which the logo widget receives gzipped and
			// base64-encoded.
			Process.Start(new ProcessStartInfo("gs", "-q -dNOPAUSE -dBATCH -sDEVICE=png16m -g8x8 -sOutputFile=\"" + png + "\" -c \"1 0 0 setrgbcolor 0 0 8 8 rectfill showpage\"") { UseShellExecute = false }).WaitForExit();
			string image = Gzipped(png);
			// The copy is referenced with deleteRef, so the job removes it on success while the
			// configured background stays.
			File.Copy(Path.Combine(dir, "background.eps"), refBackground);
			StartPrepop();

			// The layout raises the page count to 2, changes the customer font size, and adds
			// boxed, checkbox, text and image widgets plus one referenced and one inline gzipped
			// background; the second document leaves the checkbox unchecked and has no note or
			// logo.
			Drop("a.xml", Job("<s:Pages>2</s:Pages><s:Widget name='customer' fontSize='16' />"
				+ "<s:Widget type='boxed' name='zip' prepop='true' page='2' boxes='5' fontSize='12' top='100' left='100' width='500' height='60' />"
				+ "<s:Widget type='checkbox' name='express' prepop='true' checkedvalue='yes' fontSize='12' top='300' left='100' width='60' height='60' />"
				+ "<s:Widget type='textfield' name='note' prepop='true' font='DejaVu Sans' fontSize='12' top='200' left='100' width='800' height='60' />"
				+ "<s:Widget type='image' name='logo' prepop='true' compression='gzip' top='600' left='200' width='100' height='100' />"
				+ "<s:Background page='1' ref='" + refBackground + "' deleteRef='true' />"
				+ "<s:Background page='2' compression='application/x-gzip'>" + Gzipped(Path.Combine(dir, "background.eps")) + "</s:Background>",
				"<customer>Ann Andersson</customer><zip>12345</zip><express>yes</express><note>Note</note><logo>" + image + "</logo>",
				"<customer>Bo Berg</customer><zip>54321</zip><express>no</express>"));
			Assert.True(Ends("success"), Problems());
			Assert.False(File.Exists(refBackground));
			Assert.Contains("\"labels\": [\"Ann Andersson\", \"Bo Berg\"]", File.ReadAllText(Path.Combine(registry.Folder, "data", "allocations")));

			// The last two allocations belong to this job, one per document, in document order.
			string[] ids = Allocated().Skip(Allocated().Length - 2).ToArray();
			string first = Unzip(ids[0]), second = Unzip(ids[1]);
			// The two overlay pages follow the layout's page count, with the zip's overlay.tar and
			// prepop.xml left beside them by Unzip.
			Assert.Equal(new[] { "background.1.ps", "overlay.1.eps", "overlay.2.eps", "overlay.tar", "prepop.xml" }, Directory.GetFiles(first).Select(Path.GetFileName).OrderBy(n => n));
			string prepop = File.ReadAllText(Path.Combine(first, "prepop.xml"));
			Assert.Contains("Ann Andersson", prepop);
			Assert.DoesNotContain("Bo Berg", prepop);
			Assert.Contains("settings", prepop);

			string page1 = Gs("txtwrite", Path.Combine(first, "overlay.1.eps"));
			Assert.Contains("Ann Andersson", page1);
			// The x is the checkbox mark, drawn because the first document's value equals
			// checkedvalue.
			Assert.Contains("x", page1);
			Assert.Contains("DejaVuSans", File.ReadAllText(Path.Combine(first, "overlay.1.eps")));
			// A point inside the logo's placement renders red, the colour of the PNG.
			Assert.Equal("255,0,0", Pixel(Path.Combine(first, "overlay.1.eps"), 212, 552));
			// The boxed widget on page 2 draws each of the five digits as a separate word.
			Assert.Equal(new[] { "1", "2", "3", "4", "5" }, Gs("txtwrite", Path.Combine(first, "overlay.2.eps")).Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
			// The second document's checkbox value differs from checkedvalue, so no mark is drawn.
			Assert.DoesNotContain("x", Gs("txtwrite", Path.Combine(second, "overlay.1.eps")));
		}

		[Fact]
		public void APdfBackgroundIsConvertedByPdftopsAndUploadedAsTheReferencedBackground()
		{
			string pdf = Path.Combine(dir, "background.pdf");
			WritePdf(pdf, iTextSharp.text.PageSize.A4, new[] { "Background page" });
			StartPrepop();
			Drop("a.xml", Job("<s:Background page='1' type='application/pdf' ref='" + pdf + "' />", "<customer>Ann</customer>"));
			Assert.True(Ends("success"), Problems());
			// The PDF background comes back as PostScript whose text Ghostscript can still
			// extract.
			Assert.Contains("Background page", Gs("txtwrite", Path.Combine(Unzip(Allocated().Last()), "background.1.ps")));
		}

		[Theory]
		[InlineData("<s:Widget name='customer' type='textfield' />")]
		[InlineData("<s:Background page='1' compression='zip'>AAAA</s:Background>")]
		public void ALayoutThatCantBeMergedFailsTheJob(string layout)
		{
			StartPrepop();
			Drop("a.xml", Job(layout, "<customer>Ann</customer>"));
			// Each layout is rejected while merging, so the job ends failed instead of uploading.
			Assert.True(Ends("failed"), Problems());
		}

		[Fact]
		public void ZipEncoderFailsWhenPrepopDocumentsAndOverlaysDontPair()
		{
			StartPrepop("copied");
			Drop("a.xml", Job(null, "<customer>Ann</customer>", "<customer>Bo</customer>"));
			Assert.True(Ends("failed"), Problems());
			// Two documents against the overlays of a copied pattern leave the counts unequal, and
			// the zip step logs the mismatch exactly once.
			Assert.Equal(1, Logged("Number of prepop files does not match number of overlay files"));
		}

		[Fact]
		public void CopiesOfACopiedPatternShareOneZippedAndUploadedOverlay()
		{
			StartPrepop("copied");
			// NumCopies 2 is mapped onto psGenPreProcessor, and the copies still produce one
			// overlay, found under the last allocation.
			Drop("a.xml", Job(null, "<customer>Ann</customer>").Replace("</s:processors>",
				"<s:object ref='psGenPreProcessor'><s:propertymapping name='NumCopies' value='2' /></s:object></s:processors>"));
			Assert.True(Ends("success"), Problems());
			Assert.Contains("Ann", Gs("txtwrite", Path.Combine(Unzip(Allocated().Last()), "overlay.1.eps")));
		}

		[Fact]
		public void AWidgetTheLayoutTakesOutOfPrepopulationIsNotDrawn()
		{
			StartPrepop();
			// prepop='false' in the layout overrides the form's widget, so its value is absent
			// from the overlay.
			Drop("a.xml", Job("<s:Widget name='customer' prepop='false' />", "<customer>Ann</customer>"));
			Assert.True(Ends("success"), Problems());
			Assert.DoesNotContain("Ann", Gs("txtwrite", Path.Combine(Unzip(Allocated().Last()), "overlay.1.eps")));
		}

		[Fact]
		public void RefusedUploadIsRetriedBeyondMaxRetriesAndLogsThePaperDescription()
		{
			StartPrepop();
			Drop("a.xml", Job(null, "<customer>Ann</customer>").Replace("</s:processors>",
				"<s:object ref='psGenPreProcessor'><s:property name='PatternId' value='9.9.9.9' /></s:object></s:processors>"));
			// WaitFor waits until the log shows more than two retries, so the job keeps retrying
			// after repeated refusals.
			Assert.True(WaitFor(() => Logged("Will retry Job: 1") > 2), Problems());
			Assert.True(Logged("protocol error: 'pattern 9.9.9.9 was not allocated'") > 2);
		}

		[Fact]
		public void CustomerJobDataMapRendersItsDerivedFields()
		{
			StartPrepop(jobDataMapClass: "Lantaria.Pod.PreProcessor.Norravik.NorravikBesiktningJobDataMap", widget: "lantaria_hyrestid");
			Drop("a.xml", Job(null, "<CSPerson_1_nuvhyresgast_info_Kontraktsdag>2005-11-01</CSPerson_1_nuvhyresgast_info_Kontraktsdag>"
				+ "<CSPerson_1_nuvhyresgast_info_Flyttdag>2006-02-28</CSPerson_1_nuvhyresgast_info_Flyttdag>"));
			Assert.True(Ends("success"), Problems());
			// The widget shows a value the map derives from the two date fields, not either input
			// as given.
			Assert.Equal("4", Gs("txtwrite", Path.Combine(Unzip(Allocated().Last()), "overlay.1.eps")).Trim());
		}
	}
}
