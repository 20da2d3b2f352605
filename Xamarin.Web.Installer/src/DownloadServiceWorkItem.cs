/*
 * Describes one client's download request (its URLs, priority and name) and records the outcome
 * when the download service calls Done, which also raises Completed. The result properties are set
 * only through Done, so until then they read false, false, null and null.
 */
namespace Xamarin.Web.Installer {

	using System;
	using System.Collections.Generic;

	public class DownloadServiceWorkItem
	{
		public List <DownloadItemUrl> Urls       { get; set; }
		public uint                   Priority   { get; set; }
		public string                 ClientName { get; set; }
		public bool                   DownloadFinished   { get; private set; }
		public bool                   DownloadSuccessful { get; private set; }
		public Exception              DownloadException  { get; private set; }
		public Dictionary<String,String> DownloadedFilePaths { get; private set; } // URL -> downloaded file path

		public event EventHandler<DownloadServiceWorkItemCompletedEventArgs> Completed;

		/// <summary>
		/// The outcome is stored before Completed is raised, so handlers can read it from the item.
		/// Completed runs on the download thread; if a handler throws, DownloadService logs the
		/// exception and posts it as an error.
		/// </summary>
		public void Done (bool success, Dictionary <string, string> downloadedFilePaths, Exception exception)
		{
			DownloadFinished    = true;
			DownloadSuccessful  = success;
			DownloadException   = exception;
			DownloadedFilePaths = downloadedFilePaths;

			if (Completed == null)
				return;

			Completed (this, new DownloadServiceWorkItemCompletedEventArgs { Item = this });
		}
	}

	public class DownloadServiceWorkItemCompletedEventArgs : EventArgs
	{
		public DownloadServiceWorkItem Item { get; internal set; }
	}
}
