/*
 * Prepares one print job in a fixed order. It loads the job's XML data file and reads the page
 * count, widgets and backgrounds from its settings-namespace layout section into the form config
 * and job properties. It then collects prefill values per form into JobDataMaps and, unless the
 * job already has pattern ids, asks the pattern manager to allocate them. Caught failures are
 * reported through job.Status, while errors from page parsing, widget merging and prefill
 * collection leave Process as exceptions. The page count must be stored before backgrounds are
 * replaced, because ReplaceBackgrounds sizes its page list from the NumPages property.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;

namespace Lantaria.Pod.PreProcessor
{
    internal class PsGenPreProcessor : IProcessor
    {
        /// <summary>
        /// Namespace bound to the "settings" prefix in each XPath query here; elements in it hold
        /// layout settings and are skipped when prefill values are collected.
        /// </summary>
        private const string VELRIMEX_NAMESPACE = "http://www.velrimex.se/printprocessor";

        // Logger
        private log4net.ILog logger = null;

        /// <summary>
        /// Process calls this logger on its first line, so it must be set before any job is
        /// processed.
        /// </summary>
        public log4net.ILog Logger
        {
            set { this.logger = value; }
        }

        IPatternManager patMgr;
        public IPatternManager PatternManager
        {
            set { this.patMgr = value; }
        }

        /// <summary>
        /// Type name resolved with Type.GetType each time a JobDataMap is created; when left null,
        /// plain JobDataMap instances are used.
        /// </summary>
        private string strJobDataMapClass;

        public string JobDataMapClass
        {
            set { this.strJobDataMapClass = value; }
        }


        TempFileService tempFileService;

        public TempFileService TmpFileService
        {
            set { this.tempFileService = value; }
        }

        public void Process(ProcessingJob job)
        {
            logger.Debug("PsGenPreProcessor::Process, Start. jobId: " + job.JobId);

            // this is always produced
            FormConfig fc = job.FormConfig;
            string xmlPath = job.GetStringProperty("XmlDataFile");
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities referenced by the
            // data file.
            xmlDoc.XmlResolver = null;
            try
            {
                // Only XmlException is caught; a missing or unreadable file throws out of Process.
                xmlDoc.Load(xmlPath);
            }
            catch (System.Xml.XmlException xe)
            {
                logger.Error("PsGenPreProcessor::Process, Error parsing XML file " + xmlPath + ". Full output: " + xe.Message);
                job.Status = ProcessingJob.JobStatus.FAILURE;
                return;
            }

            // Zero means the layout or its Pages element is absent, and the form config's own page
            // count is kept.
            int numPages = ParseNumPages(xmlDoc);
            if (numPages > 0)
            {
                // ReplaceBackgrounds reads this property to size its list of per-page backgrounds.
                job.SetProperty("NumPages", numPages.ToString());
                fc.Pages = numPages;
            }

            // Exceptions for missing widget names or for a type on a merged widget are not caught
            // here.
            MergeWidgets(fc, xmlDoc);

            try
            {
                ReplaceBackgrounds(xmlDoc, job);
            }
            catch (Exception e)
            {
                logger.Error("PsGenPreProcessor::Process, adding backgrounds failed: " + e.Message , e);
                job.Status = ProcessingJob.JobStatus.FAILURE;
                return;
            }


            // traverse xml-tree to find prepops
            JobDataMap[] jobMaps = FindPrepopValues(xmlDoc);
            // Stored before allocation, so the prefill maps are on the job even when allocation
            // fails.
            job.SetProperty("JobData", jobMaps);

            // Skipped if pattern ids are already set...
            if (job.PatternIds == null)
            {
                try
                {
                    // Allocate pattern...
                    string dppAddress = job.GetStringProperty("DppAddress");
                    int copies = job.NumCopies;
                    // One pattern is needed per prefilled form or per copy, but not both: 3 forms
                    // with 1 copy allocate 3, 1 form with 4 copies allocates 4, and 3 forms with 2
                    // copies fail.
                    if ((copies > 1) && (jobMaps.Length > 1))
                    {
                        logger.Error("PsGenPreProcessor::Process, Cannot have multiple copies of multiple prepopulated forms");
                        job.Status = ProcessingJob.JobStatus.FAILURE;
                        return;
                    }
                    copies = Math.Max(jobMaps.Length, copies);
                    // a copied pattern is allocated once and printed as many times as asked
                    if (fc.PatternType == ProcessingConfig.PatternType.Copied)
                    {
                        copies = 1;
                    }
                    logger.Info("PsGenPreProcessor::Process, allocating pattern for job: " + job.JobId);
                    // numPages here is the count from the XML, 0 when the layout does not give
                    // one; the page count in the reply replaces the NumPages property below.
                    PatternManagerResponse manRsp = patMgr.AllocatePattern(job.ConfigName, job.Labels, dppAddress, copies, numPages, job.GetIntProperty("version"));
                    if (manRsp == null)
                    {
                        logger.Error("PsGenPreProcessor::Process, Unable to get response from PAM.");
                        job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                        return;
                    }

                    int statusCode = manRsp.StatusCode;
                    // Any status other than 200 ends processing: 409 fails the job, 412 asks for
                    // an update, and 410 or any other code schedules a retry.
                    if (statusCode != 200)
                    {
                        if (statusCode == 409)
                        {
                            logger.Error("PsGenPreProcessor::Process, PAM response 409 (Conflict). Failure");
                            job.Status = ProcessingJob.JobStatus.FAILURE;
                        }
                        else if (statusCode == 410)
                        {
                            logger.Error("PsGenPreProcessor::Process, PAM response 410 (No more patterns for application). Retry later");
                            job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                        }
                        else if (statusCode == 412)
                        {
                            logger.Warn("PsGenPreProcessor::Process, PAM response 412 Application is probably outdated, try to do an update.");
                            job.Status = ProcessingJob.JobStatus.UPDATE_REQUIRED;
                        }
                        else
                        {
                            logger.Error("PsGenPreProcessor::Process, PAM HTTP error code " + statusCode);
                            job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                        }
                        return;
                    }

                    // success!
                    job.PatternIds = (string[])manRsp.PatternId.ToArray(typeof(string));
                    logger.Debug("PsGenPreProcessor::Process(), Allocated pattern id(s) " + string.Join(", ", job.PatternIds) + " for jobId: " + job.JobId);
                    // Overwrites the NumPages set from the XML with the manager's count.
                    job.SetProperty("NumPages", manRsp.NumPages.ToString());
                    job.SetProperty("Key", manRsp.Key);
                }
                catch (Exception e)
                {
                    // Any exception during allocation maps to RETRY_LATER; on success no status is
                    // set here, so the caller's value stands.
                    logger.Error("PsGenPreProcessor::Process - caught exception! " + e.ToString());
                    // retry later, don't do anything, check plugins for retry counter
                    job.Status = ProcessingJob.JobStatus.RETRY_LATER;
                }
            }
            else
            {
                // Only the first id is logged, even when several are reused.
                logger.Info("PsGenPreProcessor::Process(), Reusing pattern id(s) " + job.PatternIds[0] + " for jobId: " + job.JobId);
            }

            logger.Debug("PsGenPreProcessor::Process, End! jobId: " + job.JobId);
        } // Process

        /// <summary>
        /// Returns text content keyed by the name of the element holding it, recursing depth first
        /// through children in the default namespace only. A later match overwrites an earlier one
        /// with the same name, so
        /// &lt;a&gt;&lt;name&gt;X&lt;/name&gt;&lt;b&gt;&lt;name&gt;Y&lt;/name&gt;&lt;/b&gt;&lt;/a&gt;
        /// yields name=Y. Attributes, CDATA sections and settings elements contribute nothing.
        /// </summary>
        private Hashtable TraverseXmlTree(XmlNode node)
        {
            Hashtable valueTable = new Hashtable();

            if (node.NodeType == XmlNodeType.Text)
            {
                string parentName = node.ParentNode.Name;
                // Add cannot collide here because this table is new and a text node has no
                // children that could add more entries.
                valueTable.Add(parentName, node.Value);
            }

            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (childNode.NamespaceURI == "") // Nodes in other namespaces (settings) are not searched
                {
                    Hashtable ht = TraverseXmlTree(childNode);
                    foreach (DictionaryEntry item in ht)
                    {
                        // Indexer assignment rather than Add, so duplicate names from different
                        // subtrees replace each other instead of throwing.
                        valueTable[item.Key] = item.Value;
                    }
                }
            }
            return valueTable;
        } // TraverseXmlTree

        // the configured JobDataMapClass, a plain JobDataMap when unset
        private JobDataMap NewJobDataMap()
        {
            // Type.GetType with true throws if the name cannot be resolved, and the cast throws if
            // the type is not a JobDataMap; the type needs a public parameterless constructor.
            return strJobDataMapClass == null ? new JobDataMap() : (JobDataMap)Activator.CreateInstance(Type.GetType(strJobDataMapClass, true));
        }

        /// <summary>
        /// Returns one map per prepopdocument element found anywhere in the document, in document
        /// order, each linked to its element. With no such element, a single map covers the whole
        /// root element and has no OriginalXML.
        /// </summary>
        private JobDataMap[] FindPrepopValues(XmlDocument doc)
        {
            XmlNode firstNode = doc.FirstChild;
            // Skips the declaration, comments and processing instructions before the root element;
            // only the single-form branch uses it.
            while (firstNode.NodeType != XmlNodeType.Element)
            {
                firstNode = firstNode.NextSibling;
            }
            // We have multiple forms, traverse each
            XmlNodeList prepopDocs = doc.SelectNodes("//prepopdocument");
            if (prepopDocs.Count > 0)
            {
                JobDataMap[] prepopMaps = new JobDataMap[prepopDocs.Count];
                for (int i = 0; i < prepopDocs.Count; i++)
                {
                    JobDataMap jobMap = NewJobDataMap();
                    jobMap.OriginalXML = prepopDocs[i];
                    jobMap.PrepopValues = TraverseXmlTree(prepopDocs[i]);
                    prepopMaps[i] = jobMap;
                }
                return prepopMaps;
            }
            else
            {
                JobDataMap jobMap = NewJobDataMap();
                jobMap.PrepopValues = TraverseXmlTree(firstNode);
                return new JobDataMap[] { jobMap };
            }
        } // FindPrepopValues(doc)

        /// <summary>
        /// Each Widget in the settings namespace either updates the form widget with the same name
        /// or is added as a new one; without a layout element nothing is merged.
        /// </summary>
        private void MergeWidgets(FormConfig fc, XmlDocument prepopXML)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(prepopXML.NameTable);
            nsmgr.AddNamespace("settings", VELRIMEX_NAMESPACE);

            // <settings:layout>
            XmlNode lantariaLayout = prepopXML.SelectSingleNode("//settings:layout", nsmgr);

            // is merging widgets (or other things) allowed?
            if (lantariaLayout == null)
            {
                return;
            }

            // list all new form widgets
            XmlNodeList newWidgetNodes = lantariaLayout.SelectNodes("//settings:Widget", nsmgr);
            // The leading // searches the whole document, not only the layout element; the layout
            // only decides whether the search runs. The same holds for the Background and Pages
            // queries below.
            for (int i = 0; i < newWidgetNodes.Count; i++)
            {
                XmlNode widgetNode = newWidgetNodes[i];

                // A widget without a name cannot be matched or added, so the exception propagates
                // out of Process.
                if (widgetNode.Attributes.GetNamedItem("name") == null)
                {
                    throw new Exception("Missing required widget attribute 'name'");
                }

                string name = widgetNode.Attributes["name"].Value;
                FormWidget existingWidget = fc.GetWidget(name);

                // widget already in form, merge
                if (existingWidget != null)
                {
                    logger.Debug("PsGenPreProcessor::MergeWidgets(), merging existing widget " + name);

                    // A type may be given only for new widgets; giving one on a merge throws.
                    if (widgetNode.Attributes.GetNamedItem("type") != null)
                    {
                        throw new Exception("Specifying widget type when merging widget is not allowed, widget: " + name);
                    }

                    existingWidget.Merge(widgetNode);
                    continue;
                }

                // new widget, add it
                FormWidget fw = new FormWidget(widgetNode);
                logger.Debug("PsGenPreProcessor::MergeWidgets(), adding new widget " + fw.Name);
                fc.AddWidget(fw);
            }

        } // MergeWidgets

        /// <summary>
        /// Builds the per-page background file list. Starting from the job's BackgroundEpsFiles,
        /// each Background element replaces one page with a file taken from a referenced path or
        /// from Base64 text. That file is optionally gunzipped and, for PDF input, converted to
        /// EPS. The list is written back only when every page has a file.
        /// </summary>
        private void ReplaceBackgrounds(XmlDocument prepopXML, ProcessingJob job)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(prepopXML.NameTable);
            nsmgr.AddNamespace("settings", VELRIMEX_NAMESPACE);

            // <settings:layout>
            XmlNode lantariaLayout = prepopXML.SelectSingleNode("//settings:layout", nsmgr);

            // is adding backgrounds allowed?
            if (lantariaLayout == null)
            {
                return;
            }

            XmlNodeList newBackgroundNodes = lantariaLayout.SelectNodes("//settings:Background", nsmgr);

            string[] originalBackgrounds = job.GetStringArrayProperty("BackgroundEpsFiles");
            // The list length follows the NumPages property when set, e.g. 2 existing files and
            // NumPages 3 give a third slot that a Background element must fill. If NumPages is
            // smaller than the existing list, Array.Copy throws ArgumentException.
            int numPages = originalBackgrounds.Length;
            if (job.HasProperty("NumPages"))
            {
                numPages = job.GetIntProperty("NumPages");
            }

            // extend list if background pages were added (applies to auto-populated eps files)
            string[] backgroundEpsFiles = new string[numPages];
            Array.Copy(originalBackgrounds, backgroundEpsFiles, originalBackgrounds.Length);

            ArrayList filesToDelete = new ArrayList();

            for (int i = 0; i < newBackgroundNodes.Count; i++)
            {
                XmlNode backgroundNode = newBackgroundNodes[i];
                // The page attribute is 1-based and parsed as Int16; page 0, a negative page or
                // one beyond the list throws IndexOutOfRangeException when stored below.
                int page = Int16.Parse(backgroundNode.Attributes["page"].Value);

                // write raw background to file, decompress if needed
                string compressedFile = tempFileService.AllocateFile(job.JobId, job.ConfigName, "-compressed.eps");
                string backgroundFile = tempFileService.AllocateFile(job.JobId, job.ConfigName, "-background.eps");
                bool isRefBackground = false;

                // reference to existing background file
                if (backgroundNode.Attributes.GetNamedItem("ref") != null)
                {
                    string refFile = backgroundNode.Attributes["ref"].Value;
                    if (!File.Exists(refFile))
                    {
                        throw new FileNotFoundException("Referenced background file does not exist", refFile);
                    }

                    bool deleteRef = false;
                    if (backgroundNode.Attributes.GetNamedItem("deleteRef") != null)
                    {
                        // "TRUE" or "True" also count, since the value is lowercased before
                        // comparing.
                        deleteRef = backgroundNode.Attributes["deleteRef"].Value.ToLower() == "true";
                    }

                    if (deleteRef)
                    {
                        // Deletion is deferred to the end, so an exception for a later page leaves
                        // the referenced file in place.
                        filesToDelete.Add(refFile);
                    }

                    File.Copy(refFile, compressedFile);
                    isRefBackground = true;

                    logger.Debug("PsGenPreProcessor::ReplaceBackgrounds(), using referenced background file '" + refFile + "'");
                }
                // encoded background file
                else
                {
                    // Without a ref attribute, the element's first child must hold Base64 text;
                    // otherwise Convert.FromBase64String throws FormatException.
                    string value = backgroundNode.FirstChild.Value;
                    // decode
                    File.WriteAllBytes(compressedFile, Convert.FromBase64String(value));
                }


                // decompress (if needed)
                string originalFile = tempFileService.AllocateFile(job.JobId, job.ConfigName, "-decompressed.eps");

                string compression = "none";
                if (backgroundNode.Attributes.GetNamedItem("compression") != null)
                {
                    compression = backgroundNode.Attributes["compression"].Value;
                }

                switch (compression)
                {
                    case "application/x-gzip":
                        logger.Debug("PsGenPreProcessor::ReplaceBackgrounds(), decompressing background file");
                        ZipUtils.GZipExtractFile(compressedFile, originalFile);
                        break;
                    case "none":
                        // Uncompressed data is used in place, leaving the allocated decompressed
                        // path unused.
                        originalFile = compressedFile;
                        break;
                    default:
                        throw new Exception("Unrecognized compression: '" + compression + "'");
                }

                // convert raw background (if needed)
                string type = "application/postscript"; // default is eps
                if (backgroundNode.Attributes.GetNamedItem("type") != null)
                {
                    type = backgroundNode.Attributes["type"].Value;
                }

                switch (type)
                {
                    case "application/pdf":
                        {
                            // refPage selects the page of the PDF to extract and is 1 when absent;
                            // it is separate from the form page the result replaces.
                            int pageRef = 1;
                            if (backgroundNode.Attributes.GetNamedItem("refPage") != null)
                            {
                                pageRef = Int32.Parse(backgroundNode.Attributes["refPage"].Value);
                            }

                            logger.Debug("PsGenPreProcessor::ReplaceBackgrounds(), extracting page " + pageRef + " from background PDF and converting to EPS");

                            // extract page from pdf and convert to eps
                            PdfUtils.PdfToPS(originalFile, backgroundFile, pageRef);
                        }
                        break;
                    // EPS and PostScript are used as they are, so the allocated background path is
                    // left unused.
                    case "application/eps":
                    case "application/postscript":
                        // no conversion needed, done ...
                        backgroundFile = originalFile;
                        break;
                    default:
                        throw new Exception("Unsupported background format: '" + type + "'");
                }


                // store as attachement if reference background
                if (isRefBackground)
                {
                    // Referenced backgrounds are also stored as job attachments under
                    // "background.<page>.ps", e.g. background.2.ps for page 2.
                    job.Attachments["background." + page + ".ps"] = backgroundFile;
                }

                // save for later when merging
                logger.Debug("PsGenPreprocessor::ReplaceBackgrounds(), replacing background on page " + page);
                backgroundEpsFiles[page - 1] = backgroundFile;
            }

            // check if any pages doesn't have a backgrounds...
            for (int i = 0; i < backgroundEpsFiles.Length; i++)
            {
                // Example: with 3 pages and files only for pages 1 and 3, this throws "Page 2 does
                // not have a background image".
                if (backgroundEpsFiles[i] == null)
                {
                    throw new Exception("Page " + (i + 1) + " does not have a background image");
                }
            }


            // Reached only when every page has a file, so this method never leaves the job
            // property partly updated.
            job.SetStringArrayProperty("BackgroundEpsFiles", backgroundEpsFiles);
            // Runs only after the list is saved; a failed deletion is logged as a warning per file
            // and does not fail the job.
            DeleteReferencedFiles(filesToDelete);
        } // ReplaceBackgrounds

        private void DeleteReferencedFiles(ArrayList filesToDelete)
        {
            foreach (string file in filesToDelete)
            {
                try
                {
                    logger.Debug("Deleting referenced background file '" + file + "'");
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    logger.Warn("Failed deleting referenced background file '" + file + "'", e);
                }
            }
        }

        /// <summary>
        /// Returns the Pages count from the settings layout, or 0 when the layout or the Pages
        /// element is missing.
        /// </summary>
        private int ParseNumPages(XmlDocument prepopXML)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(prepopXML.NameTable);
            nsmgr.AddNamespace("settings", VELRIMEX_NAMESPACE);

            // <settings:layout>
            XmlNode lantariaLayout = prepopXML.SelectSingleNode("//settings:layout", nsmgr);

            // is number of pages defined in doc?
            if (lantariaLayout == null)
            {
                return 0;
            }

            // number of pages
            XmlNode numPages = lantariaLayout.SelectSingleNode("//settings:Pages", nsmgr);

            if (numPages == null)
            {
                return 0;
            }

            // Int16.Parse throws FormatException on non-numeric text and OverflowException above
            // 32767; Process catches neither.
            return Int16.Parse(numPages.InnerText);
        } // ParseNumPages

    } // PsGenPreProcessor
} // namespace
