using System;
using System.IO;
using System.Reflection;

namespace Solnenia.Logging
{
	/// <summary>
	/// Appends each entry to the log file named after ApplicationName in the program's folder and
	/// hands it to the log broadcaster.
	/// </summary>
	public class LogManager
	{
		private static string _applicationName;
		private static StreamWriter _writer;
		private static object _impLock = new object();

		/// <summary>
		/// Names the log file; the entry assembly's name until it is set.
		/// </summary>
		public static string ApplicationName
		{
			get
			{
				if (_applicationName == null)
				{
					_applicationName = Assembly.GetEntryAssembly() == null ? "Solnenia" : Assembly.GetEntryAssembly().GetName().Name;
				}
				return _applicationName;
			}
			set
			{
				lock (_impLock)
				{
					Shutdown();
					_applicationName = value;
				}
			}
		}

		/// <summary>
		/// Writes an information entry.
		/// </summary>
		public static void WriteInfo(string format, params object[] args)
		{
			Write("Info", null, format, args);
		}

		/// <summary>
		/// Writes a warning entry.
		/// </summary>
		public static void WriteWarning(string format, params object[] args)
		{
			Write("Warning", null, format, args);
		}

		/// <summary>
		/// Writes a warning entry with its exception.
		/// </summary>
		public static void WriteWarning(Exception ex, string format, params object[] args)
		{
			Write("Warning", ex, format, args);
		}

		/// <summary>
		/// Writes an error entry.
		/// </summary>
		public static void WriteError(string message)
		{
			Write("Error", null, message, null);
		}

		/// <summary>
		/// Writes an error entry with its exception.
		/// </summary>
		public static void WriteError(Exception ex, string format, params object[] args)
		{
			Write("Error", ex, format, args);
		}

		/// <summary>
		/// Writes a critical error entry with its exception.
		/// </summary>
		public static void WriteCriticalError(Exception ex, string format, params object[] args)
		{
			Write("Critical", ex, format, args);
		}

		/// <summary>
		/// Closes the log file; the next entry opens it again.
		/// </summary>
		public static void Shutdown()
		{
			lock (_impLock)
			{
				if (_writer != null)
				{
					_writer.Close();
					_writer = null;
				}
			}
		}

		private static void Write(string level, Exception ex, string format, object[] args)
		{
			string message = (args == null || args.Length == 0) ? format : string.Format(format, args);
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + message;
			if (ex != null)
			{
				line += Environment.NewLine + ex.ToString();
			}
			lock (_impLock)
			{
				if (_writer == null)
				{
					_writer = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ApplicationName + ".log"), true);
					_writer.AutoFlush = true;
				}
				_writer.WriteLine(line);
			}
			BroadcastLogBroker.Instance.BroadcastMessage(line);
		}
	}
}
