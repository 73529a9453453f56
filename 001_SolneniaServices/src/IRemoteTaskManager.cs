namespace Solnenia.Remoting
{
	/// <summary>
	/// What a remote client asks of the task manager for one async task run.
	/// </summary>
	public interface IRemoteTaskManager
	{
		/// <summary>
		/// Asks the task running under the key to cancel.
		/// </summary>
		void CancelAsyncTask(string taskKey);

		/// <summary>
		/// The progress of the run under the key, or null.
		/// </summary>
		TaskProgress GetAsyncTaskProgress(string taskKey);

		/// <summary>
		/// The messages of a run's report.
		/// </summary>
		TaskReport GetTaskReport(int taskReportID);
	}
}
