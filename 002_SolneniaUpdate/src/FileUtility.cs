namespace Solnenia.Update
{
	/// <summary>
	/// Helpers for file locations.
	/// </summary>
	public class FileUtility
	{
		/// <summary>
		/// End a UNC path with "\" or a URL with "/", when it does not end so already.
		/// </summary>
		public static string AppendSlashURLorUNC(string path)
		{
			string slash = path.StartsWith(@"\\") ? @"\" : "/";
			if (!path.EndsWith(slash))
				path += slash;
			return path;
		}
	}
}
