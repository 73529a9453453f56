using System.Xml.Serialization;
using Solnenia.Services;

namespace Solnenia.Update
{
	/// <summary>
	/// A module in the manifest, and what a service package has in common with it.
	/// </summary>
	public class ModulePackage
	{
		private string _name;
		private string _displayName;
		private string _version;
		private PackageType _type;
		private FileConfig[] _files = new FileConfig[0];

		/// <summary>
		/// The package's name; a service's is the name its config gives.
		/// </summary>
		[XmlAttribute("name")]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// The name shown to users.
		/// </summary>
		[XmlAttribute("displayName")]
		public string DisplayName
		{
			get { return _displayName; }
			set { _displayName = value; }
		}

		/// <summary>
		/// The version of the package's files.
		/// </summary>
		[XmlAttribute("version")]
		public string Version
		{
			get { return _version; }
			set { _version = value; }
		}

		/// <summary>
		/// The kind of package, which says where its files go.
		/// </summary>
		[XmlAttribute("type")]
		public PackageType Type
		{
			get { return _type; }
			set { _type = value; }
		}

		/// <summary>
		/// The package's files.
		/// </summary>
		[XmlArray("files")]
		[XmlArrayItem("file")]
		public FileConfig[] Files
		{
			get { return _files; }
			set { _files = value; }
		}
	}
}
