namespace Solnenia.Services
{
	/// <summary>
	/// Different polling types available.
	/// </summary>
	public enum PollingType
	{
		/// <summary>
		/// Polling type expressed in milliseconds.
		/// </summary>
		Milliseconds=0, 

		/// <summary>
		/// Polling type expressed in seconds.
		/// </summary>
		Seconds=1,

		/// <summary>
		/// Polling type expressed in minutes.
		/// </summary>
		Minutes=2,

		/// <summary>
		/// Polling type expressed in hours.
		/// </summary>
		Hours=3,

		/// <summary>
		/// Polling type expressed in days.
		/// </summary>
		Days=4,

		/// <summary>
		/// Polling type expressed in weeks.
		/// </summary>
		Weeks=5,

		/// <summary>
		/// Unlike the members above, this one names no time unit.
		/// </summary>
		ExtendedFormat=6
	}
}
