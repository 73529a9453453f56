namespace Solnenia.Remoting
{
	/// <summary>
	/// The state of a task run. Active, set while a task reports, is InProgress under another name.
	/// </summary>
	public enum TaskProgressState
	{
		InProgress,
		Active = InProgress,
		Completed,
		CompletedWithErrors,
		Cancelled,
		Error
	}
}
