/*
 * Installs form applications from a registry onto disk and writes one XML object config per
 * application. FetchApplications lists app ids from the registry, deletes the app_<id>.xml of
 * installed apps no longer listed, and then calls FetchApplication for each id. FetchApplication
 * reads the installed version from that file and asks the registry for a package. When a package
 * comes back, InstallBase64Form unpacks its files into <home>/<appId>, and CreateBasicConfig fills
 * the default.xml template with paths, version and form settings. Registry, Logger and both
 * directory properties must be set before any of these calls, because none of them checks for
 * null.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Lantaria.Pod.PreProcessor;
using log4net;

namespace Lantaria.Pod.PreProcessor
{
	class FormInstaller
	{
		const int A4_HEIGHT = 990;
		const int A4_WIDTH = 700;

		// home directory for a;; app configs
		private string defaultAppHomeDir;

		// directory for application configs
		private string appConfigDir;

		private ILog logger;

		private PatternManagerRegistryImpl registry;

		public string DefaultAppHomeDirectory
		{
			set
			{
				defaultAppHomeDir = value;
			}
			get
			{
				return defaultAppHomeDir;
			}
		}

		public string AppConfigDirectory
		{
			set
			{
				appConfigDir = value;
			}
			get
			{
				return appConfigDir;
			}
		}

		public ILog Logger
		{
			set
			{
				logger = value;
			}
		}

		public PatternManagerRegistryImpl Registry
		{
			set
			{
				registry = value;
			}
			get
			{
				return registry;
			}
		}

		/**
	 * Generate form configs for each form
	 */
		public void InstallBase64Form(string appId, Hashtable appData, string defaultConfig)
		{
			// Package layout: "filedata" holds the UTF-8 bytes of an XML manifest, and "version"
			// and "modified" are strings. A value of another type throws InvalidCastException.
			byte[] data = (byte[])appData["filedata"];
			string version = (string)appData["version"];
			string lastModified = (string)appData["modified"];

			// An existing package directory is reused, so files from an earlier install stay
			// unless the manifest overwrites them.
			string formConfigDirectory = DefaultAppHomeDirectory + Path.DirectorySeparatorChar + appId;
			// create direcotry for this app config
			if (!Directory.Exists(formConfigDirectory))
			{
				Directory.CreateDirectory(formConfigDirectory);
			}
			else
			{
				logger.Debug("Directory already exists! (" + formConfigDirectory + "). Did not create directory. Contents will be overwritten");
			}

			// create directory for all the app's folders
			if (!Directory.Exists(appConfigDir))
			{
				Directory.CreateDirectory(appConfigDir);
			}

			string s = new UTF8Encoding().GetString(data);
			XmlDocument xml = new XmlDocument();
			// With no resolver, the DTDs and external entities the manifest refers to are not
			// fetched while it loads.
			xml.XmlResolver = null;
			xml.LoadXml(s);

			// Every File element anywhere in the manifest is written out. A File without a name
			// attribute throws NullReferenceException, and a File with empty text is skipped.
			foreach (XmlNode file in xml.SelectNodes("//File"))
			{
				string fileName = file.Attributes["name"].Value;
				string fileData = file.InnerText;
				if (fileData != null && fileData != "")
				{
					// A name that resolves outside the package directory throws here and aborts
					// the whole install. Files saved before it stay on disk.
					SaveBase64(fileData, ResolveInsideDirectory(formConfigDirectory, fileName));
				}
			}
			// config.xml must come from the manifest or an earlier install. It is read before the
			// background archive is unpacked.
			FormConfig fc = new FormConfig(formConfigDirectory + Path.DirectorySeparatorChar + "config.xml");
			string outputPath = formConfigDirectory + Path.DirectorySeparatorChar + "background.eps.tar";
			// background.eps.tar.gz is decompressed to a .tar, the tar is unpacked into the
			// package directory, and then only the intermediate .tar is deleted. This should yield
			// the background.<n>.eps files that the config lists.
			ZipUtils.GZipExtractFile(formConfigDirectory + Path.DirectorySeparatorChar + "background.eps.tar.gz", outputPath);
			ZipUtils.TarExtractFile(outputPath, formConfigDirectory);
			File.Delete(outputPath);

			// The app config is written last. If any earlier step throws, app_<id>.xml keeps its
			// old Version, so the next fetch asks for the package again.
			CreateBasicConfig(appId, version, lastModified, defaultConfig, appConfigDir, formConfigDirectory, fc);
		}

		/// <summary>
		/// Every SelectSingleNode below must find its node in the template, or the cast result is
		/// null and SetAttribute throws NullReferenceException.
		/// </summary>
		private void CreateBasicConfig(string appId, string appVersion, string appLastModified, string defaultConfig, string appConfigDirectory, string formConfigDirectory, FormConfig formConfig)
		{
			string appDirFullPath = Path.GetFullPath(formConfigDirectory);
			string description = formConfig.Description;
			int pages = formConfig.Pages;

			XmlDocument doc = new XmlDocument();
			doc.Load(defaultConfig);

			// The template's elements are in this namespace, so XPath can only match them through
			// a bound prefix.
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			string ns = "http://www.springframework.net";
			nsmgr.AddNamespace("mh", ns);

			XmlElement descriptionElement = (XmlElement)doc.SelectSingleNode("//mh:property[@name='Description']", nsmgr);
			descriptionElement.SetAttribute("value", description);

			XmlElement objectIdElement = (XmlElement)doc.SelectSingleNode("//mh:object[@id='default']", nsmgr);
			// The template object "default" is renamed to app_<appId>, so configs of different
			// apps do not share an object id.
			objectIdElement.SetAttribute("id", "app_" + appId);

			// GetAppVersion later reads the Version entry appended here back from this dictionary.
			XmlElement localConfigProperties = (XmlElement)doc.SelectSingleNode("//mh:property[@name='Properties']/mh:dictionary", nsmgr);
			XmlElement versionEntry = doc.CreateElement("entry", ns);
			versionEntry.SetAttribute("key", "Version");
			versionEntry.SetAttribute("value", appVersion);
			XmlElement modifiedEntry = doc.CreateElement("entry", ns);
			modifiedEntry.SetAttribute("key", "Modified");
			modifiedEntry.SetAttribute("value", appLastModified);
			localConfigProperties.AppendChild(versionEntry);
			localConfigProperties.AppendChild(modifiedEntry);

			XmlElement patternTypeEntry = doc.CreateElement("entry", ns);
			patternTypeEntry.SetAttribute("key", "PatternType");
			// Only Copied maps to "copied". Every other pattern type is written as "unique".
			patternTypeEntry.SetAttribute("value", (formConfig.PatternType == ProcessingConfig.PatternType.Copied) ? "copied" : "unique");
			localConfigProperties.AppendChild(patternTypeEntry);

			XmlElement formWidthEntry = doc.CreateElement("entry", ns);
			formWidthEntry.SetAttribute("key", "FormWidth");
			// The invariant culture keeps '.' as the decimal separator whatever the machine's
			// locale is.
			formWidthEntry.SetAttribute("value", formConfig.Width.ToString(CultureInfo.InvariantCulture));
			localConfigProperties.AppendChild(formWidthEntry);

			XmlElement formHeightEntry = doc.CreateElement("entry", ns);
			formHeightEntry.SetAttribute("key", "FormHeight");
			formHeightEntry.SetAttribute("value", formConfig.Height.ToString(CultureInfo.InvariantCulture));
			localConfigProperties.AppendChild(formHeightEntry);

			// set resource directory string
			XmlElement appIdProperty = (XmlElement)doc.SelectSingleNode("//mh:property[@name='Name']", nsmgr);
			appIdProperty.SetAttribute("value", appId);
			XmlElement resourceDirectory = (XmlElement)doc.SelectSingleNode("//mh:entry[@key='LicenseFolder']", nsmgr);
			resourceDirectory.SetAttribute("value", appDirFullPath);

			// set eps file location
			XmlElement epsFilesProperty = (XmlElement)doc.SelectSingleNode("//mh:entry[@key='BackgroundEpsFiles']", nsmgr);
			// For example, pages = 3 and directory /apps/42 give
			// "/apps/42/background.1.eps|/apps/42/background.2.eps|/apps/42/background.3.eps".
			// With pages = 0 the value is an empty string.
			string[] epsFiles = new string[pages];
			for (int i = 1; i <= pages; i++)
			{
				epsFiles[i - 1] = appDirFullPath + Path.DirectorySeparatorChar + "background." + i + ".eps";
			}
			epsFilesProperty.SetAttribute("value", String.Join("|", epsFiles));

			// set form config file location
			XmlElement formConfigProperty = (XmlElement)doc.SelectSingleNode("//mh:entry[@key='FormConfigFile']", nsmgr);
			formConfigProperty.SetAttribute("value", appDirFullPath + Path.DirectorySeparatorChar + "config.xml");

			XmlElement applicationDirectory = (XmlElement)doc.SelectSingleNode("//mh:entry[@key='ApplicationDirectory']", nsmgr);
			applicationDirectory.SetAttribute("value", appDirFullPath);

			// set watched folder location
			string formInbox = appDirFullPath + Path.DirectorySeparatorChar + "inbox";
			XmlElement watchedFolderProperty = (XmlElement)doc.SelectSingleNode("//mh:property[@name='WatchedFolder']", nsmgr);
			watchedFolderProperty.SetAttribute("value", formInbox);

			// For prepopulated forms, overlay generation is switched on and two forwarding
			// processors are appended after the template's existing processors: the zip generator
			// first, then the exporter.
			if (formConfig.Prepopulation)
			{
				XmlElement generateOverlayEntry = (XmlElement)doc.SelectSingleNode("//mh:entry[@key='GenerateOverlay']", nsmgr);
				generateOverlayEntry.SetAttribute("value", "true");

				XmlElement processors = (XmlElement)doc.SelectSingleNode("//mh:property[@name='Processors']/mh:list", nsmgr);
				XmlElement zipGenerator = doc.CreateElement("object", ns);
				zipGenerator.SetAttribute("type", "Lantaria.Pod.PreProcessor.ForwardingProcessor, PreProcessor");
				// The parent attribute makes each new object inherit from the template object
				// "loggable", so the template must define it.
				zipGenerator.SetAttribute("parent", "loggable");
				XmlElement zipIdProperty = doc.CreateElement("property", ns);
				zipIdProperty.SetAttribute("name", "Id");
				zipIdProperty.SetAttribute("value", "zipGenerator");
				XmlElement zipMappingProperty = doc.CreateElement("property", ns);
				zipMappingProperty.SetAttribute("name", "PropertyMapping");
				zipMappingProperty.SetAttribute("value", "OverlayPsFile:FilesToZip|JobDataFile:FilesToZip|overlay.tar:ZipFileNames|prepop.xml:ZipFileNames");
				XmlElement zipProcessorProperty = doc.CreateElement("property", ns);
				zipProcessorProperty.SetAttribute("name", "Processor");
				zipProcessorProperty.SetAttribute("ref", "zipFileGenerator");
				zipGenerator.AppendChild(zipIdProperty);
				zipGenerator.AppendChild(zipMappingProperty);
				zipGenerator.AppendChild(zipProcessorProperty);



				XmlElement overlayExporter = doc.CreateElement("object", ns);
				overlayExporter.SetAttribute("type", "Lantaria.Pod.PreProcessor.ForwardingProcessor, PreProcessor");
				overlayExporter.SetAttribute("parent", "loggable");
				XmlElement exportIdProperty = doc.CreateElement("property", ns);
				exportIdProperty.SetAttribute("name", "Id");
				exportIdProperty.SetAttribute("value", "overlayExporter");
				XmlElement exportMappingProperty = doc.CreateElement("property", ns);
				exportMappingProperty.SetAttribute("name", "PropertyMapping");
				exportMappingProperty.SetAttribute("value", "ZippedFilePath:FileToForward");
				XmlElement exportProcessorProperty = doc.CreateElement("property", ns);
				exportProcessorProperty.SetAttribute("name", "Processor");
				exportProcessorProperty.SetAttribute("ref", "registryHttpExporter");
				overlayExporter.AppendChild(exportIdProperty);
				overlayExporter.AppendChild(exportMappingProperty);
				overlayExporter.AppendChild(exportProcessorProperty);

				processors.AppendChild(zipGenerator);
				processors.AppendChild(overlayExporter);

			}

			// The inbox is created only here, after the config has been built, so a template error
			// leaves no inbox behind.
			if (!Directory.Exists(formInbox)) Directory.CreateDirectory(formInbox);

			// Saving overwrites any earlier app_<appId>.xml, which is also the file GetFullPath
			// points to.
			doc.Save(appConfigDirectory + Path.DirectorySeparatorChar + "app_" + appId + ".xml");

		}

		/**
		 * Resolves a file name against a directory and makes sure the result stays inside it
		 */
		private static string ResolveInsideDirectory(string baseDirectory, string fileName)
		{
			string basePath = Path.GetFullPath(baseDirectory);
			// The trailing separator stops a sibling such as /apps/42x from passing the prefix
			// test against /apps/42.
			if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				basePath += Path.DirectorySeparatorChar;
			}
			// Combine returns an absolute fileName unchanged, and GetFullPath collapses "..". For
			// example, "../43/config.xml" under /apps/42/ becomes /apps/43/config.xml and fails
			// the check below.
			string fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
			if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
			{
				throw new Exception("File name outside of application directory: " + fileName);
			}
			return fullPath;
		}

		/**
		 * Save files included into the generated form from database
		 */
		private void SaveBase64(string data, string outputFileName)
		{
			// Invalid base64 throws FormatException. FileMode.Create truncates any existing file.
			byte[] barr = Convert.FromBase64String(data);
			FileStream fs = new FileStream(outputFileName, FileMode.Create, FileAccess.Write);
			BinaryWriter bw = new BinaryWriter(fs);
			bw.Write(barr);
			bw.Close();
			fs.Close();
		}

		public void updateFormConfig(string appId, ProcessingJob job)
		{
			// Re-reads config.xml from the installed package and attaches it to the job. It does
			// not check that the app is installed.
			string configPath = DefaultAppHomeDirectory + Path.DirectorySeparatorChar + appId + Path.DirectorySeparatorChar + "config.xml";
			FormConfig fc = new FormConfig(configPath);
			job.FormConfig = fc;
		}

		public void RemoveApplications()
		{
			// Deletes every file in the config directory, not only app_*.xml files. A missing
			// directory throws here, and that exception is not caught.
			string[] applications = Directory.GetFiles(appConfigDir);
			foreach (string file in applications)
			{
				logger.Debug("FormInstaller::RemoveApplications(), removing app " + file);
				try
				{
					File.Delete(file);
				}
				catch (Exception e)
				{
					logger.Error("FormInstaller:RemoveApplications, Unable to remove file " + file + ": " + e.Message);
				}
			}

			if (Directory.Exists(defaultAppHomeDir))
			{
				// Each package directory is deleted recursively. A failure is logged and the loop
				// moves on to the next directory.
				string[] appConfigs = Directory.GetDirectories(defaultAppHomeDir);

				foreach (string dir in appConfigs)
				{
					logger.Debug("FormInstaller::RemoveApplications(), removing application directory " + dir);
					try
					{
						Directory.Delete(dir, true);
					}
					catch (Exception e)
					{
						logger.Error("FormInstaller:RemoveApplications, Unable to remove directory " + dir + ": " + e.Message);
					}
				}
			}

		}

		private void DeleteApp(string id)
		{
			try
			{
				// Only the config file is removed. The package directory under the home directory
				// stays.
				string filePath = GetFullPath(id);
				if (File.Exists(filePath))
				{
					logger.Debug("FormInstaller::DeleteApp(), deleting app " + filePath);
					File.Delete(filePath);
				}
			}
			catch (Exception e)
			{
				logger.Error("FormInstaller::DeleteApp, failed to delete app " + id, e);
			}

		}

		private string GetFullPath(string appId)
		{
			return Path.GetFullPath(appConfigDir + Path.DirectorySeparatorChar + "app_" + appId + ".xml");
		}

		private string[] FilterApps(string[] apps, bool keepExisting)
		{
			List<string> filtered = new List<string>();
			List<string> toCompare = new List<string>(apps);

			foreach (string afile in Directory.GetFiles(appConfigDir))
			{
				// Example: "/cfg/app_42.xml" is cut before the last '.', giving "/cfg/app_42", and
				// then after the last '_', giving "42".
				string appId = afile.Substring(0, afile.LastIndexOf('.'));
				appId = appId.Substring(afile.LastIndexOf('_') + 1);

				// With keepExisting false, the result is the installed ids missing from apps,
				// which are the obsolete ones.
				if (toCompare.Contains(appId) == keepExisting)
				{
					filtered.Add(appId);
				}
			}

			return filtered.ToArray();
		}

		public int GetAppVersion(string appId)
		{
			XmlDocument doc = new XmlDocument();
			string appFile = GetFullPath(appId);

			int curVersion = 0;

			// A missing config counts as version 0, so the registry is asked for a full install.
			if (File.Exists(appFile))
			{
				doc.Load(appFile);
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				string ns = "http://www.springframework.net";
				nsmgr.AddNamespace("mh", ns);

				// A missing Version entry or a non-numeric value throws. This call sits outside
				// FetchApplication's try, so the exception reaches the caller.
				curVersion = int.Parse(((XmlElement)doc.SelectSingleNode(@"//mh:property[@name='Properties']/mh:dictionary/mh:entry[@key='Version']", nsmgr)).Attributes["value"].Value);
			}

			return curVersion;
		}

		public void FetchApplications()
		{
			// The registry list decides both what gets removed and what gets fetched.
			string[] apps = registry.ListApps();

			//Remove obsolete forms
			foreach (string remApp in FilterApps(apps, false))
			{
				DeleteApp(remApp);
			}

			this.FetchApplications(apps);
		}

		public void FetchApplications(string[] apps)
		{
			logger.Debug("FormInstaller::FetchApplications(), entering..");
			//Install/update switched on forms (or forms that do not have active mode)
			foreach (string app in apps)
			{
				// Blank or whitespace-only ids are skipped.
				if (app.Trim().Length > 0)
				{
					FetchApplication(app);
				}
			}
			logger.Info("FormInstaller::FetchApplications, all forms are now up to date");
		}

		public int FetchApplication(string appId)
		{
			int curVersion = GetAppVersion(appId);

			try
			{
				// The installed version is sent along. A null result leaves the install untouched
				// and returns the current version.
				Hashtable tempApp = registry.FetchApp(appId, curVersion);
				if (tempApp != null)
				{
					// default.xml is resolved against the process's working directory.
					InstallBase64Form(appId, tempApp, Path.GetFullPath("default.xml"));
					return int.Parse((string)tempApp["version"]);
				}
			}
			catch (Exception ex)
			{
				// Install failures are logged and the old version is returned, so one bad package
				// does not stop the other apps in FetchApplications.
				logger.Error("ProcessingConfigManager::FetchApplications, Unable to install application " + appId + ". Exception: " + ex);
			}

			return curVersion;
		}
	}
}
