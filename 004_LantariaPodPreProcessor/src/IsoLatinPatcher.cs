/*
 * Patches a PostScript file in place so that its fonts use ISO Latin-1 encoding. Process takes the
 * font names from the job's FontList and hands them to InsertPatch. InsertPatch adds three
 * standard fonts and builds one re-encoding block per font. It inserts the blocks before the
 * %%EndProlog line and rewrites the whole file. Only a missing file or an I/O error marks the job
 * FAILURE; a file without the marker is left as it was.
 */
using System;
using System.IO;
using System.Collections;
using log4net;


namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Summary description for IsoLatinPatcher.
	/// </summary>
	internal class IsoLatinPatcher : IProcessor
	{
		private ILog logger;
		private TempFileService tempFileService;

		public IsoLatinPatcher()
		{
		}


		public ILog Logger
		{
			set { logger = value; }
		}

		public TempFileService TmpFileService 
		{
			set { tempFileService = value; }
		}


	
		public void Process(ProcessingJob job)
		{
			logger.Info("IsoLatinPatcher::Process, Starting inserting patch for Evmetix PaperSDK bug. jobId: " + job.JobId);

			string fileName  = job.GetStringProperty("FileToPatch");
			ArrayList fonts = (ArrayList) job.GetObjectProperty("FontList");

			// A job without a font list still gets the three default fonts added below.
			if (fonts == null)
				fonts = new ArrayList();

			if (this.InsertPatch(fileName, fonts) == -1)
			{
				job.Status = ProcessingJob.JobStatus.FAILURE;
				return;
			}
		
			logger.Info("IsoLatinPatcher::Process, End! jobId: " + job.JobId);

		}

		private int InsertPatch(String fileName)
		{
			return InsertPatch(fileName, new ArrayList());
		}

		private int InsertPatch(String fileName, ArrayList fonts)
		{
			if (!File.Exists(fileName))
			{
				logger.Error("IsoLatinPatcher::InsertPatch, file '" + fileName + "' does not exist!");
				return -1;
			}

			logger.Debug("IsoLatinPatcher::InsertPatch(), beginning to patch file " + fileName);
			
			


			// Each is added only when missing, so every font gets one block: [Helvetica, Symbol]
			// becomes [Helvetica, Symbol, Courier, Times-Roman].
			if (!fonts.Contains("Courier"))
				fonts.Add("Courier");

			if (!fonts.Contains("Times-Roman"))
				fonts.Add("Times-Roman");

			if (!fonts.Contains("Helvetica"))
				fonts.Add("Helvetica");

			// Creating the additional ps code which will be inserted to be beginning of the .ps

			string patch = "";


			// Each block looks up the font and copies its dictionary. It sets ISOLatin1Encoding
			// and removes the FID entry so that definefont accepts the copy. It then defines the
			// copy under the same name, so later uses of that name get the re-encoded font.
			foreach (String font in fonts)
			{
				patch += "\r\n" + 
					"\r\n" +
					"/" + font + " findfont" +"\r\n" +
					"0 dict copy begin " + "\r\n" +
					"/Encoding ISOLatin1Encoding def" + "\r\n" +
					"/" + font + " /FontName def" + "\r\n" +
					"currentdict end" + "\r\n" +
					"dup /FID undef" + "\r\n" +
					"/" + font + " exch definefont pop" + "\r\n" +
					"\r\n";
			}

			try
			{
				// ISO-Latin-1 keeps every byte of the file as it is
				System.Text.Encoding latin1 = System.Text.Encoding.GetEncoding("ISO-8859-1");
				string theFile;
				using (StreamReader input = new StreamReader(fileName, latin1))
				{
					theFile = input.ReadToEnd();
				}

				// The leading newline limits the match to a marker at the start of a line.
				string targetWord = "\n%%EndProlog";
		

				// The patch needs to be placed right before the %%EndProlog marker.
				int insertPos = theFile.IndexOf(targetWord);

				if (insertPos == -1)
				{
					logger.Debug("IsoLatinPatcher::InsertPatch(), %%EndProlog was not found in document. Returning.");
					return 0;
				}

				// insertPos is the index of that newline, so the patch, which begins with its own
				// line break, goes just before it; a match at index 0 leaves the file untouched.
				if (insertPos == 0)
				{
					logger.Debug("IsoLatinPatcher::InsertPatch(), file " + fileName + " is empty. Returning.");
					return 0;
				}
				
				logger.Debug("IsoLatinPatcher::InsertPatch(), found '%%EndProlog' at " + insertPos);


				// Now everything is set up, lets go ahead and patch!

				theFile = theFile.Insert(insertPos, patch);

				// Write the file.

				using (StreamWriter output = new StreamWriter(fileName, false, latin1))
				{
					// The file is overwritten in place, and nothing here looks for earlier blocks,
					// so every run adds another set.
					output.Write(theFile);
				}
			}
			catch (Exception e)
			{
				logger.Error("IsoLatinPatcher::InsertPatch, exception caught: " + e.Message);
				// -1 is the only result that Process treats as failure.
				return -1;
			}
			return 0;
		}

	}
}
