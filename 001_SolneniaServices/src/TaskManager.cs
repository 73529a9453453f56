/*
 * Hosts configured tasks inside a Windows service and exposes them, a log broadcaster and a broker
 * over a binary TCP remoting channel. OnStart registers the channel (falling back to an alternate
 * port), publishes remoting endpoints, then builds each configured task by run mode: plain service
 * tasks, marshalled singletons, single-call types, or timer loops that run on their own threads.
 * Each created instance is kept in a holder list so OnStop can cancel, stop and join it. The timer
 * threads tick their task and then wait in slices on a shared stop event that OnStop sets.
 * Separately, static dictionaries track task progress by key and task history by numeric ID,
 * shared across callers under locks.
 */
namespace Solnenia.Services
{
	#region Using Directives

	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Configuration;
	using System.Globalization;
	using System.IO;
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Channels.Tcp;
	using System.Runtime.Serialization.Formatters;
	using System.Threading;
	using System.ServiceProcess;
	using System.Diagnostics;
	using System.ComponentModel;

	using Solnenia.Remoting;
	using System.Configuration.Install;

	using Solnenia.Logging;

	#endregion

	/// <summary>
	/// The TaskManager controls the execution of all tasks and events within
	/// MLFusion. Tasks are configured in the Xml Configuration.  The
	/// TaskManager is the main class within MLFusion that hosts the TcpChannel and allows
	/// multiple external clients (MLFusion Event Manager) to communicate with it remotely.
	/// </summary>
	public class TaskManager : ServiceBase
	{
		#region Structs

		/// <summary>
		/// Links an internal ID to a task instance and, for timer-loop tasks only, the thread that
		/// runs it; service and singleton holders keep a null thread.
		/// </summary>
		private struct TaskHolder
		{
			public long TaskID;
			public System.Threading.Thread TaskThread;
			public Task Task;

			public TaskHolder(long taksID, Thread taskThread, Task task)
			{
				TaskID = taksID;
				TaskThread = taskThread;
				Task = task;
			}
		}

		/// <summary>
		/// Passed as the single argument to a TimerLoop thread; Database is null for a plain timer
		/// loop and holds one database per thread for a database timer loop.
		/// </summary>
		private struct TaskRunInfo
		{
			public Task Task;
			public TaskConfiguration Config;
			public DatabaseSettings Database;

			public TaskRunInfo(Task task, TaskConfiguration config, DatabaseSettings database)
			{
				Task = task;
				Config = config;
				Database = database;
			}
		}

		#endregion //struct TaskHolder
		
		#region Constants

		/// <summary>
		/// Specify number of millisecond to wait for thread to join during shutdown
		/// </summary>
		private const int TIMEOUT_THREAD_JOIN = 2000;
		/// <summary>
		/// Specify the number of milleseconds to wait for an timer event to be triggered.
		/// </summary>
		private const int MILLISECOND_WAIT_TIMEOUT = 500;
		/// <summary>
		/// Length of each wait on the stop event while polling, and also the look-ahead added to
		/// the elapsed time so a loop ends before it would overshoot its interval by a whole wait.
		/// </summary>
		private const int MILLISECOND_WAIT_POLL_LOOP = 2000;
		private const int MILLISECOND_WAIT_TIMEOUT_IPP = 500;

		#endregion

		#region Members
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// TcpChannel instance that is used to listen for incomming connection.
		/// </summary>
		private TcpChannel _channel;

		/// <summary>
		/// Specifies the port that the remoting Service will listen to.  THis is loaded
		/// from the service configuration upon startup.
		/// </summary>
		private int _port;

		/// <summary>
		/// Set true once OnStart has published its endpoints, or earlier by the debug constructor
		/// or DebugTask, and cleared first thing in OnStop.
		/// </summary>
		internal static bool _aLive = false;

		/// <summary>
		/// synclock object for async events
		/// </summary>
		private static object _impLock=null;

