using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Helper class for sending raw data to a printer
	/// </summary>
	public class RawPrinterHelper
	{
		// Structure and API declarions:
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
		public class DOCINFOA
		{
			[MarshalAs(UnmanagedType.LPStr)]
			public string pDocName;
			[MarshalAs(UnmanagedType.LPStr)]
			public string pOutputFile;
			[MarshalAs(UnmanagedType.LPStr)]
			public string pDataType;
		}
		#region Externals
		[DllImport("winspool.Drv", EntryPoint="OpenPrinterA", SetLastError=true, CharSet=CharSet.Ansi, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

		[DllImport("winspool.Drv", EntryPoint="ClosePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool ClosePrinter(IntPtr hPrinter);

		[DllImport("winspool.Drv", EntryPoint="StartDocPrinterA", SetLastError=true, CharSet=CharSet.Ansi, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

		[DllImport("winspool.Drv", EntryPoint="EndDocPrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool EndDocPrinter(IntPtr hPrinter);

		[DllImport("winspool.Drv", EntryPoint="StartPagePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool StartPagePrinter(IntPtr hPrinter);

		[DllImport("winspool.Drv", EntryPoint="EndPagePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool EndPagePrinter(IntPtr hPrinter);

		[DllImport("winspool.Drv", EntryPoint="WritePrinter", SetLastError=true, ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

		#endregion Externals

		#region Raw Print Functions
		// SendBytesToPrinter()
		// When the function is given a printer name and an unmanaged array
		// of bytes, the function sends those bytes to the print queue.
		// Returns true on success, false on failure.
		public static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
		{
			return SendBytesToPrinter(szPrinterName, pBytes, dwCount, "Form");
		}

		// SendBytesToPrinter()
		// When the function is given a printer name and an unmanaged array
		// of bytes, the function sends those bytes to the print queue.
		// Returns true on success, false on failure.
		public static bool SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount, string documentName)
		{
			Int32 dwError = 0, dwWritten = 0;
			IntPtr hPrinter = new IntPtr(0);
			DOCINFOA di = new DOCINFOA();
			bool bSuccess = false; // Assume failure unless you specifically succeed.

			di.pDocName = documentName;
			di.pDataType = "RAW";

			// Normalize the port name.
			string normalizedName = szPrinterName.Normalize();

			// Open the printer.
			if(OpenPrinter(normalizedName, out hPrinter, IntPtr.Zero))
			{
				// Start a document.
				if(StartDocPrinter(hPrinter, 1, di))
				{
					// Start a page.
					if(StartPagePrinter(hPrinter))
					{
						// Write your bytes.
						bSuccess = WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);
						EndPagePrinter(hPrinter);
					}
					EndDocPrinter(hPrinter);
				}
				ClosePrinter(hPrinter);
			}
			// If you did not succeed, GetLastError may give you a clue as to why.
			if (bSuccess == false)
			{
				dwError = Marshal.GetLastWin32Error();
			}

			return bSuccess;
		}

		// SendFileToPrinter()
		// When the function is given a file name and a printer name,
		// the function reads the contents of the file and sends the
		// contents to the printer.
		// Presumes that the file contains printer-ready data.
		// Shows how to use the SendBytesToPrinter function.
		// Returns true on success, false on failure.
		public static bool SendFileToPrinter(string szPrinterName, string szFileName , string documentName)
		{
			// Open the file.
			FileStream fs = new FileStream(szFileName, FileMode.Open, FileAccess.Read);
			// Create a BinaryReader on the file.
			BinaryReader br = new BinaryReader(fs);
			Byte[] bytes = new Byte[fs.Length];
			bool bSuccess = false;
			// Unmanaged pointer.
			IntPtr pUnmanagedBytes = new IntPtr(0);
			int nLength;

			nLength = Convert.ToInt32(fs.Length);
			// Read contents of the file into the array.
			bytes = br.ReadBytes( nLength );
			br.Close();
			// Allocate some unmanaged memory for those bytes.
			pUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
			// Copy the managed byte array into the unmanaged array.
			Marshal.Copy(bytes, 0, pUnmanagedBytes, nLength);
			// Send the unmanaged bytes to the printer.
			bSuccess = SendBytesToPrinter(szPrinterName, pUnmanagedBytes, nLength, documentName);
			// Free the unmanaged memory that you allocated earlier.
			Marshal.FreeCoTaskMem(pUnmanagedBytes);
			return bSuccess;
		}

		public static bool SendStringToPrinter(string szPrinterName, string szString)
		{
			IntPtr pBytes;
			Int32 dwCount = szString.Length;
			// How many characters are in the string?
			// Assume that the printer is expecting ANSI text, and then convert
			// the string to ANSI text.
			pBytes = Marshal.StringToCoTaskMemAnsi(szString);
			// Send the converted ANSI string to the printer.
			bool bSuccess = SendBytesToPrinter(szPrinterName, pBytes, dwCount);
			Marshal.FreeCoTaskMem(pBytes);
			return bSuccess;
		}


		public static bool SendChunkedFileToPrinter(string szPrinterName, string szFileName, string documentName)
		{
			// Open the file.
			FileStream fs = new FileStream(szFileName, FileMode.Open, FileAccess.Read);

			// Create a BinaryReader on the file.
			BinaryReader br = new BinaryReader(fs);
			bool bSuccess = false;

			// Unmanaged pointer.
			IntPtr pUnmanagedBytes = new IntPtr(0);
			long fileLength = fs.Length;
			int readCount = 8388608;
			// 8 MB
			byte[] bytes;
			int errorCode = 0;
			bool writeFailed = false;
			int wroteCount = 0;


			IntPtr hPrinter = new IntPtr(0);

			DOCINFOA di = new DOCINFOA();
			di.pDocName = documentName;
			di.pDataType = "RAW";

			// Normalize the port name.
			string normalizedName = szPrinterName.Normalize();

			// Open the printer.
			if(OpenPrinter(normalizedName, out hPrinter, IntPtr.Zero))
			{
				// Start a document.
				if(StartDocPrinter(hPrinter, 1, di))
				{
					// Start a page.
					if(StartPagePrinter(hPrinter))
					{
						// Allocate a buffer.
						pUnmanagedBytes = Marshal.AllocCoTaskMem(readCount);

						// write it to the printer while there are bytes to read
						while ((bytes = br.ReadBytes(readCount)).Length > 0)
						{
							int bytesRead = bytes.Length;
							Trace.WriteLine("Read " + bytes.Length + " bytes");

							// copy to allocated mem
							Marshal.Copy(bytes, 0, pUnmanagedBytes, bytesRead);

							bSuccess = WritePrinter(hPrinter, pUnmanagedBytes, bytesRead, out wroteCount);

							if( ! bSuccess )
							{
								errorCode = Marshal.GetLastWin32Error();
								// reported below, once what was taken is released
								writeFailed = true;
								break;
							}
						}
						// Free the unmanaged memory that you allocated earlier.
						Marshal.FreeCoTaskMem(pUnmanagedBytes);
						EndPagePrinter(hPrinter);
					}
					EndDocPrinter(hPrinter);
				}
				ClosePrinter(hPrinter);
			}
			br.Close();

			if (writeFailed)
			{
				throw new Exception("Could not WritePrinter(): " + errorCode);
			}
			return bSuccess;
		}
		#endregion Raw Print Functions
	}
}
