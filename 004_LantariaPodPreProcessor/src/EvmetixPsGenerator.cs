/*
 * Builds a PostScript file for a processing job. CreatePs reads layout and option flags from the
 * job and has CreateEvmetixDoc build a document holding formConfig.Pages pages for each pattern
 * id. It renders that document in offset or laser mode into a temp file, adds a comment naming the
 * input file, and then rotates or copies the result to the output path. Each pattern id needs a
 * license: GetLicense tries a per-folder cache, then .oal files in the job's license folder, then
 * a download through PamFetchLicense. The cache is instance state, so it persists across CreatePs
 * calls on the same generator.
 */
namespace Lantaria.Pod.PreProcessor {
  using System;
  using System.Globalization;
  using System.Collections;
  using System.IO;
  using log4net;
  using log4net.Appender;
  using log4net.Repository.Hierarchy;
  using Lantaria.Pod.PreProcessor.PapgenApi;
  using NPapgen.Evmetix;
  using NPapgen.Evmetix.Common;
  using NPapgen.Evmetix.ComponentModel;
  using System.Drawing;
  using License = NPapgen.Evmetix.ComponentModel.License;
  using Pidget = NPapgen.Evmetix.ComponentModel.Pidget;

  class EvmetixPsGenerator
  {
    private ILog logger;
    private TempFileService tempFileService;
    private IPatternManager patMgr;
    private bool debugMode;
    /// <summary>
    /// Maps a license folder path to the License last returned for it; GetLicense checks this entry
    /// first and replaces it after every successful lookup.
    /// </summary>
    private Hashtable lastUsedLicenseTable = new Hashtable();
    private CultureInfo cultureInfo = new CultureInfo("en-US");

    public EvmetixPsGenerator(ILog log, TempFileService tmp, IPatternManager pMgr, bool debug)
    {
      this.logger = log;
      this.tempFileService = tmp;
      this.patMgr = pMgr;
      this.debugMode = debug;
    }

