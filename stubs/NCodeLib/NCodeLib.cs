/*
 * Stand-in for NCodeLib, the native C++ document library that 001 NCodeLibWrapper binds: the native types and
 * functions the wrapper uses, over memory from Marshal (NativeMethods.New/Delete/Free).
 *
 * The open document is the PDF file named by the setting NCODELIB_DOCUMENT (an environment variable); with it unset
 * or the file missing no document is open. Page count and orientation (the first page, rotation included) are read
 * from that PDF. Its publishing information is kept in the PDF's document information:
 *   NCodePublishingFile  the file name
 *   NCodePatternType     the pattern type (a number)
 *   NCodePageCodes       one page code per page, "section.owner.book.page", separated by spaces
 * RetreivePublishingInfoFromDoc reads it, RemovePublishingInfoFromDoc rewrites the PDF without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using iTextSharp.text.pdf;

public static unsafe class NativeMethods
{
	/// <summary>Zeroed native memory of that size.</summary>
	public static void* New(uint size)
	{
		IntPtr memory = Marshal.AllocHGlobal((int)size);
		for (int i = 0; i < size; i++) Marshal.WriteByte(memory, i, 0);
		return memory.ToPointer();
	}

	public static void Delete(void* memory) => Marshal.FreeHGlobal(new IntPtr(memory));

	public static void Free(sbyte* memory) => Marshal.FreeHGlobal(new IntPtr(memory));

	public static CNCodeLib* ConstructNCodeLib(CNCodeLib* lib)
	{
		*lib = new CNCodeLib();
		return lib;
	}

	public static page_code_desc_t* ConstructPageCodeDesc(page_code_desc_t* desc)
	{
		*desc = new page_code_desc_t();
		return desc;
	}

	public static publishing_info_t* ConstructPublishingInfo(publishing_info_t* info)
	{
		*info = new publishing_info_t();
		return info;
	}

	public static void pageinfo_Cleanup(page_code_desc_t* desc) => *desc = new page_code_desc_t();

	public static void publishinginfo_Cleanup(publishing_info_t* info)
	{
		if (info->vecPageDesc != null) Delete(info->vecPageDesc);
		*info = new publishing_info_t();
	}

	/// <summary>Closes every document a library still holds open.</summary>
	public static void ReleaseOfProfiles()
	{
		lock (CNCodeLib.Open)
		{
			foreach (PdfReader reader in CNCodeLib.Open.Values) reader.Close();
			CNCodeLib.Open.Clear();
		}
	}

	/// <summary>The page code nPageNumOffset pages after the range's first page code, in the same book.</summary>
	public static void GetPageCodeInfoByOffset(page_code_desc_t* pageCode, page_code_desc_t* rangeBegin, long nPageNumOffset)
	{
		*pageCode = *rangeBegin;
		pageCode->page = rangeBegin->page + nPageNumOffset;
	}
}

public struct HWND__
{
	public int unused;
}

public unsafe struct CWnd
{
	private static readonly Dictionary<IntPtr, IntPtr> windows = new Dictionary<IntPtr, IntPtr>();

	public HWND__* m_hWnd;

	/// <summary>The one window object of that handle.</summary>
	public static CWnd* FromHandle(HWND__* hWnd)
	{
		if (hWnd == null) return null;
		lock (windows)
		{
			if (!windows.TryGetValue(new IntPtr(hWnd), out IntPtr window))
			{
				window = new IntPtr(NativeMethods.New((uint)sizeof(CWnd)));
				((CWnd*)window)->m_hWnd = hWnd;
				windows[new IntPtr(hWnd)] = window;
			}
			return (CWnd*)window;
		}
	}
}

public struct page_code_desc_t
{
	public long section;
	public long owner;
	public long book;
	public long page;
}

public unsafe struct publishing_info_t
{
	public fixed char szFileName[260];
	public int pattern_type;
	public int numpages;
	/// <summary>numpages page codes, from NativeMethods.New.</summary>
	public page_code_desc_t* vecPageDesc;
}

namespace std
{
	public struct ExtraInfoMap
	{
		public int count;
	}
}

public unsafe struct CNCodeLib
{
	internal static readonly Dictionary<IntPtr, PdfReader> Open = new Dictionary<IntPtr, PdfReader>();
	private const string FileKey = "NCodePublishingFile", PatternKey = "NCodePatternType", PagesKey = "NCodePageCodes";

	public CWnd* hWndReceiver;
	private int closed;

	/// <summary>The open document of this library: the setting's PDF, opened on first use and kept until closed.</summary>
	private PdfReader Document()
	{
		fixed (CNCodeLib* self = &this)
		{
			string file = Environment.GetEnvironmentVariable("NCODELIB_DOCUMENT");
			lock (Open)
			{
				if (Open.TryGetValue(new IntPtr(self), out PdfReader reader)) return reader;
				if (closed != 0 || string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
				return Open[new IntPtr(self)] = new PdfReader(File.ReadAllBytes(file));
			}
		}
	}

	public int IsOpenDoc() => Document() != null ? 1 : 0;

	public void CloseDoc()
	{
		Cleanup();
		closed = 1;
	}

	public int GetPageCount() => Document()?.NumberOfPages ?? 0;

	public int IsLandscape()
	{
		PdfReader reader = Document();
		if (reader == null) return 0;
		iTextSharp.text.Rectangle size = reader.GetPageSizeWithRotation(1);
		return size.Width > size.Height ? 1 : 0;
	}

	/// <summary>Fills info from the document's publishing information: 1 when there is one, else 0.</summary>
	public int RetreivePublishingInfoFromDoc(publishing_info_t* info)
	{
		PdfReader reader = Document();
		if (reader == null || !reader.Info.ContainsKey(PagesKey)) return 0;
		string[] codes = reader.Info[PagesKey].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		NativeMethods.publishinginfo_Cleanup(info);
		string name = reader.Info.ContainsKey(FileKey) ? reader.Info[FileKey] : "";
		for (int i = 0; i < name.Length && i < 259; i++) info->szFileName[i] = name[i];
		info->pattern_type = reader.Info.ContainsKey(PatternKey) ? int.Parse(reader.Info[PatternKey]) : 0;
		info->numpages = codes.Length;
		info->vecPageDesc = (page_code_desc_t*)NativeMethods.New((uint)(sizeof(page_code_desc_t) * Math.Max(codes.Length, 1)));
		for (int i = 0; i < codes.Length; i++)
		{
			string[] parts = codes[i].Split('.');
			info->vecPageDesc[i] = new page_code_desc_t { section = long.Parse(parts[0]), owner = long.Parse(parts[1]), book = long.Parse(parts[2]), page = long.Parse(parts[3]) };
		}
		return 1;
	}

	/// <summary>Rewrites the document without its publishing information: 1 when there was one, else 0.</summary>
	public int RemovePublishingInfoFromDoc()
	{
		PdfReader reader = Document();
		if (reader == null || !reader.Info.ContainsKey(PagesKey)) return 0;
		string file = Environment.GetEnvironmentVariable("NCODELIB_DOCUMENT"), rewritten = file + ".tmp";
		using (FileStream output = new FileStream(rewritten, FileMode.Create))
		{
			PdfStamper stamper = new PdfStamper(reader, output);
			var info = reader.Info;
			foreach (string key in new[] { FileKey, PatternKey, PagesKey }) info[key] = null;
			stamper.MoreInfo = info;
			stamper.Close();
		}
		Cleanup();
		File.Delete(file);
		File.Move(rewritten, file);
		return 1;
	}

	/// <summary>Closes this library's document.</summary>
	public void Cleanup()
	{
		fixed (CNCodeLib* self = &this)
		{
			lock (Open)
			{
				if (Open.TryGetValue(new IntPtr(self), out PdfReader reader)) reader.Close();
				Open.Remove(new IntPtr(self));
			}
		}
	}
}