		/// <summary>
		/// To keep track of my internal ID across my threaded objects
		/// </summary>
		private long _nextID;

		/// <summary>
		/// Helper Reset event that control the main event loop of the class
		/// </summary>
		private System.Threading.ManualResetEvent _mustStop;

		/// <summary>
		/// Task running manager
		/// </summary>
		private static Dictionary<string, TaskProgress> _taskProgressList;
		/// <summary>
		/// Task history manager
		/// </summary>
		private static Dictionary<int, TaskHistory> _taskHistoryList;
		/// <summary>
		/// maintain a counter for our current value
		/// </summary>
		private static int _nextTaskHistoryID=0;

		/// <summary>
		/// helper dictionary to host our tasks
		/// </summary>
		private Dictionary<long, TaskHolder> _taskList;

		#endregion

		#region Properties

		/// <summary>
		/// Static accessors over the same dictionaries that the static constructor creates.
		/// </summary>
		private static Dictionary<string, TaskProgress> TaskProgressList
		{
			get { return _taskProgressList; }
		}

		private static Dictionary<int, TaskHistory> TaskHistoryList
		{
			get { return _taskHistoryList; }
		}

		#endregion

		/// <summary>
		/// Construct a new Task Manager
		/// </summary>
		public TaskManager()
		{
			// The service name comes from configuration here so it is set before the service is
			// run or installed.
			Initialize();
		}

		private void Initialize()
		{
			// This name will be used by the installutil.exe program to register
			// the service with the system.
			this.ServiceName = ServiceConfiguration.Instance.Name;
			// Turns off ServiceBase's automatic event-log entries on start and stop; logging goes
			// through LogManager instead.
			this.AutoLog = false;
			_taskList = new Dictionary<long, TaskHolder>();
		}

		/// <summary>
		/// constructor if we are debgugging
		/// </summary>
		/// <param name="isDebug"></param>
		public TaskManager(bool isDebug)
		{
			// Only the flag differs from the default constructor; both end in the same Initialize
			// call.
			if(isDebug)
			{
				_aLive = true;
			}
			Initialize();
		}

		/// <summary>
		/// Runs before any instance or static member is used, so the report methods always find
		/// their dictionaries and the ID lock already created.
		/// </summary>
		static TaskManager()
		{
			InitialzeProgressLists();
			_impLock = new object();
		}

		/// <summary>
		/// register our binary server progider for the tcp channel
		/// </summary>
		/// <param name="port"></param>
		private void RegisterBinaryServerProvider(int port)
		{
			BinaryServerFormatterSinkProvider serverProvider;
			BinaryClientFormatterSinkProvider clientProvider;
			IDictionary properties;

			serverProvider = new BinaryServerFormatterSinkProvider();
			// Full filter level lets the server side deserialize the full range of serializable
			// types passed by clients rather than the restricted default set.
			serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
			properties = new Hashtable();
			properties["port"] = port;
			// Leaves assembly version numbers out of serialized type names.
			properties["includeVersions"] = false;
			
			clientProvider= new BinaryClientFormatterSinkProvider();
			_channel = new TcpChannel(properties,clientProvider,serverProvider);
			// Registration fails if the port cannot be opened, which is what sends OnStart to the
			// alternate port.
			ChannelServices.RegisterChannel(_channel);			
		}

