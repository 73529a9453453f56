/*
 * Runs TaskManager as a service through remoting on tcp. It checks async task runs, progress and
 * reports, port fallback, the log broadcast and the timer loop. Further tests cover concurrent
 * registration, a failing tick, DebugTask, dropping a broadcast subscriber that throws, polling
 * intervals read through reflection, and the five-field schedule format. Ports 9190 and 9191, the
 * SolneniaTest name and the Counter and Loop tasks come from the configuration the test service
 * reads. WaitForEnd polls either a remote manager or an in-process TaskManagerBroker.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Solnenia.Examples;
using Solnenia.Logging;
using Solnenia.Remoting;
using Solnenia.Services;
using Xunit;

public class TaskManagerTests
{
	private static TaskProgress WaitForEnd(IRemoteTaskManager manager, string taskKey)
	{
		// Polls every 100 ms, at most 100 times (about 10 seconds), until the state leaves
		// InProgress; otherwise throws TimeoutException with the key.
		for (int i = 0; i < 100; i++)
		{
			TaskProgress progress = manager.GetAsyncTaskProgress(taskKey);
			if (progress.State != TaskProgressState.InProgress)
			{
				return progress;
			}
			Thread.Sleep(100);
		}
		throw new TimeoutException(taskKey);
	}

	[Fact]
	public void ServiceServesTasksProgressAndLogUntilStopped()
	{
		// The configured port is taken, so the service listens on its alternate port.
		TcpListener blocker = new TcpListener(IPAddress.Any, 9190);
		blocker.Start();
		TaskManager service = new TaskManager();
		service.DebugStartService();
		// Once the service has started, the blocker is freed; the test then expects the service on
		// 9191.
		blocker.Stop();
		// Each remote object lives at this URL plus a suffix such as ".TaskManager.rem" or
		// ".Counter.rem".
		string url = "tcp://localhost:9191/SolneniaTest";
		try
		{
			IBroadcaster remoteLog = (IBroadcaster)Activator.GetObject(typeof(BroadcastLogBroker), url + "LogBroadcaster.rem");
			BroadcastLogBroker received = new BroadcastLogBroker();
			string loopLine = null;
			received.MessageArrived += delegate(string msg) { if (msg.Contains("Task Loop ticked")) { loopLine = msg; } };
			// The remote broadcaster forwards each message to a local broker, whose handler keeps
			// the last line with "Task Loop ticked".
			remoteLog.MessageArrived += new MessageArrivedHandler(received.BroadcastMessage);

			IRemoteTaskManager manager = (IRemoteTaskManager)Activator.GetObject(typeof(IRemoteTaskManager), url + ".TaskManager.rem");
			IRemoteTaskManagerEx managerEx = (IRemoteTaskManagerEx)Activator.GetObject(typeof(IRemoteTaskManagerEx), url + ".TaskManager.rem");
			Task counter = (Task)Activator.GetObject(typeof(Task), url + ".Counter.rem");

			counter.RunAsync("count", new object[] { 3 });
			// A second RunAsync on the same key while the first is running is refused.
			Exception refused = Assert.Throws<Exception>(delegate { counter.RunAsync("count", new object[] { 3 }); });
			Assert.Equal("This task is currently in progress, please try again later.", refused.Message);
			TaskProgress done = WaitForEnd(manager, "count");
			Assert.Equal(TaskProgressState.Completed, done.State);
			Assert.Null(done.ServerTask);
			// The report holds each progress message, then the completion message. The extended
			// overload with 2 skips the first two of the four messages and returns the last two.
			Assert.Equal(new string[] { "Step 1 of 3", "Step 2 of 3", "Step 3 of 3", "Counted to 3" }, manager.GetTaskReport(done.TaskReportID).Messages);
			Assert.Equal(new string[] { "Step 3 of 3", "Counted to 3" }, managerEx.GetTaskReport(done.TaskReportID, 2).Messages);
			Assert.Contains(managerEx.GetTaskProgressList(), delegate(TaskProgress p) { return p.TaskKey == "count"; });

			// 50 steps at 200 ms take about 10 seconds. While it runs, RunAsync with another key
			// is also refused, and cancelling the finished "count" leaves "cancel" in progress.
			counter.RunAsync("cancel", new object[] { 50 });
			Assert.Throws<Exception>(delegate { counter.RunAsync("other", new object[] { 3 }); });
			manager.CancelAsyncTask("count");
			Thread.Sleep(500);
			Assert.Equal(TaskProgressState.InProgress, manager.GetAsyncTaskProgress("cancel").State);
			manager.CancelAsyncTask("cancel");
			Assert.Equal(TaskProgressState.Cancelled, WaitForEnd(manager, "cancel").State);

			// An unknown key gives null progress, and report id -1 gives a report whose Messages
			// is null.
			Assert.Null(manager.GetAsyncTaskProgress("unknown"));
			Assert.Null(manager.GetTaskReport(-1).Messages);

			// The TimerLoop task ticks every second and logs it; the log file holds the same line.
			Thread.Sleep(3000);
			Assert.NotNull(loopLine);
			Assert.Contains(loopLine, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolneniaTestService.log")));
		}
		finally
		{
			service.DebugStopService();
		}
		string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolneniaTestService.log");
		// Split returns one more piece than there are ticks. The count must not change over 2.5
		// seconds after DebugStopService, so the loop no longer ticks.
		int ticks = File.ReadAllText(log).Split(new string[] { "Task Loop ticked" }, StringSplitOptions.None).Length;
		Thread.Sleep(2500);
		Assert.Equal(ticks, File.ReadAllText(log).Split(new string[] { "Task Loop ticked" }, StringSplitOptions.None).Length);
	}

	[Fact]
	public void AStartWithNeitherPortFreeFails()
	{
		TcpListener blocker = new TcpListener(IPAddress.Any, 9190);
		TcpListener alternate = new TcpListener(IPAddress.Any, 9191);
		blocker.Start();
		alternate.Start();
		try
		{
			Exception failed = Assert.Throws<Exception>(delegate { new TaskManager().DebugStartService(); });
			// With both 9190 and 9191 taken, the start fails, and the message names the alternate
			// port.
			Assert.Equal("Error registering channel on port: 9191", failed.Message);
		}
		finally
		{
			blocker.Stop();
			alternate.Stop();
		}
	}

	[Fact]
	public void TaskStartsFromSeveralThreadsAreAllRegistered()
	{
		Exception failure = null;
		Thread[] threads = new Thread[4];
		// Four threads each register 2000 distinct keys at once. Any exception is kept in failure
		// (a later one overwrites an earlier one) and fails the test.
		for (int t = 0; t < threads.Length; t++)
		{
			string prefix = "parallel" + t + "-";
			threads[t] = new Thread(delegate()
			{
				try
				{
					for (int i = 0; i < 2000; i++)
					{
						TaskProgress progress = new TaskProgress();
						progress.TaskKey = prefix + i;
						TaskManager.RegisterTaskStart(progress);
					}
				}
				catch (Exception ex)
				{
					failure = ex;
				}
			});
			threads[t].Start();
		}
		foreach (Thread thread in threads)
		{
			thread.Join();
		}
		Assert.Null(failure);
	}

	[Fact]
	public void ThrowingTickIsRecordedAsTheRunsError()
	{
		CountingTask task = new CountingTask();
		// "not a number" makes Convert.ToInt32 throw inside Count. The run ends in Error, and its
		// report's first message starts with the tick error text.
		task.RunAsync("throwing", new object[] { "not a number" });
		TaskManagerBroker broker = new TaskManagerBroker();
		TaskProgress progress = WaitForEnd(broker, "throwing");
		Assert.Equal(TaskProgressState.Error, progress.State);
		Assert.StartsWith("Error: Exception occurred, calling tick of task", broker.GetTaskReport(progress.TaskReportID).Messages[0]);
	}

	[Fact]
	public void DebugTaskRunsAConfiguredTaskOnceAndRefusesAnUnknownOne()
	{
		bool ticked = false;
		// Count with null arguments logs "Task Counter ticked". The handler ORs, so any matching
		// message leaves ticked true.
		MessageArrivedHandler handler = delegate(string msg) { ticked |= msg.Contains("Task Counter ticked"); };
		BroadcastLogBroker.Instance.MessageArrived += handler;
		new TaskManager(true).DebugTask("Counter");
		BroadcastLogBroker.Instance.MessageArrived -= handler;
		Assert.True(ticked);
		Exception notFound = Assert.Throws<Exception>(delegate { new TaskManager(true).DebugTask("Missing"); });
		Assert.Equal("Task Missing not found.", notFound.Message);
	}

	[Fact]
	public void SubscriberThatFailsIsDroppedAndLoggingGoesOn()
	{
		int calls = 0;
		// The handler is called only once: after it throws, the broker drops it, and the second
		// WriteInfo neither reaches it nor throws.
		MessageArrivedHandler failing = delegate(string msg) { calls++; throw new IOException("gone"); };
		BroadcastLogBroker.Instance.MessageArrived += failing;
		LogManager.WriteInfo("first");
		LogManager.WriteInfo("second");
		Assert.Equal(1, calls);
	}

	[Fact]
	public void PollingIntervalsFollowTheirUnits()
	{
		// The method is private, so it is read through reflection. 1.5 seconds is 1500 ms, 2 hours
		// is 2 × 3600000 = 7200000 ms, and 2 weeks is 2 × 7 × 86400000 = 1209600000 ms.
		MethodInfo interval = typeof(TaskManager).GetMethod("GetPollingIntervalMilliseconds", BindingFlags.NonPublic | BindingFlags.Instance);
		TaskManager manager = new TaskManager(true);
		Assert.Equal(1500.0, interval.Invoke(manager, new object[] { 1.5, PollingType.Seconds }));
		Assert.Equal(7200000.0, interval.Invoke(manager, new object[] { 2.0, PollingType.Hours }));
		Assert.Equal(1209600000.0, interval.Invoke(manager, new object[] { 2.0, PollingType.Weeks }));
	}

	[Fact]
	public void ExtendedFormatComesOnMatchingMinutesOnly()
	{
		DateTime monday = new DateTime(2026, 12, 14, 2, 59, 30);
		// The start is 2:59:30. "* * * * *" is due once 3:00:00 is reached (30 seconds later) but
		// not at 2:59:59. "0 3 * * *" is due from 2:59:30 to 3:00:30, but not from 3:00:30 to
		// 2:59:30 the next day, which holds no 3:00. "30 * * * 1" is due by 3:30:30 on the start
		// day, whose weekday field matches, but not on the following day, even though 3:30 and
		// 4:30 pass.
		Assert.True(ExtendedFormatHelper.IsExtendedExpired("* * * * *", monday, monday.AddSeconds(30)));
		Assert.False(ExtendedFormatHelper.IsExtendedExpired("* * * * *", monday, monday.AddSeconds(29)));
		Assert.True(ExtendedFormatHelper.IsExtendedExpired("0 3 * * *", monday, monday.AddMinutes(1)));
		Assert.False(ExtendedFormatHelper.IsExtendedExpired("0 3 * * *", monday.AddMinutes(1), monday.AddHours(23)));
		Assert.True(ExtendedFormatHelper.IsExtendedExpired("30 * * * 1", monday, monday.AddMinutes(31)));
		Assert.False(ExtendedFormatHelper.IsExtendedExpired("30 * * * 1", monday.AddDays(1), monday.AddDays(1).AddHours(2)));
	}
}