    /// <summary>
    /// Switches accumulate into one string, with each piece starting with a space. For example, a
    /// job in debug mode with duplex and no other options yields " -! --duplex 1". The document is
    /// disposed right after rendering, and the later comment and rotate steps work only on files.
    /// </summary>
    public void CreatePs(ProcessingJob job, string[] arrBgEpsFiles, string[] patternIds, string outputFileName, JobDataMap[] jobDataMaps, string paperPrintCode, bool useBuiltInPidgetGraphics)
    {
      //Use "Centered" instead of "lowerLeft"
      NPapgen.Evmetix.Common.Utils.SetOrigo(OriginDefinitions.CENTRED);

      FormConfig formConfig = (FormConfig)job.GetObjectProperty("FormConfig");
      int licenseTemplateId = job.GetIntProperty("LicenseTemplateId");
      bool rotate = job.GetBoolProperty("Rotate", false);
      bool tumble = job.GetBoolProperty("Tumble", false);
      PsDoctor doctor = new PsDoctor();

      EvmetixDoc doc;

      // In offset mode the document is built from copies of the backgrounds with showpage removed;
      // the caller's files are left untouched.
      if (job.GetBoolProperty("Offset", false))
      {
        //Stripping showpage from background in offset mode.
        string[] bgFilesStripped = StripBackgroundShowPage(job, arrBgEpsFiles);
        doc = CreateEvmetixDoc(formConfig, patternIds, job, bgFilesStripped);
      }
      else
      {
        doc = CreateEvmetixDoc(formConfig, patternIds, job, arrBgEpsFiles);
      }

      bool safeColorMode = false;
      if (job.SafeColorMode)
      {
        logger.Debug("EvmetixPsGenerator::CreatePs(), using safe color mode (green part of the rgb colors will be deleted).");
        safeColorMode = true;
      }

      bool offsetMode = false;
      string allowedSwitches = string.Empty;

      if (debugMode)
        allowedSwitches += " -!";

      //If rotated, or PR-file, use one page per ps-file
      if (rotate || (!job.Print))
      {
        allowedSwitches += " --pagesize 1 ";
      }

      if (job.GetBoolProperty("Cropmarks", false))
      {
        allowedSwitches += " -c 5mm";
      }

      if (job.GetBoolProperty("Offset", false))
      {
        offsetMode = true;
        // Offset output also forces one page per file, so a rotated offset job carries --pagesize
        // 1 twice in the string.
        allowedSwitches += " -praw --dotscale 1.00000 --dotrad 0.0400mm --dotoffset 0.0500mm ";
        allowedSwitches += " --pagesize 1";
      }

      if (job.Duplex)
        allowedSwitches += " --duplex 1";

      if (tumble)
        allowedSwitches += " --tumble 1";

      //Custom paper print code font size
      if (job.HasProperty("PaperPrintCodeSize"))
        allowedSwitches += " --ppcs " + job.GetStringProperty("PaperPrintCodeSize") + "pt";

      //additional switches from config
      if (job.HasProperty("GapatAdditionalSwitches"))
        allowedSwitches += " " + job.GetStringProperty("GapatAdditionalSwitches");

      // An empty string means no option was set, and AdditionalSwitches is then not called at all.
      if (allowedSwitches != string.Empty)
        doc.AdditionalSwitches(allowedSwitches);

      string originalPsFile = tempFileService.AllocateFile(job.JobId, job.ConfigName);

      logger.Info("EvmetixPsGenerator::CreatePs, Starting generating postscript");
      logger.Debug("EvmetixPsGenerator::CreatePs, postscript file: '" + originalPsFile + "', switches: '" + allowedSwitches + "'");

      // Dispose runs in finally so the document is released even when rendering throws; the
      // exception still propagates and no output file is written.
      try
      {
        if (offsetMode)
        {
          doc.GeneratePatternForOffset(originalPsFile);
        }
        else
        {
          doc.GeneratePatternForLaser(originalPsFile, safeColorMode);
        }
      }
      finally
      {
        doc.Dispose();
      }
      logger.Debug("EvmetixPsGenerator::CreatePs, PS-file created");

      string psFileAfterPidgetMerge = tempFileService.AllocateFile(job.JobId, job.ConfigName, ".ps");
      // The added PostScript comment records which input file the output came from; the result
      // goes to a second temp file allocated with a .ps extension.
      string supplementFileComment = "% PrintProcessorOriginalFile: " + job.InputFilePath;
      doctor.AddComment(originalPsFile, psFileAfterPidgetMerge, supplementFileComment);
      originalPsFile = psFileAfterPidgetMerge;

      // Rotation applies only outside offset mode; in every other case the file is copied,
      // overwriting any existing output file.
      if (!offsetMode && rotate)
      {
        doctor.Rotate(originalPsFile, outputFileName);
      }
      else
      {
        File.Copy(originalPsFile, outputFileName, true);
      }
    }

    /// <summary>
    /// Copies each background to its own temp file named by index, for example
    /// -background_stripped0.eps for the first, and strips showpage from the copy. The returned
    /// array is therefore parallel to the input.
    /// </summary>
    private string[] StripBackgroundShowPage(ProcessingJob job, string[] arrBgEpsFiles)
    {
      PsDoctor doctor = new PsDoctor();
      string[] result = new string[arrBgEpsFiles.Length];
      for (int i = 0; i < arrBgEpsFiles.Length; i++)
      {
        string stripped = "-background_stripped" + i.ToString() + ".eps";
        string strippedName = tempFileService.AllocateFile(job.JobId, job.ConfigName, stripped);
        File.Copy(arrBgEpsFiles[i], strippedName, true);
        doctor.StripShowPage(strippedName);
        result[i] = strippedName;
      }
      return result;
    }

