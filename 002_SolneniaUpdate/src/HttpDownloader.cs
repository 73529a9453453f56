using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Solnenia.Logging;

namespace Solnenia.Update
{
	/// <summary>
	/// Fetches files over HTTP; BeginDownload fetches them one after another on a background thread.
	/// </summary>
	public class HttpDownloader : IDownloader
	{
		private Dictionary<Guid, JobStatus> _jobs = new Dictionary<Guid, JobStatus>();

		/// <summary>
		/// Fetch one file, waiting for it at most the given time.
		/// </summary>
		public void Download(string url, string fileName, TimeSpan timeout)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Timeout = (int)timeout.TotalMilliseconds;
			request.ReadWriteTimeout = (int)timeout.TotalMilliseconds;
			using (WebResponse response = request.GetResponse())
			{
				using (Stream input = response.GetResponseStream())
				{
					using (FileStream output = File.Create(fileName))
					{
						input.CopyTo(output);
					}
				}
			}
		}

		/// <summary>
		/// Start fetching each url into the file name at the same index; returns the job's id.
		/// </summary>
		public Guid BeginDownload(string[] urls, string[] fileNames)
		{
			Guid jobId = Guid.NewGuid();
			lock (_jobs)
			{
				_jobs[jobId] = JobStatus.Transferring;
			}
			Thread thread = new Thread(new ParameterizedThreadStart(RunJob));
			thread.IsBackground = true;
			thread.Start(new object[] { jobId, urls, fileNames });
			return jobId;
		}

		/// <summary>
		/// The state of a job that BeginDownload started.
		/// </summary>
		public JobStatus GetJobStatus(Guid jobId)
		{
			lock (_jobs)
			{
				return _jobs[jobId];
			}
		}

		private void RunJob(object state)
		{
			Guid jobId = (Guid)((object[])state)[0];
			string[] urls = (string[])((object[])state)[1];
			string[] fileNames = (string[])((object[])state)[2];

			JobStatus status = JobStatus.Ready;
			for (int i = 0; i < urls.Length; i++)
			{
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(fileNames[i]));
					Download(urls[i], fileNames[i], TimeSpan.FromMinutes(5));
				}
				catch (Exception ex)
				{
					LogManager.WriteError(ex, "Error downloading " + urls[i]);
					status = JobStatus.Error;
					break;
				}
			}

			lock (_jobs)
			{
				_jobs[jobId] = status;
			}
		}
	}
}
