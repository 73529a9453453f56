namespace Solnenia.Services
{
	/// <summary>
	/// What the service control manager does when the service fails, and how long it waits first.
	/// </summary>
	public class FailureAction
	{
		private RecoverAction _type;
		private int _delay;

		/// <summary>
		/// An action taken after the given delay in milliseconds.
		/// </summary>
		public FailureAction(RecoverAction type, int delay)
		{
			_type = type;
			_delay = delay;
		}

		/// <summary>
		/// The action taken.
		/// </summary>
		public RecoverAction Type
		{
			get { return _type; }
		}

		/// <summary>
		/// Milliseconds to wait before taking the action.
		/// </summary>
		public int Delay
		{
			get { return _delay; }
		}
	}
}