    /// <summary>
    /// Asks the pattern manager for a license and writes its bytes into the license folder, so that
    /// GetLicense's second folder scan can find it. A null response returns without writing
    /// anything.
    /// </summary>
    private void PamFetchLicense(string strAppName, string strPattern, string strHost, string strLicenseDir)
    {
      PatternManagerResponse response = this.patMgr.FetchLicense(strAppName, strPattern, strHost);

      if (response == null)
      {
        this.logger.Debug("PsGenerator::PamFetchLicense(), No license was found on PAM.");
        return;
      }

      // Both paths are made absolute, and the folder path ends with a separator, so the prefix
      // test accepts only names that resolve inside that folder. A name such as ..\x resolves
      // outside and is skipped with a warning.
      string licenseDirFull = Path.GetFullPath(strLicenseDir + Path.DirectorySeparatorChar);
      string licenseFilePath = Path.GetFullPath(strLicenseDir + Path.DirectorySeparatorChar + response.Filename);
      if (!licenseFilePath.StartsWith(licenseDirFull, StringComparison.OrdinalIgnoreCase))
      {
        this.logger.Warn("PsGenerator::PamFetchLicense(), License file name '" + response.Filename + "' does not resolve to a file inside " + strLicenseDir + ", ignoring it.");
        return;
      }

      FileStream out_Renamed = new FileStream(licenseFilePath, FileMode.OpenOrCreate, FileAccess.Write);
      // CopyTo copies from the current position, so rewinding first writes the whole stream to the
      // file.
      response.ByteData.Position = 0;
      response.ByteData.CopyTo(out_Renamed);
      out_Renamed.Close();
    }

