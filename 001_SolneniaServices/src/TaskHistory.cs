/*
 * Holds the history of one task: its key, numeric ID, creation time and a list of FeedbackEntry
 * messages. Each entry is stamped with the local time when it is created.
 */
using System;
using System.Collections.Generic;

namespace Solnenia.Services
{
    public class TaskHistory
    {
        DateTime _createdDate;
        List<FeedbackEntry> _entries;
        string _taskKey;
		int _takHistoryID;

        public TaskHistory(int taskHistoryID, string taskKey)
        {
            // Local clock time, taken once when the history is constructed.
            _createdDate = DateTime.Now;
            _entries = new List<FeedbackEntry>();
			_takHistoryID = taskHistoryID;
            _taskKey = taskKey;
        }

        public DateTime CreatedDate { get { return _createdDate; } }
        /// <summary>
        /// Returns the live list rather than a copy, so callers add entries to it directly.
        /// </summary>
        public List<FeedbackEntry> Entries { get { return _entries; } }
        public string TaskKey { get { return _taskKey; } }
		public int TaskHistoryID { get { return _takHistoryID; } }


    }

    public class FeedbackEntry
    {
        DateTime _entryDate;
        string _message;

        public FeedbackEntry(string message)
        {
            // The timestamp defaults to the moment of construction, but the setter below lets
            // callers overwrite it.
            _entryDate = DateTime.Now;
            _message = message;
        }

        public DateTime EntryDate { get { return _entryDate; } set { _entryDate = value; } }
        public string Message { get { return _message; } set { _message = value; } }
    }


}
