using System;
using System.IO;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Service for allocating directories and files in a temp directory
	/// </summary>
	internal class TempFileService
	{
		private readonly object cntLockObj = new Object();

		// I was unable to find a pure helper class - using service instead
		private ILog logger;

		public ILog Logger
		{
			set { this.logger = value; }
		}

		private string strTmpDir;
		private int cnt = 0;

		public string TempDirectory
		{
			set
			{
				this.strTmpDir = value.EndsWith(Path.DirectorySeparatorChar.ToString()) ? value : value + Path.DirectorySeparatorChar;
				this.strTmpDir = new DirectoryInfo(strTmpDir).FullName;
				if (!Directory.Exists(strTmpDir))
				{
					Directory.CreateDirectory(strTmpDir);
				}
			}
		}

		public string AllocateFile(int jobId, string cfgName)
		{
			return AllocateFile(jobId, cfgName, ".tmp");
		} // AllocateFile

		public string AllocateFile(int jobId, string cfgName, string extension)
		{
			long tick = DateTime.Now.Ticks;
			string baseFilePath = CreateBaseFilePath(jobId, cfgName) + tick;
			string filePath;

			lock (cntLockObj)
			{
				cnt++;
				filePath = baseFilePath + cnt + extension;
			}
			return filePath;
		} // AllocateFile

		public string AllocateDir(int jobId, string cfgName)
		{
			string dirPath = AllocateFile(jobId, cfgName);
			Directory.CreateDirectory(dirPath);
			return dirPath;
		} // Alllocate directory

		private string CreateBaseFilePath(int jobId, string cfgName)
		{
			return strTmpDir + jobId + "_" + cfgName + "_";
		}

		public void DeleteTempFiles(int jobId, string cfgName)
		{
			string basePath = CreateBaseFilePath(jobId, cfgName);

			// Clean up directories
			string[] dirNames = Directory.GetDirectories(strTmpDir);
			foreach (string dirName in dirNames)
			{
				// only delete directories that start with the same jobId and cfgName (and then the allocation's ticks)
				if (dirName.StartsWith(basePath) && char.IsDigit(dirName[basePath.Length]))
				{
					try
					{
						Directory.Delete(dirName, true);
						if (Directory.Exists(dirName))
						{
							logger.Error("TempFileService::DeleteTempFiles, Delete failed: " + dirName);
						}
					}
					catch (Exception dex)
					{
						logger.Error("TempFileService::DeleteTempFiles, Exception when deleting file. Unable to delete file " + dirName + ": " + dex.Message );
					}
				}
			}

			// Clean up files
			string[] fileNames = Directory.GetFiles(strTmpDir);
			foreach (string fileName in fileNames)
			{
				// only delete files that start with the same jobId and cfgName (and then the allocation's ticks)
				if (fileName.StartsWith(basePath) && char.IsDigit(fileName[basePath.Length]))
				{
					try
					{
						File.Delete(fileName);
						if (File.Exists(fileName))
						{
							logger.Error("TempFileService::DeleteTempFiles, Delete failed: " + fileName);
						}
					}
					catch (Exception dex)
					{
						logger.Error("TempFileService::DeleteTempFiles, Exception when deleting: " + fileName, dex );
					}
				}
			}
		}

	}
}
