using System;
using System.IO;
using System.Xml;
using log4net;
using System.Collections;
namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Zips the prepop data, overlays and attachments of a job.
	/// </summary>
	class ZipEncoder : IProcessor
	{
		ILog logger;
		TempFileService tempFileService;

    /// <summary>
    /// Property for writing/reading the Temp. file service
    /// </summary>
    public TempFileService TmpFileService
    {
      set { tempFileService = value; }
    }
    /// <summary>
    /// Property for writing/reading the ILog logger instance
    /// </summary>
    public ILog Logger
    {
      set { logger = value; }
    }
    /// <summary>
    /// Implements the Process() interface function.
    /// </summary>
    public void Process(ProcessingJob job)
    {
      if(job.NumCopies == 1 && job.PrepopDocuments.Length != job.OverlayFiles.Count)
      {
        logger.Error("ZipEncoder::Process, Number of prepop files does not match number of overlay files");
        job.Status = ProcessingJob.JobStatus.FAILURE;
        return;
      }

      string[] zippedFilePaths = new string[job.OverlayFiles.Count];

      // one zip for each pattern's overlays: a copied pattern has one for all its copies
      for(int i=0 ; i<zippedFilePaths.Length ; i++)
      {
        int index = job.NumCopies > 1 ? 0 : i;
        JobDataMap prepop = job.PrepopDocuments[index];

        // Tar compress overlay files
        string tarredOverlayFilePath = TarCompressOverlayFile(job, job.PatternIds[index]);

        // Prepare compression
        Hashtable fileHash = new Hashtable();
        // Add a stripped version of the prepop data XML file (without the original data)
        fileHash.Add(GenerateStrippedPrepopFile(job, prepop), "prepop.xml");
        // Add the tarred overlay file to the compression hash
        fileHash.Add(tarredOverlayFilePath, "overlay.tar");

        // Compress original attachments as well
        // Attachment file names often are full paths (on windows), e.g.
        // X:\Scans\Batch_001\12345678.tif

        // To extract this tif file from the zip archive, we need to 'prettify' the original filename
        // So replace ':' with '_' and '\' with '_'
        foreach(DictionaryEntry entry in job.Attachments)
        {
          string attachmentFileName = ((string)entry.Key).Replace(':','_').Replace('\\','_');
          // OUTPUT: X__Scans_Batch_001_12345678.tif
          fileHash.Add(entry.Value, attachmentFileName);
        }

        // Compress!
        string resultFilePath = tempFileService.AllocateFile(job.JobId, job.ConfigName);

        logger.Debug("ZipEncoder::Process(), starting zipping to file " + resultFilePath);
        ZipUtils.ZipCompressFile(fileHash, resultFilePath);
        logger.Info("ZipEncoder::Process(), finished zipping to file " + resultFilePath);
        zippedFilePaths[i] = resultFilePath;
      }

      job.SetStringArrayProperty("ZippedFilePaths", zippedFilePaths);
    }

		
		/// <summary>
		/// Generates a stripped prepop XML file (i.e. removes the original data elements)
		/// </summary>
		private string GenerateStrippedPrepopFile(ProcessingJob job, JobDataMap jobdataMap)
		{
			// Allocate temp file			
			string resultFilePath = tempFileService.AllocateFile(job.JobId, job.ConfigName);

			// No stripping if only 1 prepop doc
			if(job.PrepopDocuments.Length == 1)
			{
				File.Copy(job.JobDataFile, resultFilePath);
				return resultFilePath;
			}

			// Load the prepop XML file, keep only the 'settings' element
			XmlDocument modifiedPrepopXmlFile = new XmlDocument();
			modifiedPrepopXmlFile.Load(job.JobDataFile);

			XmlNamespaceManager nsmgr = new XmlNamespaceManager(modifiedPrepopXmlFile.NameTable);
			nsmgr.AddNamespace("settingsNS", "http://www.velrimex.se/printprocessor");

			XmlNode settingsNode = modifiedPrepopXmlFile.SelectSingleNode("//settingsNS:settings", nsmgr);
			XmlDocument strippedPrepopXmlFile = new XmlDocument(modifiedPrepopXmlFile.NameTable);
			XmlNode root = strippedPrepopXmlFile.CreateElement("root");
			root.AppendChild( strippedPrepopXmlFile.ImportNode(settingsNode, true) );
			strippedPrepopXmlFile.AppendChild(root);

			// Add the prepop element (with original data) to the prepop XML file
			if(jobdataMap.OriginalXML != null)
			{
				foreach(XmlNode originalDataNode in jobdataMap.OriginalXML.ChildNodes)
				{
					root.AppendChild( strippedPrepopXmlFile.ImportNode(originalDataNode, true) );
				}
			}			
			
			strippedPrepopXmlFile.Save(resultFilePath);

			// Return the path of the resulting stripped prepop XML file
			return resultFilePath;
		}
		
		/// <summary>
		/// Tars the overlay files of a pattern into a temporary file and returns its path
		/// </summary>
		private string TarCompressOverlayFile(ProcessingJob job, string patternId)
		{
			// Get all overlay files for the selected pattern
			string[] overlayFiles = job.GetOverlayFiles(patternId);

			// Change all overlay files (that are numbered according to number of form filling times + the supplemental form)
			// into file names on the format overlay.1.eps, overlay.2.eps ...
			Hashtable newFileNames = new Hashtable(overlayFiles.Length);
			for(int i = 0 ; i < overlayFiles.Length ; i++)
			{
				newFileNames.Add(overlayFiles[i], "overlay." + (i+1) + ".eps");
			}

			// Allocate temp file
			string resultFilePath = tempFileService.AllocateFile(job.JobId, job.ConfigName, "-overlay.tar");

			// Tar compress and output the result (which equals the overlay data we want)
			ZipUtils.TarCompressFile(newFileNames, resultFilePath);

			return resultFilePath;
		}
	}
}
