/*
 * Carries download progress and status to event listeners. DownloadService fills the internal
 * setters, so code outside the assembly can only read them, except End.
 */
namespace Xamarin.Web.Installer {

	public class DownloadServiceProgressUpdateEventArgs : System.EventArgs
	{
		public ulong TotalToDownload { get; internal set; }
		public ulong Downloaded  { get; internal set; }
		/// <summary>
		/// Bytes per second, measured over the last timer tick.
		/// </summary>
		public ulong Speed       { get; internal set; }

		public DownloadServiceWorkItem Item { get; internal set; }

		public string Url { get; internal set; }
		public ulong UrlDownloadSize { get; internal set; }

		public bool Start { get; internal set; }
		public bool End   { get; set; }
	}

	public class DownloadServiceStatusUpdateEventArgs : System.EventArgs
	{
		public System.Exception Exception { get; internal set; }
		public string Message { get; internal set; }
	}
}
