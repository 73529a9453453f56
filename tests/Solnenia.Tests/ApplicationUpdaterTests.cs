/*
 * Runs the updater end to end. Each test gets its own random root: "app" holds Solnenia.exe, the
 * service host and their config, and "srv" holds the files that python's http.server serves on a
 * free loopback port. Serve writes the manifest into srv, and Run launches the program under mono
 * inside app, with PATH and SC_STUB_ROOT aimed at the stubs folder and root/sc. Tests then check
 * files under app, service state through "sc query" and the lock and binpath files under root/sc,
 * and the rewritten Solnenia.exe.config. Dispose kills the server, stops each service folder under
 * root/sc and deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Solnenia.Services;
using Solnenia.Update;
using Xunit;

/// <summary>
/// Runs Solnenia.exe from a folder of its own against a local HTTP server, with stubs/sc as the
/// service control manager: services TestA (A.exe) and TestB (B.exe), a Library module that the config subscribes
/// and a Root module.
/// </summary>
public class ApplicationUpdaterTests : IDisposable
{
	/// <summary>
	/// Declares a custom section as IgnoreSection, so System.Configuration accepts the document
	/// without a handler for it; {0} is the section name that Config fills in.
	/// </summary>
	private const string SECTION = "<section name='{0}' type='System.Configuration.IgnoreSection, System.Configuration, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a' />";
	/// <summary>
	/// A fresh random folder under the temp path. xUnit builds a new instance for each test, so no
	/// two tests share a tree.
	/// </summary>
	private string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	/// <summary>
	/// The folder holding the sc script. Run puts it first on PATH, so the program's sc calls
	/// resolve there.
	/// </summary>
	private string _stubs;
	/// <summary>
	/// The python HTTP server process, killed in Dispose.
	/// </summary>
	private Process _server;
	/// <summary>
	/// Standard output followed by standard error of the last Run; each call overwrites it.
	/// </summary>
	private string _output;
	/// <summary>
	/// Picked once per instance and used for both the server and the updateLocation written into
	/// the program's config.
	/// </summary>
	private int _port = FreePort();

	public ApplicationUpdaterTests()
	{
		string bin = AppDomain.CurrentDomain.BaseDirectory;
		_stubs = bin;
		// Climbs parent folders from bin until one holds stubs/sc. TrimEnd('/') matters because
		// GetDirectoryName of "a/b/" only drops the slash and returns "a/b".
		while (!File.Exists(Path.Combine(_stubs, "stubs/sc")))
			_stubs = Path.GetDirectoryName(_stubs.TrimEnd('/'));
		_stubs = Path.Combine(_stubs, "stubs");

		Directory.CreateDirectory(Path.Combine(_root, "srv"));
		Directory.CreateDirectory(Path.Combine(_root, "app"));
		// The program and the service host are copied into app, so the update works on a folder of
		// its own rather than on bin.
		File.Copy(Path.Combine(bin, "Solnenia.exe"), App("Solnenia.exe"));
		File.Copy(Path.Combine(bin, "Solnenia.Services.exe"), App("Solnenia.Services.exe"));
		foreach (string service in new string[] { "A", "B" })
		{
			// Each service executable is a copy of Solnenia.Services.exe. Its config names it
			// TestA or TestB, gives it two more free ports and declares no tasks.
			File.Copy(Path.Combine(bin, "Solnenia.Services.exe"), Srv(service + ".exe"));
			File.WriteAllText(Srv(service + ".exe.config"), Config("<solneniaService><ServiceConfiguration name='Test" + service + "' port='" + FreePort() + "' alternatePort='" + FreePort() + "'><tasks /></ServiceConfiguration></solneniaService>", ""));
		}
		// Payload files for the Shared, RootFiles and Extras entries that Serve's manifests list.
		File.WriteAllText(Srv("Shared.txt"), "library");
		File.WriteAllText(Srv("Root.txt"), "root");
		File.WriteAllText(Srv("Extras.txt"), "extras");

		File.WriteAllText(App("Solnenia.exe.config"), Config("", "<updaterConfiguration updateLocation='http://127.0.0.1:" + _port + "' /><moduleSubscriptions><add name='Shared' installedVersion='1.0.0.0' /></moduleSubscriptions>"));
		ProcessStartInfo server = new ProcessStartInfo("python3", "-m http.server " + _port + " --bind 127.0.0.1 --directory " + Path.Combine(_root, "srv"));
		server.UseShellExecute = false;
		server.RedirectStandardError = true;
		_server = Process.Start(server);
		// Waits for the server to accept connections: up to 50 failed attempts 100 ms apart, about
		// 5 seconds, before the assert fails with "no HTTP server".
		for (int i = 0; ; i++)
		{
			try
			{
				new TcpClient("127.0.0.1", _port).Close();
				break;
			}
			catch (SocketException)
			{
				Assert.True(i < 50, "no HTTP server");
				Thread.Sleep(100);
			}
		}
	}

	public void Dispose()
	{
		_server.Kill();
		// root/sc only exists once the sc script has created a service. Each subfolder is named
		// after a service and is stopped before the whole tree is deleted.
		if (Directory.Exists(Path.Combine(_root, "sc")))
		{
			foreach (string service in Directory.GetDirectories(Path.Combine(_root, "sc")))
				Run(Path.Combine(_stubs, "sc"), "stop " + Path.GetFileName(service));
		}
		Directory.Delete(_root, true);
	}

	[Fact]
	public void FirstRunInstallsPlacesStartsAndRecords()
	{
		Serve("1.0.0.1", "1.0.0.1", "");
		Assert.Equal(0, Run("mono", "Solnenia.exe"));

		Assert.True(File.Exists(App("1.0.0.1/A.exe")) && File.Exists(App("1.0.0.1/B.exe.config")));
		Assert.True(File.Exists(App("Library/Shared.txt")) && File.Exists(App("Root.txt")));
		Assert.Equal(0, Run(Path.Combine(_stubs, "sc"), "query TestA"));
		Assert.Contains("RUNNING", _output);
		string config = File.ReadAllText(App("Solnenia.exe.config"));
		Assert.Contains("installedVersion=\"1.0.0.1\"", config);
		Assert.Contains("<add name=\"TestB\" installedVersion=\"1.0.0.1\"", config);
		Assert.Contains("<add name=\"Level\" value=\"3\" defaultValue=\"3\" />", config);
		Assert.Matches("updateHash=\"-?[0-9]+\"", config);
	}

	[Fact]
	public void NothingNewIsUpToDateAndTheServicesRun()
	{
		Install();
		// TestA is stopped by hand. The run against the unchanged manifest reports "up to date"
		// and still leaves TestA running.
		Run(Path.Combine(_stubs, "sc"), "stop TestA");
		Assert.Equal(0, Run("mono", "Solnenia.exe"));
		Assert.Contains("up to date", _output);
		Run(Path.Combine(_stubs, "sc"), "query TestA");
		Assert.Contains("RUNNING", _output);
	}

	[Fact]
	public void NewVersionRestartsTheChangedServiceAndKeepsTheOthersFiles()
	{
		Install();
		// B's lock content is read before the update, so a changed value afterwards shows that
		// TestB was restarted.
		string pidB = File.ReadAllText(Path.Combine(_root, "sc/TestB/lock"));
		File.Delete(Srv("A.exe"));
		Serve("1.0.0.2", "1.0.0.2", "");
		Assert.Equal(0, Run("mono", "Solnenia.exe"));

		Assert.True(File.Exists(App("1.0.0.2/A.exe")) && File.Exists(App("1.0.0.2/B.exe")));
		Assert.NotEqual(pidB, File.ReadAllText(Path.Combine(_root, "sc/TestB/lock")));
		Assert.Equal(App("1.0.0.2/A.exe"), File.ReadAllText(Path.Combine(_root, "sc/TestA/binpath")));
		Assert.Contains("installedVersion=\"1.0.0.2\"", File.ReadAllText(App("Solnenia.exe.config")));
	}

	[Fact]
	public void ForceReinstallsEverything()
	{
		Install();
		// Files deleted from installed folders are not restored by a normal run at the same
		// version; /force puts them back.
		File.Delete(App("1.0.0.1/A.exe"));
		File.Delete(App("Library/Shared.txt"));
		Assert.Equal(0, Run("mono", "Solnenia.exe /force"));
		Assert.True(File.Exists(App("1.0.0.1/A.exe")) && File.Exists(App("Library/Shared.txt")));
	}

	[Fact]
	public void ANamedOptionalPackageIsSubscribedAndInstalled()
	{
		Install();
		// Adds an Optional module, Extras. Naming it on the command line both installs its file in
		// the version folder and adds a subscription to the config.
		Serve("1.0.0.1", "1.0.0.1", "<module name='Extras' version='1.0.0.1' type='Optional'><files><file name='Extras.txt' /></files></module>");
		Assert.Equal(0, Run("mono", "Solnenia.exe Extras"));
		Assert.True(File.Exists(App("1.0.0.1/Extras.txt")));
		Assert.Contains("<add name=\"Extras\"", File.ReadAllText(App("Solnenia.exe.config")));
	}

	[Fact]
	public void QueuedFilesAreMovedIntoPlaceOnTheNextRun()
	{
		Install();
		// Files under app/UpdateQueue, including those in subfolders, are moved to the same
		// relative path under app, and the queue folder is removed afterwards.
		Directory.CreateDirectory(App("UpdateQueue/Library"));
		File.WriteAllText(App("UpdateQueue/Queued.txt"), "");
		File.WriteAllText(App("UpdateQueue/Library/Late.txt"), "");
		Assert.Equal(0, Run("mono", "Solnenia.exe"));
		Assert.True(File.Exists(App("Queued.txt")) && File.Exists(App("Library/Late.txt")));
		Assert.False(Directory.Exists(App("UpdateQueue")));
	}

	[Fact]
	public void UninstallRemovesTheServicesAndFolders()
	{
		Install();
		Assert.Equal(0, Run("mono", "Solnenia.exe /uninstall"));
		// After /uninstall no service folder remains under root/sc and app has no subfolders left.
		Assert.Empty(Directory.GetDirectories(Path.Combine(_root, "sc")));
		Assert.Empty(Directory.GetDirectories(App("")));
	}

	[Fact]
	public void AFreshLockRefusesTheRunAndAnOldOneIsCleared()
	{
		Serve("1.0.0.1", "1.0.0.1", "");
		// A fresh updating.txt makes the run exit non-zero with the "another update" message. Once
		// its write time is set three hours back, the next run removes it and installs.
		File.WriteAllText(App("updating.txt"), "");
		Assert.NotEqual(0, Run("mono", "Solnenia.exe"));
		Assert.Contains("another update currently in progress", _output);

		File.SetLastWriteTime(App("updating.txt"), DateTime.Now.AddHours(-3));
		Assert.Equal(0, Run("mono", "Solnenia.exe"));
		Assert.False(File.Exists(App("updating.txt")));
		Assert.True(File.Exists(App("1.0.0.1/A.exe")));
	}

	[Fact]
	public void AFailedDownloadEndsTheRunLoggedAndUnlocked()
	{
		// With Shared.txt missing on the server, the run fails and logs "Error downloading". It
		// still removes updating.txt, and root/sc is never created, so no service was installed.
		File.Delete(Srv("Shared.txt"));
		Serve("1.0.0.1", "1.0.0.1", "");
		Assert.NotEqual(0, Run("mono", "Solnenia.exe"));
		Assert.Contains("Error downloading", File.ReadAllText(App("Solnenia.log")));
		Assert.False(File.Exists(App("updating.txt")));
		Assert.False(Directory.Exists(Path.Combine(_root, "sc")));
	}

	[Fact]
	public void AForcedRunWithAConfigOfItsOwnKeepsTheVersionItInstalled()
	{
		// A config of its own is not written back, so the program's config still names 1.0.0.0.
		string bin = AppDomain.CurrentDomain.BaseDirectory;
		File.WriteAllText(Srv("SolneniaManifest.xml"), "<solneniaManifest availableVersion='5.0.0.1'><services /><modules><module name='Custom' version='5.0.0.1' type='Core'><files><file name='Extras.txt' /></files></module></modules></solneniaManifest>");
		// A folder for the previous version in bin; the test expects the forced run to remove it.
		Directory.CreateDirectory(Path.Combine(bin, "5.0.0.0"));
		// The config comes from a string rather than a file, and the updater runs in this process,
		// so its files land under the test's base directory.
		ApplicationUpdater updater = new ApplicationUpdater(SolneniaConfiguration.Create(Config("", "<updaterConfiguration updateLocation='http://127.0.0.1:" + _port + "' />")));
		updater.ForceReinstall = true;
		try
		{
			updater.RunUpdater();
			Assert.True(File.Exists(Path.Combine(bin, "5.0.0.1/Extras.txt")));
			Assert.False(Directory.Exists(Path.Combine(bin, "5.0.0.0")));
		}
		finally
		{
			// Removes both version folders and srv.tmp from bin whether or not the asserts passed.
			foreach (string dir in new string[] { "5.0.0.0", "5.0.0.1" })
			{
				if (Directory.Exists(Path.Combine(bin, dir)))
					Directory.Delete(Path.Combine(bin, dir), true);
			}
			File.Delete(Path.Combine(bin, "srv.tmp"));
		}
	}

	[Theory]
	[InlineData("http://host/updates", "http://host/updates/")]
	[InlineData("http://host/updates/", "http://host/updates/")]
	[InlineData(@"\\server\updates", @"\\server\updates\")]
	[InlineData(@"\\server\updates\", @"\\server\updates\")]
	public void AppendSlashURLorUNC(string path, string expected)
	{
		// A trailing separator is added only when missing, matching the path's style: "/" for a
		// URL and "\" for a UNC path.
		Assert.Equal(expected, FileUtility.AppendSlashURLorUNC(path));
	}

	private void Install()
	{
		Serve("1.0.0.1", "1.0.0.1", "");
		Assert.Equal(0, Run("mono", "Solnenia.exe"));
	}

	private void Serve(string version, string versionB, string modules)
	{
		File.WriteAllText(Srv("SolneniaManifest.xml"), "<solneniaManifest availableVersion='" + version + "'><services>"
			+ "<service name='TestA' version='1.0.0.1' type='Core'><files><file name='A.exe' /><file name='A.exe.config' /></files><settings><setting name='Level' defaultValue='3' /></settings></service>"
			+ "<service name='TestB' version='" + versionB + "' type='Core'><files><file name='B.exe' /><file name='B.exe.config' /></files></service>"
			+ "</services><modules><module name='Shared' version='1.0.0.1' type='Library'><files><file name='Shared.txt' /></files></module>"
			+ "<module name='RootFiles' version='1.0.0.1' type='Root'><files><file name='Root.txt' /></files></module>" + modules + "</modules></solneniaManifest>");
	}

	private int Run(string program, string arguments)
	{
		ProcessStartInfo start = new ProcessStartInfo(program, arguments);
		start.UseShellExecute = false;
		start.RedirectStandardOutput = true;
		start.RedirectStandardError = true;
		// The program runs inside app, so it finds Solnenia.exe.config there and writes its files
		// and log there.
		start.WorkingDirectory = App("");
		start.EnvironmentVariables["PATH"] = _stubs + ":" + Environment.GetEnvironmentVariable("PATH");
		// Tells the sc script where to keep its per-service state, which the tests and Dispose
		// read under root/sc.
		start.EnvironmentVariables["SC_STUB_ROOT"] = Path.Combine(_root, "sc");
		using (Process process = Process.Start(start))
		{
			// Reads all of standard output, then all of standard error, before waiting for exit.
			// The exit code is returned.
			_output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
			process.WaitForExit();
			return process.ExitCode;
		}
	}

	private string Config(string service, string updater)
	{
		// service goes straight under configuration and updater goes inside
		// solnenia/configurationInfo. Every config built here records installedVersion 1.0.0.0.
		return "<configuration><configSections>" + string.Format(SECTION, "solneniaService") + string.Format(SECTION, "solneniaStartup") + string.Format(SECTION, "solnenia")
			+ "</configSections>" + service + "<solneniaStartup installedVersion='1.0.0.0' /><solnenia><configurationInfo>" + updater + "</configurationInfo></solnenia></configuration>";
	}

	private static int FreePort()
	{
		// Binding port 0 lets the OS choose a free port. The listener is stopped so the caller can
		// bind that port.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	private string App(string name)
	{
		return Path.Combine(Path.Combine(_root, "app"), name);
	}

	private string Srv(string name)
	{
		return Path.Combine(Path.Combine(_root, "srv"), name);
	}
}
