using System.Xml.Serialization;
using Solnenia.Services;

namespace Solnenia.Update
{
	/// <summary>
	/// A service in the manifest; its first file is the service's executable.
	/// </summary>
	public class ServicePackage
	{
		private string _name;
		private string _displayName;
		private string _version;
		private int _port;
		private PackageType _type;
		private FileConfig[] _files = new FileConfig[0];
		private SettingConfig[] _settings = new SettingConfig[0];

		/// <summary>
		/// The service's name, as its config names it.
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
		/// The version of the service's files.
		/// </summary>
		[XmlAttribute("version")]
		public string Version
		{
			get { return _version; }
			set { _version = value; }
		}

		/// <summary>
		/// The port the service listens on.
		/// </summary>
		[XmlAttribute("port")]
		public int Port
		{
			get { return _port; }
			set { _port = value; }
		}

		/// <summary>
		/// The kind of package.
		/// </summary>
		[XmlAttribute("type")]
		public PackageType Type
		{
			get { return _type; }
			set { _type = value; }
		}

		/// <summary>
		/// The service's files.
		/// </summary>
		[XmlArray("files")]
		[XmlArrayItem("file")]
		public FileConfig[] Files
		{
			get { return _files; }
			set { _files = value; }
		}

		/// <summary>
		/// The settings the service reads from its setting group.
		/// </summary>
		[XmlArray("settings")]
		[XmlArrayItem("setting")]
		public SettingConfig[] Settings
		{
			get { return _settings; }
			set { _settings = value; }
		}
	}
}
