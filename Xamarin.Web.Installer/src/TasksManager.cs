/*
 * Runs the installer's start-up and background work through one shared instance. Start loads the
 * embedded manifest and then, on a long-running task, checks the network, fetches the online
 * manifest and sizes, and detects components. It reports each step through InitialTaskProgress and
 * completes InitialTask with the outcome. DetectComponents records each item's status, queues
 * downloads for items that need installing and collects items whose licence must be shown.
 * StartDownloads checks disk space before running the download service in the background.
 * WaitForTask blocks on such tasks and maps cancellation and faults onto the installation status
 * and error reports, while Stop cancels the shared installation token that waits, downloads and
 * detection observe.
 */
using System;
using System.Collections.Generic;

using System.Threading;
using System.Threading.Tasks;

using System.Linq;

using Xamarin.Installer.Common;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Web.Installer
{
	public class TasksManager
	{
		/// <summary>
		/// Four-part zero version that LogComponent treats as "nothing installed"; missing or
		/// unparsable installed versions end up equal to it.
		/// </summary>
		static readonly Version nullVersion = new Version (0, 0, 0, 0);
		/// <summary>
		/// Sole instance; the constructor is private, so callers go through Instance.
		/// </summary>
		static TasksManager instance = new TasksManager ();

		const string CODE_POINT = "TasksManager";
		const double DETECTION_WAIT_TIMEOUT = 5.0;

		/// <summary>
		/// Source behind InitialTask. It is completed with true after start-up, with false when the
		/// network is unreachable, or with the exception that stopped the start-up work.
		/// </summary>
		TaskCompletionSource<bool> initialTaskCompletionSource;

		/// <summary>
		/// Raised on the calling thread with a short status text for each start-up step and for
		/// each component found or detected; during Start that thread is a background task.
		/// </summary>
		public event Action<string> InitialTaskProgress;

		public static TasksManager Instance {
			get { return instance; }
		}

		public Task InitialTask {
			get;
			private set;
		}

		public DownloadService DownloadService {
			get;
			private set;
		}

		private TasksManager ()
		{
		}

		/// <summary>
		/// Must run before InitialTask or DownloadService are used, since both stay null until
		/// then.
		/// </summary>
		public void Start ()
		{
			InstallationState iis = InstallationState.Instance;

			// Routes exceptions from tasks nobody observed, such as a failed continuation, to the
			// log and the error service.
			TaskScheduler.UnobservedTaskException += UnhandledTaskException;

			DownloadService = Xamarin.Web.Installer.DownloadService.Instance;
			initialTaskCompletionSource = new TaskCompletionSource<bool> ();
			InitialTask = initialTaskCompletionSource.Task;

			// Loads the embedded manifest up front so the state has items before the online fetch,
			// or without it.
			Utilities.FallBackToEmbeddedManifest (iis);
			Task.Factory.StartNew (e => {
				using (ThreadWrapper.Get ()) {
					try {
						// When offline this also completes InitialTask with false, so waiters are
						// released before the fallback below runs.
						// The offline installer reads everything from its offline store.
						bool networking = iis.OfflineMode || DoDetectNetworkConnectivity (initialTaskCompletionSource);
						if (!networking) {
							Log.Info ("No network connectivity. Falling back to embedded manifest. Software might be older versions than currently published!");
							Utilities.FallBackToEmbeddedManifest (iis);
							return;
						}

						OnInitialTaskProgress ("Retrieving installation manifest");
						// The online manifest is applied through SetInstallationPath, then sizes
						// are fetched and DetectComponents evaluates the resulting item set.
						var manifest = Utilities.GetInstallerManifest ();
						iis.SetInstallationPath (manifest, false);
						iis.InstallationSizes = Utilities.GetInstallationSizes ();

						DetectComponents ();
						OnInitialTaskProgress ("Initial tasks completed");
						initialTaskCompletionSource.TrySetResult (true);
					} catch (Exception e2) {
						// Any failure, including a detection exception rethrown by
						// DetectComponents, faults InitialTask.
						initialTaskCompletionSource.TrySetException (e2);
					}
				}
			}, iis.CancellationToken, TaskCreationOptions.LongRunning).ContinueWith (t => {
				// The TrySet calls do nothing when the body has already completed the source, so
				// these branches take effect only when the body did not finish on its own.
				if (t.IsFaulted) {
					if (t.Exception != null)
						initialTaskCompletionSource.TrySetException (t.Exception);
					else
						initialTaskCompletionSource.TrySetResult (false);

					return;
				}

				if (t.IsCanceled)
					initialTaskCompletionSource.TrySetCanceled ();
			}, iis.CancellationToken);
		}

		void OnInitialTaskProgress (string message)
		{
			// Skips raising when no handler is attached.
			if (InitialTaskProgress == null)
				return;

			InitialTaskProgress (message);
		}

		/// <summary>
		/// Applies the online manifest to the shared state and walks its items, warning about null
		/// entries and reporting one phase per item; the returned list stays empty. Throws on a
		/// null monitor.
		/// </summary>
		public List<Tuple<string, string>> GatherUrls (IGatherUrlsMonitor monitor)
		{
			if (monitor == null)
				throw new ArgumentNullException ("monitor");

			var ret = new List<Tuple<string, string>> ();
			var iis = InstallationState.Instance;

			monitor.Phase ("downloading manifest");
			var manifest = Utilities.GetInstallerManifest ();

			monitor.Phase ("setting up instance to use the manifest");
			iis.SetInstallationPath (manifest, false);
			foreach (var kvp in iis.SoftwareItems) {
				ISoftwareItem item = kvp.Value;

				if (item == null) {
					monitor.Warning ("Empty value in software item collection");
					continue;
				}

				monitor.Phase (String.Format ("collecting URLs from software item '{0}'", item.Name));
			}

			return ret;
		}

		void UnhandledTaskException (object sender, UnobservedTaskExceptionEventArgs e)
		{
			// Exceptions already observed elsewhere are not reported again.
			if (e.Observed)
				return;

			Log.Exception ("Unhandled exception caught in a task.", e.Exception);
			ErrorService.Instance.Post ("Unhandled exception in one of the tasks", ErrorLocation.TasksManager, e.Exception);
		}

		/// <summary>
		/// Checks reachability once. On the first failure the loop body completes the source with
		/// false, posts an error, records the status as aborted and returns false; it logs an error
		/// if the source was already completed.
		/// </summary>
		bool DoDetectNetworkConnectivity (TaskCompletionSource<bool> tcs)
		{
			OnInitialTaskProgress ("Checking network connectivity");
			while (!Utilities.IsWebReachable ()) {
				if (!tcs.TrySetResult (false))
					Log.Error ("Network not reachable, failed to set task status.");
				ErrorService.Instance.Post ("Network is not reachable", ErrorLocation.TasksManager, detail: "Installer wasn't able to reach Xamarin servers. Please try again later.");
				Utilities.LogStatus (InstallationStatus.AbortedByUser, InstallationFailureCause.Other);

				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns true only when the task finished successfully. An already completed task is
		/// judged at once, without touching the installation status. Otherwise the call blocks
		/// until the task ends or the shared token is cancelled.
		/// </summary>
		public bool WaitForTask (Task task, string taskName)
		{
			if (task == null)
				throw new ArgumentNullException ("task");

			if (String.IsNullOrEmpty (taskName))
				taskName = "Unnamed";

			if (task.IsCompleted) {
				Log.Debug ("{0} task already completed.", taskName);
				return !task.IsFaulted && !task.IsCanceled;
			}

			Log.Debug ("{0} task executing ({1}). Waiting for it to finish.", taskName, task.Status);
			var iis = InstallationState.Instance;
			bool wasCancelled = false;
			string msg;

			try {
				// Cancelling the token ends the wait with OperationCanceledException, while the
				// task itself may keep running; a faulted or cancelled task makes Wait throw
				// AggregateException instead.
				task.Wait (iis.CancellationToken);
			} catch (OperationCanceledException) {
				wasCancelled = true;
			} catch (ObjectDisposedException ex) {
				msg = String.Format ("{0} task was disposed", taskName);
				Log.Exception (msg, ex);
				ErrorService.Instance.Post (msg, ErrorLocation.TasksManager, ex);
				iis.Status = InstallationStatus.Failed;
				Utilities.LogStatus (iis.Status, InstallationFailureCause.Other, taskManagerException: ex);
				return false;
			} catch (AggregateException ex) {
				iis.Status = InstallationStatus.Failed;
				Utilities.LogStatus (iis.Status, InstallationFailureCause.Other, taskManagerException: ex);
				msg = String.Format ("{0} task interrupted by exception", taskName);
				Log.Exception (msg, ex);
				if (ex.InnerExceptions != null && ex.InnerExceptions.Count > 0) {
					ErrorService service = ErrorService.Instance;
					foreach (Exception e in ex.InnerExceptions) {
						if (e is OperationCanceledException) {
							wasCancelled = true;
							continue;
						}

						service.Post (msg, ErrorLocation.TasksManager, e);
					}
				}
				return false;
			}

			// Reached when the wait was cancelled through the token; that outcome counts as a user
			// abort.
			if (wasCancelled || task.IsCanceled) {
				msg = String.Format ("{0} was cancelled.", taskName);
				Log.Info (msg);
				iis.Status = InstallationStatus.AbortedByUser;
				ErrorService.Instance.Post (msg, ErrorLocation.TasksManager);
				Utilities.LogStatus (iis.Status, InstallationFailureCause.Other);
				return false;
			}

			if (task.IsFaulted) {
				msg = String.Format ("{0} task faulted", taskName);
				if (task.Exception == null)
					Log.Error (msg);
				else
					Log.Exception (msg, task.Exception);
				iis.Status = InstallationStatus.Failed;
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other);
				ErrorService.Instance.Post (msg, ErrorLocation.Other, task.Exception);
				return false;
			}

			Log.Info ("{0} task completed successfully", taskName);

			return true;
		}

		/// <summary>
		/// Cancels the shared token; detection, waits and tasks started with it stop only where
		/// they check it.
		/// </summary>
		public void Stop ()
		{
			InstallationState.Instance.CancellationTokenSource.Cancel ();
		}

		/// <summary>
		/// Returns true when the check is disabled, when no drive is reported short (a null
		/// result), or when the check itself throws.
		/// </summary>
		public bool IsThereEnoughSpace ()
		{
			if (InstallationState.Instance.IgnoreDiskSpace)
				return true;

			try {
				return Utilities.GetDrivesWithoutEnoughSpace () == null;
			} catch (Exception ex) {
				Log.Warning ("Failed to obtain available space information, will continue installation regardless.");
				Log.Exception ("Exception was thrown", ex);
				return true;
			}
		}

		/// <summary>
		/// Returns false only when disk space is short. Otherwise it returns as soon as the
		/// download run is scheduled, not when the run ends, and AttachedToParent makes an
		/// enclosing task, if there is one, wait for the downloads.
		/// </summary>
		public bool StartDownloads ()
		{
			var iis = InstallationState.Instance;
			if (!IsThereEnoughSpace ())
				return false;

			Task.Factory.StartNew (() => {
				using (ThreadWrapper.Get ()) {
					DownloadService.Run ();
				}
			}, iis.CancellationToken, TaskCreationOptions.PreferFairness | TaskCreationOptions.AttachedToParent, TaskScheduler.Current).ContinueWith (t => {
				using (ThreadWrapper.Get ()) {
					// Only faults are reported; success and cancellation pass silently.
					if (t.IsFaulted) {
						Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other);
						string msg = "Download task failed.";

						if (t.Exception == null)
							Log.Error (msg);
						else
							Log.Exception (msg, t.Exception);

						ErrorService.Instance.Post (msg, ErrorLocation.TasksManager, t.Exception);
					}
				}
			}, iis.CancellationToken);

			return true;
		}
			
		/// <summary>
		/// Walks every non-null item in order and stops at the first failing one by rethrowing,
		/// which leaves DetectionComplete false; it is set to true only after all items pass. For
		/// example, with three items where the second fails, the first may already have queued
		/// downloads and the third is never detected.
		/// </summary>
		public void DetectComponents ()
		{
			var iis = InstallationState.Instance;
			iis.DetectionComplete = false;

			foreach (var kvp in iis.SoftwareItems) {
				ISoftwareItem item = kvp.Value;

				if (item == null)
					continue;

				// In offline build mode items are only announced, not detected or queued.
				if (iis.OfflineBuildMode) {
					OnInitialTaskProgress ("Found component: " + item.Name);
					continue;
				}
				OnInitialTaskProgress ("Detecting component: " + item.Name);
				try {
					ComponentDetector (item);

					// ComponentDetector stores non-cancellation failures on the item instead of
					// throwing them, so they are rethrown here to stop the loop.
					if (item.Exception != null)
						throw item.Exception;

					// Downloads are queued during detection only when no user interaction is
					// pending.
					if (item.NeedsInstall && !iis.UserInteractionNeeded)
						item.EnqueueDownloads ();
				}
				catch (System.Exception ex) {
					Log.Exception ("Detection failed for task {0}.", ex, item.Name);
					throw;
				}
			}

			iis.DetectionComplete = true;
			Log.Info ("Detection complete");
		}

		/// <summary>
		/// Classifies one item. It is Present when nothing needs installing; otherwise it is Notice
		/// when it has additional info, or Missing. Any failure marks it Failed and stores the
		/// exception; cancellation is rethrown, while other exceptions are not.
		/// </summary>
		void ComponentDetector (ISoftwareItem si)
		{
			if (si == null)
				throw new InvalidOperationException ("State passed to componenent detector is of invalid type or null.");

			var iis = InstallationState.Instance;
			if (iis.CancellationToken.IsCancellationRequested) {
				Log.Info ("Component '{0}' detection canceled before it started", si.Name);
				iis.CancellationToken.ThrowIfCancellationRequested ();
			}

			try {
				Log.Debug ("Detecting software item '{0}'", si.Name);
				si.Exception = null;
				si.DetectionResult = SoftwareItemDetectionResult.InProgress;

				// NeedsInstall is read below only after NeedsUpdate and ScheduleUserInteractions
				// have run on the item.
				si.NeedsUpdate ();
				si.ScheduleUserInteractions ();

				bool upToDate = !si.NeedsInstall;
				string shortInstalledVersion = si.InstalledVersion != null ? si.InstalledVersion.ToString () : "0.0.0.0";
				string fullInstalledVersion = si.InstalledVersionFull;
				string shortRequiredVersion = si.VersionShort;
				string fullRequiredVersion = si.VersionFull;

				Utilities.LogStatus (InstallationStatus.InProgress);

				if (upToDate) {
					si.DetectionResult = SoftwareItemDetectionResult.Present;
					LogComponent (si.Name, shortInstalledVersion, fullInstalledVersion, shortRequiredVersion, fullRequiredVersion, isInstalled : true);
					Log.Info ("Software item '{0}': up to date", si.Name);
				} else {
					Log.Info ("Software item '{0}': not up to date", si.Name);
					if (si.HasAdditionalInfo) {
						si.DetectionResult = SoftwareItemDetectionResult.Notice;
					} else {
						si.DetectionResult = SoftwareItemDetectionResult.Missing;
					}

					LogComponent (si.Name, shortInstalledVersion, fullInstalledVersion, shortRequiredVersion, fullRequiredVersion, isInstalled : false);

					// Null or whitespace-only licences are skipped; otherwise LicenseShown copies
					// LicenseAccepted before the item joins the licence list.
					string license = si.License ?? String.Empty;

					if (!String.IsNullOrEmpty (license.Trim ())) {
						si.LicenseShown = si.LicenseAccepted;
						iis.AddLicenseItem (si);
					}
				}
				// Cancellation is checked again after detection, so a stop requested during
				// detection marks the item Failed and propagates.
				iis.CancellationToken.ThrowIfCancellationRequested ();
			} catch (OperationCanceledException ex) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other);
				si.DetectionResult = SoftwareItemDetectionResult.Failed;
				si.Exception = ex;
				Log.Info ("Component '{0}' detection cancelled", si.Name);
				throw;
			} catch (Exception ex) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other);
				si.DetectionResult = SoftwareItemDetectionResult.Failed;
				si.Exception = ex;
				Log.Exception ("Failed to detect component '{0}'", ex, si.Name);
			}
		}

		void LogComponent (string name, string installedVersionShort, string installedVersionFull, string requiredVersionShort, string requiredVersionFull, bool isInstalled)
		{
			var loggerErrorContext = new LoggerErrorContext ();
			loggerErrorContext.Add (new ComponentLoggerData (name, installedVersionFull, isInstalled));

			if (isInstalled) {
				Log.Info ("Component '{0}' v. {1} present", loggerErrorContext, name, installedVersionFull);
				return;
			}

			Version installed, required;

			if (!Version.TryParse (installedVersionShort, out installed))
				installed = nullVersion;
			else
				installed = installed.CloneFillWithZeros ();

			if (!Version.TryParse (requiredVersionShort, out required))
				required = nullVersion;
			else
				required = required.CloneFillWithZeros ();

			if (installed != nullVersion) {
				if (installed != required) {
					Log.Info ("Component '{0}' v. {1} present but requires update to v. {2}", loggerErrorContext, name, installedVersionFull, requiredVersionFull);
					return;
				}
				Log.Info ("Component '{0}' v. {1} present, needs partial update", loggerErrorContext, name, installedVersionFull);
				return;
			}

			Log.Info ("Component '{0}' v. {1} absent", loggerErrorContext, name, requiredVersionFull);
		}
	}
}
