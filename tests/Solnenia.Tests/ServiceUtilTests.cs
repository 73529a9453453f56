/*
 * Tests ServiceUtil against the sc script in stubs, and tests TaskManagerInstaller's reading of a
 * service's own config. The constructor finds the stubs folder and sets SC_STUB_ROOT and PATH in
 * this process's environment, so the sc commands ServiceUtil starts resolve there and keep their
 * state under a temp root. A test that installs a service stores its name in _name, so Dispose can
 * stop it before deleting the root.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using Solnenia.Services;
using Xunit;

public class ServiceUtilTests : IDisposable
{
	private string _root;
	/// <summary>
	/// Set only by a test that installs a service; Dispose stops the service when it is non-null.
	/// </summary>
	private string _name;

	public ServiceUtilTests()
	{
		string top = AppDomain.CurrentDomain.BaseDirectory;

		// Climbs parent folders from the base directory until one holds stubs/sc; TrimEnd('/')
		// lets GetDirectoryName drop a whole folder.
		while(!File.Exists(Path.Combine(top, "stubs/sc")))
		{
			top = Path.GetDirectoryName(top.TrimEnd('/'));
		}
		_root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Directory.CreateDirectory(_root);
		// These variables apply to the whole test process and to every process it starts
		// afterwards.
		Environment.SetEnvironmentVariable("SC_STUB_ROOT", Path.Combine(_root, "sc"));
		Environment.SetEnvironmentVariable("PATH", Path.Combine(top, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
	}

	public void Dispose()
	{
		if(_name != null)
		{
			ServiceUtil.TryStopService(_name);
		}
		Directory.Delete(_root, true);
	}

	[Fact]
	public void InstallsStartsRelocatesStopsAndRemovesTheService()
	{
		// Two copies of the service host, so the service can be moved from the first folder to the
		// second.
		string first = CopyService("first");
		string second = CopyService("second");
		XmlDocument config = new XmlDocument();

		config.Load(Path.Combine(first, "Solnenia.Services.exe.config"));
		XmlElement service = (XmlElement)config.SelectSingleNode("configuration/solneniaService/ServiceConfiguration");
		_name = service.GetAttribute("name");
		int port = int.Parse(service.GetAttribute("port"));

		ServiceUtil.InstallService(Path.Combine(first, "Solnenia.Services.exe"));
		Assert.True(ServiceUtil.ServiceExists(_name));
		// EnsureServiceIsRunning returns true when it had to start the service and false when it
		// was already running.
		Assert.True(ServiceUtil.EnsureServiceIsRunning(_name));
		Assert.False(ServiceUtil.EnsureServiceIsRunning(_name));
		AssertListening(port);

		ServiceUtil.TryStopService(_name);
		ServiceUtil.UpdateServiceLocation(_name, second);
		// With the first folder deleted, a start that succeeds and listens on the same port shows
		// the service now runs from the second folder.
		Directory.Delete(first, true);
		Assert.True(ServiceUtil.EnsureServiceIsRunning(_name));
		AssertListening(port);

		ServiceUtil.TryStopService(_name);
		ServiceUtil.UnInstallService(_name);
		Assert.False(ServiceUtil.ServiceExists(_name));
	}

	[Fact]
	public void AServiceNotInstalledIsNotMoved()
	{
		// Moving a service that was never installed does not create it.
		ServiceUtil.UpdateServiceLocation("NotInstalled", _root);
		Assert.False(ServiceUtil.ServiceExists("NotInstalled"));
	}

	[Fact]
	public void InstallerReadsTheServiceFromTheAssemblyConfig()
	{
		FrameworkInstall installer = new FrameworkInstall();
		string assembly = Path.Combine(_root, "Service.exe");

		File.WriteAllText(assembly + ".config", "<configuration><solneniaService><ServiceConfiguration name='Svc' displayName='Svc shown' description='Svc text' /></solneniaService></configuration>");
		installer.Context = InstallUtilContext(assembly);

		// Mono's ServiceProcessInstaller, the first child installer, throws once the name is read.
		Assert.Throws<NotImplementedException>(delegate { installer.Install(new Hashtable()); });
		// Installers[1] is the ServiceInstaller, which took its name, display name and description
		// from the ServiceConfiguration element in Service.exe.config.
		ServiceInstaller serviceInstaller = (ServiceInstaller)installer.Installers[1];
		Assert.Equal("Svc", serviceInstaller.ServiceName);
		Assert.Equal("Svc shown", serviceInstaller.DisplayName);
		Assert.Equal("Svc text", serviceInstaller.Description);
	}

	[Theory]
	[InlineData(null, true, "File config {0}.config does not exist!")]
	[InlineData("<configuration />", true, "Invalid config file!")]
	[InlineData("<configuration><solneniaService /></configuration>", true, "Error reading the config file")]
	[InlineData("<configuration />", false, "Could not find assemblypath parameter!")]
	public void InstallerRefusesAMissingOrInvalidConfig(string config, bool withPath, string message)
	{
		FrameworkInstall installer = new FrameworkInstall();
		string assembly = Path.Combine(_root, "Service.exe");

		if(config != null)
		{
			File.WriteAllText(assembly + ".config", config);
		}
		installer.Context = InstallUtilContext(withPath ? assembly : null);

		// The cases are: no config file, a config without solneniaService, a solneniaService
		// without ServiceConfiguration, and no assemblypath parameter. Only the first message uses
		// {0}, which takes the assembly path.
		Exception ex = Assert.Throws<Exception>(delegate { installer.Install(new Hashtable()); });
		Assert.Equal(string.Format(message, assembly), ex.Message);
	}

	/// <summary>
	/// The context that installutil's "/assemblypath=" gives; Mono's InstallContext keeps the
	/// slash in the key and lowercases the value, so the parameter is set as parsed.
	/// </summary>
	private static InstallContext InstallUtilContext(string assembly)
	{
		// No log file and no command-line arguments; the parameter is set directly instead.
		InstallContext context = new InstallContext(null, new string[0]);

		if(assembly != null)
		{
			context.Parameters["assemblypath"] = assembly;
		}
		return context;
	}

	private string CopyService(string folder)
	{
		// Each copy takes the service host and its config from the test's base directory.
		string directory = Path.Combine(_root, folder);

		Directory.CreateDirectory(directory);
		foreach(string file in new string[] { "Solnenia.Services.exe", "Solnenia.Services.exe.config" })
		{
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(directory, file));
		}
		return directory;
	}

	private static void AssertListening(int port)
	{
		// Up to 50 failed connections 200 ms apart, about 10 seconds, for the service to start
		// listening.
		for(int i = 0; ; i++)
		{
			try
			{
				new TcpClient("127.0.0.1", port).Close();
				return;
			}
			catch(SocketException)
			{
				Assert.True(i < 50, "nothing listens on port " + port);
				Thread.Sleep(200);
			}
		}
	}

	/// <summary>
	/// Runs what the .NET Framework's Installer.Install runs; Mono's Installer.Install does nothing.
	/// </summary>
	private class FrameworkInstall : TaskManagerInstaller
	{
		public override void Install(IDictionary stateSaver)
		{
			// Runs the before-install hook, then each child installer in order, then the
			// after-install hook.
			OnBeforeInstall(stateSaver);
			foreach(Installer installer in Installers)
			{
				installer.Install(stateSaver);
			}
			OnAfterInstall(stateSaver);
		}
	}
}
