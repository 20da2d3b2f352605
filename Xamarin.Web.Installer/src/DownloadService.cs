/*
 * Runs a single, process-wide download loop. Clients add work items to DownloadItems, and Run
 * blocks its calling thread, polling that queue every 100 ms until the installation's cancellation
 * token fires. Each poll drains the queue into a batch, adds the size of every usable URL to a
 * running total, orders the batch by Priority and downloads the items one at a time. DoDownload
 * copies bytes and updates a shared counter, which a once-per-second timer turns into a speed;
 * progress, start and end events carry these figures to listeners. Failures are posted to
 * ErrorService, and each item learns its outcome through Done.
 */
namespace Xamarin.Web.Installer {

	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Net;
	using System.Threading;

	public class DownloadService : IDisposable
	{
		const string CODE_POINT = "DownloadService";

		/// <summary>
		/// Per-item state passed through Utilities.DownloadUrl as userState, so DoDownload and the
		/// progress events know the current URL and its size. One EventArgs instance is reused for
		/// all reports about an item.
		/// </summary>
		sealed class CurrentDownloadState
		{
			public string                            Url;
			public ulong                             CurrentDownloadSize;
			public DownloadServiceWorkItem           Item;
			public DownloadServiceProgressUpdateEventArgs EventArgs;
		}

		public ConcurrentQueue<DownloadServiceWorkItem> DownloadItems { get; private set; }
		public bool                                     InProgress    { get; private set; }

		Timer             timer;
		Stopwatch         watch;
		/// <summary>
		/// Sum of the sizes of every accepted item since the queue was last found empty, so the
		/// total spans batches while new work keeps arriving.
		/// </summary>
		ulong             totalToDownload;
		ulong             downloadedSoFar;
		ulong             previousDownloadedSoFar;
		/// <summary>
		/// Bytes received during the last timer second. The timer thread writes it with
		/// Interlocked, and progress reports read it with Interlocked.Read.
		/// </summary>
		long              bytesPerSecond;

		public event EventHandler<DownloadServiceStatusUpdateEventArgs>   StatusUpdate;
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> ProgressUpdate;
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> DownloadStart;
		public event EventHandler<DownloadServiceProgressUpdateEventArgs> DownloadEnd;

		/// <summary>
		/// Created when the class is first used; the private constructor allows no other instances.
		/// </summary>
		static DownloadService instance = new DownloadService ();

		public static DownloadService Instance {
			get { return instance; }
		}

		private DownloadService ()
		{
			DownloadItems = new ConcurrentQueue<DownloadServiceWorkItem> ();
			totalToDownload = 0;
			downloadedSoFar = 0;
			previousDownloadedSoFar = 0;
			bytesPerSecond = 0;
		}

		~DownloadService ()
		{
			Dispose (false);
		}

		/// <summary>
		/// Runs every 1000 ms on a thread-pool thread. For example, if downloadedSoFar rose from
		/// 3,000,000 to 5,000,000 since the last tick, the speed becomes 2,000,000 bytes per
		/// second.
		/// </summary>
		void DownloadTimerTick (object state)
		{
			Interlocked.Exchange (ref bytesPerSecond, (long) (downloadedSoFar - previousDownloadedSoFar));
			previousDownloadedSoFar = downloadedSoFar;
		}

		/// <summary>
		/// Puts nulls first, then orders by Priority from lowest to highest, so items with
		/// priorities 5, 1 and 3 download in the order 1, 3, 5.
		/// </summary>
		private int CompareWorkItemsByPriority (DownloadServiceWorkItem a, DownloadServiceWorkItem b)
		{
			if (a == null) {
				if (b == null)
					return 0;
				else
					return -1;
			}

			if (b == null)
				return 1;

			return a.Priority.CompareTo (b.Priority);
		}

