using System;
using System.IO;
using System.Web;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// FontBBoxPatcher ...
	/// </summary>
	internal class FontBBoxPatcher : IProcessor
	{
		#region Instance variables and properties
		// Logger instance
		private ILog logger;

		// Holds a reference to TempFileService
		private TempFileService tempFileService;

		/// <summary>
		/// Logger for this class
		/// </summary>
		public ILog Logger
		{
			set { logger = value; }
		}

		/// <summary>
		/// Sets the reference to this plugins temp/output file service
		/// </summary>
		public TempFileService TmpFileService
		{
			set { this.tempFileService = value; }
		}
		#endregion
		#region Public methods
		public void Process(ProcessingJob job)
		{
			logger.Debug("FontBBoxPatcher::Process(), Starting inserting patch for Acrobat 8 bug. jobId: " + job.JobId);

			string inFile = job.GetStringProperty("PdfToPatch");
			string outFile = tempFileService.AllocateFile(job.JobId, job.ConfigName);

			try 
			{
				// Do 
				//   /FontBBox[0 0 1 1]/FontBBox[0.23941 -0.15600 0.64758 0.76260]/Widths 256 0 R
				// -->
				//   /FontBBox[0 0 0.3 0.3]/FontBBox[0.23941 -0.15600 0.64758 0.76260]/Widths 256 0 R
				InsertPatch2(inFile, outFile);
				
				job.SetProperty("PatchedPdf", outFile);
				logger.Debug("FontBBoxPatcher::Process(), Done! jobId: " + job.JobId);
			} 
			catch (Exception e)
			{
				logger.Error("FontBBoxPatcher::Process, caught exception", e);
				job.Status = ProcessingJob.JobStatus.FAILURE;
			}
		}
		#endregion
		#region Private methods
		private int InsertPatch2 (string inFile, string outFile)
		{
			if (!File.Exists(inFile))
				throw new FileNotFoundException("File " + inFile + " does not exist!");
			logger.Debug("FontBBoxPatcher::InsertPatch2(), beginning to patch file " + inFile);

			// Create new output fil
			BinaryWriter outstream = new BinaryWriter(File.OpenWrite(outFile));
			BinaryReader instream = new BinaryReader(File.OpenRead(inFile));

			int ret = 0, patternIndex = 0;
			byte firstByte, nextByte;

			System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
			string searchPattern = "/FontBBox[0 0 1 1]/";		  // Pattern we search
			string patchPattern = "/FontBBox[0 0 0.3 0.3]/";    // Pattern we instert
			char[] searchChars = searchPattern.ToCharArray();
			byte[] patchBytes = encoding.GetBytes(patchPattern);
			int patternLength = searchPattern.Length;

			// Length of file
			long fileSize = instream.BaseStream.Length;

			// Are we still locked on?
			bool locked = true;
			
			// Track FontBBox bytes sequences
			MemoryStream memStream = new MemoryStream();

			// Read whole file
			while (instream.BaseStream.Position < fileSize)
			{
				// Reset lock status
				locked = true;

				// Read 1 byte
				firstByte = instream.ReadByte();

				if (firstByte != searchChars[0])  // First letter of search pattern
				{
					// Just copy this byte to output and continue
					outstream.Write(firstByte);
					continue;
				}

				// Seems like we are approcimate right - track this byte in memory
				memStream.WriteByte(firstByte);
				
				// - copy and check for equal
				for (patternIndex = 1; patternIndex < patternLength; patternIndex++)
				{
					// Check if EOF has been reach
					if (instream.BaseStream.Position + 1 > fileSize)
					{
						// Are we EOF?
						locked = false;
						break;					
					}

					// Read the byte
					nextByte = instream.ReadByte();

					// Track byte sequence
					memStream.WriteByte(nextByte);
                    					
					// Check if byte seems to follow the pattern
					if (nextByte != searchChars[patternIndex])
					{
						// No match and we're done on this search; the byte is read again, as it may begin the pattern
						locked = false;
						memStream.SetLength(memStream.Length - 1);
						instream.BaseStream.Position--;
						break;
					}
				}

				if (locked)
				{
					// copy new pattern
					logger.Debug("FontBBoxPatcher::InsertPatch2(), found FontBBox at position " + outstream.BaseStream.Position);
					outstream.Write(patchBytes);
					ret++;
				}
				else
				{
					// Write tracked FontBBox bytes sequence
					outstream.Write(memStream.ToArray());
				}
				// start over with new memory stream
				memStream = new MemoryStream();
			}
	
			memStream.Close();
			memStream.Dispose();  // seems like it make sense to dispose of streams we close

			// Done, close input/output streams...
			instream.Close();
			outstream.Close();
			
			// ...run away home...
			return ret;
		}

		private int InsertPatch(string inFile, string outFile)
		{
			if (!File.Exists(inFile))
				throw new FileNotFoundException("File " + inFile + " does not exist!");

			logger.Debug("FontBBoxPatcher::InsertPatch(), beginning to patch file " + inFile);

			// Naive variant of search algoritm - looking for the pattern '/FontBBox[0 0 1 1]/'
			int retval = 0;
			FileStream instream = new FileStream(inFile, FileMode.Open, FileAccess.ReadWrite);
			FileStream outstream = new FileStream(outFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
			byte[] buffer = ReadFully(instream);

			System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
			byte[] pattern1 = encoding.GetBytes("/FontBBox[0 0 1 1]/");
			byte[] pattern2 = encoding.GetBytes("/FontBBox[0 0 0.3 0.3]/");

			for (int i = 0; i < buffer.Length; i++)
			{
				bool found = false;

				for (int j = 0; j < pattern1.Length; j++)
				{
					if ((i + j >= buffer.Length) || (buffer[i + j] != pattern1[j]))
					{
						found = false;
						break;
					}
					else
					{
						found = true;
					}
				}

				if (found)
				{
					logger.Debug("FontBBoxPatcher::InsertPatch(), found FontBBox at position " + i);
					retval++;

					// Do replace,
					foreach (byte b in pattern2)
						outstream.WriteByte(b);

					// skip to the end of the patterns
					i += pattern1.Length - 1;

					found = false;
				}
				else
				{
					outstream.WriteByte(buffer[i]);
				}
				
			}

			instream.Close();
			outstream.Close();

			return retval;
		}

		private static byte[] ReadFully(Stream stream)
		{
			byte[] buffer = new byte[32768];
			using (MemoryStream ms = new MemoryStream())
			{
				while (true)
				{
					int read = stream.Read(buffer, 0, buffer.Length);
					if (read <= 0)
					{
						stream.Close();
						return ms.ToArray();
					}
					ms.Write(buffer, 0, read);
				}
			}
		}
		#endregion
	}
}
