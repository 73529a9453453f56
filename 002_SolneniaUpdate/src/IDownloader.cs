using System;

namespace Solnenia.Update
{
	/// <summary>
	/// Fetches files from the update location.
	/// </summary>
	public interface IDownloader
	{
		/// <summary>
		/// Fetch one file, waiting for it at most the given time.
		/// </summary>
		void Download(string url, string fileName, TimeSpan timeout);

		/// <summary>
		/// Start fetching each url into the file name at the same index; returns the job's id.
		/// </summary>
		Guid BeginDownload(string[] urls, string[] fileNames);

		/// <summary>
		/// The state of a job that BeginDownload started.
		/// </summary>
		JobStatus GetJobStatus(Guid jobId);
	}
}
