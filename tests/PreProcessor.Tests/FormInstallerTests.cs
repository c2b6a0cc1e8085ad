using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Remote;
using Xunit;

namespace PreProcessor.Tests
{
	/// <summary>
	/// The service (from a copy of build/) against the registry stand-in stubs/registry/registry.py serving a forms folder of its own.
	/// Its forms allow no retry, so a job stopped at the licence gate ends in jobs/failed and no later download's restart runs it
	/// again: under Mono a registry request that a download's shutdown interrupts keeps its connection, and after two such the
	/// service's requests to the registry wait until they time out.
	/// </summary>
	public class StandInRegistryService : ServiceProcess
	{
		private static RegistryStandIn registry;

		public StandInRegistryService() : base((registry = new RegistryStandIn()).Url)
		{
			Edit("default.xml", "<entry key=\"MaxRetries\" value=\"3\" />", "<entry key=\"MaxRetries\" value=\"0\" />");
		}

		/// <summary>How many jobs of the sample form have ended in jobs/failed.</summary>
		public int Failed() => Directory.GetFiles(Path.Combine(Dir, "jobs", "failed"), "*_sample.pji").Length;

		public static string Forms => registry.Folder;

		/// <summary>Puts the stand-in's sample form into the registry's forms folder as the given version.</summary>
		public void Publish(int version)
		{
			string sample = DirectorHome.Stubs("registry", "forms", "sample-1.xml");
			File.Copy(sample, Path.Combine(Forms, "sample-" + version + ".xml"), true);
		}

		public void Unpublish()
		{
			foreach (string file in Directory.GetFiles(Forms, "*.xml")) File.Delete(file);
		}

		public override void Dispose()
		{
			base.Dispose();
			registry.Dispose();
		}
	}

	public class FormInstallerTests : IClassFixture<StandInRegistryService>
	{
		private readonly StandInRegistryService service;
		private readonly string appConfig;

		public FormInstallerTests(StandInRegistryService service)
		{
			this.service = service;
			appConfig = Path.Combine(service.Dir, "appConfigs", "app_sample.xml");
			service.Unpublish();
		}

		[Fact]
		public void DownloadAppsInstallsTheRegistrysFormAndASecondFetchChangesNothing()
		{
			service.Publish(1);
			Assert.True(service.Transfer.DownloadApps(true).success);

			FormApp app = service.Apps().Single(a => a.Name == "sample");
			Assert.Equal("Sample order form", app.Description);
			Assert.Equal("1", app.Version);
			Assert.Equal(1, app.Pages);
			Assert.Equal("unique", app.PatternType);
			Assert.Equal("A4", app.PageSize);
			string home = Path.Combine(service.Dir, "apps", "sample");
			Assert.True(File.Exists(Path.Combine(home, "background.1.eps")));
			Assert.False(File.Exists(Path.Combine(home, "background.eps.tar")));
			string config = File.ReadAllText(appConfig);
			Assert.Contains("value=\"" + Path.Combine(home, "config.xml") + "\"", config);
			Assert.Contains("<property name=\"WatchedFolder\" value=\"" + Path.Combine(home, "inbox") + "\" />", config);
			Assert.Contains("id=\"app_sample\"", config);

			// the installed app's inbox takes jobs; the job has ended before the next download stops the director
			int failed = service.Failed();
			DirectorHome.DropInto(Path.Combine(home, "inbox"), "j.xml", "<root><customer>Ann</customer></root>");
			Assert.True(DirectorHome.WaitFor(() => service.Failed() > failed));

			DateTime written = File.GetLastWriteTimeUtc(appConfig);
			Assert.True(service.Transfer.DownloadApps(false).success);
			Assert.Equal(written, File.GetLastWriteTimeUtc(appConfig));
			Assert.Equal(config, File.ReadAllText(appConfig));
		}

		[Fact]
		public void AppsNoLongerListedAreRemovedAndDeletingApplicationsEmptiesBothFolders()
		{
			service.Publish(1);
			Assert.True(service.Transfer.DownloadApps(true).success);
			Assert.True(File.Exists(appConfig));

			service.Unpublish();
			Assert.True(service.Transfer.DownloadApps(false).success);
			Assert.False(File.Exists(appConfig));
			Assert.DoesNotContain(service.Apps(), a => a.Name == "sample");

			Assert.True(service.Transfer.DownloadApps(true).success);
			Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(service.Dir, "appConfigs")));
			Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(service.Dir, "apps")));
		}

		[Fact]
		public void AllocationAnsweredOutdatedInstallsTheNewerVersionAndRetriesTheJobWithIt()
		{
			service.Publish(1);
			Assert.True(service.Transfer.DownloadApps(true).success);
			service.Publish(2);
			int failed = service.Failed();

			string inbox = Path.Combine(service.Dir, "apps", "sample", "inbox");
			DirectorHome.DropInto(inbox, "k.xml", "<root><customer>Bo</customer></root>");

			string allocations = Path.Combine(StandInRegistryService.Forms, "data", "allocations");
			Assert.True(SpinWait.SpinUntil(() => File.Exists(allocations) && File.ReadAllText(allocations).Contains("\"sample\""), 15000));
			Assert.Contains("<entry key=\"Version\" value=\"2\" />", File.ReadAllText(appConfig));
			Assert.Equal("2", service.Apps().Single(a => a.Name == "sample").Version);
			Assert.True(DirectorHome.WaitFor(() => service.Failed() > failed));
		}
	}
}
