/*
 * Exercises the NPapgen.Evmetix document model end to end. It builds two pages, each with a
 * drawing area, a user area, a colour pidget and a text, and writes them as a PAD file. It then
 * opens that file in a second EvmetixDoc and walks the pages, drawing areas, user areas and
 * pidgets to print them, reading back the app info set on the document and on each user area.
 * Finally it lists the installed printers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using NPapgen.Evmetix;
using NPapgen.Evmetix.Common;
using NPapgen.Evmetix.ComponentModel;

namespace PapgenExample
{
	/// <summary>
	/// Builds a two-page document, writes its PAD to the file given (default example.pad), loads it back and prints
	/// what it finds, lists the printers, and shows that laser pattern generation stops at the licence.
	/// </summary>
	internal class Program
	{
		private static int Main(string[] args)
		{
			string padFile = Path.GetFullPath(args.Length > 0 ? args[0] : "example.pad");
			using (EvmetixDoc doc = new EvmetixDoc())
			{
				doc.SetAppInfo("customer", "Ann");
				for (int i = 1; i <= 2; i++)
				{
					// The page addresses differ only in their last part: 21.1971.9.1, then
					// 21.1971.9.2.
					Page page = new Page(doc, new PageAddress("21.1971.9." + i), "page " + i, new SizeF(700, 990));
					DrawingArea area = new DrawingArea(page, "form", new PointF(10, 980), new SizeF(680, 970));
					new UserArea(area, "signature", new PointF(20, 100), new SizeF(300, 60)).SetAppInfo("field", "sign" + i);
					page.CreateColorPidget(new PointF(600, 950), Color.Red, StylePidgetSize.SIZE_MEDIUM, true);
					page.AddText(new PointF(20, 900), 0, "Order " + i, "Helvetica", "12pt", FontEncoding.Unicode);
				}
				// The PAD is written before the laser attempt, so the file exists even when that
				// attempt throws.
				doc.GeneratePADAsFile(padFile, 600);
				Console.WriteLine("PAD written to " + padFile);

				try
				{
					// Only GapatException is caught; any other exception ends the program. The
					// first document is disposed before the file is read back.
					doc.GeneratePatternForLaser(Path.ChangeExtension(padFile, ".ps"), false);
				}
				catch (GapatException e)
				{
					Console.WriteLine("Laser pattern: " + e.Message);
				}
			}

			using (EvmetixDoc loaded = new EvmetixDoc(new FileInfo(padFile)))
			{
				Console.WriteLine("Read back: customer = " + loaded.GetAppInfo("customer"));
				foreach (Page page in loaded.GetPages())
				{
					Console.WriteLine("Page " + page.Address + " '" + page.GetName() + "' " + page.GetWidth() + " x " + page.GetHeight());
					foreach (DrawingArea area in page.GetDrawingAreas())
					{
						Console.WriteLine("  drawing area " + area.GetName() + " at " + area.GetLeft() + "," + area.GetTop() + " " + area.GetWidth() + " x " + area.GetHeight());
						foreach (UserArea user in area.GetUserAreas())
							Console.WriteLine("    user area " + user.GetName() + ": field = " + user.GetAppInfo("field"));
					}
					foreach (Pidget pidget in page.GetPidgets())
						Console.WriteLine("  pidget " + pidget.GetName() + " at " + pidget.GetLeft() + "," + pidget.GetTop() + " " + pidget.GetWidth() + " x " + pidget.GetHeight());
				}
			}

			// GetAvailablePrinters is cast item by item to string for Join; an item that is not a
			// string would throw InvalidCastException.
			Console.WriteLine("Printers: " + string.Join(", ", Utils.GetAvailablePrinters().Cast<string>()));
			return 0;
		}
	}
}
