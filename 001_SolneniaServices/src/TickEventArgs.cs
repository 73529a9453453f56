/*
 * Carries the inputs for one tick of a task: the argument array, database settings, a name/value
 * parameter collection, and an internal task key and task reference. The obsolete Report methods
 * forward to the task's Feedback object only when the key is non-empty. Without a key they
 * silently do nothing.
 */
using System;
using System.Collections.Specialized;

namespace Solnenia.Services
{
    public class TickEventArgs : EventArgs
    {
        object[] _args;
        string _taskKey;
        /// <summary>
        /// Set within the assembly; every Report method dereferences it whenever TaskKey is
        /// non-empty, so it is expected to be assigned together with the key.
        /// </summary>
        internal Task _task;
        DatabaseSettings _database;
        NameValueCollection _parameters;

        /// <summary>
        /// With this constructor Arguments stays null.
        /// </summary>
        public TickEventArgs()
        {
        }
        public TickEventArgs(object[] args)
        {
            _args = args;
        }

        internal string TaskKey
        {
            get { return _taskKey; }
            set { _taskKey = value; }
        }

        public object[] Arguments
        {
            get { return _args; }
        }

		public DatabaseSettings Database
		{
		    get { return _database; }
		    set { _database = value; }
		}

        public NameValueCollection Parameters
        {
            get
            {
                // The collection is created on first read. If null is assigned through the setter,
                // the next read creates a fresh empty collection, so the getter never returns
                // null.
                if (_parameters == null) { _parameters = new NameValueCollection(); }
                return _parameters;
            }
            set { _parameters = value; }
        }

        [Obsolete("This method is obsolete, it has been replaced by Task.Feedback.ReportProgress")]
        public void ReportTaskProgress(int percentProgress, string progressDescription)
        {
                // A null or empty key makes the call a no-op rather than an error.
                if (!string.IsNullOrEmpty(_taskKey))
                {
                    // The integer percentage is widened to decimal unchanged, for example 50
                    // becomes 50m.
                    _task.Feedback.ReportProgress(Convert.ToDecimal(percentProgress), progressDescription);
                }
        }

		[Obsolete("This method is obsolete, it has been replaced by Task.Feedback.ReportProgress")]
		public void ReportTaskProgress(int percentProgress, string progressDescription, string[] statNames, string[] statValues, int trackingID)
		{
		    if (!string.IsNullOrEmpty(_taskKey))
		    {
		        // This overload passes the statistic arrays and the integer tracking ID through as
		        // given.
		        _task.Feedback.ReportProgress(Convert.ToDecimal(percentProgress), progressDescription, statNames, statValues, trackingID);
		    }
		}

		[Obsolete("This method is obsolete, it has been replaced by Task.Reporting.ReportProgress")]
		public void ReportTaskProgress(int percentProgress, string progressDescription, string[] statNames, string[] statValues, string trackingKey)
		{
		    if (!string.IsNullOrEmpty(_taskKey))
		    {
		        // Same as the integer overload, except that the tracking identifier is a string
		        // key.
		        _task.Feedback.ReportProgress(Convert.ToDecimal(percentProgress), progressDescription, statNames, statValues, trackingKey);
		    }
		}

        [Obsolete("This method is obsolete, it has been replaced by Task.Reporting.ReportCancellation")]
        public void ReportTaskCancelled(string cancelDescription)
        {
                // Same key check as the progress methods: without a key, the cancellation is
                // dropped.
                if (!String.IsNullOrEmpty(_taskKey))
                {
                    _task.Feedback.ReportCancellation(cancelDescription);
                }
        }
        [Obsolete("This method is obsolete, it has been replaced by Task.Reporting.ReportError")]
        public void ReportTaskErrored(string errorDescription, Exception exception)
        {
                if (!string.IsNullOrEmpty(_taskKey))
                {
                    // The exception object is forwarded as is, alongside its description.
                    _task.Feedback.ReportError(errorDescription, exception);
                }
        }

        [Obsolete("This method is obsolete, it has been replaced by Task.Reporting.ReportCompletion")]
        public void ReportTaskCompleted(string completedDescription)
        {
                if (!string.IsNullOrEmpty(_taskKey))
                {
                    _task.Feedback.ReportCompletion(completedDescription);
                }
        }

		[Obsolete("This method is obsolete, it has been replaced by Task.Reporting.ReportCompletion")]
		public void ReportTaskCompleted(string completedDescription, string[] statNames, string[] statValues, int trackingID)
		{
		    if (!string.IsNullOrEmpty(_taskKey))
		    {
		        // Statistic names and values are passed as two parallel arrays, together with the
		        // integer tracking ID.
		        _task.Feedback.ReportCompletion(completedDescription, statNames, statValues, trackingID);
		    }
		}

		[Obsolete("This method is obsolete, it has been replaced by Task.Reporting.ReportCompletion")]
		public void ReportTaskCompleted(string completedDescription, string[] statNames, string[] statValues, string trackingKey)
		{
		    if (!String.IsNullOrEmpty(_taskKey))
		    {
		        // The string tracking key variant of the completion report above.
		        _task.Feedback.ReportCompletion(completedDescription, statNames, statValues, trackingKey);
		    }
		}
    }
}
