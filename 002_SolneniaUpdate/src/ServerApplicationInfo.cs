using System.IO;
using System.Xml.Serialization;

namespace Solnenia.Update
{
	/// <summary>
	/// The manifest (SolneniaManifest.xml) at the update location: the version it offers
	/// and the services and modules that make it up.
	/// </summary>
	[XmlRoot("solneniaManifest")]
	public class ServerApplicationInfo
	{
		private string _availableVersion;
		private string _updateLocation;
		private ServicePackage[] _services = new ServicePackage[0];
		private ModulePackage[] _modules = new ModulePackage[0];

		/// <summary>
		/// The version this manifest offers.
		/// </summary>
		[XmlAttribute("availableVersion")]
		public string AvailableVersion
		{
			get { return _availableVersion; }
			set { _availableVersion = value; }
		}

		/// <summary>
		/// A new update location for the next runs, or null when the manifest gives none.
		/// </summary>
		[XmlAttribute("updateLocation")]
		public string UpdateLocation
		{
			get { return _updateLocation; }
			set { _updateLocation = value; }
		}

		/// <summary>
		/// The services of this version.
		/// </summary>
		[XmlArray("services")]
		[XmlArrayItem("service")]
		public ServicePackage[] Services
		{
			get { return _services; }
			set { _services = value; }
		}

		/// <summary>
		/// The modules of this version.
		/// </summary>
		[XmlArray("modules")]
		[XmlArrayItem("module")]
		public ModulePackage[] Modules
		{
			get { return _modules; }
			set { _modules = value; }
		}

		/// <summary>
		/// Read a manifest file.
		/// </summary>
		public static ServerApplicationInfo Deserialize(string fileName)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(ServerApplicationInfo));
			using (FileStream stream = File.OpenRead(fileName))
			{
				return (ServerApplicationInfo)serializer.Deserialize(stream);
			}
		}
	}
}
