using System;
using System.IO;

namespace Solnenia.Services
{
	/// <summary>
	/// Locates the running program's own files.
	/// </summary>
	public class ServicesUtil
	{
		/// <summary>
		/// The running program's own config file.
		/// </summary>
		public static FileInfo GetConfigFileInfo()
		{
			return new FileInfo(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
		}

		/// <summary>
		/// The folder that the running program was loaded from.
		/// </summary>
		public static string GetBaseDirectory()
		{
			return AppDomain.CurrentDomain.BaseDirectory;
		}
	}
}
