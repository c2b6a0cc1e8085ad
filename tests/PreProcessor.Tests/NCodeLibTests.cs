/*
 * Exercises the NCodeLib wrapper against a two-page PDF that each test writes to its own temporary
 * path and publishes through the NCODELIB_DOCUMENT environment variable, which the constructor
 * sets. Assertions read open state, orientation, page count and publishing information back
 * through the wrapper. Dispose releases the wrapper and the static state before deleting the file.
 */
using System;
using System.IO;
using NCodeLibWrapper;
using Xunit;

namespace PreProcessor.Tests
{
	/// <summary>NCodeLibWrapper over the NCodeLib stand-in, the open document a PDF written here (setting NCODELIB_DOCUMENT).</summary>
	[Collection("process-wide state")]
	public unsafe class NCodeLibTests : IDisposable
	{
		private readonly string pdf = Path.Combine(Path.GetTempPath(), "ppncode" + Guid.NewGuid().ToString("N") + ".pdf");
		/// <summary>
		/// A field initializer creates this before the constructor sets the variable and before any
		/// PDF exists, yet the first test still finds the document written later, so the document
		/// is looked up when queried.
		/// </summary>
		private readonly NCodeLib lib = new NCodeLib();

		public NCodeLibTests() => Environment.SetEnvironmentVariable("NCODELIB_DOCUMENT", pdf);

		public void Dispose()
		{
			lib.Dispose();
			NCodeLib.CloseTickets();
			File.Delete(pdf);
		}

		/// <summary>A two-page PDF, landscape or not, with publishing information when page codes are given.</summary>
		private void Write(bool landscape, string pageCodes = null)
		{
			// Without page codes the metadata array is empty and the PDF carries no publishing
			// information; with them the array holds key/value pairs in sequence.
			DirectorHome.WritePdf(pdf, landscape ? iTextSharp.text.PageSize.A4.Rotate() : iTextSharp.text.PageSize.A4, new[] { "one", "two" },
				pageCodes == null ? new string[0] : new[] { "NCodePublishingFile", "order.afd", "NCodePatternType", "2", "NCodePageCodes", pageCodes });
		}

		private PublishingInfo Retrieve(int expected)
		{
			PublishingInfo info = new PublishingInfo();
			// The return code is checked here, but the info is returned either way so the caller
			// disposes it even when retrieval fails.
			Assert.Equal(expected, lib.RetreivePublishingInfoFromDoc(ref info));
			return info;
		}

		[Fact]
		public void OpenDocumentTellsItsPagesAndOrientationUntilClosed()
		{
			Write(true);
			HWND__ window;
			lib.SetMsgReceiver(&window);
			Assert.True(lib.lib->hWndReceiver->m_hWnd == &window);
			Assert.Equal(1, lib.IsOpenDoc());
			Assert.Equal(2, lib.GetPageCount());
			Assert.Equal(1, lib.IsLandscape());
			lib.CloseDoc();
			Assert.Equal(0, lib.IsOpenDoc());

			Write(false);
			// A fresh wrapper reads the rewritten portrait file, since the first document was
			// closed.
			using (NCodeLib portrait = new NCodeLib())
				Assert.Equal(0, portrait.IsLandscape());
		}

		[Fact]
		public void WithoutADocumentNothingIsOpen()
		{
			Assert.Equal(0, lib.IsOpenDoc());
			Assert.Equal(0, lib.GetPageCount());
			Environment.SetEnvironmentVariable("NCODELIB_DOCUMENT", null);
			Assert.Equal(0, lib.IsOpenDoc());
			Assert.Equal(0, lib.RemovePublishingInfoFromDoc());
			Retrieve(0).Dispose();
		}

		[Fact]
		public void PublishingInformationIsReadWithItsPageCodesAndRemoved()
		{
			Write(false, "1.2.3.4 1.2.3.5");
			using (PublishingInfo info = Retrieve(1))
			{
				Assert.Equal("order.afd", info.szFileName);
				Assert.Equal(2, info.pattern_type);
				Assert.Equal(2, info.numpages);
				Assert.Equal(new long[] { 1, 2, 3, 5 }, new[] { info.vecPageDesc[1].section, info.vecPageDesc[1].owner, info.vecPageDesc[1].book, info.vecPageDesc[1].page });
			}

			Assert.Equal(1, lib.RemovePublishingInfoFromDoc());
			Retrieve(0).Dispose();
			Assert.Equal(0, lib.RemovePublishingInfoFromDoc());
			Assert.Equal(2, lib.GetPageCount());
		}

		[Fact]
		public void PageCodeByOffsetLiesThatManyPagesAfterTheRangesFirst()
		{
			Write(false, "7.8.9.10");
			PageInfo code = new PageInfo();
			using (PublishingInfo info = Retrieve(1))
			using (code)
			{
				PageInfo begin = info.vecPageDesc[0];
				NCodeLib.GetPageCodeInfoByOffset(ref code, ref begin, 5);
				// The offset adds to the page field only: 10 + 5 gives 15, and begin itself keeps
				// 10.
				Assert.Equal(new long[] { 7, 8, 9, 15 }, new[] { code.section, code.owner, code.book, code.page });
				Assert.Equal(10, begin.page);
				begin.Dispose();
				Assert.True(begin.PageCodeDesc == null);
			}
		}
	}
}
