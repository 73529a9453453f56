using System.Xml.Serialization;

namespace Solnenia.Services
{
	/// <summary>
	/// A server that is monitored, listed under monitoredServers.
	/// </summary>
	public sealed class ServerSettings
	{
		private string _name;

		[XmlAttribute("name")]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
	}
}
