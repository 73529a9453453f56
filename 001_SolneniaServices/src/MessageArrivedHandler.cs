namespace Solnenia.Services
{
	/// <summary>
	/// Event is raised when a new msg is available.
	/// </summary>
	/// <param name="msg">Message available.</param>
	public delegate void MessageArrivedHandler(string msg);
}
