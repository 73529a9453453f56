using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace Solnenia.Services
{
	/// <summary>
	/// Installs, moves, starts, stops and removes services through sc, the service control
	/// manager's command-line client.
	/// </summary>
	public class ServiceUtil
	{
		/// <summary>
		/// True when a service of that name is installed.
		/// </summary>
		public static bool ServiceExists(string name)
		{
			string output;

			return RunSc("query \"" + name + "\"", out output) == 0;
		}

		/// <summary>
		/// Starts the service if it is stopped; true when it was started.
		/// </summary>
		public static bool EnsureServiceIsRunning(string name)
		{
			if(Sc("query \"" + name + "\"").IndexOf("1  STOPPED") < 0)
			{
				return false;
			}
			Sc("start \"" + name + "\"");
			return true;
		}

		/// <summary>
		/// Stops the service; a service that cannot be stopped is left as it is.
		/// </summary>
		public static void TryStopService(string name)
		{
			string output;

			RunSc("stop \"" + name + "\"", out output);
		}

		/// <summary>
		/// Removes the service from the service control manager.
		/// </summary>
		public static void UnInstallService(string name)
		{
			Sc("delete \"" + name + "\"");
		}

		/// <summary>
		/// Registers the file as a service starting automatically, under the name, display name
		/// and description that solneniaService/ServiceConfiguration in its own config gives.
		/// </summary>
		public static void InstallService(string fileName)
		{
			string binary = Path.GetFullPath(fileName);
			XmlDocument xmlDoc = new XmlDocument();

			xmlDoc.XmlResolver = null;
			xmlDoc.Load(binary + ".config");

			XmlElement serviceElement = (XmlElement)xmlDoc.SelectSingleNode("configuration/solneniaService/ServiceConfiguration");

			if(serviceElement == null)
			{
				throw new Exception("Invalid config file " + binary + ".config");
			}

			string name = serviceElement.GetAttribute("name");

			Sc("create \"" + name + "\" binPath= \"" + binary + "\" start= auto DisplayName= \"" + serviceElement.GetAttribute("displayName") + "\"");
			Sc("description \"" + name + "\" \"" + serviceElement.GetAttribute("description") + "\"");
		}

		/// <summary>
		/// Points the service at the file of the same name in the directory; does nothing for a
		/// service that is not installed.
		/// </summary>
		public static void UpdateServiceLocation(string name, string directory)
		{
			if(!ServiceExists(name))
			{
				return;
			}

			foreach(string line in Sc("qc \"" + name + "\"").Split('\n'))
			{
				if(line.Trim().StartsWith("BINARY_PATH_NAME"))
				{
					string binary = line.Substring(line.IndexOf(':') + 1).Trim().Trim('"');

					Sc("config \"" + name + "\" binPath= \"" + Path.Combine(directory, Path.GetFileName(binary)) + "\"");
				}
			}
		}

		/// <summary>
		/// Runs sc and returns its exit code; output receives what it printed.
		/// </summary>
		internal static int RunSc(string arguments, out string output)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("sc", arguments);

			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			startInfo.CreateNoWindow = true;

			using(Process process = Process.Start(startInfo))
			{
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// Runs sc and returns what it printed; throws when sc reports a failure.
		/// </summary>
		internal static string Sc(string arguments)
		{
			string output;

			if(RunSc(arguments, out output) != 0)
			{
				throw new Exception("sc " + arguments + " failed: " + output.Trim());
			}
			return output;
		}
	}
}
