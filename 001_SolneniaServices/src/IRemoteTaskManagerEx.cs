namespace Solnenia.Remoting
{
	/// <summary>
	/// The later calls of the task manager: partial reports and the whole progress list.
	/// </summary>
	public interface IRemoteTaskManagerEx
	{
		/// <summary>
		/// The messages of a run's report from an index on.
		/// </summary>
		TaskReport GetTaskReport(int taskReportID, int startIndex);

		/// <summary>
		/// The progress of every run.
		/// </summary>
		TaskProgress[] GetTaskProgressList();
	}
}