		/// <summary>
		/// Executed when Win32 Service Control Manager issues start signal, 
		/// registers TcpChannel for the TaskManager class, spins all threads necessary
		/// to start repetive tasks and all event driven tasks
		/// </summary>
		protected override void OnStart(string[] args) 
		{

			try
			{
				LogManager.ApplicationName = ServiceName + "Service";
				Task newTask;
				TaskHolder newHolder = new TaskHolder();
				try
				{
					_port=ServiceConfiguration.Instance.Port;
					RegisterBinaryServerProvider(_port);
				}
				catch(Exception ex)
				{
					// The alternate port is tried only when configured above zero; otherwise the
					// original error is wrapped and rethrown, failing the whole start.
					if(ServiceConfiguration.Instance.AlternatePort>0)
					{
						try
						{
							LogManager.WriteWarning("Error regesting channel on port {0} will try alternate {1}",ServiceConfiguration.Instance.Port,ServiceConfiguration.Instance.AlternatePort);
							_port=ServiceConfiguration.Instance.AlternatePort;
							RegisterBinaryServerProvider(_port);
						}
						catch(Exception ex2)
						{
							throw new Exception("Error registering channel on port: " + _port.ToString(),ex2);
						}
					}
					else
					{
						throw new Exception("Error registering channel on port: " + _port.ToString(),ex);
					}
				}

				// Both endpoints are published under names prefixed with the service name, so
				// several services on one machine get distinct URLs.
				try
				{
					//now publish the log broadcaster
					RemotingServices.Marshal(BroadcastLogBroker.Instance, ServiceName+ "LogBroadcaster.rem");
				
				
					//SetupTaskManagerBroker
					RemotingConfiguration.RegisterWellKnownServiceType(typeof(TaskManagerBroker),ServiceName + ".TaskManager.rem",WellKnownObjectMode.SingleCall);
				}
				catch(Exception ex)
				{
					throw new Exception("Error Publishing" + ServiceName + "LogBroadcaster.rem",ex);
				}				
				//set the flag so that regular threads can loop
				_aLive = true;

				// The stop event must exist before any timer thread starts, because every thread
				// waits on it between ticks.
				_mustStop = new ManualResetEvent(false);
				// With custom errors off, remote callers receive full exception details instead of
				// a generic remoting error.
				RemotingConfiguration.CustomErrorsMode=CustomErrorsModes.Off;

				//Start all threads registered for perform of tasks
				foreach(TaskConfiguration task in ServiceConfiguration.Instance.Tasks)
				{
					switch(task.RunMode)
					{
						// Service tasks are only started and kept for shutdown; nothing here ticks
						// them.
						case TaskRunMode.Service:
							try
							{
								LogManager.WriteInfo("Setting up task {0} for services ",task.Name);
								newTask=(Task)GenericFactory.Create(task.Type);
								newTask.OnStart(task);
								_nextID++;
								newHolder = new TaskHolder(_nextID,null,newTask);
								_taskList.Add(_nextID,newHolder);
							}
							catch(Exception ex)
							{
								LogManager.WriteCriticalError(ex,"Error registering type {0} for service",task.Type);
							}
							break;
						// A single instance is started and marshalled at ServiceName.TaskName.rem,
						// so every client call reaches that same object.
						case TaskRunMode.Singleton:
							try
							{
								string url = ServiceName + "." +task.Name + ".rem";
								LogManager.WriteInfo("Setting up task {0} for singleton with url {1}",task.Name,url);
								newTask=(Task)GenericFactory.Create(task.Type);
								newTask.OnStart(task);
								RemotingServices.Marshal(newTask,url);
								_nextID++;
								newHolder = new TaskHolder(_nextID,null,newTask);
								_taskList.Add(_nextID,newHolder);
							}
							catch(Exception ex)
							{
								LogManager.WriteCriticalError(ex,"Error registering type {0} for Singleton remoting",task.Type);
							}
							break;
						// Only the type is registered, so each remote call gets a new instance;
						// none is created or added to the holder list, and OnStop does nothing for
						// these.
						case TaskRunMode.SingleCall:
							try
							{
								string url = ServiceName + "." +task.Name + ".rem";
								LogManager.WriteInfo("Setting up task {0} for SingleCall with url {1}",task.Name,url);
								RemotingConfiguration.RegisterWellKnownServiceType(Type.GetType(task.Type),url,WellKnownObjectMode.SingleCall);
							}
							catch(Exception ex)
							{
								LogManager.WriteCriticalError(ex,"Error registering type {0} for SingleCall remoting",task.Type);
							}
							break;
						// The holder is added before OnStart; if OnStart throws, the holder stays
						// with an unstarted thread, which OnStop treats as already joined.
						case TaskRunMode.TimerLoop:					
							try
							{
								newTask=(Task)GenericFactory.Create(task.Type);
								TaskRunInfo info = new TaskRunInfo(newTask,task,null);
								Thread taskThread = new Thread(new ParameterizedThreadStart(TimerLoop));
								_nextID++;
								newHolder = new TaskHolder(_nextID,taskThread,newTask);
								_taskList.Add(_nextID,newHolder);
								newTask.OnStart(task);
								taskThread.Start(info);
							}
							catch(Exception ex)
							{
								LogManager.WriteCriticalError(ex,"Error setting up Timer Loop for {0}",task.Name);
							}
							break;
						case TaskRunMode.DatabaseTimerLoop:
							// Creates a separate task instance and thread for every database in
							// the local settings, so two databases give two independent loops of
							// the same task.
							foreach(DatabaseSettings database in SolneniaConfiguration.LocalSettings.Databases)
							{
								try
								{
									newTask=(Task)GenericFactory.Create(task.Type);
									TaskRunInfo info = new TaskRunInfo(newTask,task,database);
									Thread taskThread = new Thread(new ParameterizedThreadStart(TimerLoop));
									_nextID++;
									newHolder = new TaskHolder(_nextID,taskThread,newTask);
									_taskList.Add(_nextID,newHolder);
									newTask.OnStart(task);
									taskThread.Start(info);
								}
								catch(Exception ex)
								{
									LogManager.WriteCriticalError(ex,"Error setting up Timer Loop for {0} for database {1} on server {2}",task.Name,database.Database,database.Server);
								}
							}
							break;
					}						
				}

				LogManager.WriteInfo("Service {0} started and listening on port {1}",ServiceName,_port);
			}
			catch(Exception ex)
			{
				LogManager.WriteCriticalError(ex, "Error starting service: {0}",ServiceName);
				// Rethrown after logging so the Service Control Manager sees the start fail.
				throw;
			}
		}

