/*
 * Drives the paper-document wrappers through an EvmetixDoc and a temporary folder, both created
 * per test and removed by Dispose together with everything written into the folder. Build fills
 * the document with two pages, nested drawing and user areas, app info and two pidgets. Describe
 * flattens a document into one string, so a round trip through a PAD file is checked by comparing
 * two descriptions. Failures go through Raises, which matches a GAPAT_ERROR code against the
 * exception's HResult.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using NPapgen.Evmetix;
using NPapgen.Evmetix.Common;
using NPapgen.Evmetix.ComponentModel;
using Xunit;
using License = NPapgen.Evmetix.ComponentModel.License;

namespace PreProcessor.Tests
{
	/// <summary>The NPapgen.Evmetix wrappers over the papgen.dll stand-in (dll/papgen.dll), grouped by job.</summary>
	[Collection("process-wide state")]
	public class PapgenTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "pppapgen" + Guid.NewGuid().ToString("N"));
		private readonly EvmetixDoc doc = new EvmetixDoc();

		public PapgenTests() => Directory.CreateDirectory(dir);

		public void Dispose()
		{
			doc.Dispose();
			Directory.Delete(dir, true);
		}

		private static void Raises(GAPAT_ERROR code, Action action) =>
			Assert.Equal((int)code, Assert.ThrowsAny<GapatException>(action).HResult);

		private Page NewPage(string address) => new Page(doc, new PageAddress(address), "page " + address, new SizeF(700, 990));

		/// <summary>Two pages; the first with a drawing area, a user area with app info, a colour and a line pidget.</summary>
		private void Build()
		{
			// The ampersand and angle brackets are markup characters, so the PAD round trip also
			// checks that app info is escaped and read back unchanged.
			doc.SetAppInfo("customer", "Ann & <Bob>");
			Page page = NewPage("21.1971.9.1");
			page.SetAppInfo("side", "front");
			UserArea user = new UserArea(new DrawingArea(page, "form", new PointF(10, 980), new SizeF(680, 970)), "sign", new PointF(20, 100), new SizeF(300, 60));
			user.SetAppInfo("field", "x");
			// SetAppInfo returns how many entries the element now holds, so the second entry gives
			// 2.
			Assert.Equal(2, user.SetAppInfo("kind", "signature"));
			page.CreateColorPidget(new PointF(600, 950), Color.Red, StylePidgetSize.SIZE_SMALL, true);
			page.CreateLinePidget(new PointF(100, 50), StylePidgetSize.SIZE_LARGE, 200, false);
			NewPage("21.1971.9.2");
		}

		/// <summary>What a document tells of itself, as the example prints it.</summary>
		private static string Describe(EvmetixDoc d) => d.GetAppInfo("customer") + "|" + string.Join("|", d.GetPages().Select(p =>
			p.Address + " " + p.GetName() + " " + p.GetWidth() + "x" + p.GetHeight() + " " + (p.GetAppInfoCount() > 0 ? p.GetAppInfo("side") : "")
			+ string.Concat(p.GetDrawingAreas().Select(a => " " + a.GetName() + "@" + a.GetLeft() + "," + a.GetTop() + "," + a.GetWidth() + "," + a.GetHeight()
				+ string.Concat(a.GetUserAreas().Select(u => " " + u.GetName() + "@" + u.GetLeft() + "," + u.GetTop() + " " + u.GetAppInfoName(1) + "=" + u.GetAppInfo("kind")))))
			+ string.Concat(p.GetPidgets().Select(g => " " + g.GetName() + "@" + g.GetLeft() + "," + g.GetTop() + "," + g.GetWidth() + "," + g.GetHeight()))));

		[Fact]
		public void DocumentKeepsPagesAreasPidgetsAndAppInfo()
		{
			Build();
			// A page without areas or pidgets still contributes its address, name, size and a
			// trailing space, which is how the expected string ends.
			Assert.Equal("Ann & <Bob>|21.1971.9.1 page 21.1971.9.1 700x990 front form@10,980,680,970 sign@20,100 kind=signature"
				+ " Color pidget 255 0 0@600,950,13.33333,13.33333 Line pidget@100,50,200,33.33333|21.1971.9.2 page 21.1971.9.2 700x990 ", Describe(doc));

			Page second = doc.GetPage(new PageAddress("21.1971.9.2"));
			Assert.Equal("page 21.1971.9.2", second.GetName());
			// Renaming moves the page's lookup key as well as its Address: the new address finds
			// the same page and the old one raises.
			doc.ChangePageAddress(second, new PageAddress("21.1971.9.7"));
			Assert.Equal("21.1971.9.7", second.Address.ToString());
			Assert.Equal("page 21.1971.9.2", doc.GetPage(new PageAddress("21.1971.9.7")).GetName());
			Raises(GAPAT_ERROR.PAGE_NOT_FOUND, () => doc.GetPage(new PageAddress("21.1971.9.2")));

			// AddText returns the new text's index, 0 then 1, and RemoveAllText returns the number
			// removed.
			Assert.Equal(0, second.AddText(new PointF(20, 900), 0, "Order", "Helvetica", "12pt", FontEncoding.Unicode));
			Assert.Equal(1, second.AddText(new PointF(20, 880), 90, "Order", "Courier", "10pt", FontEncoding.MacOS));
			Assert.Equal(2, second.RemoveAllText());
			Assert.Equal(0, second.AddClearPattern(new PointF(0, 100), new SizeF(50, 50)));
			doc.SetColor(Color.Blue);
			doc.SetColor(new CMYColor(0.5f, 0, 1));

			Assert.Equal("customer", doc.GetAppInfoName(0));
			doc.RemoveAppInfo("customer");
			Assert.Equal(0, doc.GetAppInfoCount());
			Raises(GAPAT_ERROR.PAPER_ELEMENT_NOT_FOUND, () => doc.GetAppInfo("customer"));
			Raises(GAPAT_ERROR.PAPER_ELEMENT_NOT_FOUND, () => doc.RemoveAppInfo("customer"));
		}

		[Fact]
		public void FailedCreationsAndUnknownElementsRaise()
		{
			Page page = NewPage("1.2.3.4");
			// An address with a non-numeric part is refused, and a zero-width area is refused the
			// same way.
			Raises(GAPAT_ERROR.CREATION_FAILED, () => new Page(doc, new PageAddress("1.2.x.4"), "bad", new SizeF(10, 10)));
			Raises(GAPAT_ERROR.CREATION_FAILED, () => new DrawingArea(page, "empty", new PointF(0, 0), new SizeF(0, 10)));
			// named pidgets come from the licence, and none is loaded
			Raises(GAPAT_ERROR.CREATION_FAILED, () => new Pidget(page, "New logical page", new PointF(0, 0)));
			Raises(GAPAT_ERROR.PAPER_ELEMENT_NOT_FOUND, () => page.GetPidgetWidth("New logical page"));
			Raises(GAPAT_ERROR.PAPER_ELEMENT_NOT_FOUND, () => page.GetPidgetHeight("New logical page"));
			Raises(GAPAT_ERROR.FILE_NOT_FOUND, () => page.AddImage(new FileInfo(Path.Combine(dir, "none.png")), new PointF(0, 0), new SizeF(1, 1), 0));
			Raises(GAPAT_ERROR.FILE_NOT_FOUND, () => page.SetPaperLayout(new FileInfo(Path.Combine(dir, "none.eps"))));
			// A font size that is not a length like 12pt is reported as an input switch error, not
			// as a creation failure.
			Raises(GAPAT_ERROR.INPUT_SWITCH_ERROR, () => page.AddText(new PointF(0, 0), 0, "x", "Helvetica", "big", FontEncoding.Unicode));
		}

		[Fact]
		public void PadDescribesTheDocumentAndLoadsBackIntoTheSameModel()
		{
			Build();
			string pad = Path.Combine(dir, "doc.pad");
			doc.GeneratePADAsFile(pad, 600);
			// The file and the string forms generated at the same resolution must hold identical
			// text.
			Assert.Equal(File.ReadAllText(pad), doc.GeneratePADAsString(600));
			using (EvmetixDoc loaded = new EvmetixDoc(new FileInfo(pad)))
				Assert.Equal(Describe(doc), Describe(loaded));

			// An unclosed element makes the PAD unreadable, and a missing file fails the same way,
			// both as CREATION_FAILED.
			File.WriteAllText(Path.Combine(dir, "bad.pad"), "<page address=\"1.2.3.4\">");
			Raises(GAPAT_ERROR.CREATION_FAILED, () => new EvmetixDoc(new FileInfo(Path.Combine(dir, "bad.pad"))));
			Raises(GAPAT_ERROR.CREATION_FAILED, () => new EvmetixDoc(new FileInfo(Path.Combine(dir, "none.pad"))));
		}

		[Fact]
		public void RepeatedPadsKeepTheStaticPagesAndGiveTheRepeatedOnesWildcardAddresses()
		{
			Build();
			NewPage("21.1971.9.3");
			string pad = Path.Combine(dir, "repeated.pad");
			// With three pages, the repeated PAD for range 1 to 1 loads back as the first page at
			// its own address plus one page at the wildcard address.
			doc.GenerateRepeatedPAD(pad, 600, 1, 1, "*.*.*.*");
			using (EvmetixDoc loaded = new EvmetixDoc(new FileInfo(pad)))
				Assert.Equal(new[] { "21.1971.9.1", "*.*.*.*" }, loaded.GetPages().Select(p => p.Address.ToString()));

			// Widening the range to 1 to 2 yields two wildcard pages, and the continuation start 5
			// is written as the repeatstart attribute.
			doc.GenerateRepeatedContinuousPAD(pad, 600, 1, 2, "21.1971.*.*", 5);
			Assert.Contains("repeatstart=\"5\"", File.ReadAllText(pad));
			using (EvmetixDoc loaded = new EvmetixDoc(new FileInfo(pad)))
				Assert.Equal(new[] { "21.1971.9.1", "21.1971.*.*", "21.1971.*.*" }, loaded.GetPages().Select(p => p.Address.ToString()));

			Raises(GAPAT_ERROR.PAGE_OUTSIDE_DOC_RANGE, () => doc.GenerateRepeatedPAD(pad, 600, 2, 2, "*.*.*.*"));
		}

		private static int PngWidth(string file)
		{
			byte[] png = File.ReadAllBytes(file);
			// A PNG begins with an 8-byte signature, a 4-byte chunk length and the IHDR type, so
			// bytes 16 to 19 hold the image width, big-endian.
			return png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];
		}

		[Fact]
		public void BackgroundImagesAreThePageLayoutsRenderedAtTheGivenDpi()
		{
			string eps = Path.Combine(dir, "background.eps"), pdf = Path.Combine(dir, "background.pdf");
			File.WriteAllText(eps, "%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: 0 0 100 50\n0 0 1 setrgbcolor 0 0 100 50 rectfill\nshowpage\n");
			DirectorHome.WritePdf(pdf, new iTextSharp.text.Rectangle(200, 100), new[] { "one", "two" });
			NewPage("1.1.1.1").SetPaperLayout(new FileInfo(eps));
			NewPage("1.1.1.2").SetPDFPaperLayout(new FileInfo(pdf), 2);
			NewPage("1.1.1.3");

			// At 72 dpi one point is one pixel: the 100-point-wide EPS bounding box gives 100
			// pixels and the chosen 200-point PDF page gives 200, while a page with no layout gets
			// no image.
			doc.GenerateBackgroundImage(new DirectoryInfo(dir), 72);
			Assert.Equal(100, PngWidth(Path.Combine(dir, "1.1.1.1.png")));
			Assert.Equal(200, PngWidth(Path.Combine(dir, "1.1.1.2.png")));
			Assert.False(File.Exists(Path.Combine(dir, "1.1.1.3.png")));

			// Each extra resolution writes a file suffixed with its value; 144 dpi doubles the
			// widths to 200 and 400.
			doc.GenerateBackgroundImages(new DirectoryInfo(dir), 72, 144);
			Assert.Equal(200, PngWidth(Path.Combine(dir, "1.1.1.1_144.png")));
			Assert.Equal(400, PngWidth(Path.Combine(dir, "1.1.1.2_144.png")));
			Raises(GAPAT_ERROR.FILE_NOT_FOUND, () => doc.GenerateBackgroundImage(new DirectoryInfo(Path.Combine(dir, "none")), 72));
		}

		[Fact]
		public void PrintersAreTheSpoolFoldersAndTheScaleSizesThePidgets()
		{
			foreach (string printer in new[] { "laser", "inkjet" })
				Directory.CreateDirectory(Path.Combine(dir, "spool", printer));
			Environment.SetEnvironmentVariable("PREPROCESSOR_SPOOL", Path.Combine(dir, "spool"));
			// Printers are the subfolders of the spool folder, listed in name order, so inkjet
			// comes before laser.
			Assert.Equal(new[] { "inkjet", "laser" }, Utils.GetAvailablePrinters().Cast<string>());
			Assert.True(Utils.PrinterHasPSSupport(1));
			Assert.False(Utils.PrinterHasPSSupport(2));

			// The scale is process-wide, so the finally block puts SCALE_AD back even when an
			// assertion fails, keeping the sizes other tests expect.
			Utils.SetScale(ScaleType.SCALE_MM);
			try
			{
				Page page = NewPage("1.2.3.4");
				page.CreateColorPidget(new PointF(0, 0), Color.Green, StylePidgetSize.SIZE_MEDIUM, false);
				Assert.Equal(7, page.GetPidgets()[0].GetHeight());
			}
			finally { Utils.SetScale(ScaleType.SCALE_AD); }
		}

		[Fact]
		public void PatternOnPaperStopsAtTheLicence()
		{
			File.WriteAllText(Path.Combine(dir, "form.lic"), "licence");
			// A file holding arbitrary text is refused as a licence, so none is loaded for the
			// pattern outputs below.
			Raises(GAPAT_ERROR.CREATION_FAILED, () => new License(new FileInfo(Path.Combine(dir, "form.lic"))));
			Build();
			string output = Path.Combine(dir, "out");
			foreach (Action print in new Action[] {
				() => doc.GeneratePatternForLaser(output, false), () => doc.GeneratePatternPdfForLaser(output, true),
				() => doc.GeneratePatternForOffset(output), () => doc.GeneratePatternPdfForOffset(output),
				() => doc.GenerateEPSForLaser(output, false, 1), () => doc.GenerateEPSForOffset(output, 1),
				() => doc.PrintWithPatternOnLaser(0, false, true) })
				Raises(GAPAT_ERROR.NO_LICENSE_FOR_PATTERN, print);
			// Every output call failed before writing, so nothing exists at the output path.
			Assert.False(File.Exists(output));
		}

		[Fact]
		public void UniquePageStoreWithoutLicencesHasNoPages()
		{
			using (UniquePageControl upc = new UniquePageControl(new DirectoryInfo(dir), 1971))
			{
				// The store file is named from the number passed and is created on construction,
				// even though it holds no licences.
				Assert.True(File.Exists(Path.Combine(dir, "upc1971.store")));
				Assert.Throws<NoMorePatternInBookException>(() => upc.GetUniquePage());
				Assert.Null(upc.GetLicense());
				Assert.Null(upc.SwitchLicense());
				Assert.False(upc.SwitchBook());
				Assert.Equal(0, upc.GetRemainingPages() + upc.GetRemainingPagesInBook() + upc.GetRemainingBooksInShelf() + upc.GetRemainingShelvesInSegment());
				Assert.True(upc.Commit());
				upc.ResetAll();
			}
			Raises(GAPAT_ERROR.CREATION_FAILED, () => new UniquePageControl(new DirectoryInfo(Path.Combine(dir, "none")), 1971));
		}
	}
}
