using System;
using System.Threading;
using Solnenia.Remoting;

namespace Solnenia.Services
{
	/// <summary>
	/// The base class of every configured task. Its work is done by the Tick handlers, on the
	/// service's timer loops or in an async run that a remote client starts with RunAsync.
	/// </summary>
	public class Task : MarshalByRefObject
	{
		private static TaskService _service = new TaskService();
		private TaskConfiguration _configuration;
		private object[] _arguments;
		private string _taskKey;
		private TaskFeedback _feedback;
		private bool _cancellationPending;
		private Thread _runThread;

		/// <summary>
		/// The work of one tick. A field, so that it can be tested for null from outside.
		/// </summary>
		public EventHandler<TickEventArgs> Tick;

		/// <summary>
		/// Called when the service starts the task with its configuration.
		/// </summary>
		public virtual void OnStart(TaskConfiguration configuration)
		{
			_configuration = configuration;
		}

		/// <summary>
		/// Called when the service stops.
		/// </summary>
		public virtual void OnStop()
		{
		}

		/// <summary>
		/// Runs one tick.
		/// </summary>
		public virtual void OnTick(TickEventArgs e)
		{
			if (Tick != null)
			{
				Tick(this, e);
			}
		}

		/// <summary>
		/// Asks the running work to cancel; it reads CancellationPending.
		/// </summary>
		public virtual void CancelAsync()
		{
			_cancellationPending = true;
		}

		/// <summary>
		/// Runs one tick on a new thread under the task key, with the arguments; its progress is
		/// followed through TaskManagerBroker. The task holds one run at a time, so a run is
		/// refused while the last one's tick is still going.
		/// </summary>
		public void RunAsync(string taskKey, object[] arguments)
		{
			lock (this)
			{
				if (_runThread != null && _runThread.IsAlive)
				{
					throw new Exception("This task is currently in progress, please try again later.");
				}
				TaskProgress progress = new TaskProgress();
				progress.TaskKey = taskKey;
				progress.ServerTask = this;
				progress.State = TaskProgressState.InProgress;
				TaskManager.RegisterTaskStart(progress);
				_taskKey = taskKey;
				_arguments = arguments;
				_feedback = new TaskFeedback(taskKey);
				_cancellationPending = false;
				_runThread = new Thread(new ThreadStart(RunTickCycle));
				_runThread.Start();
			}
		}

		private void RunTickCycle()
		{
			new TickThread(this).TickCycle();
		}

		internal void InvokeTick(object[] args)
		{
			TickEventArgs e = new TickEventArgs(args);
			e.TaskKey = _taskKey;
			e._task = this;
			OnTick(e);
		}

		/// <summary>
		/// True once a cancel has been asked for.
		/// </summary>
		public bool CancellationPending
		{
			get { return _cancellationPending; }
		}

		/// <summary>
		/// The arguments of the async run.
		/// </summary>
		public object[] Arguments
		{
			get { return _arguments; }
		}

		/// <summary>
		/// The key of the async run.
		/// </summary>
		public string TaskKey
		{
			get { return _taskKey; }
		}

		/// <summary>
		/// The configured name of the task.
		/// </summary>
		public string Name
		{
			get { return _configuration == null ? null : _configuration.Name; }
		}

		/// <summary>
		/// Reports the progress of the async run.
		/// </summary>
		public TaskFeedback Feedback
		{
			get
			{
				if (_feedback == null)
				{
					_feedback = new TaskFeedback(_taskKey);
				}
				return _feedback;
			}
		}

		/// <summary>
		/// What the service offers its tasks.
		/// </summary>
		public TaskService Service
		{
			get { return _service; }
		}

		/// <summary>
		/// Published tasks live as long as the service.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
