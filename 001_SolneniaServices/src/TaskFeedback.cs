using System;
using Solnenia.Remoting;

namespace Solnenia.Services
{    
    /// <summary>
    /// Provides feedback re: task progress
    /// </summary>
    public class TaskFeedback
    {
        /// <summary>
        /// This key is fixed at construction. If it is null or empty, every report method does
        /// nothing and raises no event.
        /// </summary>
        private string _taskKey;

        /// <summary>
        /// Feedback object passes updates and messages back to a task
        /// </summary>
        public TaskFeedback(string taskKey)
        {
            _taskKey = taskKey;
        }

        /// <summary>
        /// When the progress of a task has changed
        /// </summary>
        public event ProgressEventHandler ProgressUpdate;

        /// <summary>
        /// Call when the progress of the task has changed
        /// </summary>
        protected void OnProgressUpdate(TaskProgress progress)
        {
            // With no subscribers, the update still happens in the shared progress and history,
            // but no event is raised.
            if (this.ProgressUpdate != null)
            {
                this.ProgressUpdate(this, new FeedbackEventArgs(progress));
            }
        }

        #region Report Progress

        /// <summary>
        /// Reports progress
        /// </summary>
        /// <param name="percent">Percent complete (0 to 100)</param>
        /// <param name="message">Description of progress</param>
        public void ReportProgress(decimal percent, string message)
        {
            // Null statistics, a zero ID and a null key leave the earlier statistics and tracking
            // values unchanged.
            ReportProgress(percent, message, null, null, 0, null);
        }


        /// <summary>        
        /// Reports progress
        /// </summary>
        /// <param name="currentStep">Steps completed</param>
        /// <param name="stepCount">Steps to complete</param>
        /// <param name="message">Descriptio of status</param>
        public void ReportProgress(int currentStep, int stepCount, string message)
        {
            // A stepCount of zero or less reports 0% instead of dividing by zero. currentStep is
            // not bounded, so 3 of 8 gives 37.5 (stored as 38), and 10 of 8 gives 125.
            decimal progress = 0;
            if (stepCount > 0)
                progress = ((decimal)currentStep / (decimal)stepCount) * 100;

            // An empty tracking key is ignored just like null, so this call leaves the tracking
            // key unchanged.
            ReportProgress(progress, message, null, null, 0, "");
        }


        /// <summary>
        /// Reports progress
        /// </summary>
        /// <param name="currentStep">Steps completed</param>
        /// <param name="stepCount">Steps to complete</param>
        /// <param name="formatString">Message to display, with variables in C# {0} formart</param>
        /// <param name="args">Arguments</param>
        public void ReportProgress(int currentStep, int stepCount, string formatString, params object[] args)
        {
            try
            {
                // string.Format throws on a malformed format string or a null one. The catch also
                // traps any exception thrown further down, including one from a ProgressUpdate
                // handler, and then reports a second time.
                string message = string.Format(formatString, args);
                ReportProgress(currentStep, stepCount, message);
            }
            catch
            {
                // This call binds to the non-params ReportProgress(string), so it cannot recurse
                // back into this method. It changes only the state and description, not the
                // percentage.
                ReportProgress("Error formating log: " + formatString);
            }
        }


        /// <summary>
        /// Reports progress
        /// </summary>
        /// <param name="percent">Percent complete (0 to 100)</param>
        /// <param name="statNames">Names of additonal statitics pairs to report</param>
        /// <param name="statValues">Values of additional statistics pairs to report</param>
        /// <param name="message">Description of progress</param>
        /// <param name="trackingID">ID to associated this task instance to another</param>
        public void ReportProgress(decimal percent, string message, string[] statNames, string[] statValues, int trackingID)
        {
            // A null trackingKey is ignored, so any earlier tracking key is kept.
            ReportProgress(percent, message, statNames, statValues, trackingID, null);
        }


        /// <summary>
        /// Reports progress
        /// </summary>
        /// <param name="percent">Percent complete (0 to 100)</param>
        /// <param name="statNames">Names of additonal statitics pairs to report</param>
        /// <param name="statValues">Values of additional statistics pairs to report</param>
        /// <param name="message">Description of progress</param>
        /// <param name="trackingKey">Tracking key used to associated this task instance to another</param>
        public void ReportProgress(decimal percent, string message, string[] statNames, string[] statValues, string trackingKey)
        {
            // A trackingID of 0 is ignored, so any earlier tracking ID is kept.
            ReportProgress(percent, message, statNames, statValues, 0, trackingKey);
        }


        /// <summary>
        /// Reports progress
        /// </summary>
        /// <param name="message">Description of progress</param>
        public void ReportProgress(string message)
        {
            // This overload updates only the state and description. Percentage, statistics and
            // tracking values keep their previous values.
            if (!string.IsNullOrEmpty(_taskKey))
            {
                // The progress is looked up on each call. If nothing is found for the key, the
                // report is dropped silently with no history entry and no event.
                TaskProgress progress = TaskManager.GetTaskProgress(_taskKey);

                if (progress != null)
                {
                    // Any progress report sets the state back to Active, even if the task was
                    // already completed, cancelled or in error.
                    progress.State = TaskProgressState.Active;
                    progress.ProgressDescription = message;

                    // Record to history
                    AppendToFeedbackHistory(message, progress);

                    // Report
                    OnProgressUpdate(progress);
                }                
            }
        }


