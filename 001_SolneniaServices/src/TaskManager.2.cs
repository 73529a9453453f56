using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.ServiceProcess;

using Solnenia.Logging;
using Solnenia.Remoting;

namespace Solnenia.Services
{
	/// <summary>
	/// Indicates that given event is raised whenever a feedback is available.
	/// </summary>
	public delegate void ProgressEventHandler(object sender, FeedbackEventArgs e); 

	/// <summary>
	/// Carries the TaskProgress handed to ProgressEventHandler subscribers; the setter allows it to
	/// be replaced after construction.
	/// </summary>
	public class FeedbackEventArgs:EventArgs
	{
		private TaskProgress _progress;

		public FeedbackEventArgs(TaskProgress progress)
		{
			_progress =progress; 
		}

		public TaskProgress Progress
		{
			get{ return _progress; }
			set{ _progress = value; }
		}
	}
}
