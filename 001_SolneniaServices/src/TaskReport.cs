using System;

namespace Solnenia.Remoting
{
	/// <summary>
	/// The messages of a task run and the times they were recorded.
	/// </summary>
	[Serializable]
	public class TaskReport
	{
		private string[] _messages;
		private string[] _timeStrings;

		/// <summary>
		/// The messages recorded.
		/// </summary>
		public string[] Messages
		{
			get { return _messages; }
			set { _messages = value; }
		}

		/// <summary>
		/// When each message was recorded.
		/// </summary>
		public string[] TimeStrings
		{
			get { return _timeStrings; }
			set { _timeStrings = value; }
		}
	}
}