    /// <summary>
    /// For each pattern id, the license from GetLicense is set on the document, which overwrites
    /// the previous one, and then formConfig.Pages pages are added. backgroundFiles is indexed by
    /// page number, so it needs at least Pages entries.
    /// </summary>
    private EvmetixDoc CreateEvmetixDoc(FormConfig formConfig, string[] patternIds, ProcessingJob job, string[] backgroundFiles)
    {
      EvmetixDoc doc = new EvmetixDoc();

      for (int iPatternId = 0; iPatternId < patternIds.Length; iPatternId++)
      {
        string patternIdBase = patternIds[iPatternId];
        License licenseFile = this.GetLicense(patternIdBase, job);
        doc.License = licenseFile;

        float pageWidth = (float)UnitConversionUtils.PTToAD(formConfig.Width);
        float pageHeight = (float)UnitConversionUtils.PTToAD(formConfig.Height);
        SizeF pageSize = new System.Drawing.SizeF(pageWidth, pageHeight);
        for (int iPage = 0; iPage < formConfig.Pages; iPage++)
        {
            string pageAddress = this.AddressPlusOffset(licenseFile, patternIdBase, iPage);
            Page page = new Page(
                 doc,
               new PageAddress(pageAddress),
               pageAddress,
                 pageSize
             );
            PointF pointF = new PointF(0, 0);
            DrawingArea drawingArea = new DrawingArea(page,
                      "PageDrawingArea_" + iPage,
                      pointF,
                      pageSize);
            // A first pass adds clear-pattern areas for hidepattern widgets before the second pass
            // adds pidgets, text and images. The point passed is the widget's Left with Top plus
            // Height, so Top 100 with Height 20 gives y 120.
            FormWidget[] clearpatternWidgets = formConfig.GetWidgetsOnPage(iPage + 1);
            foreach (FormWidget widget in clearpatternWidgets)
            {
                string widgetType = widget.Type;
                if (widgetType == "hidepattern")
                {
                    page.AddClearPattern(new PointF(widget.Left, widget.Top + widget.Height), new SizeF(widget.Width, widget.Height));
                }
            }
            FormWidget[] widgets = formConfig.GetWidgetsOnPage(iPage + 1);
            foreach (FormWidget widget in widgets)
            {
                string widgetType = widget.Type;
                float top = widget.Top;
                float left = widget.Left;
                int totalFormPages = formConfig.Pages;
                // The pidget name is chosen first by whether the license template is encrypted,
                // then by whether the form has more than one page, then by SendToPc.
                if (widgetType == "sendpidget")
                {
                    if (PapgenApi.License.IsEncrypted(licenseFile.GetTemplateName()))
                    {
                        new Pidget(page, "Send All Encrypted Forms to phone - d (10x10mm)",
                          new PointF(left, top));
                    }
                    else if (totalFormPages > 1)
                    {
                        if (widget.SendToPc)
                        {
                            new Pidget(page, "Send PGC book to PC - d (10x10mm)",
                            new PointF(left, top));
                        }
                        else
                        {
                            new Pidget(page, "Send PGC book to phone - d (10x10 mm)",
                            new PointF(left, top));
                        }
                    }
                    else
                    {
                        if (widget.SendToPc)
                        {
                            new Pidget(page, "Send PGC page to PC - d (10x10mm)",
                            new PointF(left, top));
                        }
                        else
                        {
                            new Pidget(page, "Send PGC page to phone - d (10x10 mm)",
                            new PointF(left, top));
                        }
                    }
                }
                else if (widgetType == "startpidget")
                {
                    if (totalFormPages > 1)
                    {
                        // If the sized variant throws, the pidget is retried under the unsized
                        // name; an exception from that retry is not caught and aborts document
                        // creation.
                        try
                        {
                            new Pidget(page, "New logical book (4x4 mm)",
                            new PointF(left, top));
                        }
                        catch (Exception)
                        {
                            this.logger.Warn("PsGenerator::CreateEvmetixDoc, Unable to add pidget New logical book (4x4 mm), trying with New logical book");
                            new Pidget(page, "New logical book",
                             new PointF(left, top));
                        }
                    }
                    else
                    {
                        try
                        {
                            new Pidget(page, "New logical page (4x4 mm)",
                            new PointF(left, top));
                        }
                        catch (Exception)
                        {
                            this.logger.Warn("PsGenerator::CreateEvmetixDoc, Unable to add pidget New logical page (4x4 mm), trying with New logical page");
                            new Pidget(page, "New logical page",
                             new PointF(left, top));
                        }
                    }
                }
                else if (widgetType == "barcodepidget")
                {
                    new Pidget(page, "Barcode next stroke (4x4 mm)",
                      new PointF(left, top));
                }
                else if (widgetType == "anotostatement")
                {
                    this.logger.Debug("PsGenerator::CreatePs(), Inserting Evmetix Functionality Statement");
                    // The statement image is read from the application's base directory and added
                    // with a zero size.
                    string file = System.AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar + "afs.eps";
                    page.AddImage(new FileInfo(file), new PointF(widget.Left, widget.Top + widget.Height), new SizeF(0, 0), 0);
                }
                else if (!job.GenerateOverlay && (widget.Name == job.GetStringProperty("IdentifierField")))
                {
                    string label;
                    if (job.NumCopies > 1)
                    {
                        label = job.Labels[0];
                    }
                    else
                    {
                        label = job.Labels[iPatternId];
                    }
                    this.logger.Debug("PsGenerator::CreatePs(), adding label '" + label + "'");
                    page.AddText(
                      new PointF(widget.Left, widget.Top), /* Position */
                      0, /* Rotation */
                      label, /* Text */
                      new Font(System.Drawing.FontFamily.GenericSansSerif.Name, widget.FontSize), /* Font */
                      FontEncoding.MacOS /* Font encoding */
                      );
                }
            }

            this.logger.Debug("PsGenerator::CreateEvmetixDoc, Adding background eps [" + backgroundFiles[iPage] + "] to page [" + iPage + "] (" + page.Address + ")");
            page.SetPaperLayout(new FileInfo(backgroundFiles[iPage]));

            // The overlay image is anchored at (0, page height) and sized to the full page.
            if (job.GetOverlayFile(patternIdBase, iPage) != null)
            {
                page.AddImage(new FileInfo(job.GetOverlayFile(patternIdBase, iPage)), new PointF(0, page.GetHeight()), new SizeF(page.GetWidth(), page.GetHeight()), 0);
            }
            if (job.PaperPrintCode != "")
            {
                page.SetPaperPrintcode(job.PaperPrintCode);
            }
        }
        // Add a blank page if duplex and an odd number of pages
        if (job.Duplex && formConfig.Pages > 1 && (formConfig.Pages % 2) != 0)
        {
            this.logger.Debug("PsGenerator::CreateEvmetixDoc, adding blank page to odd number of pages duplex form");
            // The blank page gets a wildcard address and a single-space print code. Because this
            // check sits inside the pattern loop, a 3-page duplex form becomes 4 pages for each
            // pattern id.
            Page page = new Page(doc,
              new PageAddress("*.*.*.*"), "blank", pageSize);
            page.SetPaperPrintcode(" ");
        }
      }

      return doc;
    }