        /// <summary>
        /// Reports progress
        /// </summary>
        /// <param name="formatString">Message to display, with variables in C# {0} formart</param>
        /// <param name="args">Arguments</param>
        public void ReportProgress(string formatString, params object[] args)
        {
            try
            {
                string message = string.Format(formatString, args);
                ReportProgress(message);
            }
            catch
            {
                // This binds to ReportProgress(string), not to this params overload, so a failing
                // format cannot loop.
                ReportProgress("Error formating log: " + formatString);
            }
        }

        /// <summary>
        /// Reports progress
        /// </summary>
        /// <param name="percent">Percent complete (0 to 100)</param>
        /// <param name="statNames">Names of additonal statitics pairs to report</param>
        /// <param name="statValues">Values of additional statistics pairs to report</param>
        /// <param name="message">Description of progress</param>
        /// <param name="trackingID">ID to associated this task instance to another</param>
        /// <param name="trackingKey">Tracking key used to associated this task instance to another</param>
        public void ReportProgress(decimal percent, string message, string[] statNames, string[] statValues, int trackingID, string trackingKey)
        {
            if (!string.IsNullOrEmpty(_taskKey))
            {
                TaskProgress progress = TaskManager.GetTaskProgress(_taskKey);

                if (progress != null)
                {
                    // The state and fields are set before the history entry is added and the event
                    // is raised, so listeners see the new values.
                    progress.State = TaskProgressState.Active;
                    // Math.Round on a decimal rounds halves to even, so 37.5 becomes 38 and 2.5
                    // becomes 2. Nothing clamps the result to 0..100, and a percent beyond the
                    // Int32 range makes Convert.ToInt32 throw an OverflowException.
                    progress.ProgressPercentage = System.Convert.ToInt32(Math.Round(percent));
                    progress.ProgressDescription = message;

                    // Zero, null and empty mean "leave as is" here, so earlier tracking values and
                    // statistics carry over between progress reports. The completion methods
                    // overwrite them instead.
                    if (trackingID != 0)
                        progress.TrackingID = trackingID;
                    if (!string.IsNullOrEmpty(trackingKey))
                        progress.TrackingKey = trackingKey;
                    if (statNames != null)
                        progress.StatNames = statNames;
                    if (statValues != null)
                        progress.StatValues = statValues;

                    //Record progess to Task History
                    AppendToFeedbackHistory(message, progress);

                    // Report
                    OnProgressUpdate(progress);
                }
            }
        }

        /// <summary>
        /// Records feedback to the task history
        /// </summary>
        private static void AppendToFeedbackHistory(string message, TaskProgress progress)
        {
            // History is found through the progress record's TaskReportID, not through the task
            // key. If no history exists, the entry is skipped but the update event is still
            // raised.
            TaskHistory history = TaskManager.GetTaskHistory(progress.TaskReportID);

            if (history != null)
                history.Entries.Add(new FeedbackEntry(message));
        }

        #endregion

        #region Report End Status

        /// <summary>
        /// Indicates that task has been cancel and records message to history
        /// </summary>
        /// <param name="message">Cancellation reason</param>
        public void ReportCancellation(string message)
        {
            if (!string.IsNullOrEmpty(_taskKey))
            {
                TaskProgress progress = TaskManager.GetTaskProgress(_taskKey);

                if (progress != null)
                {
                    progress.State = TaskProgressState.Cancelled;
                    progress.ProgressDescription = message;

                    //Record Progress to Task History
                    AppendToFeedbackHistory("Cancelled: " + message, progress);

                    // Report
                    OnProgressUpdate(progress);
                }
            }
        }


        /// <summary>
        /// Reports an error and records message to history
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="exception">Exception</param>
        public void ReportError(string message, Exception exception)
        {
            if (!string.IsNullOrEmpty(_taskKey))
            {
                TaskProgress progress = TaskManager.GetTaskProgress(_taskKey);

                if (progress != null)
                {
                    progress.State = TaskProgressState.Error;
                    // The exception is stored as passed. Only the history entry carries the
                    // "Error: " prefix.
                    progress.Exception = exception;
                    progress.ProgressDescription = message;

                    //Record Progress to Task History
                    AppendToFeedbackHistory("Error: " + message, progress);

                    // Report
                    OnProgressUpdate(progress);
                }
            }
        }


        /// <summary>
        /// Reports completion
        /// </summary>
        /// <param name="message">Title of completion</param>
        public void ReportCompletion(string message)
        {
            // Passing nulls and 0 here clears the earlier statistics and tracking values, because
            // completion assigns them unconditionally.
            ReportCompletion(message, null, null, 0, null);
        }


