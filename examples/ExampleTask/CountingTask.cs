using System;
using System.Threading;
using Solnenia.Logging;
using Solnenia.Services;

namespace Solnenia.Examples
{
	/// <summary>
	/// On a timer loop, logs each tick. In an async run, counts to its first argument, one step
	/// every 200 ms, reporting progress through Feedback until it completes or is cancelled.
	/// </summary>
	public class CountingTask : Task
	{
		/// <summary>
		/// Counts on every tick.
		/// </summary>
		public CountingTask()
		{
			Tick += new EventHandler<TickEventArgs>(Count);
		}

		private void Count(object sender, TickEventArgs e)
		{
			if (e.Arguments == null)
			{
				LogManager.WriteInfo("Task {0} ticked{1}", Name, e.Database == null ? "" : " for database " + e.Database.Name);
				return;
			}
			int steps = Convert.ToInt32(e.Arguments[0]);
			for (int i = 1; i <= steps; i++)
			{
				if (CancellationPending)
				{
					Feedback.ReportCancellation("Cancelled at step " + i);
					return;
				}
				Thread.Sleep(200);
				Feedback.ReportProgress(i, steps, "Step {0} of {1}", i, steps);
			}
			Feedback.ReportCompletion("Counted to " + steps);
		}
	}
}