		internal void Run ()
		{
			Log.Debug ("Download service starting.");

			CancellationToken cancellationToken = InstallationState.Instance.CancellationToken;
			ConcurrentQueue<DownloadServiceWorkItem> q = DownloadItems;

			if (q == null) {
				Log.Debug ("Download queue does not exist");
				return;
			}

			var localItems = new List<DownloadServiceWorkItem> ();

			// Counters restart from zero each time Run is entered.
			watch = new Stopwatch ();
			totalToDownload = 0;
			downloadedSoFar = 0;
			previousDownloadedSoFar = 0;

			while (!cancellationToken.IsCancellationRequested) {
				localItems.Clear ();
				DownloadServiceWorkItem item;

				// Contains compares references here, so an item queued twice in one poll is
				// downloaded once. The list is cleared each poll, so an item queued again later is
				// downloaded again.
				while (q.TryDequeue (out item)) {
					if (item == null)
						continue;
					if (localItems.Contains (item))
						continue;

					List<DownloadItemUrl> urls = item.Urls;
					if (urls == null || urls.Count == 0)
						continue;

					int countZeroLengthOrEmpty = 0;
					foreach (DownloadItemUrl du in urls) {
						if (du == null || String.IsNullOrEmpty (du.Url)) {
							countZeroLengthOrEmpty++;
							continue;
						}

						// Sizes are summed before any download starts, so TotalToDownload covers
						// the whole batch. Null or empty URLs are counted and skipped.
						ulong size = Utilities.GetDownloadSize (du.Url);
						totalToDownload += size;
					}

					// An item is kept when at least one URL is usable; for example, two URLs with
					// one empty gives 1 < 2, and the item is downloaded.
					if (countZeroLengthOrEmpty < urls.Count) {
						localItems.Add (item);
					}
				}

				if (localItems.Count > 0) {
					localItems.Sort (CompareWorkItemsByPriority);

					bool firstDownload = true;

					try {
						// The speed timer exists only while a batch is downloading. The finally
						// block disposes it and raises DownloadEnd even if a download throws.
						timer = new Timer (DownloadTimerTick, null, 0, 1000);

						foreach (DownloadServiceWorkItem di in localItems) {
							if (di == null)
								continue;

							watch.Restart ();
							// Only the first item of a batch raises DownloadStart, so listeners
							// see one start and one end per batch. Restarting the stopwatch spaces
							// out each item's progress reports.
							DownloadItem (di, firstDownload);
							if (firstDownload)
								firstDownload = false;
						}
					} finally {
						timer.Dispose ();
						timer = null;
						OnDownloadEnd ();
					}

					// The totals reset only when no new work arrived during the batch; otherwise
					// the next batch adds to them.
					if (q.IsEmpty) {
						totalToDownload = 0;
						downloadedSoFar = 0;
						previousDownloadedSoFar = 0;
					}
				}

				// Cancellation is checked only at the top of this loop, after the current batch
				// has finished.
				Thread.Sleep (100);
			}

			Log.Debug ("Download service terminating.");
		}

		/// <summary>
		/// Downloads each non-empty URL of one item in order, recording the result per URL. The
		/// first exception stops the remaining URLs. At that point url still holds the failing
		/// entry, so the messages can name its server.
		/// </summary>
		private void DownloadItem (DownloadServiceWorkItem item, bool firstDownload)
		{
			Exception         error                  = null;
			var               downloadedFiles        = new Dictionary <string, string> (StringComparer.Ordinal);
			bool              success                = true;
			string            url                    = null;
			string            summary                = null;
			string            detail                 = null;

			try {
				if (firstDownload)
					OnDownloadStart ();

				var currentDownloadState = new CurrentDownloadState { Item = item };
				OnProgressUpdate (currentDownloadState);

				foreach (DownloadItemUrl du in item.Urls) {
					string itemUrl = du == null ? null : du.Url;
					if (String.IsNullOrEmpty (itemUrl))
						continue;
					url = itemUrl;
					currentDownloadState.Url = itemUrl;

					// The dictionary is keyed by URL with ordinal comparison, so a URL listed
					// twice keeps the last result.
					downloadedFiles[itemUrl] = Utilities.DownloadUrl (itemUrl, DoDownload, downloadToMemory: false, userState: currentDownloadState, destFileName: du.DestinationFileName);
				}
			} catch (WebException wex) {
				// Web errors get a reason text from the exception. The detail message with the
				// full URL is built only when a URL had been reached.
				var reason = Utilities.FormatWebExceptionReason (wex);
				if (!String.IsNullOrEmpty (url)) {
					summary = String.Format (Resources.Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServerWithReason,
						Utilities.GetShortServerName (url),
						item.ClientName, reason);
					detail = String.Format (Resources.Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServerDetailWithReason,
						url,
						item.ClientName, reason);
					Log.Exception (
						"Error downloading URL '{0}' requested by '{1}, web exception was thrown. {2}",
						wex, url, item.ClientName, reason
					);
				} else {
					summary = String.Format (Resources.Xamarin_Web_Installer_DownloadService.Error_DownloadingWithReason, item.ClientName, reason);
					Log.Exception (
						"Error while downloading one of the URLs requested by '{0}', web exception was thrown. {1}",
						wex, item.ClientName, reason
					);
				}
				error   = wex;
				success = false;
			} catch (Exception ex) {
				if (!String.IsNullOrEmpty (url)) {
					summary = String.Format (Resources.Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServer,
						Utilities.GetShortServerName (url),
						item.ClientName);
					detail = String.Format (Resources.Xamarin_Web_Installer_DownloadService.Error_DownloadingFromServerDetail,
						url,
						item.ClientName);
					Log.Exception (
						"Error downloading URL '{0}' requested by '{1}, exception was thrown.",
						ex, url, item.ClientName
					);
				} else {
					summary = String.Format (Resources.Xamarin_Web_Installer_DownloadService.Error_Downloading, item.ClientName);
					Log.Exception (
						"Error while downloading one of the URLs requested by '{0}', exception was thrown.",
						ex, item.ClientName
					);
				}
				error   = ex;
				success = false;
			}

			// The error is posted before Done, so it is reported even if completion handlers
			// throw. Done still runs on failure, receiving whatever files were fetched so far.
			if (!success)
				ErrorService.Instance.Post (summary, ErrorLocation.DownloadService, ex: error, detail: detail);

			try {
				item.Done (success, downloadedFiles, error);
			} catch (Exception ex) {
				Log.Exception ("Failed to finalize download requested by '{0}'.", ex, item.ClientName);
				ErrorService.Instance.Post (
					String.Format (Resources.Xamarin_Web_Installer_DownloadService.Error_ItemDone, item.ClientName),
					ErrorLocation.DownloadService,
					ex: ex
				);
			}
		}

