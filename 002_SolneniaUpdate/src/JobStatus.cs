namespace Solnenia.Update
{
	/// <summary>
	/// The state of a download job.
	/// </summary>
	public enum JobStatus
	{
		/// <summary>
		/// Files are still being fetched.
		/// </summary>
		Transferring,

		/// <summary>
		/// Files are being checked.
		/// </summary>
		Validating,

		/// <summary>
		/// All files are in.
		/// </summary>
		Ready,

		/// <summary>
		/// A file could not be fetched.
		/// </summary>
		Error,

		/// <summary>
		/// The job was cancelled.
		/// </summary>
		Cancelled
	}
}
