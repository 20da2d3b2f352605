/*
 * Manages one installer component from its manifest entry through download to installation. Init
 * stores the entry and seeds the per-component documentation variables. EnqueueDownloads builds
 * one work item from the main URL and any additional URLs, records this component as each URL's
 * owner, adds expected sizes to per-drive disk totals and hands the item to the shared download
 * service. Install blocks until that item finishes, checks that it succeeded and produced files,
 * then installs the main file followed by every other downloaded file, raising start and end
 * events around the work. Listeners get status, progress and detection changes through events;
 * apart from status updates, handler exceptions are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;
using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer.Installer
{
	public abstract class BaseSoftwareItem : ISoftwareItem
	{
		const string CODE_POINT = "Component";

		SoftwareItemState state;
		SoftwareItemDetectionResult detectionResult;

		/// <summary>
		/// Maps a work item being waited on to the event that wakes the waiting thread;
		/// WaitForDownloadToFinish adds the entry and ItemDownloadCompleted removes it when the
		/// item completes.
		/// </summary>
		Dictionary <DownloadServiceWorkItem, ManualResetEventSlim> downloadEvents;
		/// <summary>
		/// Stays null until the first interaction is added; ScheduleUserInteractions copies its
		/// entries into the global installation state.
		/// </summary>
		List <IUserInteractionState> interactions;
		/// <summary>
		/// The three documentation dictionaries are created on first write with case-insensitive
		/// keys; while null, every lookup returns the caller's default.
		/// </summary>
		Dictionary <string, string> docVariables;
		Dictionary <string, bool> docConditions;
		Dictionary <string, DocExecutable> docExecutables;

		protected abstract string IconBaseName { get; }

		public abstract string        ShortServerName     { get; }

		public abstract bool NeedsUpdate ();

		public event EventHandler <SoftwareItemProgressUpdateEventArgs> ProgressUpdate;
		public event EventHandler <SoftwareItemStatusUpdateEventArgs> StatusUpdate;
		public event EventHandler <SoftwareItemPostInstallEventArgs> PostInstall;
		public event EventHandler <SoftwareItemDetectionResultChangeEventArgs> ResultChange;
		public event EventHandler InstallationStart;
		public event EventHandler InstallationEnd;

		public        Version         InstalledVersion    { get; protected set; }
		public        string          InstalledVersionTag { get; protected set; }
		public        bool            InstalledIsIncompatible { get; protected set; }
		public        bool            IsInstalled         { get; protected set; }
		public        bool            NeedsInstall        { get; set; }
		public        bool            UserInteractionRequired { get; protected set; }
		public        bool            DownloadsEnqueued   { get; protected set; }
		public        dynamic         Info                { get; protected set; }

		public SoftwareItemDetectionResult DetectionResult {
			get { return detectionResult; }
			// The change event fires before the field is assigned, so a handler reading the
			// property still sees the old value; the new one is in the event args.
			set
			{
				if (detectionResult != value)
					OnDetectionResultChange (value);
				detectionResult = value;
			}
		}

		public Exception Exception { get; set; }

		/// <summary>
		/// Created on first read, so the getter never returns null.
		/// </summary>
		public object State {
			get {
				if (state == null)
					state = new SoftwareItemState ();
				return state;
			}
		}

		bool licenseShown;
		public bool LicenseShown {
			get { return licenseShown; }
			set { licenseShown = value; }
		}

		bool licenseAccepted;
		public bool LicenseAccepted {
			get { return licenseAccepted; }
			set { licenseAccepted = value; }
		}

		bool installationCompleted;
		public bool InstallationCompleted
		{
			get { return installationCompleted; }
			set { installationCompleted = value; }
		}

		bool installationFailed;
		public bool InstallationFailed
		{
			get { return installationFailed; }
			set { installationFailed = value; }
		}

		public XmlNode ManualInstructionsRoot {
			// Info is dynamic, so members such as ManualInstructionsRoot are resolved at run time
			// on whatever object Init stored.
			get { return Info != null ? Info.ManualInstructionsRoot : null; }
		}

		public string License {
			get { return GetLicense (); }
		}

		public bool LicenseIsRtf { get; protected set; }

		public bool IsSelectable {
			get { return Info != null && Info.IsSelectable; }
		}

		public bool IsLongRunning {
			get { return Info != null && Info.IsLongRunning; }
		}

		public bool SelectedForInstallation { get; set; }

		public IList <string> DependsOn {
			get { return Info != null ? Info.DependsOn : null; }
		}

		public IList <UpdateSelectionOption> SelectionOptions {
			get { return Info != null ?  Info.SelectionOptions : null; }
		}

		/// <summary>
		/// Name and GenericName fall back to an empty string when Info or its value is null, so log
		/// messages and documentation variables get text rather than null.
		/// </summary>
		public string Name { get { return Info != null ? Info.Name ?? string.Empty : string.Empty; } }
		public string GenericName { get { return Info != null ? Info.GenericName ?? string.Empty : string.Empty; } }
		public string Note { get { return Info != null ? Info.Note : null; } }
		public virtual string VersionTag { get { return Info != null ? Info.VersionTag : string.Empty; } }

		/// <summary>
		/// Parses the manifest version, renders it for display and appends the trimmed tag after a
		/// space; rendered text R with tag " beta " gives "R beta".
		/// </summary>
		public string VersionFull {
			get {
				if (Info == null)
					return string.Empty;

				return CombineVersions (ConvertToVersion (Info.Version), VersionTag) ?? string.Empty;
			}
		}

		public virtual string VersionShort { get { return Info != null ? Info.Version ?? string.Empty : string.Empty; } }

		/// <summary>
		/// Unlike VersionFull, no empty-string fallback is applied here; the result depends only on
		/// the installed version and tag set by subclasses.
		/// </summary>
		public string InstalledVersionFull {
			get { return CombineVersions (InstalledVersion, InstalledVersionTag); }
		}

		protected virtual string ProductIconName { get { return IconBaseName + "_product"; } }
		/// <summary>
		/// Loads IconBaseName plus a suffix, and uses the generic missing-image resource when the
		/// named one is absent or has no image object; the requirement and step icons follow the
		/// same pattern.
		/// </summary>
		public virtual IImageResource ProductIcon {
			get {
				IImageResource ret = Utilities.ImageResourceProvider.Load (ProductIconName);
				if (ret == null || ret.ImageObject == null) ret = Utilities.ImageResourceProvider.Load("missingimage_product");
				return ret;
			}
		}

		protected virtual string RequirementIconName { get { return IconBaseName + "_requirement"; } }
		public virtual IImageResource RequirementIcon {
			get {
				IImageResource ret = Utilities.ImageResourceProvider.Load (RequirementIconName);
				if (ret == null || ret.ImageObject == null) ret = Utilities.ImageResourceProvider.Load("missingimage_requirement");
				return ret;
			}
		}

		protected virtual string StepIconName { get { return IconBaseName + "_step"; } }
		public virtual IImageResource StepIcon {
			get {
				IImageResource ret = Utilities.ImageResourceProvider.Load (StepIconName);
				if (ret == null || ret.ImageObject == null) ret = Utilities.ImageResourceProvider.Load("missingimage_step");
				return ret;
			}
		}

		public virtual bool HasAdditionalInfo { get; private set; }

		/// <summary>
		/// Holds only the main URL, and a single empty string when there is no Info; additional
		/// URLs are not listed unless a subclass overrides this.
		/// </summary>
		public virtual List <string> AllDownloadURLs
		{
			get {
				var ret = new List <string> ();
				ret.Add (Info != null ? Info.Url : string.Empty);
				return ret;
			}
		}

		public virtual List <string> NoInstallDownloadedPaths => null;

		public virtual bool SupportsDownloads => true;

		public DownloadServiceWorkItem DownloadItem { get; protected set; }

		protected BaseSoftwareItem ()
		{
			DetectionResult = SoftwareItemDetectionResult.Unknown;
			downloadEvents = new Dictionary <DownloadServiceWorkItem, ManualResetEventSlim> ();
		}

		/// <summary>
		/// Subclass hook: returning true means the file was fully handled here and the shared
		/// archive handler is skipped.
		/// </summary>
		protected virtual bool CustomArchiveInstallation (string file, bool needsAdminRights)
		{
			return false;
		}

		/// <summary>
		/// Resolves the URL to its local file through the work item's downloaded-path map. An empty
		/// URL is logged and skipped, a URL with no mapped path or a missing file throws, and any
		/// other exception is wrapped so callers only ever see InstallException.
		/// </summary>
		protected void InstallDownloadedItem (string url, InstallationArchiveHandler handler, DownloadServiceWorkItem download)
		{
			if (String.IsNullOrEmpty (url)) {
				Log.Debug ("Empty URL passed to downloaded item installer");
				return;
			}

			string file;
			if (!download.DownloadedFilePaths.TryGetValue (url, out file) || String.IsNullOrEmpty (file))
				throw new InstallException (String.Format ("{0} installation archive {1} not downloaded.", Name, url));
			if (!File.Exists (file))
				throw new InstallException (String.Format ("{0} installation archive {1} not found on disk.", Name, file));

			try {
				if (!CustomArchiveInstallation (file, Info.NeedsAdminRights))
					handler.Install (file, Info.NeedsAdminRights);
			} catch (InstallException) {
				throw;
			} catch (Exception ex) {
				throw new InstallException (String.Format ("Installation of software item '{0}' failed with exception.", Name),
				                            ex);
			}
		}

		//
		// Return value of true means the work has been done synchronously (that is all work that will need to
		// be done is synchronous). When it returns false it means that part of the work is asynchronous and
		// component will report when everything has been done.
		//
		public virtual bool Install (uint tryNumber)
		{
			// Waiting comes first so that ValidateDownloadItem judges the download's final state.
			WaitForDownloadToFinish (tryNumber);
			UpdateStatus ("{0}: installation in progress{1}", Name, IsLongRunning ? " (may take a long time)" : String.Empty);

			DownloadServiceWorkItem item = ValidateDownloadItem ();
			InstallationArchiveHandler handler = Utilities.ArchiveHandler;
			// Handler progress is forwarded both as status text prefixed with the component name
			// and as a progress percentage.
			handler.InstallationProgress += (sender, e) => {
				UpdateStatus ("{0}: {1}", Name, e.Message);
				OnProgressUpdate (new SoftwareItemProgressUpdateEventArgs {
						ProgressPercentage = e.Percentage
				});
			};

			OnInstallationStart ();
			try {
				// The main URL is installed first; the loop then installs the remaining URLs,
				// skipping null entries and any case-insensitive match of the main URL so it is
				// not installed twice.
				string url = Info != null ? Info.Url : null;
				InstallDownloadedItem (url, handler, item);
				foreach (DownloadItemUrl dburl in item.Urls) {
					if (dburl == null || String.Compare (dburl.Url, url, StringComparison.OrdinalIgnoreCase) == 0)
						continue;

					InstallDownloadedItem (dburl.Url, handler, item);
				}
			} finally {
				// Runs on failure too, so every start event is paired with an end event.
				OnInstallationEnd ();
			}

			// Always true here because all the work above is done synchronously.
			return true;
		}

		/// <summary>
		/// Trims the requested URL and finds the first additional URL equal to it ignoring case;
		/// returns null for a blank URL, no additional URLs or no match.
		/// </summary>
		protected AdditionalUrl GetAdditionalUrlInfo (string url)
		{
			List <AdditionalUrl> additionalUrls = Info != null ? Info.AdditionalUrls : null;

			url = url.SafeTrim ();
			if (String.IsNullOrEmpty (url) || additionalUrls == null || additionalUrls.Count == 0)
				return null;
			return additionalUrls.FirstOrDefault (au => au != null && !String.IsNullOrEmpty (au.Url) && String.Compare (url, au.Url, StringComparison.OrdinalIgnoreCase) == 0);
		}

		/// <summary>
		/// Default downloads every additional URL; subclasses can drop ones they already have.
		/// </summary>
		protected virtual bool IsAdditionalDownloadNeeded (string url)
		{
			return true;
		}

		/// <summary>
		/// The result is used as the destination file name for the main URL only; additional URLs
		/// never get one.
		/// </summary>
		protected virtual string DestinationFileNameForURL (string url)
		{
			return null;
		}

		/// <summary>
		/// Returns without creating DownloadItem when there is no Info or neither a main nor an
		/// additional URL, so a later Install finds no item and fails in ValidateDownloadItem.
		/// </summary>
		public virtual void EnqueueDownloads ()
		{
			if (Info == null) {
				Log.Info ("No update information for component {0} while enqueueing downloads", Name);
				return;
			}

			string url = Info.Url;
			url = url.SafeTrim ();
			List <AdditionalUrl> additionalUrls = Info.AdditionalUrls;

			if (String.IsNullOrEmpty (url) && (additionalUrls == null || additionalUrls.Count == 0))
				return;

			DownloadItem = new DownloadServiceWorkItem {
				Urls = new List <DownloadItemUrl> ()
			};

			if (!String.IsNullOrEmpty (url)) {
				Log.Debug ("Component {0} enqueuing URL {1}", Name, url);
				DownloadItem.Urls.Add (new DownloadItemUrl {
						Url = url,
						DestinationFileName = DestinationFileNameForURL (url),
						DestinationDrive = Utilities.SystemDrive
				});
			}

			if (additionalUrls != null && additionalUrls.Count > 0) {
				foreach (AdditionalUrl au in additionalUrls) {
					// Additional URLs are trimmed, and null or blank entries are skipped, as are
					// ones the subclass says are not needed.
					url = au != null ? au.Url.SafeTrim () : null;
					if (String.IsNullOrEmpty (url) || !IsAdditionalDownloadNeeded (url))
						continue;

					Log.Debug ("Component {0} enqueuing additional URL {1}", Name, url);
					DownloadItem.Urls.Add (new DownloadItemUrl {
							Url                 = url,
							DestinationDrive    = Utilities.SystemDrive
					});
				}
			}

			EnqueueDownloadItem (DownloadItem);
		}

		/// <summary>
		/// Sets priority from the manifest index, registers this component as owner of each
		/// non-empty URL in the global map, overwriting any earlier owner, and charges known sizes
		/// to drives. The item is enqueued only if at least one URL was counted, so a null owner
		/// map or an item with no usable URLs enqueues nothing.
		/// </summary>
		protected virtual void EnqueueDownloadItem (DownloadServiceWorkItem item)
		{
			if (item == null)
				return;
			item.Priority = Info.ManifestIndex;
			item.ClientName = Name;
			Dictionary <string, ISoftwareItem> urlOwnerMap = InstallationState.Instance.UrlOwnerMap;
			int itemsAdded = 0;
			InstallationSizes sizes = InstallationState.Instance.InstallationSizes;
			// Size data without components is treated as absent, so no size lookups are made.
			if (sizes != null && !sizes.HasComponents)
				sizes = null;

			if (urlOwnerMap != null && item.Urls != null) {
				foreach (DownloadItemUrl dburl in item.Urls) {
					string url = dburl == null ? null : dburl.Url;
					if (String.IsNullOrEmpty (url))
						continue;

					itemsAdded++;
					urlOwnerMap [url] = this;

					if (sizes == null)
						continue;
					// Size lookup or accounting errors are swallowed so that the download is still
					// enqueued.
					try {
						long sizeTemporaryLocal, sizeInstalledLocal;

						if (!sizes.GetSizes (url, out sizeTemporaryLocal, out sizeInstalledLocal))
							continue;

						// Temporary data is charged to the system drive and installed data to the
						// URL's destination drive; 100 temporary and 300 installed with both on
						// the system drive add 400 to that drive.
						UpdateDiskRequirementsForDrive (Utilities.SystemDrive, sizeTemporaryLocal);
						UpdateDiskRequirementsForDrive (dburl.DestinationDrive, sizeInstalledLocal);
					} catch {
						// ignore it
					}
				}
			}

			if (itemsAdded == 0)
				return;

			// Also reached when a failed item is enqueued again for a retry.
			DownloadsEnqueued = true;
			TasksManager.Instance.DownloadService.DownloadItems.Enqueue (item);
		}

		/// <summary>
		/// Adds the size to the drive's running total, starting a new entry when the drive is not
		/// yet present; existing 50 plus 20 gives 70. Negative sizes and blank drive names are
		/// ignored.
		/// </summary>
		void UpdateDiskRequirementsForDrive (string drive, long dataSize)
		{
			drive = (drive ?? string.Empty).Trim ();
			if (dataSize < 0 || String.IsNullOrEmpty (drive))
				return;

			Dictionary <string, long> dict = InstallationState.Instance.RequiredDiskSpace;
			if (dict == null)
				return;

			long size;
			if (!dict.TryGetValue (drive, out size)) {
				dict [drive] = dataSize;
				return;
			}

			dict [drive] = dataSize + size;
		}

		/// <summary>
		/// Returns at once when there is no item, the item already succeeded, or it has no URLs. A
		/// finished but failed item is enqueued again before waiting. The wait ends on the
		/// completion event or on the DownloadFinished flag, and cancellation of the installation
		/// token ends it with an exception.
		/// </summary>
		protected void WaitForDownloadToFinish (uint tryNumber, DownloadServiceWorkItem item = null)
		{
			if (item == null)
				item = DownloadItem;
			if (item == null || (item.DownloadFinished && item.DownloadSuccessful))
				return;

			if (item.Urls == null || item.Urls.Count == 0)
				return;
			// A try number of 0 or 1 shows the first-attempt message; later tries include the
			// number.
			if (tryNumber <= 1)
				UpdateStatus (Web.Installer.Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.WaitingForDownloadToFinish, Name);
			else
				UpdateStatus (Web.Installer.Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.WaitingForDownloadToFinishRetry, Name, tryNumber);

			if (item.DownloadFinished) {
				Log.Info ("{0} download failed, retrying.", Name);
				EnqueueDownloadItem (item);
			}

			using (var ev = new ManualResetEventSlim (false)) {
				downloadEvents [item] = ev;
				item.Completed += ItemDownloadCompleted;
				Log.Info ("{0} is waiting for download to finish.", Name);

				try {
					// Checking DownloadFinished every second also ends the wait when the item
					// finished before this handler was attached and so never signals the event.
					while (!ev.Wait (1000, InstallationState.Instance.CancellationToken)) {
						if (item.DownloadFinished) {
							Log.Debug ("{0} item downloaded", Name);
							break;
						}
					}
				} catch (Exception) {
					throw;
				} finally {
					item.Completed -= ItemDownloadCompleted;
					downloadEvents.Remove (item);
				}
			}
		}

		/// <summary>
		/// Checks in order that an item exists, that it succeeded and that it produced at least one
		/// file, throwing InstallException at the first failure, with the download exception as
		/// inner exception when there is one.
		/// </summary>
		protected virtual DownloadServiceWorkItem ValidateDownloadItem ()
		{
			DownloadServiceWorkItem item = DownloadItem;
			if (item == null) {
				Log.Error ("{0}: no download item present.", Name);
				throw new InstallException (String.Format (Web.Installer.Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.NoDownloadItem, Name));
			}

			if (!item.DownloadSuccessful) {
				if (item.DownloadException != null) {
					Log.Exception ("{0}: download failed with exception.", item.DownloadException, Name);
				} else {
					Log.Error ("{0}: download failed.", Name);
				}
				throw new InstallException (String.Format (Web.Installer.Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.DownloadFailedException, Name), item.DownloadException);
			}

			Dictionary <string, string> downloadedFilePaths = item.DownloadedFilePaths;
			if (downloadedFilePaths == null || downloadedFilePaths.Count == 0) {
				Log.Error ("{0}: download completed but no downloaded files found.", Name);
				throw new InstallException (Web.Installer.Resources.Xamarin_Web_Installer_Installer_BaseSoftwareItem.DownloadFailedNoFiles);
			}

			return item;
		}

		/// <summary>
		/// Removing the entry before signalling means a later wait on the same item registers a
		/// fresh event; completions for items nobody is waiting on are ignored.
		/// </summary>
		void ItemDownloadCompleted (object sender, DownloadServiceWorkItemCompletedEventArgs e)
		{
			ManualResetEventSlim ev;
			if (downloadEvents.TryGetValue (e.Item, out ev)) {
				downloadEvents.Remove (e.Item);
				ev.Set ();
			}
		}

		/// <summary>
		/// Ignores null and already-added interactions; any accepted one marks the component as
		/// needing user interaction.
		/// </summary>
		protected void AddUserInteraction (IUserInteractionState interaction)
		{
			if (interaction == null)
				return;

			if (interactions == null)
				interactions = new List <IUserInteractionState> ();
			else if (interactions.Contains (interaction))
				return;

			UserInteractionRequired = true;
			interactions.Add (interaction);
		}

		/// <summary>
		/// Each call appends every non-null interaction to the global list again, so calling it
		/// twice schedules duplicates.
		/// </summary>
		public virtual void ScheduleUserInteractions ()
		{
			if (interactions == null || interactions.Count == 0)
				return;

			InstallationState state = InstallationState.Instance;
			foreach (IUserInteractionState uis in interactions) {
				if (uis != null)
					state.UserInteractions.Add (uis);
			}
		}

		public virtual void UserInteractionComplete (IUserInteractionState state)
		{
			// empty
		}

		public virtual bool CanProceedWithIncompatiblePresent ()
		{
			return false;
		}

		public bool IsDocConditionSet (string name, bool defaultValue = false)
		{
			return GetDocDictionaryValue <bool> (name, defaultValue, docConditions);
		}

		protected void SetDocCondition (string name, bool value)
		{
			SetDocDictionaryValue <bool> (name, value, ref docConditions);
		}

		/// <summary>
		/// A null default becomes an empty string, so a missing variable yields empty text.
		/// </summary>
		public virtual string GetDocVariableValue (string name, string defaultValue = null)
		{
			return GetDocDictionaryValue <string> (name, defaultValue ?? String.Empty, docVariables);
		}

		protected void SetDocVariableValue (string name, string value)
		{
			SetDocDictionaryValue <string> (name, value, ref docVariables);
		}

		public virtual DocExecutable GetDocExecutable (string name)
		{
			return GetDocDictionaryValue <DocExecutable> (name, null, docExecutables);
		}

		protected void SetDocExecutable (string name, DocExecutable value)
		{
			SetDocDictionaryValue <DocExecutable> (name, value, ref docExecutables);
		}

		/// <summary>
		/// Looks up the trimmed name case-insensitively; an empty or null dictionary or a blank
		/// name yields the default.
		/// </summary>
		T GetDocDictionaryValue <T> (string name, T defaultValue, Dictionary <string, T> dict)
		{
			if (dict == null || dict.Count == 0)
				return defaultValue;

			name = name.SafeTrim ();
			if (String.IsNullOrEmpty (name))
				return defaultValue;

			T ret;
			if (!dict.TryGetValue (name, out ret))
				ret = defaultValue;
			return ret;
		}

		/// <summary>
		/// The dictionary is passed by ref so creating it here assigns the caller's field; a blank
		/// name throws and an existing key is overwritten.
		/// </summary>
		void SetDocDictionaryValue <T> (string name, T value, ref Dictionary <string, T> dict)
		{
			name = name.SafeTrim ();
			if (String.IsNullOrEmpty (name))
				throw new ArgumentNullException ("name");
			if (dict == null)
				dict = new Dictionary <string, T> (StringComparer.OrdinalIgnoreCase);

			dict [name] = value;
		}

		public virtual bool GetAdditionalInfo (out string linkTitle, out string title, out string detail)
		{
			linkTitle = null;
			title = null;
			detail = null;
			return false;
		}

		/// <summary>
		/// Info must be assigned before the variables are set, because Name and VersionFull read
		/// it; this seeds Name, Url and Version, then TerminalApp.
		/// </summary>
		public virtual void Init (UpdateInfo info)
		{
			if (info == null)
				throw new ArgumentNullException ("info");

			Info = info;

			SetDocVariableValue ("Name", Name);
			SetDocVariableValue ("Url", info.Url);
			SetDocVariableValue ("Version", VersionFull);

			InitPlatformDocExecutableVariables ();
		}

		protected virtual void OnDetectionResultChange (SoftwareItemDetectionResult result)
		{
			if (ResultChange == null)
				return;

			try {
				ResultChange (this, new SoftwareItemDetectionResultChangeEventArgs {
						DetectionResult = result,
						SoftwareItem = this
				});
			} catch (Exception ex) {
				Log.Exception ("Software item '{0}' detection result change event handler threw an exception.", ex, Name);
			}
		}

		/// <summary>
		/// Reading License sets LicenseIsRtf to true as a side effect; subclasses that return plain
		/// text must reset it.
		/// </summary>
		protected virtual string GetLicense ()
		{
			LicenseIsRtf = true;

			return Utilities.GetLicenseFromResources (Info.GenericName, false);
		}

		protected virtual void OnPostInstall (SoftwareItemPostInstallEventArgs args)
		{
			if (PostInstall == null)
				return;

			try {
				PostInstall (this, args);
			} catch (Exception ex) {
				Log.Exception ("Post-install threw an exception.", ex);
			}
		}

		protected virtual void OnProgressUpdate (SoftwareItemProgressUpdateEventArgs args)
		{
			if (ProgressUpdate == null)
				return;

			try {
				ProgressUpdate (this, args);
			} catch (Exception ex) {
				Log.Exception ("Failed to update progress bar.", ex);
			}
		}

		protected virtual void OnInstallationStart ()
		{
			if (InstallationStart == null)
				return;

			try {
				InstallationStart (this, EventArgs.Empty);
			} catch (Exception ex) {
				Log.Exception ("Failed to update progress bar on installation start.", ex);
			}
		}

		protected virtual void OnInstallationEnd ()
		{
			if (InstallationEnd == null)
				return;

			try {
				InstallationEnd (this, EventArgs.Empty);
			} catch (Exception ex) {
				Log.Exception ("Failed to update progress bar on installation end.", ex);
			}
		}

		/// <summary>
		/// Unlike the other event raisers, handler exceptions are not caught here and reach the
		/// caller, such as Install.
		/// </summary>
		protected virtual void UpdateStatus (string statusText)
		{
			if (StatusUpdate == null)
				return;

			StatusUpdate (this, new SoftwareItemStatusUpdateEventArgs {
					StatusText = statusText
			});
		}

		protected virtual void UpdateStatus (string format, params object[] parms)
		{
			// With no arguments the text is used verbatim, so braces in plain status text are not
			// parsed by String.Format.
			if (parms == null || parms.Length == 0) {
				UpdateStatus (format);
				return;
			}

			UpdateStatus (String.Format (format, parms));
		}

		/// <summary>
		/// Default accepts every selection and reports no error.
		/// </summary>
		public virtual bool AreSelectionOptionsValid (out string errorMessage)
		{
			errorMessage = null;
			return true;
		}

		public virtual void SelectionOptionsChanged ()
		{
		}

		Version ConvertToVersion (string v)
		{
			return v.AsVersion ();
		}

		string CombineVersions (Version main, string tag)
		{
			return CombineVersions (main.RenderForUser (), tag);
		}

		/// <summary>
		/// The tag is trimmed, and an empty tag returns the main text unchanged; "1.0" with " rc1 "
		/// gives "1.0 rc1".
		/// </summary>
		string CombineVersions (string main, string tag)
		{
			string safeTag = (tag ?? string.Empty).Trim ();

			if (!String.IsNullOrEmpty (safeTag))
				return main + " " + safeTag;

			return main;
		}

		/// <summary>
		/// Uses cmd.exe from the system folder, falling back to the 32-bit system folder when it is
		/// absent; the fallback path is stored even if it does not exist either.
		/// </summary>
		void InitPlatformDocExecutableVariables ()
		{
			string path = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.System), "cmd.exe");
			if (!File.Exists (path))
				path = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.SystemX86), "cmd.exe");
			SetDocExecutable ("TerminalApp", new DocExecutable {
					Path = path
			});
		}
	}
}
