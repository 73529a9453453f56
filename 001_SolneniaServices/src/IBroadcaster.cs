namespace Solnenia.Services
{
	/// <summary>
	/// One object both sends broadcasts and raises MessageArrived for incoming ones.
	/// </summary>
	public interface IBroadcaster
	{
		/// <summary>
		/// Send a broadcast over the network.
		/// </summary>
		/// <param name="msg">Msg to broadcast.</param>
		void BroadcastMessage(string msg);

		/// <summary>
		/// Event that is raised when there's a new msg arriving via the network.
		/// </summary>
		event Solnenia.Services.MessageArrivedHandler MessageArrived;
	}
}
