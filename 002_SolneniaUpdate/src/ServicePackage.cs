using System.Xml.Serialization;

namespace Solnenia.Update
{
	/// <summary>
	/// A service in the manifest: a package whose first file is the service's executable.
	/// </summary>
	public class ServicePackage : ModulePackage
	{
		private int _port;
		private SettingConfig[] _settings = new SettingConfig[0];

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
