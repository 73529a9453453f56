using System.Xml.Serialization;

namespace Solnenia.Services
{
	/// <summary>
	/// One configured task: what to create and how to run it.
	/// </summary>
	public class TaskConfiguration
	{
		private string _name;
		private string _type;
		private TaskRunMode _runMode;
		private PollingType _pollingType;
		private string _pollingValue;

		/// <summary>
		/// The task's name, which Singleton and SingleCall tasks are served under.
		/// </summary>
		[XmlAttribute("name")]
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// The assembly-qualified name of the task's type.
		/// </summary>
		[XmlAttribute("type")]
		public string Type
		{
			get { return _type; }
			set { _type = value; }
		}

		/// <summary>
		/// How the service runs the task.
		/// </summary>
		[XmlAttribute("runMode")]
		public TaskRunMode RunMode
		{
			get { return _runMode; }
			set { _runMode = value; }
		}

		/// <summary>
		/// The unit of PollingValue for timer loops.
		/// </summary>
		[XmlAttribute("pollingType")]
		public PollingType PollingType
		{
			get { return _pollingType; }
			set { _pollingType = value; }
		}

		/// <summary>
		/// The interval, or for ExtendedFormat "minute hour day month dayOfWeek".
		/// </summary>
		[XmlAttribute("pollingValue")]
		public string PollingValue
		{
			get { return _pollingValue; }
			set { _pollingValue = value; }
		}
	}
}
