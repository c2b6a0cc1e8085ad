/*
 * Writes an app configuration in a temp folder, points a ProcessingConfigManager at it and at the
 * common.xml beside the PreProcessor assembly, and checks after StartUp that the app is found by
 * its Name with its description, properties, provider and processor built. The app file refers to
 * the parent loggable and to fileSaver without defining them, so loading depends on the common
 * file being read together with the app file.
 */
using System;
using System.IO;
using Lantaria.Pod.PreProcessor;
using Xunit;

namespace PreProcessor.Tests
{
	public class ProcessingConfigManagerTests : IDisposable
	{
		/// <summary>
		/// The folder is unique per test instance, and Dispose deletes it with everything in it.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), "ppcfg" + Guid.NewGuid().ToString("N"));

		public ProcessingConfigManagerTests()
		{
			Directory.CreateDirectory(Path.Combine(dir, "appConfigs"));
			Directory.CreateDirectory(Path.Combine(dir, "inbox"));
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		[Fact]
		public void StartUpLoadsAnAppConfigurationThroughTheSpringContext()
		{
			string common = Path.Combine(Path.GetDirectoryName(typeof(ProcessingConfigManager).Assembly.Location), "common.xml");
			File.WriteAllText(Path.Combine(dir, "appConfigs", "app_x.xml"),
@"<objects xmlns='http://www.springframework.net'>
  <object id='app_x' type='Lantaria.Pod.PreProcessor.ProcessingConfig, PreProcessor' parent='loggable'>
    <property name='Name' value='x' />
    <property name='Description' value='Form X' />
    <property name='Properties'><dictionary><entry key='MaxRetries' value='2' /><entry key='DestinationFile' value='out.ps' /></dictionary></property>
    <property name='Providers'><list>
      <object type='Lantaria.Pod.PreProcessor.FsWatcherProcessingJobDataProvider, PreProcessor' parent='loggable'>
        <property name='WatchedFolder' value='" + Path.Combine(dir, "inbox") + @"' />
        <property name='WatchFilter' value='*.xml' />
      </object></list></property>
    <property name='Processors'><list>
      <object type='Lantaria.Pod.PreProcessor.ForwardingProcessor, PreProcessor' parent='loggable'>
        <property name='Id' value='psSaver' />
        <property name='Processor' ref='fileSaver' />
      </object></list></property>
  </object>
</objects>");
			ProcessingConfigManager manager = new ProcessingConfigManager();
			manager.Logger = log4net.LogManager.GetLogger("test");
			manager.CommonConfigFile = common;
			manager.AppConfigDirectory = Path.Combine(dir, "appConfigs");
			// Logger, CommonConfigFile and AppConfigDirectory are all set before StartUp reads
			// them.
			manager.StartUp();

			ProcessingConfig config = manager.GetProcessingConfig("x");
			Assert.NotNull(config);
			Assert.Equal("Form X", config.Description);
			// The lowercase key still finds MaxRetries, so a lookup does not depend on the case
			// written in the file.
			Assert.Equal("2", config.Properties["maxretries"]);
			Assert.Equal(Path.Combine(dir, "inbox"), ((FsWatcherProcessingJobDataProvider)config.Providers[0]).WatchedFolder);
			Assert.IsType<ForwardingProcessor>(config.Processors[0]);
			// StartUp also sets FormInstaller.
			Assert.NotNull(manager.FormInstaller);
		}
	}
}
