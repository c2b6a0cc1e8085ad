using System;
using System.IO;
using NCodeLibWrapper;

namespace NCodeLibExample
{
	/// <summary>
	/// Opens the PDF given on the command line as the library's document (setting NCODELIB_DOCUMENT), prints its page
	/// count, orientation and publishing information, removes that information and prints it again.
	/// </summary>
	internal class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("NCodeLibExample document.pdf");
				return 2;
			}
			Environment.SetEnvironmentVariable("NCODELIB_DOCUMENT", Path.GetFullPath(args[0]));
			using (NCodeLib lib = new NCodeLib())
			{
				if (lib.IsOpenDoc() == 0)
				{
					Console.WriteLine("No document open: " + args[0]);
					return 1;
				}
				Console.WriteLine("Pages: " + lib.GetPageCount() + ", " + (lib.IsLandscape() != 0 ? "landscape" : "portrait"));
				Print(lib);
				Console.WriteLine("Removing the publishing information: " + lib.RemovePublishingInfoFromDoc());
				Print(lib);
				lib.CloseDoc();
			}
			NCodeLib.CloseTickets();
			return 0;
		}

		private static void Print(NCodeLib lib)
		{
			PublishingInfo info = new PublishingInfo();
			using (info)
			{
				if (lib.RetreivePublishingInfoFromDoc(ref info) == 0)
				{
					Console.WriteLine("No publishing information");
					return;
				}
				Console.WriteLine("Publishing information: file " + info.szFileName + ", pattern type " + info.pattern_type + ", " + info.numpages + " page codes");
				foreach (PageInfo page in info.vecPageDesc)
				{
					Console.WriteLine("  " + page.section + "." + page.owner + "." + page.book + "." + page.page);
					page.Dispose();
				}
			}
		}
	}
}