		/// <summary>
		/// Executed when Win32 Service Control Manager issues stop signal, 
		/// stops all tasks, waits for their threads and unregisters the TcpChannel
		/// </summary>
		protected override void OnStop()
		{
			try
			{
				// Clearing the flag and setting the stop event first makes every timer loop leave
				// its wait within one poll slice before the joins below.
				_aLive = false;
				_mustStop.Set();
				Task task;
				bool joined;

				// Every holder is cancelled and stopped, then its thread joined one by one, so
				// shutdown can take up to two seconds per thread that does not finish.
				foreach(TaskHolder action in _taskList.Values)
				{
					task = action.Task;
					task.CancelAsync();
					task.OnStop();

					if(action.TaskThread!=null)
					{
						joined = false;

						if(System.Threading.ThreadState.Unstarted != action.TaskThread.ThreadState)
						{
							joined = action.TaskThread.Join(TIMEOUT_THREAD_JOIN);
						}
						else
						{
							joined = true;
						}

						if(!joined)
						{
							action.TaskThread.Interrupt();
							// Interrupt raises ThreadInterruptedException in the thread at its
							// next wait or sleep, which TimerLoop catches and logs.
							LogManager.WriteWarning("We had to inturrupt thread {0} ",action.TaskThread.Name);
						}

					}
				}

				// Logging shuts down last so the stop message is still written; any error is
				// logged and swallowed rather than rethrown.
				ChannelServices.UnregisterChannel(_channel);
				LogManager.WriteInfo("Service {0} stopped.",ServiceName);
				LogManager.Shutdown();
				
			}
			catch(Exception ex)
			{
				LogManager.WriteError(ex,"Error stopping service: {0}",ServiceName);
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// allow programatic interaction outside of windows service context
		/// </summary>
		public void DebugTask(string taskName)
		{
			DebugTask(taskName, null);
		}

		/// <summary>
		/// allow programatic interaction outside of windows service context with overload to pass parameters back
		/// </summary>
		public void DebugTask(string taskName, TickEventArgs e)
		{
			// Runs a new task instance synchronously on the calling thread: one OnStart and one
			// OnTick, with no holder, thread or OnStop, independent of anything OnStart set up.
			_aLive = true;
			LogManager.ApplicationName = ServiceName + "Service";
			LogManager.WriteInfo("Debugging task {0}",taskName);
			// Tasks are looked up by name; an unknown name gives a null configuration and the
			// exception below.
			TaskConfiguration config = ServiceConfiguration.Instance[taskName];
			if(config==null)
			{
				throw new Exception("Task " + taskName + " not found.");
			}
			object newTask = GenericFactory.Create(config.Type);
			Task task= (Task)newTask;
			if(e==null)
			{
				e = new TickEventArgs();
			}
			task.OnStart(config);
			task.OnTick(e);						
		}

		/// <summary>
		/// Runs the same start and stop paths as the service, so the channel and timer threads are
		/// real and DebugStopService is needed to release them.
		/// </summary>
		public void DebugStartService()
		{
			//This is merely providing a publicly accessible method for this protected method.
			OnStart(null);
		}

		public void DebugStopService()
		{
			//This is merely providing a publicly accessible method for this protected method.
			OnStop();
		}

		#region Task Report Methods

		/// <summary>
		/// initialize our lists
		/// </summary>
		private static void InitialzeProgressLists()
		{
			_taskProgressList = new Dictionary<string, TaskProgress>();
			_taskHistoryList = new Dictionary<int, TaskHistory>();
		}

		/// <summary>
		/// Order matters: the progress check throws first when the key is already in progress,
		/// leaving history untouched; otherwise older history for the key and entries over 48 hours
		/// old are dropped before a fresh entry is added.
		/// </summary>
		public static void RegisterTaskStart(TaskProgress progress)
		{
			RegisterTaskInProgress(progress);
			CleanupOldHistoryItems(progress);
			RegisterTaskInHistory(progress);
		}

		/// <summary>
		/// Collects keys of history entries older than the given minutes, then clears progress and
		/// all history for each key whose task is no longer in progress; for 30, an entry created
		/// 45 minutes ago qualifies.
		/// </summary>
		public static void ClearTaskProgress(int maxMinutesToKeep)
		{
			List<string> itemAddedForRemoval = new List<string>();
			lock(_taskHistoryList)
			{
				foreach(TaskHistory item in _taskHistoryList.Values)
				{
					if(item.CreatedDate < DateTime.Now.AddMinutes(-maxMinutesToKeep))
					{
						itemAddedForRemoval.Add(item.TaskKey);
					}
				}
			}
			if(itemAddedForRemoval.Count>0)
			{
				TaskProgress progress;
				foreach(string item in itemAddedForRemoval)
				{
					progress = GetTaskProgress(item);
					if(progress.State!=TaskProgressState.InProgress)
					{
						ClearTaskProgress(item);
					}
				}
			}
		}

		/// <summary>
		/// IDs are gathered first and removed after the loop because a dictionary cannot change
		/// while it is being enumerated.
		/// </summary>
		public static void ClearTaskProgress(string taskKey)
		{
			lock(_taskProgressList)
			{
				if(_taskProgressList.ContainsKey(taskKey))
				{
					_taskProgressList.Remove(taskKey);
				}
			}
			List<int> itemAddedForRemoval;
			lock(_taskHistoryList)
			{
				itemAddedForRemoval = new List<int>();
				foreach(TaskHistory item in _taskHistoryList.Values)
				{
					if(item.TaskKey==taskKey)
					{
						itemAddedForRemoval.Add(item.TaskHistoryID);
					}
				}
				foreach(int item in itemAddedForRemoval)
				{
					_taskHistoryList.Remove(item);
				}
			}
		}

		/// <summary>
		/// Removes every history entry for the same task key, plus any other entry created more
		/// than 48 hours ago; the two passes take the lock separately.
		/// </summary>
		private static void CleanupOldHistoryItems(TaskProgress progress)
		{
			List<int> itemAddedForRemoval = new List<int>();
			lock(_taskHistoryList)
			{
				foreach(TaskHistory item in _taskHistoryList.Values)
				{
					if(item.TaskKey==progress.TaskKey)
					{
						itemAddedForRemoval.Add(item.TaskHistoryID);
					}
					else if(item.CreatedDate < DateTime.Now.AddHours(-48))
					{
						itemAddedForRemoval.Add(item.TaskHistoryID);
					}
				}
			}
			if(itemAddedForRemoval.Count>0)
			{
				lock(_taskHistoryList)
				{
					foreach(int item in itemAddedForRemoval)
					{
						_taskHistoryList.Remove(item);
					}
				}
			}
		}

		/// <summary>
		/// A key may be reused only when its previous run is no longer in progress; the new
		/// progress object then replaces the old one.
		/// </summary>
		private static void RegisterTaskInProgress(TaskProgress progress)
		{
			lock(_taskProgressList)
			{
				if(_taskProgressList.ContainsKey(progress.TaskKey))
				{
					if(_taskProgressList[progress.TaskKey].State == TaskProgressState.InProgress)
					{
						throw new Exception("This task is currently in progress, please try again later.");
					}
					_taskProgressList[progress.TaskKey]=progress;
				}
				else
				{
					_taskProgressList.Add(progress.TaskKey,progress);
				}
			}
		}

		private static void RegisterTaskInHistory(TaskProgress progress)
		{
			lock(_taskHistoryList)
			{
				// An ID of zero means none was assigned yet; the new ID is written back into the
				// progress object so callers can fetch its report later.
				if(progress.TaskReportID==0)
				{
					progress.TaskReportID = GetNextTaskHistoryID();
				}
				TaskHistory tempHistory = new TaskHistory(progress.TaskReportID,progress.TaskKey);
				// An existing entry under the same ID is replaced by a new, empty history,
				// discarding its earlier entries.
				if(_taskHistoryList.ContainsKey(progress.TaskReportID))
				{
					_taskHistoryList[progress.TaskReportID]=tempHistory;
				}
				else
				{
					_taskHistoryList.Add(progress.TaskReportID,tempHistory);
				}
			}
		}

		/// <summary>
		/// Starting from zero, the first ID handed out is 1; once the counter is above 2147483637
		/// the next ID returned is 10. The lock keeps concurrent callers from getting the same
		/// value.
		/// </summary>
		internal static int GetNextTaskHistoryID()
		{
			int val;
			lock(_impLock)
			{
				if(_nextTaskHistoryID>2147483637)
				{
					_nextTaskHistoryID=10;
				}
				else
				{
					_nextTaskHistoryID++;
				}
				val=_nextTaskHistoryID;
			}
			return val;
		}

		/// <summary>
		/// Cancellation is requested only when a server task object is attached and its progress is
		/// still in progress; unknown keys are ignored.
		/// </summary>
		protected internal static void CancellTask(string taskKey)
		{
			lock(_taskProgressList)
			{
				if(_taskProgressList.ContainsKey(taskKey))
				{
					object servTask = _taskProgressList[taskKey].ServerTask;
					if(servTask!=null && _taskProgressList[taskKey].State==TaskProgressState.InProgress)
					{
						((Task)servTask).CancelAsync();					
					}
				}
			}
		}

		protected internal static TaskProgress GetTaskProgress(string taskKey)
		{
			lock(_taskProgressList)
			{
				if(_taskProgressList.ContainsKey(taskKey))
				{
					return _taskProgressList[taskKey];
				}
			}
			return null;
		}

		/// <summary>
		/// Returns a copy of the values taken under the lock, so callers can enumerate it while
		/// other threads change the dictionary.
		/// </summary>
		protected internal static TaskProgress[] GetTaskProgressList()
		{
			lock(_taskProgressList)
			{
				TaskProgress[] myRet= new TaskProgress[_taskProgressList.Count];
				_taskProgressList.Values.CopyTo(myRet,0);
				return myRet;
			}
		}

		protected internal static TaskHistory GetTaskHistory(int taskHistoryID)
		{
			if(_taskHistoryList.ContainsKey(taskHistoryID))
			{
				return _taskHistoryList[taskHistoryID];
			}
			return null;
		}
		/// <summary>
		/// An unknown ID gives a TaskReport whose arrays are never assigned; otherwise each entry
		/// becomes a culture-dependent short date plus long time string and its message, at
		/// matching indexes.
		/// </summary>
		protected internal static TaskReport GetTaskReport(int taskReportID)
		{
			TaskReport ret = new TaskReport();
			if(_taskHistoryList.ContainsKey(taskReportID))
			{
				TaskHistory history = _taskHistoryList[taskReportID];
				string[] timeStrings = new string[history.Entries.Count];
				string[] messages= new string[history.Entries.Count];
				for(int i=0;i<history.Entries.Count;i++)
				{
					timeStrings[i] = history.Entries[i].EntryDate.ToShortDateString() + " " + history.Entries[i].EntryDate.ToLongTimeString();
					messages[i] = history.Entries[i].Message;
				}
				ret.Messages=messages;
				ret.TimeStrings = timeStrings;
			}
			return ret;
		}

		/// <summary>
		/// Returns only entries from startIndex on; with five entries and startIndex 3 the arrays
		/// hold entries 3 and 4. A startIndex at or past the count gives an empty report, as for an
		/// unknown ID.
		/// </summary>
		protected internal static TaskReport GetTaskReport(int taskReportID, int startIndex)
		{
			TaskReport ret = new TaskReport();
			if(_taskHistoryList.ContainsKey(taskReportID))
			{
				TaskHistory history = _taskHistoryList[taskReportID];
				if(startIndex < history.Entries.Count)
				{
					int size = history.Entries.Count - startIndex;
					string[] timeStrings = new string[size];
					string[] messages= new string[size];
					int myIndex=0;
					for(int i=startIndex;i<history.Entries.Count;i++)
					{
						timeStrings[myIndex] = history.Entries[i].EntryDate.ToShortDateString() + " " + history.Entries[i].EntryDate.ToLongTimeString();
						messages[myIndex] = history.Entries[i].Message;
						myIndex++;
					}
					ret.Messages=messages;
					ret.TimeStrings = timeStrings;
				}
			}
			return ret;
		}

		#endregion //Task Report Methods

		#region Helper Method


		/// <summary>
		/// Thread body for timer-loop tasks: tick, then wait for the configured interval or the
		/// stop event, until IsPollerIntervalElapsed reports that stop was signalled.
		/// </summary>
		private void TimerLoop(object taskRunInfo)
		{
			TaskRunInfo info = (TaskRunInfo)taskRunInfo;
			TaskConfiguration config = info.Config;
			Task timerTask = info.Task;
			DateTime lastUpdate = System.DateTime.Now;
			int tickCountAtStart = Environment.TickCount;
			bool mustStopTask = false;
			
			try
			{
				//Loop will not end until the MustStop event is set
				do 
				{
					TickEventArgs e = new TickEventArgs();
					e.Database = info.Database;
					try
					{
						// Errors from a tick are logged and the loop goes on to the next interval;
						// only an interrupt breaks out.
						timerTask.OnTick(e);
					}
					catch(System.Threading.ThreadInterruptedException ex)
					{
						LogManager.WriteWarning(ex,"Thread interuption for task {0} ",config.Name);
						break;
					}
					catch(Exception ex)
					{
						if(info.Database==null)
						{
							LogManager.WriteError(ex,"Error running task {0}",config.Name);
						}
						else
						{
							LogManager.WriteError(ex,"Error running task {0} for database {1} on server {2}",config.Name,info.Database.Database,info.Database.Server);
						}
					}

					// The interval is measured from the end of the tick, so a slow tick pushes
					// later ticks back rather than shortening the wait.
					tickCountAtStart = Environment.TickCount;

					// Parse errors in the polling value are thrown outside the inner try, so they
					// reach the outer catch and end the thread.
					mustStopTask = IsPollerIntervalElapsed(config.PollingType,config.PollingValue,ref lastUpdate,tickCountAtStart);

				}while(!mustStopTask);
			}
			catch(System.Threading.ThreadInterruptedException ex)
			{
				LogManager.WriteWarning(ex,"Thread interuption for task {0} ",config.Name);
			}
			catch(Exception ex)
			{
				LogManager.WriteError(ex,"Error in TimerLoop for task {0}",config.Name);
			}
		}

		/// <summary>
		/// allow us check polling intervals
		/// </summary>
		private bool IsPollerIntervalElapsed(PollingType pollingType, string pollingValue,ref DateTime lastUpdate,int tickCountAtStart)
		{
			double myInterval;
			double myElapsed = 0;
			double mySimpleValue = 0;
			bool mustStopTask=false;
			bool shouldInterupt=false;
			if(PollingType.ExtendedFormat!=pollingType)
			{
				// Simple polling values are parsed with the current culture, so a decimal value
				// must use that culture's separator.
				mySimpleValue = double.Parse(pollingValue,CultureInfo.CurrentCulture);
			}
			myInterval = GetPollingIntervalMilliseconds(mySimpleValue,pollingType);
			while(!shouldInterupt)
			{
				// For the extended format the interval is int.MaxValue, so only the extended
				// expiry check ends the wait, and it resets lastUpdate for the next comparison.
				if(PollingType.ExtendedFormat==pollingType && ExtendedFormatHelper.IsExtendedExpired(pollingValue,lastUpdate,System.DateTime.Now))
				{
					lastUpdate=System.DateTime.Now;
					shouldInterupt=true;
				}
				myElapsed = (Environment.TickCount - tickCountAtStart)+MILLISECOND_WAIT_POLL_LOOP;				
				if(myElapsed > myInterval)
				{
					shouldInterupt=true;
				}
				// The wait runs even after the interval is judged elapsed, so any interval shorter
				// than one slice still waits about two seconds between ticks.
				mustStopTask = _mustStop.WaitOne(MILLISECOND_WAIT_POLL_LOOP,false);
				if(mustStopTask)
				{
					break;
				}
			}
			return mustStopTask;
		}

		/// <summary>
		/// Converts the parsed value to milliseconds, with Weeks as seven days; an unlisted type
		/// returns -1, so any elapsed time exceeds it and the loop ends after one wait.
		/// </summary>
		private double GetPollingIntervalMilliseconds(double pollingInterval, PollingType pollType)
		{
			switch (pollType)
			{
				case PollingType.Milliseconds:
					TimeSpan ts1 = TimeSpan.FromMilliseconds(pollingInterval);
					return (double)ts1.TotalMilliseconds;
				case PollingType.Seconds:
					TimeSpan ts2 = TimeSpan.FromSeconds(pollingInterval);
					return (double)ts2.TotalMilliseconds;
				case PollingType.Minutes:
					TimeSpan ts3 = TimeSpan.FromMinutes(pollingInterval);
					return (double)ts3.TotalMilliseconds;
				case PollingType.Hours:
					TimeSpan ts4= TimeSpan.FromHours(pollingInterval);
					return (double)ts4.TotalMilliseconds;
				case PollingType.Days:
					TimeSpan ts5= TimeSpan.FromDays(pollingInterval);
					return (double)ts5.TotalMilliseconds;
				case PollingType.Weeks:
					TimeSpan ts6= TimeSpan.FromDays(pollingInterval*7);
					return (double)ts6.TotalMilliseconds;
				case PollingType.ExtendedFormat:
					return int.MaxValue;
				default:
					return -1;
			}
		}

		#endregion // Helper Methods
	}
}