		/// <summary>
		/// Callback handed to Utilities.DownloadUrl. When either stream is null, nothing is copied
		/// and the whole reported length counts as downloaded at once. Otherwise bytes are copied
		/// in 16 KB chunks, with progress reported at most about once a second using the stopwatch
		/// that Run restarts for each item.
		/// </summary>
		void DoDownload (long totalBytes, Stream responseStream, Stream outputStream, Object state)
		{
			// A negative length is clamped to zero before it is stored or counted.
			if (totalBytes < 0)
				totalBytes = 0;

			var passedState = state as CurrentDownloadState;
			if (passedState != null)
				passedState.CurrentDownloadSize = (ulong)totalBytes;

			if (responseStream == null || outputStream == null) {
				downloadedSoFar += (ulong)totalBytes;
				OnProgressUpdate (passedState);
				return;
			}

			byte[] buffer = new byte[16 * 1024];
			int bufferLen = buffer.Length;
			int read = 0;

			while ((read = responseStream.Read (buffer, 0, bufferLen)) > 0) {
				downloadedSoFar += (ulong)read;
				outputStream.Write (buffer, 0, read);

				if (watch.ElapsedMilliseconds >= 1000) {
					OnProgressUpdate (passedState);
					watch.Restart ();
				}
			}
		}

		void OnStatusUpdate (string message, Exception ex = null)
		{
			if (StatusUpdate == null)
				return;

			try {
				StatusUpdate (
					this,
					new DownloadServiceStatusUpdateEventArgs {
						Message    = message,
						Exception  = ex
					}
				);
			} catch (Exception e) {
				Log.Exception ("Download status update handler threw an exception.", e);
			}
		}

		/// <summary>
		/// InProgress is set before listeners are notified. Handler exceptions are logged rather
		/// than rethrown, so a listener cannot stop the download loop.
		/// </summary>
		void OnDownloadStart ()
		{
			InProgress = true;

			if (DownloadStart == null)
				return;

			try {
				DownloadStart (
					this,
					new DownloadServiceProgressUpdateEventArgs {
						Start = true
					}
				);
			} catch (Exception e) {
				Log.Exception ("Download start notification handler failed with exception.", e);
			}
		}

		void OnDownloadEnd ()
		{
			InProgress = false;

			if (DownloadEnd == null)
				return;

			try {
				DownloadEnd (
					this,
					new DownloadServiceProgressUpdateEventArgs {
						End = true
					}
				);
			} catch (Exception e) {
				Log.Exception ("Download start notification handler failed with exception.", e);
			}
		}

		void OnProgressUpdate (CurrentDownloadState state)
		{
			if (ProgressUpdate == null)
				return;

			try {
				ulong bytesPerSecond  = (ulong)Interlocked.Read (ref this.bytesPerSecond);

				// The args object is created once per item and then updated and re-sent, so a
				// listener holding a reference sees its values change.
				if (state.EventArgs == null)
					state.EventArgs = new DownloadServiceProgressUpdateEventArgs ();

				state.EventArgs.Downloaded         = downloadedSoFar;
				state.EventArgs.TotalToDownload    = totalToDownload;
				state.EventArgs.Speed              = bytesPerSecond;
				state.EventArgs.Url                = state.Url;
				state.EventArgs.UrlDownloadSize    = state.CurrentDownloadSize;
				state.EventArgs.Item               = state.Item;

				ProgressUpdate (this, state.EventArgs);
			} catch (Exception e) {
				Log.Exception ("Download progress update handler failed with exception.", e);
			}
		}

		#region IDisposable implementation
		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// When called with false from the finalizer, nothing is released; otherwise only the speed
		/// timer is disposed.
		/// </summary>
		protected virtual void Dispose (bool disposing)
		{
			if (!disposing)
				return;

			if (timer != null) {
				try {
					timer.Dispose ();
					timer = null;
				} catch (Exception ex) {
					Log.Exception ("Failed to dispose download service timer.", ex);
				}
			}
		}
		#endregion
	}
}
