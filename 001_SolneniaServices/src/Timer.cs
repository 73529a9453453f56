using System.Diagnostics;

namespace Solnenia.Timer
{
	/// <summary>
	/// Measures the time since Reset.
	/// </summary>
	public class Timer
	{
		private Stopwatch _watch = new Stopwatch();

		/// <summary>
		/// Starts timing from now.
		/// </summary>
		public void Reset()
		{
			_watch.Reset();
			_watch.Start();
		}

		/// <summary>
		/// Milliseconds since Reset.
		/// </summary>
		public long Milliseconds
		{
			get { return _watch.ElapsedMilliseconds; }
		}
	}
}