        /// <summary>
        /// Reports completion
        /// </summary>
        /// <param name="message">Title of completion</param>
        /// <param name="statNames">Names of additonal statitics pairs to report</param>
        /// <param name="statValues">Values of additional statistics pairs to report</param>
        /// <param name="trackingID">ID to associated this task instance to another</param>
        public void ReportCompletion(string message, string[] statNames, string[] statValues, int trackingID)
        {
            ReportCompletion(message, statNames, statValues, trackingID, null);
        }


        /// <summary>
        /// Reports completion
        /// </summary>
        /// <param name="message">Title of completion</param>
        /// <param name="statNames">Names of additonal statitics pairs to report</param>
        /// <param name="statValues">Values of additional statistics pairs to report</param>
        /// <param name="trackingKey">Tracking key used to associated this task instance to another</param>
        public void ReportCompletion(string message, string[] statNames, string[] statValues, string trackingKey)
        {
            ReportCompletion(message, statNames, statValues, 0, trackingKey);
        }

        /// <summary>
        /// Reports completion
        /// </summary>
        /// <param name="message">Title of completion</param>
        /// <param name="statNames">Names of additonal statitics pairs to report</param>
        /// <param name="statValues">Values of additional statistics pairs to report</param>
        /// <param name="trackingID">ID to associated this task instance to another</param>
        /// <param name="trackingKey">Tracking key used to associated this task instance to another</param>
        public void ReportCompletion(string message, string[] statNames, string[] statValues, int trackingID, string trackingKey)
        {
            if (!string.IsNullOrEmpty(_taskKey))
            {
                TaskProgress progress = TaskManager.GetTaskProgress(_taskKey);

                if (progress != null)
                {
                    // The percentage is forced to 100 whatever was last reported.
                    progress.State = TaskProgressState.Completed;
                    progress.ProgressPercentage = 100;
                    progress.ProgressDescription = message;

                    // These are assigned unconditionally, unlike in ReportProgress. The
                    // message-only overloads therefore clear any statistics and tracking values
                    // set by earlier progress reports.
                    progress.TrackingID = trackingID;
                    progress.StatNames = statNames;
                    progress.StatValues = statValues;
                    progress.TrackingKey = trackingKey;

                    //Record to Task History
                    AppendToFeedbackHistory(message, progress);

                    // Report
                    OnProgressUpdate(progress);
                }
            }
        }


        /// <summary>
        /// Reports completion with one or more errors
        /// </summary>
        /// <param name="message">Title of completion</param>
        public void ReportCompletionWithErrors(string message)
        {
            ReportCompletionWithErrors(message, null, null, 0, null);
        }


        /// <summary>
        /// Reports completion with one or more errors
        /// </summary>
        /// <param name="message">Title of completion</param>
        /// <param name="statNames">Names of additonal statitics pairs to report</param>
        /// <param name="statValues">Values of additional statistics pairs to report</param>
        /// <param name="trackingID">ID to associated this task instance to another</param>
        public void ReportCompletionWithErrors(string message, string[] statNames, string[] statValues, int trackingID)
        {
            ReportCompletionWithErrors(message, statNames, statValues, trackingID, null);
        }


        /// <summary>
        /// Reports completion with one or more errors
        /// </summary>
        /// <param name="message">Title of completion</param>
        /// <param name="statNames">Names of additonal statitics pairs to report</param>
        /// <param name="statValues">Values of additional statistics pairs to report</param>
        /// <param name="trackingKey">Tracking key used to associated this task instance to another</param>
        public void ReportCompletionWithErrors(string message, string[] statNames, string[] statValues, string trackingKey)
        {
            ReportCompletionWithErrors(message, statNames, statValues, 0, trackingKey);
        }


        /// <summary>
        /// Reports completion with one or more errors
        /// </summary>
        /// <param name="message">Title of completion</param>
        /// <param name="statNames">Names of additonal statitics pairs to report</param>
        /// <param name="statValues">Values of additional statistics pairs to report</param>
        /// <param name="trackingID">ID to associated this task instance to another</param>
        /// <param name="trackingKey">Tracking key used to associated this task instance to another</param>
        public void ReportCompletionWithErrors(string message, string[] statNames, string[] statValues, int trackingID, string trackingKey)
        {
            if (!string.IsNullOrEmpty(_taskKey))
            {
                TaskProgress progress = TaskManager.GetTaskProgress(_taskKey);

                if (progress != null)
                {
                    // As in ReportCompletion, the percentage is forced to 100 and the statistics
                    // and tracking values are replaced outright, so null clears them.
                    progress.State = TaskProgressState.CompletedWithErrors;
                    progress.ProgressPercentage = 100;
                    progress.ProgressDescription = message;

                    progress.TrackingID = trackingID;
                    progress.StatNames = statNames;
                    progress.StatValues = statValues;
                    progress.TrackingKey = trackingKey;

                    //Record to Task History
                    AppendToFeedbackHistory(message, progress);

                    // Report
                    OnProgressUpdate(progress);
                }
            }
        }

        #endregion
    }
}