    /// <summary>
    /// Returns the first *.oal file whose page address contains the pattern id, or null when none
    /// matches. Files are checked in the order GetFiles returns them, and that order is not
    /// guaranteed to be sorted.
    /// </summary>
    private License GetLicenseForPattern(String licenseDir, String patternId)
    {
      this.logger.Debug("PsGenerator::GetLicenseForPattern(), searching " + licenseDir + " for a license for " + patternId);

      DirectoryInfo folder = new DirectoryInfo(licenseDir);
      foreach (FileInfo currentFile in folder.GetFiles("*.oal"))
      {

        License license = new License(new FileInfo(currentFile.FullName));

        if (PapgenApi.License.ContainsPageAddress(patternId, license.GetPageAddress().ToString()))
        {
          this.logger.Debug("PsGenerator::GetLicenseForPattern(), found license file " + currentFile.FullName + " for " + patternId);
          return license;
        }
      }
      this.logger.Debug("PsGenerator::GetLicenseForPattern(), found no licenses matching " + patternId);
      return null;

    }

    /// <summary>
    /// Tries three lookups in order: the cached license for this folder if it still covers the
    /// pattern, a scan of the folder, and a download followed by a second scan. If all three fail
    /// it throws InvalidLicenseException. On success the result replaces the cache entry, so
    /// consecutive patterns covered by the same license skip the scan.
    /// </summary>
    private License GetLicense(string patternIdBase, ProcessingJob job)
    {
      License licenseFile = null;
      String licenseDir = job.GetStringProperty("LicenseFolder");
      if (this.lastUsedLicenseTable.Contains(licenseDir))
      {
        //Use the same license as last time if it matches the pattern.
        //The license will match if it's a job with multiple copies.
        License licenseTest = (License)this.lastUsedLicenseTable[licenseDir];
        if (PapgenApi.License.ContainsPageAddress(patternIdBase, licenseTest.GetPageAddress().ToString()))
        {
          this.logger.Debug("PsGenerator::CreatePs(), License '" + licenseTest.GetName() + "' was used last time this app was generated, and it includes pattern " + patternIdBase + ". Using it again.");
          licenseFile = licenseTest;
        }
      }
      if (licenseFile == null)
      {
        License licenseTest = this.GetLicenseForPattern(licenseDir, patternIdBase);

        if (licenseTest != null)
        {
          licenseFile = licenseTest;
          this.logger.Debug("PsGenerator::CreatePs(), Found license '" + licenseTest.GetName() + "' for pattern " + patternIdBase);
        }
      }
      if (licenseFile == null)
      {
        this.PamFetchLicense(job.ConfigName,
                                 patternIdBase,
                                 job.GetStringProperty("DppAddress"),
                                 licenseDir);

        License licenseTest = this.GetLicenseForPattern(licenseDir, patternIdBase);
        if (licenseTest != null)
        {
          licenseFile = licenseTest;
          this.logger.Debug("PsGenerator::CreatePs(), Found license '" + licenseTest.GetName() + "' for pattern " + patternIdBase);
        }
      }

      if (licenseFile == null)
      {
        throw new InvalidLicenseException("Cannot find license for pattern " + patternIdBase);
      }
      // The old entry is removed first because Hashtable.Add throws when the key already exists.
      if (this.lastUsedLicenseTable.ContainsKey(licenseDir))
        this.lastUsedLicenseTable.Remove(licenseDir);
      this.lastUsedLicenseTable.Add(licenseDir, licenseFile);

      return licenseFile;
    }

    /**
     * Input: 1.2.3.20, 35
     * Output: 1.2.3.55
     */
    public string AddressPlusOffset(License license, string patternIdBase, int toAdd)
    {
      // The id needs at least four dot-separated integer parts. A non-numeric part makes
      // Int32.Parse throw, a shorter id throws on indexing, and any parts after the fourth are
      // dropped from the result.
      string[] strSplit = patternIdBase.Split('.');
      int height = Int32.Parse(strSplit[0]);
      int width = Int32.Parse(strSplit[1]);
      int partNum = Int32.Parse(strSplit[2]);
      int page = Int32.Parse(strSplit[3]);
      int maxPages = license.GetMaxPages();

      // With a maximum of 100 pages, page 95 plus 5 gives 100 and throws, while page 95 plus 4
      // gives 99 and passes; the highest allowed page number is maxPages - 1.
      if ((page + toAdd) >= maxPages)
      {
        throw new IndexOutOfRangeException(patternIdBase + " cannot add " + toAdd + " pages inside this book");
      }
      page += toAdd;
      return height + "." + width + "." + partNum + "." + page;
    }
  }
}
