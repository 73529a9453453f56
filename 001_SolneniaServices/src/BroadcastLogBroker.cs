using System;
using Solnenia.Services;

namespace Solnenia.Logging
{
	/// <summary>
	/// Raises MessageArrived for every line handed to BroadcastMessage. The service publishes
	/// Instance, so remote clients that subscribe receive what it logs; a client may forward
	/// them into a BroadcastLogBroker of its own.
	/// </summary>
	public class BroadcastLogBroker : MarshalByRefObject, IBroadcaster
	{
		private static BroadcastLogBroker _instance = new BroadcastLogBroker();

		/// <summary>
		/// The broker that LogManager broadcasts through.
		/// </summary>
		public static BroadcastLogBroker Instance
		{
			get { return _instance; }
		}

		/// <summary>
		/// Raised for every message broadcast.
		/// </summary>
		public event MessageArrivedHandler MessageArrived;

		/// <summary>
		/// Hands the message to each subscriber; one that fails, as a client that has gone away
		/// does, is dropped.
		/// </summary>
		public void BroadcastMessage(string msg)
		{
			MessageArrivedHandler handlers = MessageArrived;
			if (handlers == null)
			{
				return;
			}
			foreach (MessageArrivedHandler handler in handlers.GetInvocationList())
			{
				try
				{
					handler(msg);
				}
				catch (Exception)
				{
					MessageArrived -= handler;
				}
			}
		}

		/// <summary>
		/// Published objects live as long as the service.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
