using System;

namespace Solnenia.Services
{
	/// <summary>
	/// What the service offers its tasks: Report records on the task runs.
	/// </summary>
	public class TaskService
	{
		/// <summary>
		/// Records on the task runs.
		/// </summary>
		public TaskService Report
		{
			get { return this; }
		}

		/// <summary>
		/// Records an error on the progress and history of the run under the key.
		/// </summary>
		public void ReportTaskError(string taskKey, string description, string message, long milliseconds)
		{
			new TaskFeedback(taskKey).ReportError(description + ": " + message + " (" + milliseconds + " ms)", new Exception(message));
		}
	}
}
