/*
 * Builds configuration documents around a fixed configurationInfo and parses them with
 * SolneniaConfiguration.Create. Tests check that changes made in memory survive ToString and
 * Update, and that an unknown element, a missing installedVersion and a duplicate subscription
 * name are refused with their messages.
 */
using System;
using System.IO;
using Solnenia.Services;
using Xunit;

namespace Solnenia.Tests
{
	public class SolneniaConfigurationTests
	{
		/// <summary>
		/// Declares each custom section as IgnoreSection so the document loads without section
		/// handlers.
		/// </summary>
		private const string Section = "<section name=\"{0}\" type=\"System.Configuration.IgnoreSection, System.Configuration, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a\" />";

		/// <summary>
		/// One service subscription, Reports, with autoUpdate off, one database, updater polling
		/// every 30 seconds, and a reports setting group whose folder is "out".
		/// </summary>
		private const string Info =
			"<configurationInfo>" +
			"<serviceSubscriptions><add name=\"Reports\" installedVersion=\"1.0.0.0\" port=\"8100\" autoUpdate=\"false\" /></serviceSubscriptions>" +
			"<databases><add name=\"main\" database=\"solnenia\" server=\"localhost\" /></databases>" +
			"<updaterConfiguration updateLocation=\"http://127.0.0.1:8000\" pollingType=\"Seconds\" pollingValue=\"30\" />" +
			"<settingGroups><settingGroup name=\"reports\"><items><add name=\"folder\" value=\"out\" /></items></settingGroup></settingGroups>" +
			"</configurationInfo>";

		private static string Document(string startup, string info)
		{
			// startup is placed as is before the solnenia element, so a test can leave out its
			// installedVersion.
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><configSections>" +
				string.Format(Section, "solnenia") + string.Format(Section, "solneniaStartup") + string.Format(Section, "solneniaService") +
				"</configSections>" + startup + "<solnenia>" + info + "</solnenia></configuration>";
		}

		[Fact]
		public void ChangesComeBackThroughToStringAndUpdate()
		{
			SolneniaConfiguration config = SolneniaConfiguration.Create(Document("<solneniaStartup installedVersion=\"1.0.0.0\" />", Info));
			Assert.Equal("localhost", config.Databases["main"].Server);
			SubscriptionSettings cleaner = new SubscriptionSettings();
			cleaner.Name = "Cleaner";
			cleaner.Port = 8101;
			// Adds a module subscription and changes a setting in memory; Create on ToString's
			// output must return both changes along with the parsed values.
			config.ModuleSubscriptions.Add(cleaner);
			config.SettingGroups["reports"].Items["folder"] = "archive";

			SolneniaConfiguration back = SolneniaConfiguration.Create(config.ToString());
			Assert.Equal("1.0.0.0", back.InstalledVersion);
			Assert.Equal(8101, back.ModuleSubscriptions["Cleaner"].Port);
			Assert.False(back.ServiceSubscriptions["Reports"].AutoUpdate);
			Assert.Equal("archive", back.SettingGroups["reports"].Items["folder"]);

			// Update writes Solnenia.exe.config in the base directory; the finally block deletes
			// it and calls Reset even if an assert fails.
			string file = Path.Combine(ServicesUtil.GetBaseDirectory(), "Solnenia.exe.config");
			try
			{
				back.Update();
				SolneniaConfiguration written = SolneniaConfiguration.Create(File.ReadAllText(file));
				Assert.Equal(8101, written.ModuleSubscriptions["Cleaner"].Port);
			}
			finally
			{
				File.Delete(file);
				SolneniaConfiguration.Reset();
			}
		}

		[Fact]
		public void UnknownElementIsMalformed()
		{
			string xml = Document("<solneniaStartup installedVersion=\"1.0.0.0\" />", "<configurationInfo><unknown /></configurationInfo>");
			Exception ex = Assert.ThrowsAny<Exception>(delegate { SolneniaConfiguration.Create(xml); });
			// Any exception type passes, as long as its message starts with "Configuration file
			// malformed".
			Assert.StartsWith("Configuration file malformed", ex.Message);
		}

		[Fact]
		public void InstalledVersionIsRequired()
		{
			Exception ex = Assert.Throws<Exception>(delegate { SolneniaConfiguration.Create(Document("<solneniaStartup />", Info)); });
			Assert.Equal("Expected attribute installedVersion", ex.Message);
		}

		[Fact]
		public void DuplicateSubscriptionIsRefused()
		{
			SolneniaConfiguration config = SolneniaConfiguration.Create(Document("<solneniaStartup installedVersion=\"1.0.0.0\" />", Info));
			SubscriptionSettings again = new SubscriptionSettings();
			again.Name = "Reports";
			// The name Reports is already in ServiceSubscriptions from Info, so the second Add
			// throws.
			Exception ex = Assert.Throws<Exception>(delegate { config.ServiceSubscriptions.Add(again); });
			Assert.Equal("Subscription name Reports already in collection", ex.Message);
		}
	}
}
