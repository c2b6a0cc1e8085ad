/*
 * Wraps native handles for a licence, a page and a pidget, and runs every native call inside
 * Library.Lock so only one thread talks to the engine at a time. Strings go in as UTF-8 byte
 * arrays from UtfConvert.StringToUtf8. Most strings and handle lists come back through two calls:
 * the first passes a null buffer with int.MaxValue and returns the needed length, and the second
 * fills a buffer of that length. Negative native results become a GapatException through
 * RaiseIfResultLessThenZero. Pidgets and drawing areas read from a licence or page get that object
 * as Parent, and a licence whose parent is a UniquePageControl is not deleted on dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NPapgen.Evmetix.Common;
using NPapgen.Evmetix.Common.Interfaces;
using System.Drawing;

namespace NPapgen.Evmetix.ComponentModel
{
	/// <summary>
	/// Owns one native licence handle, either loaded from a file by the public constructor or
	/// wrapped from an existing handle by the internal one.
	/// </summary>
	public class License : EvmetixResource
	{
		public License(FileInfo info)
		{
			lock (Library.Lock)
			{
				// FileInfo.FullName is absolute, so a relative path is resolved against the
				// current directory at construction time, not later in native code.
				byte[] licenseUtf8 = UtfConvert.StringToUtf8(info.FullName);
				_resourceHandle = PPGMInternalCAPI.LicenseLoadFromFile(licenseUtf8);

				// Any zero handle from the loader is reported as GAPAT_ERROR.CREATION_FAILED, so the
				// exception code does not tell a failed load apart from other causes.
				if (_resourceHandle == IntPtr.Zero)
					throw new GapatException(GAPAT_ERROR.CREATION_FAILED);
			}
		}

		/// <summary>
		/// Wraps a handle without loading anything; whether Dispose deletes it depends on the
		/// _parent the caller assigns.
		/// </summary>
		internal License(IntPtr handle)
			: base(handle)
		{

		}

		/// <summary>
		/// Check if a given position and size on a page is OK with the license
		/// </summary>
		/// <param name="position">left-bottom position</param>
		/// <param name="size">size</param>
		public bool IsTemplateFit(PointF position, SizeF size)
		{
			bool ret;

			lock (Library.Lock)
			{
				// The native call takes the vertical coordinate first, so position.Y goes before
				// position.X, followed by width and then height.
				ret = PPGMInternalCAPI.LicenseFitsTemplate(_resourceHandle, position.Y, position.X, size.Width, size.Height);
			}

			return ret;
		}

		/// <summary>
		/// Retrieves the pidgets defined in the license.
		/// </summary>
		/// <returns>An array of pidgets.</returns>
		public IList<Pidget> GetPidgets()
		{
			lock (Library.Lock)
			{
				int length;
				IntPtr[] handles = null;

				// First call asks only for the count: with no buffer the native side returns how
				// many pidget handles exist, for example 3, and the array below is sized to that.
				length = PPGMInternalCAPI.LicenseGetPidgets(_resourceHandle, null, int.MaxValue);
				GapatException.RaiseIfResultLessThenZero(length);

				handles = new IntPtr[length];
				// The second call fills the array in place; only a negative result is checked, and
				// the loop then walks all length entries.
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.LicenseGetPidgets(_resourceHandle, handles, length));

				List<Pidget> list = new List<Pidget>(length);

				foreach (IntPtr handle in handles)
				{
					Pidget pidget;
					// Each raw handle is wrapped and linked back to this licence through Parent,
					// so the list is the same length as the handle array, zero included.
					pidget = new Pidget(handle);
					pidget.Parent = this;
					list.Add(pidget);
				}

				return list;
			}
		}

		/// <summary>
		/// Gets max pages.
		/// </summary>
		/// <returns>Max pages.</returns>
		public int GetMaxPages()
		{
			int result;

			lock (Library.Lock)
			{
				// The native value is returned as is, with no sign check, unlike the string and
				// list getters.
				result = PPGMInternalCAPI.LicenseGetMaxPages(_resourceHandle);
			}

			return result;
		}

		/// <summary>
		/// Gets the max books.
		/// </summary>
		/// <returns>Max books.</returns>
		public int GetMaxBooks()
		{
			int result;

			lock (Library.Lock)
			{
				result = PPGMInternalCAPI.LicenseGetMaxBooks(_resourceHandle);
			}

			return result;
		}
		/// <summary>
		/// Gets the max shelves.
		/// </summary>
		/// <returns>Max shelves.</returns>
		public int GetMaxShelves()
		{
			int result;

			lock (Library.Lock)
			{
				result = PPGMInternalCAPI.LicenseGetMaxShelves(_resourceHandle);
			}

			return result;

		}

		/// <summary>
		/// Gets the template id.
		/// </summary>
		/// <returns>Template id.</returns>
		public int GetTemplateId()
		{
			int result;

			lock (Library.Lock)
			{
				// The id comes straight from the native call and is not checked for errors.
				result = PPGMInternalCAPI.LicenseGetTemplateId(_resourceHandle);
			}

			return result;

		}

		/// <summary>
		/// Gets the name of the template.
		/// </summary>
		/// <returns>The template name.</returns>
		public string GetTemplateName()
		{
			lock (Library.Lock)
			{
				int length;
				byte[] bytes;
				string result;

				// The code treats the last byte of the returned length as a terminator: for a name
				// "A4" the length is 3, the buffer holds 'A', '4' and the terminator, and resizing
				// to 2 leaves "A4". A length of 0 would make length - 1 negative, and Array.Resize
				// throws ArgumentOutOfRangeException.
				length = PPGMInternalCAPI.LicenseGetTemplateName(_resourceHandle, null, int.MaxValue);
				GapatException.RaiseIfResultLessThenZero(length);

				bytes = new byte[length];
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.LicenseGetTemplateName(_resourceHandle, bytes, length));

				Array.Resize<byte>(ref bytes, length - 1);
				result = Encoding.UTF8.GetString(bytes);

				return result;
			}
		}

		/// <summary>
		/// Gets the name of the license.
		/// </summary>
		/// <returns>The license name.</returns>
		public string GetName()
		{
			lock (Library.Lock)
			{
				int length;
				byte[] bytes;
				string result;

				// Uses the same length, fill, trim and UTF-8 decode steps as GetTemplateName.
				length = PPGMInternalCAPI.LicenseGetName(_resourceHandle, null, int.MaxValue);
				GapatException.RaiseIfResultLessThenZero(length);

				bytes = new byte[length];
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.LicenseGetName(_resourceHandle, bytes, length));
				Array.Resize<byte>(ref bytes, length - 1);

				result = Encoding.UTF8.GetString(bytes);

				return result;
			}
		}

		/// <summary>
		/// Retrieves the defined page address.
		/// </summary>
		/// <returns>The page address.</returns>
		public PageAddress GetPageAddress()
		{
			lock (Library.Lock)
			{
				StringBuilder bytes = null;
				int length;
				PageAddress result;

				// This getter uses a StringBuilder instead of bytes: the first call passes a null
				// builder to get the length, and the builder created below gets that length as its
				// capacity for the native side to fill.
				length = PPGMInternalCAPI.LicenseGetPageAddress(_resourceHandle, bytes, int.MaxValue);
				GapatException.RaiseIfResultLessThenZero(length);

				bytes = new StringBuilder(length);
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.LicenseGetPageAddress(_resourceHandle, bytes, length));
				// StringBuilder marshalling stops at the terminator, so no trimming is needed
				// before the text is parsed into a PageAddress.
				result = new PageAddress(bytes.ToString());


				return result;
			}
		}

		/// <summary>
		/// Gets the width of the template.
		/// </summary>
		/// <returns>The width of the template.</returns>
		public long GetTemplateWidth()
		{
			long result;

			lock (Library.Lock)
			{
				// Width and height come back as long values, while Page reports its sizes as
				// float.
				result = PPGMInternalCAPI.LicenseGetTemplateWidth(_resourceHandle);
			}

			return result;
		}
		/// <summary>
		/// Gets the height of the template.
		/// </summary>
		/// <returns>The height of the template.</returns>
		public long GetTemplateHeight()
		{
			long result;

			lock (Library.Lock)
			{
				result = PPGMInternalCAPI.LicenseGetTemplateHeight(_resourceHandle);
			}

			return result;
		}

		/// <summary>
		/// Destructor.
		/// </summary>
		~License()
		{
			// The finaliser passes false, so only the native handle is handled and managed state
			// is left to the base class.
			Dispose(false);
		}

		protected override void Dispose(bool disposing)
		{
			// Zeroing the handle inside the lock means a later call, such as the finaliser after
			// an explicit Dispose, finds IntPtr.Zero and skips the native delete.
			lock (Library.Lock)
			{
				// A licence owned by a UniquePageControl is never deleted here; only the reference
				// is cleared.
				if (this._resourceHandle != IntPtr.Zero && !(_parent is UniquePageControl))
					PPGMInternalCAPI.LicenseDelete(_resourceHandle);

				this._resourceHandle = IntPtr.Zero;
			}

			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// Wraps one native page, either created on a EvmetixDoc or wrapped from a handle, and caches
	/// its address after the first read.
	/// </summary>
	public class Page : EvmetixResource, ISizeable, IAppInfo
	{
		/// <summary>
		/// Filled lazily by the Address getter and cleared by ResetPageAddress and by
		/// Dispose(true); null means the next read queries the native side.
		/// </summary>
		private PageAddress _address;

		/// <summary>
		/// Constructor. Creates a new instance on an EvmetixDoc using the input page address, name and size.
		/// </summary>
		/// <param name="doc">The document to create the page on.</param>
		/// <param name="pageAddress">The page address of the page to be created.</param>
		/// <param name="name">The name of the page to be created.</param>
		/// <param name="size">The size of the page to be created.</param>
		public Page(EvmetixDoc doc, PageAddress pageAddress, string name, SizeF size)
		{

			lock (Library.Lock)
			{
				// The address is converted to text through PageAddress.ToString before UTF-8
				// encoding, and the native call receives address, name, width and height in that
				// order.
				byte[] addressUtf8 = UtfConvert.StringToUtf8(pageAddress.ToString());
				byte[] nameUtf8 = UtfConvert.StringToUtf8(name);

				_resourceHandle = PPGMInternalCAPI.EvmetixDocCreatePage(doc.ResourceHandle, addressUtf8, nameUtf8, size.Width, size.Height);
				if (_resourceHandle == IntPtr.Zero)
				{
					throw new GapatException(GAPAT_ERROR.CREATION_FAILED);
				}

				// The parent is set only after the handle is checked, so a failed creation throws
				// before the page is linked to the document.
				_parent = doc;
			}
		}


		internal Page(IntPtr page)
			: base(page)
		{

		}

		/// <summary>
		/// Resets the cached version of the address of the page.
		/// </summary>
		internal void ResetPageAddress()
		{
			// Clearing inside the lock keeps this from racing with the Address getter while it
			// fills the cache.
			lock (Library.Lock)
			{
				_address = null;
			}
		}

		/// <summary>
		/// Sets the pages paper layout from a pdf file.
		/// </summary>
		/// <param name="paperLayoutFile">The pdf to set as paper layout.</param>
		public void SetPaperLayout(FileInfo paperLayoutFile)
		{

			lock (Library.Lock)
			{

				byte[] bytes;
				bytes = UtfConvert.StringToUtf8(paperLayoutFile.FullName);
				// The layout file goes by its full path, and only a negative native result is
				// treated as failure.
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.PageSetPaperLayout(_resourceHandle, bytes));

			}
		}

		public int AddImage(FileInfo imageFile, PointF bottomLeft, SizeF size, float angle)
		{
			lock (Library.Lock)
			{
				byte[] fileUtf8;
				int index;

				fileUtf8 = UtfConvert.StringToUtf8(imageFile.FullName);
				// Y goes before X, the angle is passed unchanged, and the non-negative result is
				// returned as the image index.
				index = PPGMInternalCAPI.PageAddImage(_resourceHandle, fileUtf8, bottomLeft.Y, bottomLeft.X, size.Width, size.Height, angle);
				GapatException.RaiseIfResultLessThenZero(index);

				return index;
			}
		}

		public void SetImageName(string imageName)
		{
			lock (Library.Lock)
			{
				byte[] nameUtf8;

				nameUtf8 = UtfConvert.StringToUtf8(imageName);
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.PageSetImageName(_resourceHandle, nameUtf8));
			}
		}

		public int AddClearPattern(PointF bottomLeft, SizeF size)
		{
			lock (Library.Lock)
			{
				int index;

				// Uses the same vertical-first order as AddImage and returns the native index of
				// the new clear pattern area.
				index = PPGMInternalCAPI.PageAddClearPattern(_resourceHandle, bottomLeft.Y, bottomLeft.X, size.Width, size.Height);
				GapatException.RaiseIfResultLessThenZero(index);

				return index;
			}
		}

		public int CreateColorPidget(PointF position, Color rgb, StylePidgetSize size, bool graphics)
		{
			lock (Library.Lock)
			{
				Int32 index;

				// The Color is split into its R, G and B bytes and alpha is not passed, so
				// Color.Red arrives as 255, 0, 0; the size enum is cast to its integer value.
				index = PPGMInternalCAPI.PageCreateColorPidget(_resourceHandle, position.Y, position.X, rgb.R, rgb.G, rgb.B, (Int32)size, graphics);
				GapatException.RaiseIfResultLessThenZero(index);

				return index;
			}
		}

		public int CreateLinePidget(PointF position, StylePidgetSize size, Int32 width, bool graphics)
		{
			lock (Library.Lock)
			{
				Int32 index;

				// The native order is width, then size, which differs from the method's parameter
				// order.
				index = PPGMInternalCAPI.PageCreateLinePidget(_resourceHandle, position.Y, position.X, width, (Int32)size, graphics);
				GapatException.RaiseIfResultLessThenZero(index);

				return index;
			}
		}

		public float GetPidgetWidth([In] string pidgetName)
		{
			lock (Library.Lock)
			{
				float result;

				// The name is passed as a .NET string, not as a UTF-8 array, so default
				// marshalling applies; any negative width throws, while zero is returned as is.
				result = PPGMInternalCAPI.PageGetPidgetWidth(_resourceHandle, pidgetName);
				if (result < 0.0f)
					throw new GapatException(GAPAT_ERROR.PAPER_ELEMENT_NOT_FOUND, "pidget was not found in license.");

				return result;
			}
		}

		public float GetPidgetHeight([In] string pidgetName)
		{
			lock (Library.Lock)
			{
				float result;

				// Like GetPidgetWidth, a negative height is turned into an exception, here with
				// PAPER_ELEMENT_NOT_FOUND.
				result = PPGMInternalCAPI.PageGetPidgetHeight(_resourceHandle, pidgetName);
				if (result < 0.0f)
					throw new GapatException(GAPAT_ERROR.PAPER_ELEMENT_NOT_FOUND, "pidget was not found in license.");

				return result;
			}
		}

		public int AddText(PointF position, float angle, string text, Font font, FontEncoding encoding)
		{
			// The font size is written as text with a "pt" suffix, for example 12f becomes "12pt",
			// with a decimal point whatever the current culture.
			return this.AddText(position, angle, text, font.Name, font.SizeInPoints.ToString(System.Globalization.CultureInfo.InvariantCulture) + "pt", encoding);
		}

		public int AddText(PointF position, float angle, string text, string fontName, string fontsize, FontEncoding encoding)
		{
			lock (Library.Lock)
			{
				byte[] textBytes = UtfConvert.StringToUtf8(text);
				byte[] fontnameBytes = UtfConvert.StringToUtf8(fontName);
				byte[] fontsizeBytes = UtfConvert.StringToUtf8(fontsize);
				// The encoding is sent as the enum member's name, produced by ToString.
				byte[] encodingBytes = UtfConvert.StringToUtf8(encoding.ToString());

				int retVal;
				// The native side takes the font size before the font name, the reverse of this
				// method's parameter order.
				retVal = PPGMInternalCAPI.PageAddText(_resourceHandle, position.Y, position.X, angle, textBytes, fontsizeBytes, fontnameBytes, encodingBytes);
				GapatException.RaiseIfResultLessThenZero(retVal);

				return retVal;
			}
		}

		public int RemoveAllText()
		{
			lock (Library.Lock)
			{
				int retVal;
				// The native result is returned unchanged once it is known to be non-negative.
				retVal = PPGMInternalCAPI.PageRemoveAllText(_resourceHandle);
				GapatException.RaiseIfResultLessThenZero(retVal);
				return retVal;
			}
		}

		public string GetName()
		{
			lock (Library.Lock)
			{
				int length;
				byte[] bytes;
				string result;

				length = PPGMInternalCAPI.PageGetName(_resourceHandle, null, int.MaxValue);
				GapatException.RaiseIfResultLessThenZero(length);
				bytes = new byte[length];

				// The fill call's return value replaces length, so the trim below uses the count
				// reported by the second call rather than the first.
				length = PPGMInternalCAPI.PageGetName(_resourceHandle, bytes, length);
				GapatException.RaiseIfResultLessThenZero(length);
				Array.Resize<byte>(ref bytes, length - 1);
				result = Encoding.UTF8.GetString(bytes);

				return result;
			}
		}

		public IList<DrawingArea> GetDrawingAreas()
		{
			lock (Library.Lock)
			{
				int length;
				IntPtr[] handles = null;

				// Uses the same count-then-fill steps as GetPidgets; each drawing area gets this
				// page as Parent.
				length = PPGMInternalCAPI.PageGetDrawingAreas(_resourceHandle, handles, int.MaxValue);
				GapatException.RaiseIfResultLessThenZero(length);

				handles = new IntPtr[length];
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.PageGetDrawingAreas(_resourceHandle, handles, length));
				List<DrawingArea> list = new List<DrawingArea>(length);

				foreach (IntPtr handle in handles)
				{
					DrawingArea drawingArea;
					drawingArea = new DrawingArea(handle);
					drawingArea.Parent = this;
					list.Add(drawingArea);
				}

				return list;
			}
		}

		/// <summary>
		/// Returns the added pidgets.
		/// </summary>
		/// <returns>The added pidgets.</returns>
		public IList<Pidget> GetPidgets()
		{
			lock (Library.Lock)
			{
				int length;
				IntPtr[] handles = null;

				// Lists the pidgets added to this page rather than those defined in the licence;
				// each wrapper's Parent is the page.
				length = PPGMInternalCAPI.PageGetPidgets(_resourceHandle, handles, int.MaxValue);
				GapatException.RaiseIfResultLessThenZero(length);

				handles = new IntPtr[length];
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.PageGetPidgets(_resourceHandle, handles, length));
				List<Pidget> list = new List<Pidget>(length);

				foreach (IntPtr handle in handles)
				{
					Pidget pidget;
					pidget = new Pidget(handle);
					pidget.Parent = this;
					list.Add(pidget);
				}

				return list;
			}
		}

		public void SetPaperPrintcode(string code)
		{
			lock (Library.Lock)
			{
				// The code is passed as a .NET string and the native result is not checked.
				PPGMInternalCAPI.PageSetPaperPrintCode(_resourceHandle, code);
			}
		}
		public void SetPrintcodeSize(string size)
		{
			lock (Library.Lock)
			{
				// As with SetPaperPrintcode, the native result is ignored.
				PPGMInternalCAPI.PageSetPaperPrintcodeSize(_resourceHandle, size);
			}
		}

		/// <summary>
		/// Obsolete. Use Address property instead.
		/// </summary>
		[Obsolete("Method GetAddressNative is deprecated! Use Address property instead.")]
		public PageAddress GetAddressNative()
		{
			return Address;
		}

		public PageAddress Address
		{
			get
			{
				lock (Library.Lock)
				{
					// The first read makes two native calls and caches the parsed address; later
					// reads return the same PageAddress instance until ResetPageAddress or
					// Dispose(true) clears it.
					if (_address == null)
					{
						StringBuilder address = null;
						int length;

						length = PPGMInternalCAPI.PageGetAddress(_resourceHandle, address, int.MaxValue);
						GapatException.RaiseIfResultLessThenZero(length);

						// The builder gets the reported length as its capacity before the native
						// side fills it.
						address = new StringBuilder(length);
						GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.PageGetAddress(_resourceHandle, address, length));
						_address = new PageAddress(address.ToString());
					}

					return _address;
				}
			}
		}

		/// <summary>
		/// Gets the number of application infos.
		/// </summary>
		/// <returns>The number of application infos.</returns>
		public int GetAppInfoCount()
		{
			lock (Library.Lock)
			{
				int value;

				// The count is returned without a sign check; GetAppInfoName and GetAppInfo read
				// entries by index and by name.
				value = PPGMInternalCAPI.PageGetAppInfoCount(_resourceHandle);

				return value;
			}
		}

		/// <summary>
		/// Gets the key of the application info at index position.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The key.</returns>
		public string GetAppInfoName(int index)
		{
			lock (Library.Lock)
			{
				int length;
				string value;
				byte[] bytes;

				// The same index goes to both calls, so the length and the filled bytes describe
				// one entry; a negative result from either call raises.
				length = PPGMInternalCAPI.PageGetAppInfoName(_resourceHandle, index, null, int.MaxValue);
				GapatException.RaiseIfResultLessThenZero(length);

				bytes = new byte[length];
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.PageGetAppInfoName(_resourceHandle, index, bytes, length));
				Array.Resize<byte>(ref bytes, length - 1);
				value = Encoding.UTF8.GetString(bytes);

				return value;
			}
		}

		/// <summary>
		/// Removes the application info with the given name from the page.
		/// </summary>
		/// <param name="name">The name.</param>
		public void RemoveAppInfo(string name)
		{
			lock (Library.Lock)
			{
				byte[] nameUtf8 = UtfConvert.StringToUtf8(name);

				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.PageRemoveAppInfo(_resourceHandle, nameUtf8));
			}
		}

		/// <summary>
		/// Gets the application info value of the given name.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>The value.</returns>
		public string GetAppInfo(string name)
		{
			lock (Library.Lock)
			{
				byte[] nameUtf8;
				int length;
				byte[] value;
				string result;

				nameUtf8 = UtfConvert.StringToUtf8(name);
				// The UTF-8 name is encoded once and reused for both the length query and the fill
				// call.
				length = PPGMInternalCAPI.PageGetAppInfo(_resourceHandle, nameUtf8, null, int.MaxValue);
				GapatException.RaiseIfResultLessThenZero(length);

				value = new byte[length];
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.PageGetAppInfo(_resourceHandle, nameUtf8, value, length));
				Array.Resize<byte>(ref value, length - 1);
				result = Encoding.UTF8.GetString(value);

				return result;
			}
		}
		/// <summary>
		/// Sets a application info value on a page.
		/// </summary>
		/// <param name="name">The name of the value.</param>
		/// <param name="value">The value.</param>
		/// <returns>Result.</returns>
		public int SetAppInfo(string name, string value)
		{
			lock (Library.Lock)
			{
				byte[] nameUtf8, valueUtf8;

				int result;
				nameUtf8 = UtfConvert.StringToUtf8(name);
				valueUtf8 = UtfConvert.StringToUtf8(value);
				// The native result is returned as well as checked, so callers only ever see
				// values of zero or more.
				result = PPGMInternalCAPI.PageSetAppInfo(_resourceHandle, nameUtf8, valueUtf8);
				GapatException.RaiseIfResultLessThenZero(result);

				return result;
			}
		}

		/// <summary>
		/// Uses a PDF file as paper layout for a pdf file.
		/// </summary>
		/// <param name="pdfFileName">Name of the pdf file to use as paper layout.</param>
		/// <param name="pageNumber">The page number in the file to be used.</param>
		public void SetPDFPaperLayout(FileInfo pdfFileName, int pageNumber)
		{
			lock (Library.Lock)
			{
				byte[] fileNameUtf8 = UtfConvert.StringToUtf8(pdfFileName.FullName);

				// The page number is passed unchanged to the native call, and only a negative
				// result raises.
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.SetPDFPaperLayout(_resourceHandle, fileNameUtf8, pageNumber));
			}
		}

		/// <summary>
		/// Gets the height of the page.
		/// </summary>
		/// <returns>The height.</returns>
		public float GetHeight()
		{
			float result;

			lock (Library.Lock)
			{
				// The native height is returned without a sign check.
				result = PPGMInternalCAPI.PageGetHeight(_resourceHandle);
			}

			return result;
		}
		/// <summary>
		/// Gets the width of the page.
		/// </summary>
		/// <returns>The width.</returns>
		public float GetWidth()
		{
			float result;

			lock (Library.Lock)
			{
				result = PPGMInternalCAPI.PageGetWidth(_resourceHandle);
			}

			return result;
		}

		protected override void Dispose(bool disposing)
		{
			// No native delete is called here and Library.Lock is not taken; the cached address is
			// dropped only on an explicit dispose, and the handle is zeroed in both cases before
			// the base class runs.
			if (disposing)
			{
				_address = null;
			}
			_resourceHandle = IntPtr.Zero;

			base.Dispose(disposing);
		}

		~Page()
		{
			Dispose(false);
		}
	}

	/// <summary>
	/// Wraps one native pidget, either created on a page by name and position or wrapped from a
	/// handle listed by a licence or page.
	/// </summary>
	public class Pidget : EvmetixResource, IPositionable, ISizeable
	{
		public Pidget(Page page, string pidgetName, PointF position)
		{
			lock (Library.Lock)
			{
				// The name goes as a .NET string and the position vertical-first; a zero handle
				// throws with the pidget name in the message.
				_resourceHandle = PPGMInternalCAPI.PageCreatePidget(page.ResourceHandle, pidgetName, position.Y, position.X);
				if (_resourceHandle == IntPtr.Zero)
				{
					throw new GapatException(GAPAT_ERROR.CREATION_FAILED, "Failed to create pidget:" + pidgetName);
				}

				// Parent is set only after creation succeeds, matching the Page constructor.
				_parent = page;
			}
		}

		internal Pidget(IntPtr handle)
			: base(handle)
		{
		}

		public string GetName()
		{
			lock (Library.Lock)
			{
				int length;
				byte[] bytes;
				string result;

				// Uses the same length, fill, trim and UTF-8 decode steps as the other name
				// getters.
				length = PPGMInternalCAPI.PidgetGetName(_resourceHandle, null, int.MaxValue);
				GapatException.RaiseIfResultLessThenZero(length);

				bytes = new byte[length];
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.PidgetGetName(_resourceHandle, bytes, length));
				Array.Resize<byte>(ref bytes, length - 1);
				result = Encoding.UTF8.GetString(bytes);

				return result;
			}
		}

		/// <summary>
		/// Set if the pidget is using builtin graphics.
		/// </summary>
		public void UseBuiltInGraphics(bool flag)
		{
			lock (Library.Lock)
			{
				// Only a negative native result is treated as failure.
				GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.PidgetUseBuiltInGraphics(_resourceHandle, flag));
			}
		}

		public float GetTop()
		{
			lock (Library.Lock)
			{
				// The value is returned from inside the lock block, so the lock is released after
				// the native call completes.
				return PPGMInternalCAPI.PidgetGetTop(_resourceHandle);
			}
		}
		public float GetLeft()
		{
			lock (Library.Lock)
			{
				return PPGMInternalCAPI.PidgetGetLeft(_resourceHandle);
			}
		}
		public float GetHeight()
		{
			lock (Library.Lock)
			{
				return PPGMInternalCAPI.PidgetGetHeight(_resourceHandle);
			}
		}
		public float GetWidth()
		{
			lock (Library.Lock)
			{
				return PPGMInternalCAPI.PidgetGetWidth(_resourceHandle);
			}
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~Pidget()
		{
			Dispose(false);
		}

		protected override void Dispose(bool disposing)
		{
			// Only the handle is zeroed here, without taking Library.Lock, before the base class
			// disposes.
			_resourceHandle = IntPtr.Zero;
			base.Dispose(disposing);
		}
	}
}
