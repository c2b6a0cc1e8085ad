/*
 * Wraps one native document handle and exposes its operations, each done by native calls made
 * inside Library.Lock so no two threads use the native library at once. Paths and names are
 * converted to UTF-8 byte arrays before the call, and negative native results become exceptions
 * through GapatException.RaiseIfResultLessThenZero. Variable-length results such as pages, PAD
 * text and app info strings use two calls: the first, with no buffer, returns the needed size, and
 * the second fills a buffer of that size. Pages and licences obtained from the document are new
 * wrappers whose Parent is this document. Disposal deletes the native document and zeroes the
 * handle before the base class runs.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Text;
using NPapgen.Evmetix.Common;
using NPapgen.Evmetix.Common.Interfaces;

namespace NPapgen.Evmetix.ComponentModel
{
    /// <summary>
    /// This class represents a document in Evmetix UserArea hierarchy.
    /// </summary>
    /// <remarks>
    /// Under a document there are other objects contained in the UserArea hierarchy.
    /// Other objects are given to document either by inserting them to the existing pages or
    /// by loading the existing pad definition.
    /// </remarks>
    public class EvmetixDoc : EvmetixResource, IAppInfo
    {
        /// <summary>
        /// Mirrors the document licence: it is filled from the native document when loading from a
        /// file, and replaced only after EvmetixDocSetLicense succeeds.
        /// </summary>
        private License     _license;
        /// <summary>
        /// Known only through the PidgetLicense setter; nothing reads it back from the native
        /// document.
        /// </summary>
        private License     _pidgetLicense;

        /// <summary>
        /// Wraps the licence handle already stored in the native document, if any; a zero handle
        /// leaves _license null, so License then returns null for a document without one.
        /// </summary>
        void InitLicenseFromDoc()
        {
            IntPtr licenseHandle = PPGMInternalCAPI.EvmetixDocGetLicense(_resourceHandle);
            if (licenseHandle != IntPtr.Zero)
            {                 
                _license = new License(licenseHandle);                
                _license.Parent = this;             
            }
        }
        /// <summary>
        /// Creates an empty document.
        /// </summary>
        public EvmetixDoc()
        {
            lock (Library.Lock)
            {
                _resourceHandle = PPGMInternalCAPI.CreateEvmetixDoc();
            }
        }

        /// <summary>
        /// Loads a pad definition from file and loads the document content defined in the file.
        /// </summary>
        /// <param name="file">Full path to gapat.pad file.</param>
        public EvmetixDoc(FileInfo file)
        {
            byte[] utf8 = null;
            lock (Library.Lock)
            {
                // FullName gives an absolute path, so the native loader does not depend on the
                // process working directory.
                utf8 = UtfConvert.StringToUtf8(file.FullName);
                _resourceHandle = PPGMInternalCAPI.CreateEvmetixDocFromFile(utf8);
                
                // A zero handle means loading failed; it is always reported as CREATION_FAILED
                // with the message "Failed to load PAD."
                if (_resourceHandle == IntPtr.Zero)
                {
                    throw new GapatException(GAPAT_ERROR.CREATION_FAILED, "Failed to load PAD.");
                }

                // The licence wrapper is built once loading has succeeded, so License reflects the
                // licence stored in the loaded file.
                InitLicenseFromDoc();
            }
        }

        /// <summary>
        /// Finalizer method
        /// </summary>
        ~EvmetixDoc()
        {
            // The base class finalizer runs after this one and calls Dispose(false) again; the
            // handle zeroed by the first pass makes the second one do no native work.
            Dispose(false);
        }

        /// <summary>
        /// Sets the color that is inserted in the document.
        /// </summary>
        /// <param name="color">Desired color.</param>
        public void SetColor(Color color)
        {
            lock (Library.Lock)
            {
                // Only the red, green and blue bytes of the System.Drawing colour reach the
                // document; the alpha channel is not passed.
                GapatException.RaiseIfResultLessThenZero(
                    PPGMInternalCAPI.EvmetixDocSetColorRGB(_resourceHandle, color.R, color.G, color.B));
            }
        }

        /// <summary>
        /// Sets the color that is inserted in the document.
        /// </summary>
        /// <param name="color">Desired color.</param>
        public void SetColor(CMYColor color)
        {
            lock (Library.Lock)
            {
                GapatException.RaiseIfResultLessThenZero(
                    PPGMInternalCAPI.EvmetixDocSetColorCMY(_resourceHandle, color.Cyan, color.Magenta, color.Yellow));
            }
        }

        /// <summary>
        /// Generates the pattern pad used by gapat printer on the file with the specified name.
        /// </summary>
        /// <param name="fileFullPath">Full path.</param>
        /// <param name="dpi">Printer resolution.</param>
        public void GeneratePADAsFile(string fileFullPath, float dpi)
        {
            byte[] utf8 = null;

            lock (Library.Lock)
            {
                utf8 = UtfConvert.StringToUtf8(fileFullPath);
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocGeneratePADAsFile(_resourceHandle, utf8, dpi));
            }
        }

        /// <summary>
        /// Generates the pattern pad used by gapat printer and returns it as a string.
        /// </summary>
        /// <param name="dpi">Printer resolution.</param>
        public string GeneratePADAsString(float dpi)
        {
            StringBuilder padFormatted = null;
            int strLen;
            string str;
            lock (Library.Lock)
            {
                padFormatted = null;

                // First pass: a null builder with Int32.MaxValue as the limit asks only for the
                // length of the PAD text, returned as strLen; a negative value throws on the next
                // line.
                strLen = PPGMInternalCAPI.EvmetixDocGeneratePADAsString(_resourceHandle, padFormatted, Int32.MaxValue, dpi);
                GapatException.RaiseIfResultLessThenZero(strLen);
                // The second call gets a builder of capacity strLen and the same number as its
                // limit; for example, a length of 1200 from the first pass yields a 1200-character
                // buffer that the second pass fills.
                padFormatted = new StringBuilder(strLen);
                GapatException.RaiseIfResultLessThenZero(
                    PPGMInternalCAPI.EvmetixDocGeneratePADAsString(_resourceHandle, padFormatted, strLen, dpi));
                
                str = padFormatted.ToString();
            }
            return str;
        }

        /// <summary>
        /// Generates repeated pad definition.
        /// </summary>
        /// <param name="fileFullPath">File full path.</param>
        /// <param name="dpi">Printer resolution.</param>
        /// <param name="staticPages">Number of static pages in the document.</param>
        /// <param name="repeatedPages">Number of repeted pages in the document.</param>
        /// <param name="wildcards">Additional switches used for the generation of pad definition repeated.</param>
        public void GenerateRepeatedPAD(string fileFullPath, float dpi, int staticPages, int repeatedPages, string wildcards)
        {
            byte[] utf8 = null;

            lock (Library.Lock)
            {
                utf8 = UtfConvert.StringToUtf8(fileFullPath);
                // The path is sent as UTF-8 bytes, while wildcards is passed as a managed string
                // and left to the call's own marshalling.
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocGenerateRepeatedPAD(
                    _resourceHandle, utf8, dpi, staticPages, repeatedPages, wildcards));
            }
        }

        /// <summary>
        /// Change page address
        /// </summary>
        /// <param name="page">Existing page, that will be updated.</param>
        /// <param name="newPageAddress">New address</param>
        public void ChangePageAddress(Page page, PageAddress newPageAddress)
        {
            int gapatReturnedVal;
            lock (Library.Lock)
            {
                // The new address reaches native code as its ToString text, and the page is
                // identified by its own native handle.
                gapatReturnedVal = PPGMInternalCAPI.EvmetixDocChangePageAddress(_resourceHandle, page.ResourceHandle, newPageAddress.ToString());
                // Only a positive result resets the page wrapper's address; zero changes nothing
                // on the managed side, and a negative result throws after this check.
                if (gapatReturnedVal > 0)
                {
                    page.ResetPageAddress();
                }
                GapatException.RaiseIfResultLessThenZero(gapatReturnedVal);
            }
        }


        /// <summary>
        /// Generates repeated, continuous pad definition.
        /// </summary>
        /// <param name="fileName">File full path.</param>
        /// <param name="dpi">Printer resolution.</param>
        /// <param name="staticPages">Number of static pages in the document.</param>
        /// <param name="repeatedPages">Number of repeted pages in the document.</param>
        /// <param name="wildcards">Additional switches used for the generation of pad definition repeated.</param>
        /// <param name="startPageRepeated">First repeated page, because every repeated page is followed by new PAD sequence </param>
        public void GenerateRepeatedContinuousPAD(string fileName, float dpi, int staticPages, 
            int repeatedPages, string wildcards, int startPageRepeated)
        {
            byte[] utf8 = null;

            lock (Library.Lock)
            {
                utf8 = UtfConvert.StringToUtf8(fileName);
                // startPageRepeated is forwarded with the page counts; how static, repeated and
                // start pages combine is decided by the native call alone.
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocGenerateRepeatedContinuousPAD(
                    _resourceHandle, utf8, dpi, staticPages, repeatedPages, wildcards, startPageRepeated));
            }
        }

        /// <summary>
        /// Generates pattern for laser printer
        /// </summary>
        /// <param name="limitedColors">If only colors defined for Evmetix pattern to be used.</param>
        /// <remarks>If the option is not set the pattern is printed with colors that mimic corresponding grayscales.</remarks>
        public void PrintWithPatternOnLaser(int printerNumber, bool limitedColors, bool useAutoGeneratedPrintSwitches)
        {
            lock (Library.Lock)
            {
                // All three arguments go to the native call unchanged; no output file is involved,
                // and any negative result raises GapatException.
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocPrintWithPatternOnLaser(_resourceHandle, printerNumber, limitedColors, useAutoGeneratedPrintSwitches));
            }
        }

        /// <summary>
        /// Sets additional gapat2 switches to the one generated by GenerateBackroundImage.
        /// </summary>
        /// <param name="gapatSwitches">Aditional gapat2 switches.</param>
        public void AdditionalSwitches(string gapatSwitches)
        {
            lock (Library.Lock)
            {
                // The switches reach native code as a managed string rather than as a UTF-8 byte
                // array.
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocAdditionalSwitches(_resourceHandle, gapatSwitches));
            }
        }

        /// <summary>
        /// Generates the file with the Evmetix pattern for laser printer.
        /// </summary>
        /// <param name="outputFileName">File full name.</param>
        /// <param name="limitedColors">If the limited colors options are used the print colors are same as ID colors used in the
        /// pattern generation (if in LimitedColors param is yes).</param>
        public void GeneratePatternForLaser(string outputFileName, bool limitedColors)
        {
            byte[] utf8 = null;

            lock (Library.Lock)
            {
                utf8 = UtfConvert.StringToUtf8(outputFileName);
                // Like the other Generate methods, the UTF-8 path and the flag go to native code
                // in one call under the lock; a negative result becomes a GapatException and
                // nothing is returned.
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocGeneratePatternForLaser(
                    _resourceHandle, utf8, limitedColors));
            }
        }

        /// <summary>
        /// Generates the pdf version of the pattern for laser printer.
        /// </summary>
        /// <param name="outputFileName">File full name.</param>
        /// <param name="limitedColors">If the limited colors options are used the print colors are same as ID colors used in the
        /// pattern generation (if in LimitedColors param is yes), otherwise grey level colors are used for print.</param>
        public void GeneratePatternPdfForLaser(string outputFileName, bool limitedColors)
        {
            byte[] utf8 = null;

            lock (Library.Lock)
            {
                utf8 = UtfConvert.StringToUtf8(outputFileName);
                // The PDF variant differs from GeneratePatternForLaser only in the native function
                // called; the arguments and error handling are the same.
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocGeneratePatternPDFForLaser(
                    _resourceHandle, utf8, limitedColors));
            }
        }

        /// <summary>
        /// Generates the pattern file for offset print.
        /// </summary>
        /// <param name="outputFile">Name of the output file.</param>
        public void GeneratePatternForOffset(string outputFile)
        {
            byte[] utf8 = null;

            lock (Library.Lock)
            {
                utf8 = UtfConvert.StringToUtf8(outputFile);
                // Offset output takes no colour option, only the output path.
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocGeneratePatternForOffset(_resourceHandle, utf8));
            }
        }

        /// <summary>
        /// Generates the pdf version of the pattern for offset print.
        /// </summary>
        /// <param name="outputFile">Full name of the output file.</param>
        public void GeneratePatternPdfForOffset(string outputFile)
        {
            byte[] utf8 = null;

            lock (Library.Lock)
            {
                utf8 = UtfConvert.StringToUtf8(outputFile);
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocGeneratePatternPDFForOffset(_resourceHandle, utf8));
            }
        }

        /// <summary>
        /// Generates the image for the background.
        /// </summary>
        /// <param name="imagePath">File path.</param>
        /// <param name="dpi">Printer resolution.</param>
        public void GenerateBackgroundImage(DirectoryInfo imagePath, float dpi)
        {
            byte[] utf8 = null;

            lock (Library.Lock)
            {
                // The directory's FullName is passed, so the native side receives an absolute
                // directory path rather than a file name.
                utf8 = UtfConvert.StringToUtf8(imagePath.FullName);
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocGenerateBackgroundImage(_resourceHandle, utf8, dpi));
            }
        }

        /// <summary>
        /// Generates the images for the background.
        /// </summary>
        /// <param name="imagePath">File path.</param>
        /// <param name="dpi1">First resolution.</param>
        /// <param name="dpi2">Second resolution.</param>
        public void GenerateBackgroundImages(DirectoryInfo imagePath, float dpi1, float dpi2)
        {
            byte[] utf8 = null;

            lock (Library.Lock)
            {
                utf8 = UtfConvert.StringToUtf8(imagePath.FullName);
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocGenerateBackgroundImages(_resourceHandle, utf8, dpi1, dpi2));
            }
        }

        /// <summary>
        /// Sets the Pidget license of the document.
        /// </summary>
        /// <param name="license">Document license.</param>
        [Obsolete("Method SetPidgetLicense is deprecated! Use PidgetLicense property instead.", false)]
        public void SetPidgetLicense(License license)
        {
            // Delegates to the PidgetLicense setter, so it has the same locking, native call and
            // error behaviour.
            PidgetLicense = license;
        }

        /// <summary>
        /// Gets the page for specified address.
        /// </summary>
        /// <param name="address">Page Address.</param>
        /// <returns>Page object.</returns>
        public Page GetPage(PageAddress address)
        {
            IntPtr res;
            Page page;
            lock (Library.Lock)
            {
                // A zero handle back means there is no page with that address, and
                // PAGE_NOT_FOUND is thrown before any wrapper is made.
                res     = PPGMInternalCAPI.EvmetixDocGetPage(_resourceHandle, address.ToString());
                if (res == IntPtr.Zero)
                {
                    throw new GapatException(GAPAT_ERROR.PAGE_NOT_FOUND);
                }

                // Each call wraps the result in a new Page, so two calls with the same address
                // give two distinct managed objects.
                page    = new Page(res);
                page.Parent = this;
            }
            return page;
        }

        /// <summary>
        /// Gets the list of the pages in the document.
        /// </summary>
        /// <returns>List of Page objects.</returns>
        public IList<Page> GetPages()
        {
            IntPtr[] pageHandles = null;
            int pageCnt;
            IList<Page>  retVal;
            Page page;
            lock (Library.Lock)
            {
                pageHandles = null;
                // First pass: a null array with Int32.MaxValue as the limit returns only the page
                // count.
                pageCnt     = PPGMInternalCAPI.EvmetixDocGetPages(_resourceHandle, pageHandles, Int32.MaxValue);
                GapatException.RaiseIfResultLessThenZero(pageCnt);
                // The array is sized to the count and the second call fills it with page handles;
                // with 3 pages the list gets 3 Page wrappers, and with 0 pages an empty list is
                // returned.
                pageHandles = new IntPtr[pageCnt];
                GapatException.RaiseIfResultLessThenZero(
                    PPGMInternalCAPI.EvmetixDocGetPages(_resourceHandle, pageHandles, pageCnt));
                retVal      = new List<Page>(pageCnt);
                foreach (IntPtr pageHandle in pageHandles)
                {
                    page    = new Page(pageHandle);
                    page.Parent = this;
                    retVal.Add(page);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Generates eps file for pattern on laser.
        /// </summary>
        /// <param name="epsFileName">File nama (with extension)</param>
        /// <param name="limitedColors">If limited color are used in generating the pattern.</param>
        /// <param name="pageNumber">Which page number to export.</param>
        public void GenerateEPSForLaser(string epsFileName, bool limitedColors, int pageNumber)
        {
            byte[] fileName = null;

            lock (Library.Lock)
            {
                fileName = UtfConvert.StringToUtf8(epsFileName);
                // pageNumber selects the single page written to the EPS file and is forwarded
                // unchanged.
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocGenerateEPSForLaser(
                    _resourceHandle, fileName, limitedColors, pageNumber));
            }
        }

        /// <summary>
        /// Generates eps file for pattern for offset print.
        /// </summary>
        ///<param name="epsFileName">File nama (with extension)</param>
        /// <param name="pageNumber">Which page number to export.</param>
        public void GenerateEPSForOffset(string epsFileName, int pageNumber)
        {
            byte[] fileName = null;

            lock (Library.Lock)
            {
                fileName = UtfConvert.StringToUtf8(epsFileName);
                // Offset EPS output takes no colour flag, only the file name and the page number.
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocGenerateEPSForOffset(_resourceHandle, fileName, pageNumber));
            }
        }

        /// <summary>
        /// Gets the license (if exist) that is set to this document.
        /// </summary>
        /// <returns>License.</returns>
        [Obsolete("Method GetLicenseNative is deprecated! Use License property instead.", false)]
        public License GetLicenseNative()
        {
            // Returns the stored field without any native call, exactly as the License getter
            // does.
            return _license; 
        }
        /// <summary>
        /// Gets or sets the license.
        /// </summary>
        public License License
        { 
            get
            {  
                return _license; 
            }
            set 
            {
                lock (Library.Lock)
                {
                    // The native call comes first and the field is updated only if it does not
                    // throw, so a rejected licence leaves the previous one in place; a null value
                    // throws as soon as ResourceHandle is read, before any native call.
                    GapatException.RaiseIfResultLessThenZero(
                        PPGMInternalCAPI.EvmetixDocSetLicense(_resourceHandle, value.ResourceHandle));
                    _license = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets Pidget license.
        /// </summary>
        public License PidgetLicense
        {
            get
            {
                return _pidgetLicense;
            }
            set
            {
                lock (Library.Lock)
                {
                    _pidgetLicense = value;

                    int result = PPGMInternalCAPI.EvmetixDocSetPidgetLicense(_resourceHandle, _pidgetLicense.ResourceHandle);
                    GapatException.RaiseIfResultLessThenZero(result);  
                }
            }
        }

        /// <summary>
        /// Gets the number of application information objects added to the anaoto document.
        /// </summary>
        /// <returns>Number of application information objects.</returns>
        public int GetAppInfoCount()
        {
            lock (Library.Lock)
            {
                // The native count is returned as it is; GetAppInfoName expects indexes from 0 to
                // this value minus one.
                return PPGMInternalCAPI.EvmetixDocGetAppInfoCount(_resourceHandle);
            }
        }

        /// <summary>
        /// Gets tge application information object name with specified index.
        /// </summary>
        /// <param name="index">Index of the application object in range from 0..(GetAppInfoCount-1).</param>
        /// <returns>Application information object name.</returns>
        public string GetAppInfoName(int index)
        {
            int size;
            byte[] str;

            lock (Library.Lock)
            {
                // First pass with a null buffer and length 0 returns the buffer size in bytes that
                // the second call needs.
                size = PPGMInternalCAPI.EvmetixDocGetAppInfoName(_resourceHandle, index, null, 0);
                GapatException.RaiseIfResultLessThenZero(size);
                str = new byte[size];
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocGetAppInfoName(_resourceHandle, index, str, size));
                // The last byte of the filled buffer is dropped before decoding, so for a 5-byte
                // buffer the name comes from the first 4 bytes; a size of 0 would give a new
                // length of -1, for which Array.Resize throws ArgumentOutOfRangeException.
                Array.Resize(ref str, size - 1);

                return Encoding.UTF8.GetString(str);
            }
        }

        /// <summary>
        /// Removes the application object from the list of app info objects.
        /// </summary>
        /// <param name="name">Name of the application object to be removed.</param>
        public void RemoveAppInfo(string name)
        {
            byte[] utf8 = null;

            lock (Library.Lock)
            {
                // The name is matched on the native side in its UTF-8 form, and a negative result
                // throws.
                utf8 = UtfConvert.StringToUtf8(name);
                GapatException.RaiseIfResultLessThenZero(PPGMInternalCAPI.EvmetixDocRemoveAppInfo(_resourceHandle, utf8));
            }
        }

        /// <summary>
        /// Gets the value of the application object with specified name.
        /// </summary>
        /// <param name="name">Application object name.</param>
        /// <returns>Application object value.</returns>
        public string GetAppInfo(string name)
        {
            byte[] nameUtf8;
            int size;
            byte[] str;

            lock (Library.Lock)
            {
                nameUtf8 = UtfConvert.StringToUtf8(name);
                // The size query passes null with Int32.MaxValue, and its result is checked for a
                // negative value before any buffer is allocated.
                size = PPGMInternalCAPI.EvmetixDocGetAppInfo(_resourceHandle, nameUtf8, null, Int32.MaxValue);
                GapatException.RaiseIfResultLessThenZero(size);

                str = new byte[size];
                GapatException.RaiseIfResultLessThenZero(
                    PPGMInternalCAPI.EvmetixDocGetAppInfo(_resourceHandle, nameUtf8, str, size));
                // Drops the last byte, as GetAppInfoName does, before decoding the value as UTF-8.
                Array.Resize(ref str, size - 1);

                return Encoding.UTF8.GetString(str);
            }
        }

        /// <summary>
        /// Sets the value of the application information object with specified name.
        /// </summary>
        /// <param name="name">Application information object name.</param>
        /// <param name="value">Application information object value.</param>
        public int SetAppInfo(string name, string value)
        {
            byte[] nameUtf8, valueUtf8;

            int index;

            lock (Library.Lock)
            {
                nameUtf8 = UtfConvert.StringToUtf8(name);
                valueUtf8 = UtfConvert.StringToUtf8(value);

                // Both name and value travel as UTF-8, and the non-negative native result is
                // handed back to the caller as the entry's index.
                index = PPGMInternalCAPI.EvmetixDocSetAppInfo(_resourceHandle, nameUtf8, valueUtf8);
                GapatException.RaiseIfResultLessThenZero(index);

                return index;
            }
        }

        /// <summary>
        /// Deletes the native document under the shared lock, which is also taken on the finalizer
        /// thread, then zeroes the handle so the base class does not pass it to
        /// Marshal.FreeHGlobal. Licence and page wrappers are not disposed here; the base only
        /// clears the parent link.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (Library.Lock)
            {
                if (_resourceHandle != IntPtr.Zero)
                {
                    PPGMInternalCAPI.EvmetixDocDelete(_resourceHandle);
                    _resourceHandle = IntPtr.Zero;
                }
            }

            base.Dispose (disposing);
        }
    }
}
