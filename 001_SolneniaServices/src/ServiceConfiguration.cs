using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Solnenia.Services
{
	/// <summary>
	/// The service's own settings, read once from the solneniaService/ServiceConfiguration element
	/// of the running program's config file.
	/// </summary>
	[XmlRoot("ServiceConfiguration")]
	public class ServiceConfiguration
	{
		private static ServiceConfiguration _instance;
		private string _name;
		private int _port;
		private int _alternatePort;
		private List<TaskConfiguration> _tasks = new List<TaskConfiguration>();

		/// <summary>
		/// The settings of the running program.
		/// </summary>
		public static ServiceConfiguration Instance
		{
			get
			{
				if (_instance == null)
				{
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load(ServicesUtil.GetConfigFileInfo().FullName);
					XmlNode element = doc.DocumentElement.SelectSingleNode("solneniaService/ServiceConfiguration");
					XmlSerializer ser = new XmlSerializer(typeof(ServiceConfiguration));
					_instance = (ServiceConfiguration)ser.Deserialize(new XmlNodeReader(element));
				}
				return _instance;
			}
		}

		/// <summary>
		/// The service's name.
		/// </summary>
		[XmlAttribute("name")]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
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
		/// The port used when Port is taken; 0 for none.
		/// </summary>
		[XmlAttribute("alternatePort")]
		public int AlternatePort
		{
			get { return _alternatePort; }
			set { _alternatePort = value; }
		}

		/// <summary>
		/// The configured tasks.
		/// </summary>
		[XmlArray("tasks")]
		[XmlArrayItem("add")]
		public List<TaskConfiguration> Tasks
		{
			get { return _tasks; }
			set { _tasks = value; }
		}

		/// <summary>
		/// The task of that name, or null.
		/// </summary>
		public TaskConfiguration this[string taskName]
		{
			get
			{
				foreach (TaskConfiguration task in _tasks)
				{
					if (task.Name == taskName)
					{
						return task;
					}
				}
				return null;
			}
		}
	}
}
