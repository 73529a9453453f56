using System;

namespace Solnenia.Remoting
{
	/// <summary>
	/// The progress of one task run, sent to remote clients without the server's task.
	/// </summary>
	[Serializable]
	public class TaskProgress
	{
		private string _taskKey;
		private TaskProgressState _state;
		[NonSerialized]
		private object _serverTask;
		private int _taskReportID;
		private int _progressPercentage;
		private string _progressDescription;
		private int _trackingID;
		private string _trackingKey;
		private string[] _statNames;
		private string[] _statValues;
		private Exception _exception;

		/// <summary>
		/// The key the run was started under.
		/// </summary>
		public string TaskKey
		{
			get { return _taskKey; }
			set { _taskKey = value; }
		}

		/// <summary>
		/// The state of the run.
		/// </summary>
		public TaskProgressState State
		{
			get { return _state; }
			set { _state = value; }
		}

		/// <summary>
		/// The task running on the server; null on a client.
		/// </summary>
		public object ServerTask
		{
			get { return _serverTask; }
			set { _serverTask = value; }
		}

		/// <summary>
		/// The id of the run's report.
		/// </summary>
		public int TaskReportID
		{
			get { return _taskReportID; }
			set { _taskReportID = value; }
		}

		/// <summary>
		/// Percent complete.
		/// </summary>
		public int ProgressPercentage
		{
			get { return _progressPercentage; }
			set { _progressPercentage = value; }
		}

		/// <summary>
		/// The last message reported.
		/// </summary>
		public string ProgressDescription
		{
			get { return _progressDescription; }
			set { _progressDescription = value; }
		}

		/// <summary>
		/// An id tying the run to another.
		/// </summary>
		public int TrackingID
		{
			get { return _trackingID; }
			set { _trackingID = value; }
		}

		/// <summary>
		/// A key tying the run to another.
		/// </summary>
		public string TrackingKey
		{
			get { return _trackingKey; }
			set { _trackingKey = value; }
		}

		/// <summary>
		/// Names of the statistics reported.
		/// </summary>
		public string[] StatNames
		{
			get { return _statNames; }
			set { _statNames = value; }
		}

		/// <summary>
		/// Values of the statistics reported.
		/// </summary>
		public string[] StatValues
		{
			get { return _statValues; }
			set { _statValues = value; }
		}

		/// <summary>
		/// The error the run reported.
		/// </summary>
		public Exception Exception
		{
			get { return _exception; }
			set { _exception = value; }
		}
	}
}
