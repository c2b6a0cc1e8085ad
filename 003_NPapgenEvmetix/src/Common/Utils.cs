using System;
using System.Collections.Specialized;

namespace NPapgen.Evmetix.Common
{
	public static class Utils
	{
		public static void SetScale(ScaleType scale)
		{
			lock (Library.Lock)
			{
				PPGMInternalCAPI.SetScale((int)scale);
			}
		}

		/// <summary>
		/// Sets the default origo to use when drawing printed papers.
		/// </summary>
		/// <param name="origo"></param>
		public static void SetOrigo(OriginDefinitions origo)
		{
			lock (Library.Lock)
			{
				PPGMInternalCAPI.SetOrigo((int)origo);
			}
		}

		/// <summary>
		/// Returns true if the printer supports PostScript output commands.
		/// </summary>
		/// <param name="printerId">The printer index from the printer list, the first printer has index number 0</param>
		/// <returns></returns>
		public static bool PrinterHasPSSupport(int printerId)
		{
			lock (Library.Lock)
			{
				return PPGMInternalCAPI.PrinterHasPSSupport(printerId);
			}
		}
		/// <summary>
		/// Denotes whether or not the cache shall be used for layout information (pattern, formation, size etc).
		/// The default mode is OFF.        
		/// </summary>
		/// <param name="mode">True: The layout information is stored in the folder specified in parameter Path2Cache.
		///  False: no caching is done. </param>
		public static void SetUsingCache(bool mode)
		{
			lock (Library.Lock)
			{
				PPGMInternalCAPI.SetUsingCache(mode);
			}
		}
		/// <summary>
		/// Use this to configure the size of the cache used to store layout information.
		/// The cache will be limited to the size configured. When there is too much information in
		/// the cache, layout information not used for a while will be removed.
		/// </summary>
		/// <param name="maxSizeMB">The total maximum size of the cache in MBytes</param>
		public static void SetMaxSizeCache(Int32 maxSizeMB)
		{
			lock (Library.Lock)
			{
				PPGMInternalCAPI.SetMaxSizeCache(maxSizeMB);
			}
		}

		/// <summary>
		/// Use this to configure the path of the cache used to store layout information.
		/// </summary>
		/// <param name="path2Cache">Full pathname to the directory where cache file(s) shall be saved</param>
		public static void SetPath2Cache(string path2Cache)
		{
			lock (Library.Lock)
			{
				PPGMInternalCAPI.SetPath2Cache(path2Cache);
			}
		}

		/// <summary>
		/// Denotes the GDI printing resolution. Default value is 300.
		/// </summary>
		/// <param name="resolutionGDI"> printing resolution</param>
		public static void SetResolutionForGDIPrint(Int32 resolutionGDI)
		{
			lock (Library.Lock)
			{
				PPGMInternalCAPI.SetResolutionForGDIPrint(resolutionGDI);
			}
		}

		/// <summary>
		/// Get list of the printers that the system recognizes.
		/// </summary>
		/// <returns>String collection with printer names</returns>
		public static StringCollection GetAvailablePrinters()
		{
			lock (Library.Lock)
			{
				StringCollection col = new StringCollection();
				// Filled as StringBuilders: Mono does not copy strings of a string[] back from native code
				System.Text.StringBuilder[] availablePrinters = null;
				int apNumber = PPGMInternalCAPI.GetAvailablePrinters(availablePrinters);
				GapatException.RaiseIfResultLessThenZero(apNumber);
				availablePrinters = new System.Text.StringBuilder[apNumber];
				for (int i = 0; i < apNumber; i++)
				{
					availablePrinters[i] = new System.Text.StringBuilder(256);
				}
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.GetAvailablePrinters(availablePrinters));
				col.AddRange(Array.ConvertAll(availablePrinters, name => name.ToString()));

				return col;
			}
		}
	}
}
