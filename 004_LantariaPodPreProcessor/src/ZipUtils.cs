using System;
using System.Collections;
using System.IO;
using System.Diagnostics;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.GZip;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Compacts and extracts files using zip, gzip and tar formats
	/// </summary>
	class ZipUtils
	{
		/// <summary>
		/// Extracts the contents of a zip file
		/// </summary>
		/// <param name="inputFileName">Filename to extract</param>
		/// <param name="outputDirectory">Directory to extract zip files to</param>
		public static void ZipExtract(string inputFileName, string outputDirectory)
		{
			using (FileStream inputStream = new FileStream(inputFileName, FileMode.Open))
			{
				ZipExtract(inputStream, outputDirectory);
			}
		}
		public static void ZipExtract(Stream inputStream, string outputDirectory)
		{
			if( !Directory.Exists(outputDirectory) )
			{
				throw new FileNotFoundException(outputDirectory);
			}

			ZipInputStream zipIn = new ZipInputStream(inputStream);
			
			ZipEntry ze;
			string filename = string.Empty;

			string basePath = Path.GetFullPath(outputDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
						
			while( (ze = zipIn.GetNextEntry()) != null )
			{
				filename = ze.Name;

				string targetPath = Path.GetFullPath( outputDirectory + Path.DirectorySeparatorChar + filename );
				if( !targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) )
				{
					throw new IOException("Zip entry '" + filename + "' resolves outside the output directory");
				}

				FileStream streamWriter = File.Create( targetPath );
				int size = 2048;
				byte[] data = new byte[2048];
        
				while(true)
				{
					size = zipIn.Read(data, 0, data.Length);
					if (size <= 0)
						break;
            
					streamWriter.Write(data, 0, size);
				}
				streamWriter.Close();
			}
		}


		/// <summary>
		/// Method for zip compress single or many files
		/// </summary>
		/// <param name="inputFileNames">Array of files to compress</param>
		/// <param name="outputFileName">Output file name</param>
		public static void ZipCompressFile(string[] inputFileNames, string outputFileName)
		{
			Hashtable hash = new Hashtable();

			for(int i=0; i<inputFileNames.Length; i++)
			{
				hash.Add(inputFileNames[i], inputFileNames[i]);
			}

			ZipCompressFile(hash, outputFileName);
		}
    public static void ZipCompressFile(string inputFileName, string outputFileName)
    {
      ZipCompressFile(new string[] {inputFileName}, outputFileName);
    }
    public static void ZipCompressFile(Hashtable inputOutputFileNames, string zipFileName)
    {
      ZipOutputStream zipStream = new ZipOutputStream(new FileStream(zipFileName, FileMode.Create)); 
      
      foreach(string inputFileName in inputOutputFileNames.Keys)
      {
        string fileName = inputOutputFileNames[inputFileName].ToString();

        FileStream fileStream = new FileStream(inputFileName, FileMode.Open);
        byte[] buffer = new byte[fileStream.Length];
        fileStream.Read(buffer, 0, buffer.Length);

        ZipEntry ze = new ZipEntry(fileName);
        ze.CompressionMethod = CompressionMethod.Deflated;
          
        zipStream.PutNextEntry(ze);
        zipStream.Write(buffer, 0, buffer.Length);
      
        fileStream.Close();
        zipStream.CloseEntry();
      }
    
      zipStream.Finish();
      zipStream.Close();
    }

		/// <summary>
		/// Extracts a gzipped file into its original state.
		/// The output file is created (or overwritten) by the method.
		/// </summary>
		/// <param name="inputFileName">Gz zipped filename</param>
		/// <param name="outputFileName">File to extract to</param>
		public static void GZipExtractFile(string inputFileName, string outputFileName)
		{
			GZipInputStream zipStream = new GZipInputStream(File.OpenRead(inputFileName));

			FileStream fileStream = File.Create(outputFileName);

			int size = 2048;
			byte[] buffer = new byte[2048];

			while(true)
			{
				size = zipStream.Read(buffer, 0, size);
				if( size <= 0 )
				{
					break;
				}				     
				fileStream.Write(buffer, 0, size);
			}

			fileStream.Close();
			zipStream.Close();
		}

    public static byte[] GZipExtractBytes(byte[] gzippedData)
    {
      GZipInputStream zipStream = new GZipInputStream(new MemoryStream(gzippedData));
      MemoryStream uncompressedStream = new MemoryStream();

      int size = 2048;
      byte[] buffer = new byte[2048];

      while(true)
      {
        size = zipStream.Read(buffer, 0, size);
        if( size <= 0 )
        {
          break;
        }				     
        uncompressedStream.Write(buffer, 0, size);
      }

      uncompressedStream.Close();
      zipStream.Close();

      return uncompressedStream.ToArray();
    }
		
		/// <summary>
		/// Method for tar extracting a file
		/// </summary>
		/// <param name="inputFileName">Tared filename</param>
		/// <param name="outputDirName">Directory to extract to</param>
		/// <returns>ArrayList of filenames extracted</returns>
		public static ArrayList TarExtractFile(string inputFileName, string outputDirName)
		{
			ArrayList extractedFiles = new ArrayList();

			FileStream fs = File.OpenRead(inputFileName);
      TarInputStream tis = new TarInputStream(fs);

    	TarArchive tarArchive = TarArchive.CreateInputTarArchive(fs);
			
			// Extract all tared entries
			tarArchive.ExtractContents(outputDirName);

			// Rewind the file to fetch entries for return
			fs.Position = 0;
			TarEntry tarEntry;
			while( (tarEntry = tis.GetNextEntry()) != null) 
			{
				Trace.WriteLine("filename: " + tarEntry.Name);
				extractedFiles.Add(tarEntry.Name);
			}

			tarArchive.Close();
			tis.Close();
			fs.Close();

			return extractedFiles;
		}
		
		/// <summary>
		/// Method for creating tared files
		/// </summary>
		/// <param name="inputOutputFileNames">Files to tar</param>
		/// <param name="tarFileName">Output file name</param>
		public static void TarCompressFile(Hashtable inputOutputFileNames, string tarFileName)
		{			
			Stream outStream = new FileStream(tarFileName, FileMode.OpenOrCreate);

			TarArchive tarArchive = TarArchive.CreateOutputTarArchive(outStream);

			foreach(string fileName in inputOutputFileNames.Keys)
			{
				string entryName = inputOutputFileNames[fileName].ToString();			

				// Create a tar entry from each file name
				TarEntry tarEntry = TarEntry.CreateEntryFromFile(fileName);
				tarEntry.Name = entryName;

				// Add it to the tar archive
				tarArchive.WriteEntry(tarEntry, true);
			}

			// Finalize
			tarArchive.Close();
			outStream.Close();
		}

		/// <summary>
		/// Method for gzip compressing a file
		/// </summary>
		/// <param name="inputFileName">File to compress</param>
		/// <param name="gzipFilename">Output file name</param>
		public static void GzipCompressFile(string inputFileName, string gzipFilename)
		{
			// Create a gzip compressed stream
			Stream gzipStream = new GZipOutputStream( File.Create(gzipFilename) );

			// Open the input file
			FileStream inputFileStream = File.OpenRead(inputFileName);

			// Read in the contents into a buffer
			byte[] buffer = new byte[ inputFileStream.Length ];
			inputFileStream.Read( buffer, 0, (int)inputFileStream.Length );

			// Write the buffer into the gzip stream. This will compress the stream at the same time
			gzipStream.Write( buffer, 0, buffer.Length );

			// Close streams
			gzipStream.Close();
			inputFileStream.Close();
		}
	}
}
