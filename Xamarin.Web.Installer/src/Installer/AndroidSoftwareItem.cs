/*
 * Handles the Android part of the setup as one software item. It finds SDK installations through
 * AndroidSDKInstaller and decides whether the SDK, the NDK or the emulator devices need work; when
 * several SDKs exist, it queues a selection page for the user. NeedsUpdate runs first and lazily
 * builds the installer and installation set through InitInstaller, then ScheduleUserInteractions
 * and UserInteractionComplete settle selectedSdk, which EnqueueDownloads and Install both require.
 * Downloads are keyed by component name in componentToUrl, so once the download service reports
 * local files by URL, the installer's helper callback can map a component name back to its
 * archive. Install stops processes running from the SDK folder and runs the SDK installer. It then
 * writes each missing AVD's files and records the AVD names in the registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xamarin.AndroidTools;

using Xamarin.Installer.AndroidSDK;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer.Reporting;
using Xamarin.Web.Installer.Resources;
using Logger = Xamarin.Installer.Common.Logger;
using Microsoft.Win32;

namespace Xamarin.Web.Installer.Installer
{
	/// <summary>
	/// Its state moves step by step: installer and installationSet come from InitInstaller,
	/// selectedSdk from NeedsUpdate or the user's choice, componentToUrl from EnqueueDownloads and
	/// downloadedPaths from Install, and each later step reads what earlier ones set.
	/// </summary>
	public class AndroidSoftwareItem : BaseSoftwareItem
	{
		/// <summary>
		/// State object for the SDK selection page; the UI fills in Proceed, UseDefaultSdkLocation
		/// and the Selected flags of AvailableSdks, and UserInteractionComplete reads them and
		/// writes AbortInstallation back.
		/// </summary>
		public sealed class AndroidSelectSdkInteraction : IUserInteractionState
		{
			public   AndroidSDKInstaller.InstallationSet InstallationSet    { get; private set; }
			public   AndroidSDKInstaller                 Installer          { get; private set; }
			public   string                              MainSDKVersion     { get; set; }
			public   bool                                Proceed            { get; set; }
			public   bool                                AbortInstallation  { get; set; }
			/// <summary>
			/// Set from Interactions.AndroidSelectSdk when ScheduleUserInteractions creates the
			/// state.
			/// </summary>
			public   int                                 InteractionId      { get; internal set; }
			public   ISoftwareItem                       Owner              { get; private set; }
			public   bool                                UseDefaultSdkLocation { get; set; }
			public   bool                                UpdateAVDs         { get; set; }
			/// <summary>
			/// Assigned from installer.DiscoveredSdkInstances when the interaction is scheduled;
			/// the UI marks its choice through each instance's Selected flag.
			/// </summary>
			public   List<AndroidSdkInstance>            AvailableSdks      { get; internal set; }

			/// <summary>
			/// All three arguments are required; a null one throws ArgumentNullException before any
			/// property is assigned.
			/// </summary>
			internal AndroidSelectSdkInteraction (ISoftwareItem owner, AndroidSDKInstaller installer, AndroidSDKInstaller.InstallationSet installationSet)
			{
				if (owner == null)
					throw new ArgumentNullException ("owner");
				if (installer == null)
					throw new ArgumentNullException ("installer");
				if (installationSet == null)
					throw new ArgumentNullException ("installationSet");

				Owner = owner;
				Installer = installer;
				InstallationSet = installationSet;
			}

			/// <summary>
			/// The page counts as complete when the default location is requested or there is
			/// nothing to choose from; otherwise at least one non-null SDK must be marked Selected.
			/// Example: two SDKs, none selected and UseDefaultSdkLocation false gives false.
			/// </summary>
			public bool IsCompleted ()
			{
				List<AndroidSdkInstance> sdks = AvailableSdks;

				if (UseDefaultSdkLocation || sdks == null || sdks.Count == 0)
					return true;

				return sdks.Any (sdk => sdk != null && sdk.Selected);
			}

			/// <summary>
			/// The selection page is shown whenever this interaction has been scheduled.
			/// </summary>
			public bool IsVisible ()
			{
				return true;
			}

			public event EventHandler BusyStart;
			public event EventHandler BusyStop;

			/// <summary>
			/// Raises BusyStart only when a handler is attached; with no subscriber the call does
			/// nothing, and EndBusy does the same for BusyStop.
			/// </summary>
			public void BeginBusy ()
			{
				if (BusyStart == null)
					return;
				BusyStart (this, EventArgs.Empty);
			}

			public void EndBusy ()
			{
				if (BusyStop == null)
					return;
				BusyStop (this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Adapter passed to AndroidSDKInstaller: it routes the installer's log calls to this
		/// program's Log, its file, download, registry and size queries to Utilities, and its
		/// archive path lookups back to the owning item.
		/// </summary>
		class SDKInstallerHelpers : IHelpers, ILogAdapter
		{
			AndroidSoftwareItem owner;
			/// <summary>
			/// Installation size table, fetched at most once; sizesChecked stays true even when the
			/// fetch returned null, so a missing table is not requested again.
			/// </summary>
			InstallationSizes sizes;
			bool sizesChecked;

			public bool Is64BitOS { get; private set; }
			public string HomeDirectory { get { return Utilities.HomeDirectory; } }
			public string UserName { get { return Utilities.UserName; } }
			public bool IsCaseSensitiveFileSystem { get; internal set; }

			public SDKInstallerHelpers (AndroidSoftwareItem owner)
			{
				if (owner == null)
					throw new ArgumentNullException ("owner");
				this.owner = owner;
				// Registers this object as the global log adapter, so logging from the installer
				// library reaches Log from construction onward.
				Logger.LogAdapter = this;
				Is64BitOS = Utilities.OSInformation.Is64Bit;
			}

			#region ILogAdapter implementation
			public void Debug (string format, params object[] args)
			{
				Log.Debug (format, args);
			}

			public void Debug (string format, Exception ex, params object[] args)
			{
				Log.Debug (format, ex, args);
			}

			public void Error (string format, params object[] args)
			{
				Log.Error (format, args);
			}

			public void Exception (string format, Exception ex, params object[] args)
			{
				Log.Exception (format, ex, args);
			}

			public void Info (string format, params object[] args)
			{
				Log.Info (format, args);
			}

			public void Warning (string format, params object[] args)
			{
				Log.Warning (format, args);
			}
			#endregion

			#region IHelpers implementation
			/// <summary>
			/// Only a Failed status is reported, as InstallationStatus.Failed with cause Other;
			/// every other OperationStatus leaves iStatus at InvalidStatus and the method returns
			/// without logging.
			/// </summary>
			public void SetOperationStatus (OperationStatus status)
			{
				var iStatus = InstallationStatus.InvalidStatus;

				if (status == OperationStatus.Failed)
					iStatus = InstallationStatus.Failed;

				if (iStatus == InstallationStatus.InvalidStatus)
					return;
				Utilities.LogStatus (iStatus, InstallationFailureCause.Other);
			}

			public bool IsSpecialFile (string filePath)
			{
				return Utilities.IsSpecialFile (filePath);
			}

			public void CopySpecialFile (string source, string target)
			{
				Utilities.CopySpecialFile (source, target);
			}

			public ulong GetUrlContentLength (Uri url)
			{
				return Utilities.GetDownloadSize (url.ToString ());
			}

			public string Unzip (string baseDirectory, string archivePath, string fileOwnerName = null)
			{
				return Utilities.Unzip (baseDirectory, archivePath, fileOwnerName);
			}

			/// <summary>
			/// Returns the uncompressed size recorded for the URL, or 0 when the table is missing,
			/// has no components or has no entry for that URL. The first call fetches the table;
			/// later calls reuse it or return 0 at once if the first fetch gave nothing.
			/// </summary>
			public ulong GetAndroidComponentOnDiskSize (Uri url)
			{
				if (sizesChecked) {
					if (sizes == null || !sizes.HasComponents)
						return 0;
				}

				if (!sizesChecked) {
					sizes = Utilities.GetInstallationSizes ();
					sizesChecked = true;

					if (sizes == null || !sizes.HasComponents)
						return 0;
				}

				long compressed, uncompressed;
				if (!sizes.GetSizes (url.ToString (), out compressed, out uncompressed))
					return 0;

				return (ulong)uncompressed;
			}

			/// <summary>
			/// Copy callback handed to Utilities.DownloadUrl: it reads the response in 8192-byte
			/// chunks and writes each chunk to the output stream until Read returns 0 or less.
			/// </summary>
			static void DoDownload (long totalBytes, Stream responseStream, Stream outputStream, object state)
			{
				byte[] buffer = new byte[8192];
				int bufferSize = buffer.Length;
				int nread = 0;

				while (true) {
					nread = responseStream.Read (buffer, 0, bufferSize);
					if (nread <= 0)
						break;
					outputStream.Write (buffer, 0, nread);
				}
			}

			/// <summary>
			/// Downloads the whole body into memory and decodes it as UTF-8; any exception is
			/// logged and turned into a false return, with output left null.
			/// </summary>
			public bool DownloadToString (Uri url, out string output)
			{
				output = null;
				try {
					// The offline builder packs the manifests, so they are kept in the downloads
					// directory.
					if (InstallationState.Instance.OfflineBuildMode) {
						string path = Utilities.DownloadUrl (url.ToString (), DoDownload, false, null, 60000);
						owner.detectionDownloads.Add (path);
						output = File.ReadAllText (path);
						return true;
					}
					using (var ms = new MemoryStream ()) {
						Utilities.DownloadUrl (url.ToString (), DoDownload, true, null, 60000, ms);
						ms.Seek (0, SeekOrigin.Begin);

						// GetBuffer returns the stream's internal array, which can be longer than
						// the data written, so only ms.Length bytes are decoded.
						output = Encoding.UTF8.GetString (ms.GetBuffer (), 0, (int)ms.Length);
					}
					return true;
				} catch (Exception ex) {
					Log.Exception ("Download of {0} failed", ex, url);
					return false;
				}
			}

			/// <summary>
			/// Lets the installer find the local archive of a component by the same name
			/// EnqueueDownloads used as the key in componentToUrl.
			/// </summary>
			public string GetPathForNamedDownload (string name)
			{
				return owner.GetPathForNamedDownload (name);
			}

			public string GetRegistryKeyValue (string subKeyPath, string keyName, bool check64Node)
			{
				return Utilities.GetRegistryKeyValue (subKeyPath, keyName, check64Node);
			}
			#endregion
		}

		const string                     DEFAULT_REPOSITORY_NS       = "http://schemas.android.com/sdk/android/repository/10";
		const string                     CODE_POINT                  = "Android SDK Component";
		/// <summary>
		/// Comma-separated API levels that InitInstaller splits into platforms, and that the
		/// manual-installation document shows, when the manifest gives none.
		/// </summary>
		const string                     DEFAULT_PLATFORMS           = "15,19,21";
		const string                     DEFAULT_SAMPLES             = "";
		const string                     DEFAULT_DOWNLOAD_DOCS       = "false";
		const string                     DEFAULT_AVD_PLATFORM        = "15";
		const string                     DEFAULT_AVD_SD_SIZE         = "512";
		const string                     DEFAULT_AVD_RAM_SIZE        = "512";
		const string                     DEFAULT_AVD_SKIN            = "QVGA";
		const string                     DEFAULT_AVD_NAME            = "XamarinAndroid";
		const string                     DEFAULT_AVD_LCDDENSITY      = "120";
		const string                     DEFAULT_AVD_HEAPSIZE        = "32";
		const string                     DEFAULT_CPU_MODEL           = "qemu32";
		const uint                       DEFAULT_CPU_CORES           = 1;
		/// <summary>
		/// Key under which EnqueueDownloads stores the main SDK archive in componentToUrl, next to
		/// the installer's component names.
		/// </summary>
		const string                     COMPONENT_MAIN_SDK_NAME     = ".:|MainSdkComponent|:.";
		const bool                       FILE_SYSTEM_IS_CASE_SENSITIVE = false;

		/// <summary>
		/// Maps a tool key to its Windows executable file name; CreateAvd looks up mksdcard here.
		/// Keys are compared ordinally, so they are case-sensitive.
		/// </summary>
		static readonly Dictionary <string, string> sdkComponents;

		string platforms;
		string samples;

		/// <summary>
		/// Set by Init from Info.DefaultABI (X86 when empty); it fills AVDs that list no ABI and is
		/// the fallback ABI for system images.
		/// </summary>
		AndroidSystemImageAbi          defaultABI        = 0;
		/// <summary>
		/// SDK instance being updated. NeedsUpdate sets it when exactly one SDK is found, otherwise
		/// UserInteractionComplete does; EnqueueDownloads, Install and GetAdditionalInfo depend on
		/// it.
		/// </summary>
		AndroidSdkInstance             selectedSdk;
		AndroidSDKInstaller            installer;
		/// <summary>
		/// Platforms and system images to install; InitInstaller builds it once, and
		/// UserInteractionComplete may add the main SDK URL.
		/// </summary>
		AndroidSDKInstaller.InstallationSet installationSet;
		/// <summary>
		/// Result of AvdImagesNeedUpdate taken in NeedsUpdate: true when any configured AVD folder
		/// is missing or lacks config.ini or userdata.img.
		/// </summary>
		bool                           avdImagesNeedUpdate;
		/// <summary>
		/// Component name to its enqueued download entry, rebuilt by each EnqueueDownloads call.
		/// </summary>
		Dictionary <string, DownloadItemUrl> componentToUrl;
		/// <summary>
		/// Download URL to local file path, taken from the finished download item in Install; null
		/// when nothing had to be downloaded.
		/// </summary>
		Dictionary <string, string>    downloadedPaths;

		protected override string IconBaseName {
			get { return "android"; }
		}

		/// <summary>
		/// Extra detail is offered only for an existing SDK that needs components but not a fresh
		/// main SDK, which matches the early returns in GetAdditionalInfo.
		/// </summary>
		public override bool HasAdditionalInfo {
			get { return NeedsInstall && selectedSdk != null && !selectedSdk.NeedsMainSDKUpdate; }
		}

		/// <summary>
		/// Derived from Info.Version by GetMyVersion, so "r23" yields major version 23.
		/// </summary>
		public override string VersionShort {
			get {
				return GetMyVersion().ToString();
			}
		}

		public override List <string> AllDownloadURLs {
			get {
				return GetAllDownloadURLs ();
			}
		}

		public override string ShortServerName {
			get {
				return "Google";
			}
		}

		/// <summary>
		/// Local paths of the manifests fetched while building an offline installer.
		/// </summary>
		public override List <string> NoInstallDownloadedPaths {
			get { return detectionDownloads; }
		}

		readonly List <string> detectionDownloads = new List <string> ();

		/// <summary>
		/// Default private SDK folder under the local base path; Init may replace the per-instance
		/// privateSdkTargetPath with the manifest's TargetDir.
		/// </summary>
		static readonly string defaultPrivateSdkTargetPath;

		/// <summary>
		/// Known private SDK folders: the one under the legacy local base path and the current
		/// default.
		/// </summary>
		static readonly List <string> privateSdkTargetPaths;

		string privateSdkTargetPath = defaultPrivateSdkTargetPath;

		/// <summary>
		/// Static setup runs before any instance exists, so the default path and the tool table are
		/// ready for field initializers and CreateAvd.
		/// </summary>
		static AndroidSoftwareItem ()
		{
			defaultPrivateSdkTargetPath = Path.Combine (Utilities.LocalBasePath, "AndroidSDK");
			privateSdkTargetPaths = new List <string> () {
				Path.Combine (WindowsUtilitiesConfiguration.LegacyGetLocalBasePath (), "AndroidSDK"),
				defaultPrivateSdkTargetPath
			};

			sdkComponents = new Dictionary <string, string> (StringComparer.Ordinal);
			InitSdkComponents ();
		}

		public AndroidSoftwareItem ()
		{
		}

		/// <summary>
		/// Reads the default ABI and the target folder from the manifest, then publishes the
		/// manual-installation variables. ABI parsing ignores case, so "x86" matches X86, while an
		/// unrecognised value throws InvalidOperationException.
		/// </summary>
		public override void Init (UpdateInfo info)
		{
			base.Init (info);

			var value = Info.DefaultABI as string;

			if (string.IsNullOrEmpty (value)) {
				defaultABI = AndroidSystemImageAbi.X86;
			} else if (!Enum.TryParse (value, true, out defaultABI)) {
				throw new InvalidOperationException (string.Format ("Unknown default AVD ABI value '{0}'", value));
			}

			// Special-folder placeholders in TargetDir are expanded; an empty result keeps the
			// default private path.
			value = AndroidUtilities.ParseDirectoryWithSpecialFolderPlaceholders (Info.TargetDir as string).SafeTrim ();
			if (!string.IsNullOrEmpty (value))
				privateSdkTargetPath = value;

			InitForPlatform (info);
			UpdateManualInstallationEnvironment ();
		}

		/// <summary>
		/// Adds this item's target path to the shared static list unless it equals the default
		/// path.
		/// </summary>
		void InitForPlatform (UpdateInfo info)
		{
			if (String.Compare (defaultPrivateSdkTargetPath, privateSdkTargetPath, StringComparison.Ordinal) == 0)
				return;
			privateSdkTargetPaths.Add (privateSdkTargetPath);
		}

		/// <summary>
		/// Fills the variables and conditions of the manual-installation document. Before an SDK is
		/// chosen the private target path is shown, afterwards the selected SDK's path; NeedNDK
		/// stays true until the installer exists, because NeedsNDKUpdate cannot be asked before
		/// then.
		/// </summary>
		void UpdateManualInstallationEnvironment ()
		{
			string targetDir = selectedSdk == null ? privateSdkTargetPath : selectedSdk.Path;

			SetDocVariableValue ("TargetDir", targetDir);
			SetDocVariableValue ("Platforms", platforms ?? DEFAULT_PLATFORMS);

			NdkInfo ndk = Info.NDK;
			if (ndk != null) {
				SetDocVariableValue ("NDKTargetDir", AndroidUtilities.ParseDirectoryWithSpecialFolderPlaceholders (ndk.TargetDir));
				SetDocVariableValue ("NDKUrl", ndk.Url);
				// Builds the NDK label from version and tag: version 10 with tag "e" gives "r10e".
				SetDocVariableValue ("NDKVersion", String.Format ("r{0}{1}", ndk.Version, ndk.VersionTag));
			}

			SetDocCondition ("NeedMainSDK", selectedSdk == null || selectedSdk.NeedsMainSDKUpdate);
			SetDocCondition ("NeedNDK", installer == null || installer.NeedsNDKUpdate);

			UpdateManualInstallationEnvironmentForPlatform (targetDir, ndk);
		}

		/// <summary>
		/// Builds every ABI and tag combination of system images to install for one platform. Only
		/// AVDs whose BasePlatform equals the platform (ignoring case) count; with none it logs a
		/// warning and returns null. Unless the options ask for all ABIs or tags, the sets come
		/// from those AVDs and must lie within the option lists when these are non-empty, or it
		/// throws.
		/// </summary>
		List <SystemImageSpec> CreateSystemImageSet (string platform, List <AvdInfo> avds, AndroidSystemImageOptions asio)
		{
			if (asio == null)
				throw new ArgumentNullException ("asio");

			List <AndroidSystemImageAbi> abis = null;
			List <string> tags = null;

			List <AvdInfo> targetAvds = avds?
			                            .Where (avd => String.Compare (avd.BasePlatform, platform, StringComparison.OrdinalIgnoreCase) == 0)
			                            .ToList ();

			if (targetAvds == null || targetAvds.Count == 0) {
				Log.Warning ("No AVD defined for platform '{0}'", platform);
				return null;
			}

			if (asio.DownloadAllABIs || avds == null || avds.Count == 0) {
				if (asio.ABIs != null)
					abis = new List <AndroidSystemImageAbi> (asio.ABIs);
			} else {
				var avdABIs = new List <AndroidSystemImageAbi> ();
				foreach (AvdInfo avd in targetAvds) {
					if (avd == null || avd.ABIs == null || avd.ABIs.Count == 0)
						continue;

					// Adds only ABIs not collected yet, so the union over all AVDs has no repeats.
					avdABIs.AddRange (avd.ABIs.Where (abi => !avdABIs.Contains (abi)));
				}

				if (asio.ABIs != null && asio.ABIs.Count > 0 && avdABIs.Any (abi => !asio.ABIs.Contains (abi)))
					throw new InvalidOperationException ("One of the AVD definitions uses ABI that not in set listed in the 'SystemImageABIs' element");
				abis = avdABIs;
			}

			// An empty ABI set falls back to defaultABI, so each platform gets at least one image.
			if (abis == null)
				abis = new List <AndroidSystemImageAbi> ();
			if (abis.Count == 0)
				abis.Add (defaultABI);

			if (asio.DownloadAllTags || avds == null || avds.Count == 0) {
				if (asio.Tags != null)
					tags = new List <string> (asio.Tags);
			} else {
				var avdTags = new List <string> ();
				foreach (AvdInfo avd in targetAvds) {
					if (avd == null || avd.Tags == null || avd.Tags.Count == 0)
						continue;

					avdTags.AddRange (avd.Tags.Where (tag => !avdTags.Contains (tag, StringComparer.OrdinalIgnoreCase)));
				}
				if (asio.Tags != null && asio.Tags.Count > 0 && avdTags.Any (tag => !asio.Tags.Contains (tag, StringComparer.OrdinalIgnoreCase)))
					throw new InvalidOperationException ("One of the AVD definitions uses system image kind that not in set listed in the 'SystemImageKinds' element");
				tags = avdTags;
			}

			// Likewise an empty tag set becomes the single tag "default".
			if (tags == null)
				tags = new List <string> ();
			if (tags.Count == 0)
				tags.Add ("default");

			// Cross product of the two sets: ABIs {X86, X86_64} with tags {"google_apis"} give two
			// specs, one per ABI.
			var ret = new List <SystemImageSpec> ();
			foreach (AndroidSystemImageAbi abi in abis) {
				foreach (string tg in tags) {
					ret.Add (new SystemImageSpec () {
						ABI = abi,
						Tag = tg
					});
				}
			}

			return ret;
		}

		/// <summary>
		/// Used when the manifest has no system image options: only X86 images with the google_apis
		/// tag, and no download of every ABI or tag.
		/// </summary>
		AndroidSystemImageOptions GetDefaultSystemImageOptions ()
		{
			var ret = new AndroidSystemImageOptions {
				DownloadAllABIs = false,
				DownloadAllTags = false,
				ABIs = new List <AndroidSystemImageAbi> { AndroidSystemImageAbi.X86 },
				Tags = new List <string> { "google_apis" }
			};

			Log.Info ("Using default system image options:");
			Log.Info ("Download all ABIs: {0}; Download all tags: {1}", ret.DownloadAllABIs, ret.DownloadAllTags);
			Log.Info ("ABIs: {0}", String.Join (", ", ret.ABIs.Select (abi => abi.ToString ()).ToList ()));
			Log.Info ("Tags: {0}", String.Join (", ", ret.Tags));

			return ret;
		}

		/// <summary>
		/// Safe to call more than once: samples and platforms are read once with their defaults,
		/// the installer is created once, and the installation set is built once after discovery.
		/// NeedsUpdate and GetAllDownloadURLs both call it, so either may come first.
		/// </summary>
		void InitInstaller ()
		{
			if (samples == null) {
				samples = Info.Samples as string;
				if (String.IsNullOrEmpty (samples)) {
					Log.Info ("Using default samples: {0}", DEFAULT_SAMPLES);
					samples = DEFAULT_SAMPLES;
				}
			}

			if (platforms == null) {
				platforms = Info.Platforms as string;
				if (String.IsNullOrEmpty (platforms)) {
					Log.Info ("Using default platforms: {0}", DEFAULT_PLATFORMS);
					platforms = DEFAULT_PLATFORMS;
				}
			}

			if (installer == null) {
				// A manifest naming the Google repository uses it and its add-ons list.
				string repoUrl = Info.RepositoryUrl as string;
				installer = new AndroidSDKInstaller (new SDKInstallerHelpers (this) { IsCaseSensitiveFileSystem = false }, String.IsNullOrEmpty (repoUrl));
				if (!String.IsNullOrEmpty (repoUrl)) {
					installer.BaseRepositoryURL = repoUrl.Substring (0, repoUrl.LastIndexOf ('/') + 1);
					installer.GoogleRepositoryManifestNameFormat = Path.GetFileName (new Uri (repoUrl).LocalPath);
				}
			}

			if (installationSet != null)
				return;

			AndroidSystemImageOptions systemImageOptions = (AndroidSystemImageOptions) (Info.SystemImageOptions ?? GetDefaultSystemImageOptions ());
			NdkInfo ndk = Info.NDK;
			// Discovery runs before the installation set is built and before NeedsUpdate reads
			// DiscoveredSdkInstances; it gets the wanted SDK version and the NDK target folder.
			installer.Discover (Info.Version as string, privateSdkTargetPaths, ndk != null ? ndk.TargetDir : null, true);

			// One entry per non-blank platform: "15,19,21" gives three entries, "15,,21" two, each
			// with system images from CreateSystemImageSet.
			this.installationSet = new AndroidSDKInstaller.InstallationSet {
				Platforms = platforms
					.Split (',')
					.Where (p => !String.IsNullOrEmpty (p.SafeTrim ()))
					.Select (p =>
						new AndroidSDKInstaller.InstallationSetPlatform {
							ApiLevel = p,
							SystemImages = CreateSystemImageSet (p, Info.AVDs, systemImageOptions)
						})
					.ToList ()
			};
		}

		/// <summary>
		/// Resets the item's status, prepares the installer, fills missing AVD ABIs and decides
		/// whether anything must be installed. A single discovered SDK is selected directly; with
		/// several, the user is asked only when at least one of them needs an update. NDK or AVD
		/// work also forces an install.
		/// </summary>
		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking if Android SDK needs to be updated/installed");

			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;
			UserInteractionRequired = false;

			InitInstaller ();

			List <AndroidSdkInstance> discoveredInstances = installer.DiscoveredSdkInstances;
			// AVDs with no ABI get defaultABI, and those with no tag the "default" tag, before
			// AvdImagesNeedUpdate walks their ABI and tag pairs; an AVD with an empty list would
			// otherwise never be checked.
			foreach (var avd in Info.AVDs ?? new List <AvdInfo> ()) {
				if (avd != null) {
					if (avd.ABIs == null || avd.ABIs.Count <= 0)
						avd.ABIs = new List <AndroidSystemImageAbi> { defaultABI };
					if (avd.Tags == null || avd.Tags.Count <= 0)
						avd.Tags = new List <string> { "default" };
				}
			}
			avdImagesNeedUpdate = AvdImagesNeedUpdate ();

			switch (discoveredInstances == null ? 0 : discoveredInstances.Count) {
				case 0:
					// Should never happen since if no Android SDK is installed AndroidSDKInstaller, at the very least,
					// sets the stage for installing a fresh SDK
					throw new InvalidOperationException ("No Android SDK detected. This should not happen.");

				case 1:
					selectedSdk = discoveredInstances [0];
					break;

				// With several SDKs none is picked here; selectedSdk stays as it was and the
				// choice is left to the selection page.
				default:
					foreach (AndroidSdkInstance instance in discoveredInstances) {
						if (installer.InstanceNeedsUpdate (instance, installationSet)) {
							UserInteractionRequired = true;
							break;
						}
					}
					NeedsInstall = UserInteractionRequired;
					break;
			}

			// The single-SDK decision comes from that SDK alone, measured against the installation
			// set.
			if (!UserInteractionRequired && selectedSdk != null) {
				NeedsInstall = installer.InstanceNeedsUpdate (selectedSdk, installationSet);
			}

			// Or-ed in so that NDK or AVD work requires installation even when the SDK itself is
			// current.
			NeedsInstall |= installer.NeedsNDKUpdate || avdImagesNeedUpdate;

			if (NeedsInstall) {
				Log.Info ("Android SDK needs to be updated/installed");
			}

			// ScheduleUserInteractions checks both flags, so any needed install schedules the
			// selection page, even with a single SDK.
			UserInteractionRequired = NeedsInstall;

			return NeedsInstall;
		}

		/// <summary>
		/// Strips a leading 'r' and parses the rest as an unsigned major number: "r23" and "23"
		/// both give major 23, while "23.0.1", an empty value or no value fall back to 0.0.0.0.
		/// </summary>
		Version GetMyVersion ()
		{
			// Version 23 = r23
			string myVersion = (string) Info.Version;
			Version ret = null;

			if (!String.IsNullOrEmpty (myVersion)) {
				if (myVersion [0] == 'r')
					myVersion = myVersion.Substring (1);
				uint maj;

				if (UInt32.TryParse (myVersion, out maj)) {
					ret = new Version ((int)maj, 0).CloneFillWithZeros ();
				}
			}
			if (ret == null)
				ret = new Version (0, 0, 0, 0);
			return ret;
		}

		/// <summary>
		/// Queues the selection page only when an install is needed; it lists the discovered SDKs
		/// and carries the wanted main SDK version.
		/// </summary>
		public override void ScheduleUserInteractions ()
		{
			if (!NeedsInstall || !UserInteractionRequired)
				return;

			Log.Info ("Asking user to select the Android SDK to update");
			var state = new AndroidSelectSdkInteraction (this, installer, installationSet) {
				Proceed = false,
				InteractionId = Constants.Interactions.AndroidSelectSdk,
				AvailableSdks = installer.DiscoveredSdkInstances,
				MainSDKVersion = Info.Version as string
			};
			InstallationState.Instance.UserInteractions.Add (state);
		}

		/// <summary>
		/// Applies the user's choice. Declining sets AbortInstallation and returns; otherwise the
		/// first Selected SDK is used, or, with UseDefaultSdkLocation, the first official one. When
		/// neither is found it marks the abort and throws InstallException.
		/// </summary>
		/// <summary>
		/// Detects SDKs in the given folders, as the selection page asks when the user picks one;
		/// instances found earlier are kept. updateAvds and officialSdkPath are not used here:
		/// AVDs follow the manifest and the official path the installer's own defaults.
		/// </summary>
		public List <AndroidSdkInstance> CheckSdkLocations (List <string> sdkLocations, bool updateAvds, string officialSdkPath = null)
		{
			if (installer == null || !installer.Discover (Info.Version as string, sdkLocations, (Info.NDK as NdkInfo)?.TargetDir, false))
				return null;

			return sdkLocations.Select (installer.FindInstance).Where (instance => instance != null).ToList ();
		}

		public override void UserInteractionComplete (IUserInteractionState theState)
		{
			var result = theState as AndroidSelectSdkInteraction;

			if (result == null)
				return;

			if (!result.Proceed) {
				Log.Warning ("User chose no SDK to use in installation.");
				result.AbortInstallation = true;

				return;
			}

			selectedSdk = null;
			if (result.AvailableSdks != null && result.AvailableSdks.Count > 0) {
				selectedSdk = result.AvailableSdks.FirstOrDefault (instance => instance != null && instance.Selected);

				if (selectedSdk == null && result.UseDefaultSdkLocation)
					selectedSdk = result.AvailableSdks.FirstOrDefault (instance => instance != null && instance.IsOfficial);
			}

			if (selectedSdk == null) {
				result.AbortInstallation = true;
				throw new InstallException ("No Android SDK location selected for installation.");
			}

			Log.Info ("User chose to update Android SDK at: {0}", selectedSdk.Path);
			UpdateManualInstallationEnvironment ();

			// The main SDK archive URL joins the installation set only when the chosen SDK needs
			// it; Info.Url must then be an absolute URI, or the Uri constructor throws.
			if (selectedSdk.NeedsMainSDKUpdate) {
				installationSet.MainSdkUrl = new Uri ((Info.Url as string), UriKind.Absolute);
			}

			// Both branches mark the item as present; NeedsInstall records whether the NDK, the
			// chosen SDK's components or the AVDs still need work.
			if (!installer.NeedsNDKUpdate && !installer.InstanceNeedsUpdate (selectedSdk, installationSet) && !avdImagesNeedUpdate) {
				DetectionResult = SoftwareItemDetectionResult.Present;
				NeedsInstall = false;
			} else {
				DetectionResult = SoftwareItemDetectionResult.Present;
				NeedsInstall = true;
			}

			result.AbortInstallation = false;
		}

		/// <summary>
		/// Builds one download work item holding the main SDK archive (when needed) and every
		/// component the installer reports as not yet complete, all aimed at the drive of the
		/// selected SDK. Without a selected SDK it logs an error and enqueues nothing.
		/// </summary>
		public override void EnqueueDownloads ()
		{
			if (selectedSdk == null) {
				Log.Error ("No selected SDK, cannot enqueue downloads");
				return;
			}

			string selectedDrive = Utilities.GetDriveForPath (selectedSdk.Path);
			var urls = new List <DownloadItemUrl> ();
			componentToUrl = new Dictionary <string, DownloadItemUrl> (StringComparer.Ordinal);

			if (selectedSdk.NeedsMainSDKUpdate) {
				string sdkUrl = Info?.Url;

				if (!String.IsNullOrEmpty (sdkUrl)) {
					var du = new DownloadItemUrl {
						Url = sdkUrl,
						DestinationDrive = selectedDrive,
					};

					urls.Add (du);
					componentToUrl [COMPONENT_MAIN_SDK_NAME] = du;
				}
			}

			IList <AndroidDownloadItem> downloadItems = installer.GetDownloadItems (selectedSdk, installationSet);
			if (downloadItems != null && downloadItems.Count > 0) {
				Log.Info ("{0} Android SDK components need to be downloaded.", downloadItems.Count);

				foreach (AndroidDownloadItem downloadItem in downloadItems) {
					// Completed components are skipped, and one without a URL is logged and
					// skipped so the others still download.
					if (downloadItem.IsComponentInstallationComplete)
						continue;

					if (downloadItem.Url == null) {
						Log.Error ("Android SDK component {0} is missing archive URL", downloadItem.Name);
						continue;
					}
					Log.Debug ("Enqueueing Android SDK component: {0} (\"{1}\")", downloadItem.Name, downloadItem.Description);
					var du = new DownloadItemUrl {
						Url = downloadItem.Url.ToString (),
						DestinationDrive = selectedDrive,
					};
					// A second item with the same name replaces the first in the map, but both
					// URLs stay in the download list.
					componentToUrl [downloadItem.Name] = du;
					urls.Add (du);
				}
			}

			DownloadItem = new DownloadServiceWorkItem {
				Urls = urls
			};

			EnqueueDownloadItem (DownloadItem);
		}

		/// <summary>
		/// A license is shown only when something will be installed and a main SDK is fetched or no
		/// SDK is chosen yet. The installer's android-sdk-license text is plain; failing that, an
		/// RTF license from resources is used.
		/// </summary>
		protected override string GetLicense ()
		{
			if (!NeedsInstall || (selectedSdk != null && !selectedSdk.NeedsMainSDKUpdate))
				return null;

			string license = installer.GetLicense ("android-sdk-license");
			if (!String.IsNullOrEmpty (license)) {
				LicenseIsRtf = false;
				return license;
			}

			LicenseIsRtf = true;
			return Utilities.GetLicenseFromResources (Info.GenericName, false);
		}

		/// <summary>
		/// Puts a line break between entries but none before the first.
		/// </summary>
		static void Append (StringBuilder sb, string s)
		{
			if (sb.Length > 0)
				sb.AppendLine ();
			sb.Append (s);
		}

		/// <summary>
		/// Lists, one line per kind, the updates the selected SDK will receive, including AVD and
		/// NDK work. Returns false with all outputs null when no SDK is selected, when a fresh main
		/// SDK is installed, or when no line was added.
		/// </summary>
		public override bool GetAdditionalInfo (out string linkTitle, out string title, out string detail)
		{
			detail = title = linkTitle = null;

			if (selectedSdk == null)
				return false;

			if (selectedSdk.NeedsMainSDKUpdate)
				return false;

			StringBuilder sb = new StringBuilder ();
			if (installer.HasDocUpdates (selectedSdk, installationSet))
				Append (sb, Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadDocs);
			if (installer.HasSampleUpdates (selectedSdk, installationSet))
				Append (sb, Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadSamples);
			if (installer.HasPlatformUpdates (selectedSdk, installationSet))
				Append (sb, Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadAPIs);
			if (installer.HasPlatformToolUpdates (selectedSdk, installationSet))
				Append (sb, Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadPlatformTools);
			if (installer.HasToolUpdates (selectedSdk, installationSet))
				Append (sb, Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadTools);
			if (installer.HasBuildToolUpdates (selectedSdk, installationSet))
				Append (sb, Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadBuildTools);
			if (installer.HasAddonUpdates (selectedSdk, installationSet))
				Append (sb, Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadAddons);
			if (avdImagesNeedUpdate)
				Append (sb, Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_UpdateAVDS);
			if (installer.NeedsNDKUpdate)
				Append (sb, Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadNDK);

			if (sb.Length == 0)
				return false;

			linkTitle = Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_LinkTitle;
			title = Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_Title;
			detail = sb.ToString ();

			return true;
		}

		/// <summary>
		/// Two-step lookup: component name to its enqueued URL in componentToUrl, then URL to the
		/// local file in downloadedPaths. Any missing link gives null, such as a component that was
		/// already complete and so never enqueued.
		/// </summary>
		string GetArchivePath (string key, Dictionary <string, string> downloadedPaths)
		{
			if (String.IsNullOrEmpty (key) || downloadedPaths == null || downloadedPaths.Count == 0 || componentToUrl == null || componentToUrl.Count == 0)
				return null;

			DownloadItemUrl du;
			if (!componentToUrl.TryGetValue (key, out du) || String.IsNullOrEmpty (du.Url))
				return null;

			string path;
			if (!downloadedPaths.TryGetValue (du.Url, out path) || String.IsNullOrEmpty (path))
				return null;

			return path;
		}

		/// <summary>
		/// A null name or an empty download map gives String.Empty; otherwise the path from
		/// GetArchivePath, trimmed.
		/// </summary>
		string GetPathForNamedDownload (string name)
		{
			if (name == null || downloadedPaths == null || downloadedPaths.Count == 0)
				return String.Empty;

			return GetArchivePath (name, downloadedPaths).SafeTrim ();
		}

		/// <summary>
		/// Forwards installer progress messages to the status line; it is attached only while
		/// Install runs.
		/// </summary>
		void InstallerInstallationProgress (object sender, Xamarin.Installer.AndroidSDK.InstallationProgressEventArgs args)
		{
			UpdateStatus (args.Message);
		}

		/// <summary>
		/// Waits for the download only when there is something to fetch, then stops processes
		/// running from the SDK folder, runs the installer, sets the preferred SDK path, creates
		/// missing AVDs and raises post-install with the SDK path. Failures are logged as a failed
		/// installation and surfaced as InstallException, and the progress handler is detached in
		/// finally.
		/// </summary>
		public override bool Install (uint tryNumber)
		{
			if (selectedSdk == null)
				throw new InstallException ("No selected Android SDK, cannot proceed with installation.");

			IList <AndroidDownloadItem> downloadItems = installer.GetDownloadItems (selectedSdk, installationSet);
			bool hasDownloadItems = downloadItems != null && downloadItems.Count > 0;

			DownloadServiceWorkItem dItem = null;
			if (hasDownloadItems || selectedSdk.NeedsMainSDKUpdate) {
				WaitForDownloadToFinish (tryNumber);
				dItem = ValidateDownloadItem ();
				// Set before installer.Install so that GetPathForNamedDownload has the local
				// archive paths by the time the installer asks for them.
				downloadedPaths = dItem.DownloadedFilePaths;
			} else
				downloadedPaths = null;

			try {
				Log.Info ("Installing Android SDK and components.");
				UpdateStatus (Xamarin_Web_Installer_Installer_AndroidSoftwareItem.Status_Installing);

				OnInstallationStart ();

				// Processes whose executable lies under the SDK folder are stopped before its
				// files are replaced.
				KillAndroidProcesses (selectedSdk.Path);

				installer.InstallationProgress += InstallerInstallationProgress;
				installer.Install (selectedSdk, installationSet);

				Log.Info ("Resetting IDE's Android SDK location to '{0}'", selectedSdk.Path);
				AndroidSdk.SetPreferredAndroidSdkPath (selectedSdk.Path);
				// An InstallException from AVD creation passes through unchanged, any other error
				// is wrapped as AVDCreationFailed, and the status line is cleared either way.
				if (avdImagesNeedUpdate) {
					try {
						CreateAvds (selectedSdk.Path);
					} catch (InstallException) {
						throw;
					} catch (Exception ex) {
						throw new InstallException (Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AVDCreationFailed, ex);
					} finally {
						UpdateStatus (String.Empty);
					}
				} else
					Log.Debug ("No AVDs need to be created for this SDK");

				if (!String.IsNullOrEmpty (selectedSdk.Path)) {
					// The post-install state carries the SDK path under SdkInstallationPath, set
					// only when the path is non-empty.
					dynamic state = new SoftwareItemState ();
					state.SdkInstallationPath = selectedSdk.Path;
					OnPostInstall (new SoftwareItemPostInstallEventArgs { State = state });
				}

				return true;
			} catch (InstallException) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other);
				throw;
			} catch (Exception ex) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other);
				throw new InstallException (Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AndroidInstallFailed, ex);
			} finally {
				OnInstallationEnd ();
				installer.InstallationProgress -= InstallerInstallationProgress;
			}
		}

		/// <summary>
		/// True when any configured AVD needs creating; using |= means every AVD is checked and
		/// logged, not only those up to the first hit.
		/// </summary>
		bool AvdImagesNeedUpdate () {
			List<AvdInfo> avdInfos = Info.AVDs;
			if (avdInfos == null || avdInfos.Count == 0)
				return false;

			bool ret = false;
			foreach (AvdInfo info in avdInfos) {
				ret |= AvdNeedsUpdate (info);
			}

			return ret;
		}

		/// <summary>
		/// Checks every ABI and tag pair of the AVD and reports true if any pair needs creation.
		/// </summary>
		bool AvdNeedsUpdate (AvdInfo info)
		{
			bool ret = false;
			foreach (AndroidSystemImageAbi abi in info.ABIs) {
				foreach (string tagId in info.Tags) {
					ret |= AvdNeedsUpdate (info, tagId, abi);
				}
			}

			return ret;
		}

		/// <summary>
		/// Only existence matters: an AVD whose folder lacks config.ini or userdata.img is reported
		/// as needing creation, and settings are never compared.
		/// </summary>
		bool AvdNeedsUpdate (AvdInfo info, string tagId, AndroidSystemImageAbi abi)
		{
			string avdName = GetAvdName (info, abi, tagId);
			string avdBasePath, avdPath, avdRelPath;

			GetAvdPaths (info, avdName, out avdBasePath, out avdPath, out avdRelPath);
			Log.Debug ("AVD paths: base: {0}; AVD: {1}", avdBasePath, avdPath);
			if (String.IsNullOrEmpty (avdPath))
				return false;

			bool ret = false;
			if (!AvdExists (avdPath)) {
				Log.Info ("AVD '{0}' needs to be created.", info.Name);
				ret = true;
			}

			return ret;
		}

		/// <summary>
		/// Loads the comma-separated list of our AVD names from the registry, then creates each
		/// configured AVD. A failure in one AVD is logged and the loop moves on, so one bad
		/// definition does not stop the rest.
		/// </summary>
		void CreateAvds (string basePath)
		{
			Log.Debug ("Creating AVDs");
			List <AvdInfo> avdInfos = Info.AVDs;

			if (avdInfos == null || avdInfos.Count == 0) {
				Log.Info ("No AVD configurations found in the manifest. Skipping AVD creation.");
				return;
			}

			var avdList = new List<string> ();
			string currentList = GetOurAvdList ();
			if (!String.IsNullOrEmpty (currentList)) {
				// Entries are trimmed and empty ones dropped: " a, b,,c" gives a, b and c.
				string[] names = currentList.Split (new char[] { ',' });
				foreach (string n in names) {
					string t = n.Trim ();
					if (String.IsNullOrEmpty (t))
						continue;
					avdList.Add (t);
				}
			}

			foreach (AvdInfo info in avdInfos) {
				if (info == null)
					continue;

				Exception ex = null;
				UpdateStatus (Xamarin_Web_Installer_Installer_AndroidSoftwareItem.Status_CreatingAVD, info.Name);
				try {
					CreateAvd (basePath, info, avdList);
				} catch (InstallException ie) {
					if (ie.InnerException != null)
						ex = ie.InnerException;
					else
						ex = ie;

					Log.Error ("Could not create AVD '{0}'. {1}", info.Name, ie.Message);

				} catch (Exception e) {
					ex = e;
				}

				if (ex != null)
					Log.Exception ("Creation of AVD '{0}' failed with exception,", ex, info.Name);
			}
		}

		/// <summary>
		/// Turns an optional manifest value into config text: null gives the fallback, booleans
		/// become yes or no, anything else its ToString unless that is empty. Example:
		/// GetAvdConfig&lt;bool?&gt;(true) gives "yes", and GetAvdConfig&lt;uint?&gt;(null, "512")
		/// gives "512".
		/// </summary>
		static string GetAvdConfig <T> (T o, string deflt = null)
		{
			if (o == null)
				return deflt;

			if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?))
				return (bool)(object)o ? "yes" : "no";

			string ret = o.ToString ();
			if (!String.IsNullOrEmpty (ret))
				return ret;

			return deflt;
		}

		/// <summary>
		/// Every AVD lives under .android\avd in the user's actual home folder. For the name Foo
		/// the folder is Foo.avd and avdRelPath is avd\Foo.avd; a null info gives three nulls.
		/// </summary>
		static void GetAvdPaths (AvdInfo info, string avdName, out string avdBasePath, out string avdPath, out string avdRelPath)
		{
			if (info == null) {
				avdBasePath = null;
				avdPath = null;
				avdRelPath = null;
				return;
			}

			avdBasePath = Path.Combine (Utilities.ActualHomeDirectory, ".android", "avd");
			string avdDir = avdName + ".avd";

			avdRelPath = Path.Combine ("avd", avdDir);
			avdPath = Path.Combine (avdBasePath, avdDir);
		}

		/// <summary>
		/// An AVD counts as present only if its folder, config.ini and userdata.img all exist, so a
		/// partly created one is treated as missing.
		/// </summary>
		static bool AvdExists (string avdPath)
		{
			Log.Debug ("Checking whether AVD exists at {0}", avdPath);
			if (String.IsNullOrEmpty (avdPath)) {
				Log.Debug ("AVD path is empty");
				return false;
			}

			if (!Directory.Exists (avdPath)) {
				Log.Debug ("AVD directory does not exist");
				return false;
			}

			string avdConfigPath = Path.Combine (avdPath, "config.ini");
			if (!File.Exists (avdConfigPath)) {
				Log.Debug ("AVD configuration not found at {0}", avdConfigPath);
				return false;
			}

			string avdUserDataPath = Path.Combine (avdPath, "userdata.img");
			if (!File.Exists (avdUserDataPath)) {
				Log.Debug ("AVD user data not found at {0}", avdUserDataPath);
				return false;
			}

			Log.Debug ("AVD found at {0}", avdPath);
			return true;
		}

		/// <summary>
		/// Finds userdata.img by trying three layouts in order:
		/// system-images\&lt;target&gt;\&lt;tag&gt;\&lt;abi&gt;, then
		/// system-images\&lt;target&gt;\&lt;abi&gt;, then platforms\&lt;target&gt;\images. The last
		/// is returned even when absent, and the caller checks it. X86 and X86_64 map to their own
		/// names; every other ABI becomes arm with armeabi-v7a.
		/// </summary>
		static string GetAvdUserDataImagePath (string basePath, string target, string platformPath, AndroidSystemImageAbi abi, string tagId, out string relativeImageDirectory, out string abiName, out string abiType)
		{
		    tagId = String.IsNullOrEmpty(tagId) ? "default" : tagId;

			switch (abi) {
				case AndroidSystemImageAbi.X86:
					abiName = "x86";
					abiType = "x86";
					break;

				case AndroidSystemImageAbi.X86_64:
					abiName = "x86_64";
					abiType = "x86_64";
					break;

				default:
					abiName = "arm";
					abiType = "armeabi-v7a";
					break;
			}

			// Example: target android-19, tag google_apis and X86 give
			// system-images\android-19\google_apis\x86\ with a trailing separator, which ends up
			// in image.sysdir.1.
			relativeImageDirectory = Path.Combine("system-images", target, tagId, abiType) + System.IO.Path.DirectorySeparatorChar;
			string ret = Path.Combine (basePath, relativeImageDirectory, "userdata.img");
			if (File.Exists (ret))
				return ret;

			relativeImageDirectory = Path.Combine ("system-images", target, abiType);
			ret = Path.Combine (basePath, relativeImageDirectory, "userdata.img");
			if (File.Exists (ret))
				return ret;

			relativeImageDirectory = Path.Combine ("platforms", target, "images");
			return Path.Combine (basePath, relativeImageDirectory, "userdata.img");
		}

		/// <summary>
		/// Creates one AVD per ABI and tag pair of the definition.
		/// </summary>
		void CreateAvd (string basePath, AvdInfo info, List <string> avdList)
		{
			foreach (AndroidSystemImageAbi abi in info.ABIs) {
				foreach (string tagId in info.Tags) {
					CreateAvd (basePath, info, avdList, tagId, abi);
				}
			}
		}

		/// <summary>
		/// Uses info.Name or the default name, with spaces and tabs turned into underscores: "My
		/// Phone" becomes "My_Phone". A definition with several ABIs or tags gives each pair its
		/// own name, such as "My_Phone_google_apis_X86".
		/// </summary>
		string GetAvdName (AvdInfo info, AndroidSystemImageAbi abi, string tagId)
		{
			string name = GetAvdConfig <string> (info.Name, DEFAULT_AVD_NAME).Replace (' ', '_').Replace ('\t', '_');
			if (info.ABIs.Count > 1 || info.Tags.Count > 1)
				return $"{name}_{tagId}_{abi}";
			return $"{name}";
		}

		/// <summary>
		/// Writes the AVD files directly: it checks that the platform folder and user data image
		/// exist, creates the AVD folder, writes &lt;name&gt;.ini in the avd base folder and
		/// config.ini inside, copies userdata.img and runs mksdcard for the SD card. Each failing
		/// step throws an InstallException naming its file.
		/// </summary>
		void CreateAvd (string basePath, AvdInfo info, List <string> avdList, string tagId, AndroidSystemImageAbi abi)
		{
			string avdName = GetAvdName (info, abi, tagId);
			string basePlatform = info.BasePlatform;
			// BasePlatform "19" gives "android-19"; a null or empty value uses the default
			// platform.
			string platform       = "android-" + GetAvdConfig <string> (basePlatform, DEFAULT_AVD_PLATFORM);
			// SdCardSize 512 gives "512M", which is passed to mksdcard and written as sdcard.size;
			// without a size the AVD has no SD card.
			string sdPath         = info.SdCardSize == null ? null : GetAvdConfig <uint?> (info.SdCardSize) + "M";
			string ramSize        = GetAvdConfig <uint?> (info.RamSize, DEFAULT_AVD_RAM_SIZE);
			string skin           = GetAvdConfig <string> (info.SkinName, DEFAULT_AVD_SKIN);

			string platformDir = Path.Combine (basePath, "platforms", platform);
			Log.Debug ("Creating AVD {0}", avdName);

			if (!Directory.Exists (platformDir))
				throw new InstallException (string.Format ("Android platform directory '{0}' not found", platformDir));

			string avdBasePath, avdPath, avdRelPath;
			GetAvdPaths (info, avdName, out avdBasePath, out avdPath, out avdRelPath);
			// An existing AVD is left untouched; its name is still recorded in the saved list.
			if (AvdExists (avdPath)) {
				Log.Debug ("AVD {0} at {1} already exists", avdName, avdPath);
				SaveAvdList (avdList, avdName);
				return;
			}

			string relativeDir, cpu, abiType;
			string userImage = GetAvdUserDataImagePath (basePath, platform, platformDir, abi, tagId, out relativeDir, out cpu, out abiType);

			if (!File.Exists (userImage))
				throw new InstallException (string.Format ("User data image file for AVD does not exist in '{0}'", userImage));

			try {
				// Each folder and file created here is given Utilities.UserName as its owner.
				if (!Directory.Exists (avdPath)) {
					Directory.CreateDirectory (avdPath);
					Utilities.SetFileSystemEntryOwner (avdPath, Utilities.UserName);
				}
			} catch (Exception ex) {
				throw new InstallException (string.Format ("Failed to create AVD directory '{0}'", avdPath), ex);
			}

			string configPath = Path.Combine (avdBasePath, avdName + ".ini");
			var utf8 = new UTF8Encoding (false); // No BOM
			string addOnTagDisplay = null;
			Log.Debug ("Generating AVD configuration file {0}", configPath);
			try {
				using (var fs = new StreamWriter (configPath, false, utf8)) {
					fs.WriteLine ("avd.ini.encoding=UTF-8");
					fs.WriteLine ("path={0}", avdPath);
					fs.WriteLine ("path.rel={0}", avdRelPath);

					// When the image's source.properties names an add-on vendor, the target
					// becomes vendor:tag:BasePlatform instead of android-N; the display tag,
					// "default" if absent, is kept for config.ini. A read error is logged and the
					// plain target is kept.
					string srcProps = Path.Combine (basePath, relativeDir, "source.properties");
					string targetId = platform;
					if (File.Exists (srcProps)) {
						var props = new Kajabity.Tools.Java.JavaProperties ();
						string vendor = null, tag = null;

						try {
							using (var propsStream = File.OpenRead (srcProps)) {
								props.Load (propsStream);
							}
							vendor = props.GetProperty ("Addon.VendorDisplay", null).SafeTrim ();
							tag = props.GetProperty ("SystemImage.TagDisplay", "default");
						} catch (Exception ex) {
							Log.Warning ("Failed to read {0}, assuming system image is not an addon. {1}", srcProps, ex.Message);
						}

						addOnTagDisplay = tag;
						if (!String.IsNullOrEmpty (vendor)) {
							Log.Debug ("System image in {0} appears to be an add-on. Using three-elemment target", Path.GetDirectoryName (srcProps));
							targetId = String.Format ("{0}:{1}:{2}", vendor, tag, basePlatform);
						}
					}
					fs.WriteLine ("target={0}", targetId);
				}
				Utilities.SetFileSystemEntryOwner (configPath, Utilities.UserName);
			} catch (Exception ex) {
				throw new InstallException (string.Format ("Failure to write AVD ini file '{0}'", configPath), ex);
			}

			// config.ini holds the hardware settings; optional flags are written only when the
			// definition sets them.
			configPath = Path.Combine (avdPath, "config.ini");
			Log.Debug ("Generating emulator configuration file {0}", configPath);
			try {
				using (var fs = new StreamWriter (configPath, false, utf8)) {
					fs.WriteLine ("avd.ini.encoding=UTF-8");
					if (!String.IsNullOrEmpty (tagId))
						fs.WriteLine ("tag.id={0}", tagId);
					if (!String.IsNullOrEmpty (addOnTagDisplay))
						fs.WriteLine ("tag.display={0}", addOnTagDisplay);
					fs.WriteLine ("hw.sdCard={0}", sdPath == null ? "no" : "yes");
					if (sdPath != null)
						fs.WriteLine ("sdcard.size={0}", sdPath);
					fs.WriteLine ("skin.name={0}", skin);

					// skin.path is the platform-relative skin folder when it exists in the SDK,
					// otherwise just the skin name.
					string skinPath = Path.Combine ("platforms", platform, "skins", skin);
					string absoluteSkinPath = Path.Combine (basePath, skinPath);
					fs.WriteLine ("skin.path={0}", Directory.Exists (absoluteSkinPath) ? skinPath : skin);

					// skin.dynamic, hw.mainKeys, hw.trackBall and hw.dPad are always written, with
					// "no" when unset; the camera keys default to "none".
					string tmp = GetAvdConfig <bool?> (info.SkinDynamic, "no");
					fs.WriteLine ("skin.dynamic={0}", tmp);

					fs.WriteLine ("hw.cpu.arch={0}", cpu);
					tmp = GetAvdConfig <string> (info.CPUModel);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.cpu.model={0}", tmp);

					tmp = GetAvdConfig <uint?> (info.CPUCores);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.cpu.ncores={0}", tmp);

					fs.WriteLine ("abi.type={0}", abiType);
					fs.WriteLine ("hw.ramSize={0}", ramSize);
					fs.WriteLine ("image.sysdir.1={0}", relativeDir);

					fs.WriteLine ("vm.heapSize={0}", GetAvdConfig <uint?> (info.HeapSize, DEFAULT_AVD_HEAPSIZE));
					fs.WriteLine ("hw.lcd.density={0}", GetAvdConfig <uint?> (info.LcdDensity, DEFAULT_AVD_LCDDENSITY));

					// ARMv7 images also get the cortex-a8 CPU model.
					if (abi == AndroidSystemImageAbi.ARMv7) {
						fs.WriteLine ("hw.cpu.model=cortex-a8");
					}

					tmp = GetAvdConfig <bool?> (info.Accelerometer);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.accelerometer={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.AudioInput);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.audioInput={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.AudioOutput);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.audioOutput={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.Battery);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.battery={0}", tmp);

					tmp = GetAvdConfig <AVDCameraType?> (info.CameraFront, "none");
					fs.WriteLine ("hw.camera.front={0}", tmp);

					tmp = GetAvdConfig <AVDCameraType?> (info.CameraBack, "none");
					fs.WriteLine ("hw.camera.back={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.Gps);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.gps={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.GPUEnabled);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.gpu.enabled={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.GsmModem);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.gsmModem={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.TouchScreen);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.touchScreen={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.Keyboard);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.keyboard={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.MainKeys, "no");
					fs.WriteLine ("hw.mainKeys={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.KeyboardLid);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.keyboard.lid={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.TrackBall, "no");
					fs.WriteLine ("hw.trackBall={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.OrientationSensor);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.sensors.orientation={0}", tmp);

					tmp = GetAvdConfig <bool?> (info.ProximitySensor);
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("hw.sensors.proximity={0}", tmp);

					tmp = GetAvdConfig <uint?> (info.DataPartitionSize);
					// The data partition size is written in megabytes, with "M" appended to the
					// number.
					if (!String.IsNullOrEmpty (tmp))
						fs.WriteLine ("disk.dataPartition.size={0}M", tmp);

					tmp = GetAvdConfig <bool?> (info.DPad, "no");
					fs.WriteLine ("hw.dPad={0}", tmp);
				}
				Utilities.SetFileSystemEntryOwner (configPath, Utilities.UserName);
			} catch (Exception ex) {
				throw new InstallException (string.Format ("Failure to write AVD configuration file '{0}'", configPath), ex);
			}

			configPath = Path.Combine (avdPath, "userdata.img");
			Log.Debug ("Copying user data image from {0} to {1}", userImage, configPath);
			try {
				// Copy does not overwrite, so a userdata.img already in the folder makes this step
				// throw.
				File.Copy (userImage, configPath);
				Utilities.SetFileSystemEntryOwner (configPath, Utilities.UserName);
			} catch (Exception ex) {
				throw new InstallException (string.Format ("Failure to copy user data image file from '{0}' to '{1}'", userImage, configPath), ex);
			}

			// mksdcard runs from the SDK's tools folder in a hidden window with a label, the size
			// and the image path; a non-zero exit code logs its output and throws
			// SDImageCreationFailed. An AVD without an SD card size gets no image.
			if (sdPath != null) {
				string mksdcard = Path.Combine (basePath, "tools", sdkComponents ["mksdcard"]);
				try {
					configPath = Path.Combine (avdPath, "sdcard.img");
					Log.Debug ("Generating SD card image {0}", configPath);
					int code = 0;
					string output = CommonUtilities.RunCommand (null, mksdcard, out code, false, psi => {
						psi.WindowStyle = ProcessWindowStyle.Hidden;
					}, "-l", "X.A", sdPath, configPath);

					if (code != 0) {
						Log.Info ("{0} returned with error code {1}, output follows", mksdcard, code);
						Log.Info (output);
						throw new InstallException (Xamarin_Web_Installer_Installer_AndroidSoftwareItem.SDImageCreationFailed);
					}
					Utilities.SetFileSystemEntryOwner (configPath, Utilities.UserName);
				} catch (InstallException) {
					throw;
				} catch (Exception ex) {
					throw new InstallException (Xamarin_Web_Installer_Installer_AndroidSoftwareItem.SDImageCreationFailed, ex);
				}
			}

			Log.Debug ("AVD '{0}' created in '{1}'.", avdName, avdPath);

			// The name is saved only after all of this AVD's files exist, and after each AVD, so a
			// later failure keeps earlier names.
			SaveAvdList (avdList, avdName);
		}

		/// <summary>
		/// Lists every component URL of the installation set without needing a selected SDK,
		/// initializing the installer if needed; any failure while listing becomes
		/// CouldNotGetComponentList.
		/// </summary>
		List <string> GetAllDownloadURLs ()
		{
			InitInstaller ();
			if (installer == null)
				throw new InvalidOperationException ("Installer hasn't been created and initialized yet");
			if (installationSet == null)
				throw new InvalidOperationException ("Installation set hasn't been initialized yet");

			try {
				List <string> urls = installer.GetDownloadItems (installationSet).Select (aurl => aurl.Url.ToString ()).ToList ();
				// With no SDK chosen the main SDK archive is not in the set; a fresh SDK needs it.
				if (installationSet.MainSdkUrl == null && !String.IsNullOrEmpty (Info.Url as string))
					urls.Insert (0, Info.Url as string);
				return urls;
			} catch (Exception ex) {
				throw new InstallException (Xamarin_Web_Installer_Installer_AndroidSoftwareItem.CouldNotGetComponentList, ex);
			}
		}

		static void InitSdkComponents ()
		{
			sdkComponents ["manager"] = "SDK Manager.exe";
			sdkComponents ["emulator"] = "emulator.exe";
			sdkComponents ["android"] = "android.bat";
			sdkComponents ["adb"] = "adb.exe";
			sdkComponents ["mksdcard"] = "mksdcard.exe";
			sdkComponents ["aapt"] = "aapt.exe";
		}

		string GetSdkLocationFromRegistry ()
		{
			// Reads the Path value of the Android SDK Tools key, checking the 64-bit registry view
			// as well.
			return Utilities.GetRegistryKeyValue ("SOFTWARE\\Android SDK Tools", "Path", true);
		}

		/// <summary>
		/// Marks the target folders as not being libraries and points the SdkManager and AvdManager
		/// entries at executables inside targetDir.
		/// </summary>
		void UpdateManualInstallationEnvironmentForPlatform (string targetDir, NdkInfo ndk)
		{
			if (ndk != null)
				SetDocCondition ("NDKTargetDirIsLibrary", false);
			SetDocCondition ("TargetDirIsLibrary", false);

			SetDocExecutable ("SdkManager", new DocExecutable () {
				Path = Path.Combine (targetDir, "SDK Manager.exe")
			});

			SetDocExecutable ("AvdManager", new DocExecutable () {
				Path = Path.Combine (targetDir, "AVD Manager.exe")
			});
		}

		/// <summary>
		/// Walks every process and kills those whose executable folder starts with the SDK path,
		/// ignoring case. Exited or inaccessible processes are skipped; when a process's main
		/// module can't be read, only one named adb is killed, by name, as a last resort.
		/// </summary>
		void KillAndroidProcesses (string targetPath)
		{
			Log.Info ("Making sure no Android utility from the target directory is running");
			foreach (Process p in Process.GetProcesses ()) {
				if (p == null)
					continue;

				try {
					if (p.HasExited)
						continue;
				} catch (Exception) {
					continue;
				}

				string path = null;
				bool emergency = false;

				try {
					if (p.MainModule == null)
						continue;

					path = p.MainModule.FileName;
					if (String.IsNullOrEmpty (path))
						continue;
				} catch (Exception) {
					emergency = true;
				}

				if (emergency) {
					try {
						if (String.Compare ("adb", p.ProcessName, StringComparison.OrdinalIgnoreCase) == 0) {
							Log.Info ("Last resort: killing adb process by name (PID: {0})", p.Id);
							DoKillProcess (p, "adb");
							continue;
						}
					} catch (Exception ex) {
						Log.Warning ("Emergency kill failed for adb. Installation may fail.");
						Log.Warning (ex.ToString ());
					}
					continue;
				}

				if (Path.GetDirectoryName (path).StartsWith (targetPath, StringComparison.OrdinalIgnoreCase)) {
					DoKillProcess (p, path);
				}
			}
		}

		/// <summary>
		/// Kills the process and waits up to 3000 ms for it to exit, warning if it lingers.
		/// Failures are logged as warnings and never thrown, so installation goes on.
		/// </summary>
		void DoKillProcess (Process p, string name)
		{
			try {
				Log.Info ("Killing process {0}", name);
				p.Kill ();
				if (!p.HasExited) {
					bool reaped = p.WaitForExit (3000);
					if (!reaped || !p.HasExited)
						Log.Warning ("Killed process didn't die. Installation may fail.");
				}
			} catch (System.ComponentModel.Win32Exception ex) {
				// A Win32Exception gets its error codes, source and base message logged as well.
				var sb = new StringBuilder ();
				sb.AppendLine (ex.Message);
				sb.AppendLine (ex.ErrorCode.ToString ());
				sb.AppendLine (ex.NativeErrorCode.ToString ());
				sb.AppendLine (ex.StackTrace);
				sb.AppendLine (ex.Source);
				var basex = ex.GetBaseException ();
				sb.AppendLine ("Base exception:");
				sb.AppendLine (basex.Message);

				Log.Warning ("Failed to kill the process. Installation may fail.");
				Log.Warning (sb.ToString ());
			} catch (Exception ex) {
				Log.Warning ("Failed to kill the process. Installation may fail.");
				Log.Warning (ex.ToString ());
			}
		}

		/// <summary>
		/// Reads the comma-separated AVDList string for the current user; null when the value is
		/// not found.
		/// </summary>
		string GetOurAvdList ()
		{
			string ret;

			if (Utilities.GetRegistryKeyValue <string> (Utilities.UserName, Utilities.XamarinBaseRegistryKey, "AVDList", out ret, true))
				return ret;

			return null;
		}

		/// <summary>
		/// Adds the name unless it is already present, ignoring case, then writes the whole list
		/// back comma-joined: ["a"] plus "B" gives "a,B".
		/// </summary>
		void SaveAvdList (List<string> avdList, string avdName)
		{
			if (!avdList.Contains (avdName, StringComparer.OrdinalIgnoreCase))
				avdList.Add (avdName);

			Utilities.SetRegistryKeyValue (
			    Utilities.UserName,
			    Utilities.XamarinBaseRegistryKey,
			    "AVDList",
			    String.Join (",", avdList.ToArray ()),
			    RegistryValueKind.String
			);
		}
	}
}
