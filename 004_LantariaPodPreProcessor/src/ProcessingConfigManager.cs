/*
 * Keeps the list of ProcessingConfig objects, loading each from a Spring XML file in
 * AppConfigDirectory combined with the common configuration file. StartUp must run first: it
 * builds the form installer from the common file, then loads every *.xml file.
 * UpdateProcessingConfig fetches one application through the installer and reloads its file. A
 * loaded config replaces any earlier one with the same Name.
 */
using System;
using System.Collections;
using System.IO;

namespace Lantaria.Pod.PreProcessor
{
	/// <summary>
	/// Summary description for ProcessingConfigManager.
	/// </summary>
	internal class ProcessingConfigManager
	{
		private IList configList;

		private string appConfigDir;
		private string commonConfigFile;
		private log4net.ILog logger;

		FormInstaller formInstaller;

		public string AppConfigDirectory
		{
			get { return appConfigDir; }
			set { appConfigDir = value; }
		}

		public string CommonConfigFile
		{
			get { return commonConfigFile; }
			set { commonConfigFile	= value;	}
		}

		public IList Configurations
		{
			get { return configList; }
			set { configList = value; }
		}

		public log4net.ILog Logger
		{
			get { return logger; }
			set { logger = value; }
		}

		public FormInstaller FormInstaller
		{
			get { return formInstaller; }
			set { formInstaller = value; }
		}

		public ProcessingConfigManager()
		{
			configList = new ArrayList();
		}

		public void StartUp()
		{
			Spring.Context.Support.XmlApplicationContext ctx = new Spring.Context.Support.XmlApplicationContext(new string[] { commonConfigFile });
			// This replaces whatever FormInstaller was injected through the property.
			formInstaller = (FormInstaller)ctx.GetObject("formInstaller");

			LoadProcessingConfigs();
		}

		public int UpdateProcessingConfig(string cfgName)
		{
			// The fetch status is returned as is. The file is reloaded afterwards whatever that
			// status is, and a load error is only logged.
			int status = formInstaller.FetchApplication(cfgName);

			// The Spring object id must match the file name, so the config for "orders" is read
			// from app_orders.xml as object "app_orders".
			FileInfo fi = new FileInfo(AppConfigDirectory + Path.DirectorySeparatorChar + "app_" + cfgName + ".xml");
			LoadProcessingConfig(fi);

			return status;
		}

		public ProcessingConfig GetProcessingConfig(string cfgName)
		{
			for (int i = 0; i < configList.Count; i++)
			{
				ProcessingConfig pc = (ProcessingConfig)configList[i];
				// The match is exact and case-sensitive; null is returned when no config has that
				// name.
				if (pc.Name.Equals(cfgName))
				{
					return pc;
				}
			}
			return null;
		}

		public ProcessingConfig[] GetProcessingConfigs()
		{
			// Adapter wraps the IList so that ToArray can build a typed array. The result is a
			// snapshot, not a live view of the list.
			return (ProcessingConfig[])ArrayList.Adapter(configList).ToArray(typeof(ProcessingConfig));
		}

		private void LoadProcessingConfigs()
		{
			// Without a directory nothing is loaded, and GetProcessingConfig then returns null for
			// every name.
			if (appConfigDir == null)
			{
				logger.Debug("ProcessingConfigManager::LoadProcessingConfigs(), AppConfigDirectory was not set, not scanning for applications");
				return;
			}
			if (!Directory.Exists(AppConfigDirectory))
			{
				// The directory is created so that GetFiles below does not fail on a missing
				// directory.
				Directory.CreateDirectory(AppConfigDirectory);
			}

			DirectoryInfo dirInfo = new DirectoryInfo(AppConfigDirectory);
			FileInfo[] configFiles = dirInfo.GetFiles("*.xml");
			foreach (FileInfo f in configFiles)
			{
				LoadProcessingConfig(f);
			}
		}

		private void LoadProcessingConfig(FileInfo fi)
		{
			try
			{
				// Both files form one context, so the application file can use objects defined in
				// the common one.
				Spring.Context.Support.XmlApplicationContext ctx = new Spring.Context.Support.XmlApplicationContext(new String[] { commonConfigFile, fi.FullName });
				ProcessingConfig pc = (ProcessingConfig)ctx.GetObject(Path.GetFileNameWithoutExtension(fi.FullName));
				// Breaking right after Remove stops the enumeration from continuing over the
				// changed list.
				foreach (ProcessingConfig existing in configList)
				{
					if (existing.Name == pc.Name)
					{
						logger.Debug("ProcessingConfigManager::BuildApplicationList(), found config with same name in list, replacing " + pc.Name);
						configList.Remove(existing);
						break;
					}
				}
				configList.Add(pc);
			}
			catch (Exception e)
			{
				// A file that fails to load is skipped with the error logged. Configs already in
				// the list, including an older one with the same name, stay in place.
				logger.Error("ProcessingConfigManager::BuildApplicationList, Unable to initialize application in " + fi.FullName + ". Exception:" + e);
			}        
		}
	}
}
