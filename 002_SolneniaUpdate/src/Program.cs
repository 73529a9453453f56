using System.Collections.Generic;

namespace Solnenia.Update
{
	/// <summary>
	/// Start of Solnenia.exe, the updater.
	/// </summary>
	public class Program
	{
		/// <summary>
		/// "/uninstall" removes everything; otherwise updates, reinstalling all with "/force"
		/// and subscribing the packages named by the other arguments.
		/// </summary>
		public static void Main(string[] args)
		{
			ApplicationUpdater updater = new ApplicationUpdater();
			List<string> packages = new List<string>();
			foreach (string arg in args)
			{
				if (arg.ToLower() == "/uninstall")
				{
					updater.UninstallAll();
					return;
				}
				if (arg.ToLower() == "/force")
					updater.ForceReinstall = true;
				else
					packages.Add(arg);
			}
			updater.EnsureSubscriptions(packages);
			updater.RunUpdater();
		}
	}
}
