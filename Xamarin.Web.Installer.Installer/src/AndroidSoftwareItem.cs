/*
 * Finds the Android SDK installations on the machine, reads the online repository manifests to
 * learn which components exist, decides for each SDK what is missing, then downloads and installs
 * the chosen SDK, its components and the configured emulator devices. NeedsUpdate drives
 * detection: FetchManifest fills componentDescriptors, AvdImagesNeedUpdate checks the emulator
 * devices, and Detect builds one AndroidSdkInstance with a download charter and component list per
 * candidate path. When work is needed, the user picks an SDK through AndroidSelectSdkInteraction,
 * and UserInteractionComplete stores it in selectedSdk. EnqueueDownloads then maps every archive
 * it queues in componentToUrl, and Install resolves the downloaded files through that map, unpacks
 * the main SDK before the components and creates the emulator devices last. FetchManifest must run
 * before Detect, because GetComponentList and GetDescriptor throw when no descriptors have been
 * loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Text;
using System.Security;
using System.Collections.Generic;

using Xamarin.Web.Installer.Android;
using Xamarin.Web.Installer.Resources;
using Xamarin.Web.Installer.Reporting;

using Ionic.Zip;

using Kajabity.Tools.Java;

using Microsoft.Win32;

namespace Xamarin.Web.Installer.Installer
{
	public class AndroidSoftwareItem : BaseSoftwareItem
	{
		/// <summary>
		/// State object for the SDK selection step; the UI fills Proceed, UseDefaultSdkLocation and
		/// each SDK's Selected flag, and UserInteractionComplete reads them back.
		/// </summary>
		public sealed class AndroidSelectSdkInteraction : IUserInteractionState
		{
			public bool Proceed { get; set; }
			public bool AbortInstallation { get; set; }
			public int InteractionId { get; internal set; }
			public ISoftwareItem Owner { get; private set; }

			public bool UseDefaultSdkLocation { get; set; }
			public bool UpdateAVDs { get; set; }
			public List<Android.AndroidSdkInstance> AvailableSdks { get; internal set; }

			internal AndroidSelectSdkInteraction (ISoftwareItem owner)
			{
				if (owner == null)
					throw new ArgumentNullException ("owner");

				Owner = owner;
			}

			/// <summary>
			/// The step counts as complete when the default location is requested, when there is no
			/// SDK list to pick from, or when at least one non-null SDK is marked Selected.
			/// </summary>
			public bool IsCompleted ()
			{
				List<Android.AndroidSdkInstance> sdks = AvailableSdks;
				if (UseDefaultSdkLocation || sdks == null || sdks.Count == 0)
					return true;

				return sdks.Any (sdk => sdk != null && sdk.Selected);
			}

			public bool IsVisible ()
			{
				return true;
			}
		}

		const string DEFAULT_REPOSITORY_NS = "http://schemas.android.com/sdk/android/repository/10";
		const string CODE_POINT = "Android SDK Component";
		/// <summary>
		/// Key under which EnqueueDownloads records the main SDK archive in componentToUrl, next to
		/// the entries keyed by component name; Install looks the archive up again with this same
		/// key.
		/// </summary>
		const string COMPONENT_MAIN_SDK_NAME = ".:|MainSdkComponent|:.";

		// These must be kept in sync with the installer_manifest.xml file
		const string DEFAULT_PLATFORMS = "15,19,21";
		/// <summary>
		/// An empty samples list makes GetComponentList and GetAllDownloadURLs skip samples
		/// entirely, because both split the list with RemoveEmptyEntries.
		/// </summary>
		const string DEFAULT_SAMPLES = "";
		const string DEFAULT_DOWNLOAD_DOCS = "false";

		/// <summary>
		/// Fallbacks used by GetAvdConfig when an AvdInfo value is null or empty; they are strings
		/// because they are written straight into the emulator configuration files.
		/// </summary>
		const string DEFAULT_AVD_PLATFORM = "15";
		const string DEFAULT_AVD_SD_SIZE = "512";
		const string DEFAULT_AVD_RAM_SIZE = "512";
		const string DEFAULT_AVD_SKIN = "QVGA";
		const string DEFAULT_AVD_NAME = "XamarinAndroid";
		const string DEFAULT_AVD_LCDDENSITY = "120";
		const string DEFAULT_AVD_HEAPSIZE = "32";
		
		/// <summary>
		/// Default root for a private SDK; Init replaces the per-instance copy with the manifest's
		/// TargetDir when one is given.
		/// </summary>
		static readonly string defaultPrivateSdkTargetPath = Path.Combine (Utilities.LocalBasePath, "AndroidSDK");
		/// <summary>
		/// Roots that Detect searches, each combined with "android-sdk-windows"; the list is
		/// static, so it is shared by every instance of this item.
		/// </summary>
		static readonly List <string> privateSdkTargetPaths = new List <string> {
			Path.Combine (WindowsUtilitiesConfiguration.LegacyGetLocalBasePath (), "AndroidSDK"),
			defaultPrivateSdkTargetPath
		};

		/// <summary>
		/// Maps a short key to the executable file name; PopulateSdkCharter uses it to probe an SDK
		/// folder and CreateAvd uses it to find mksdcard. The static constructor fills it before
		/// any instance exists.
		/// </summary>
		static readonly Dictionary <string, string> sdkComponents = new Dictionary <string, string> (StringComparer.Ordinal);

		string privateSdkTargetPath = defaultPrivateSdkTargetPath;

		/// <summary>
		/// Repository manifest URL without its last path segment; relative archive URLs and the
		/// add-ons manifest are resolved against it.
		/// </summary>
		string baseDownloadUrl;

		/// <summary>
		/// Filled by NeedsUpdate and handed to the selection step as its list of choices.
		/// </summary>
		List <AndroidSdkInstance> detectedSdks;
		/// <summary>
		/// Set directly in NeedsUpdate when exactly one SDK is detected, otherwise in
		/// UserInteractionComplete; EnqueueDownloads and Install do nothing useful while it is
		/// null.
		/// </summary>
		AndroidSdkInstance selectedSdk;
		/// <summary>
		/// Local path of the most recently downloaded manifest; FetchManifest reuses it for the
		/// repository manifest and then for the add-ons manifest.
		/// </summary>
		string repositoryManifestFile;
		string platforms;
		string samples;
		string repoUrl;
		string licenseFromManifest;
		bool downloadDocs;

		bool updateAvds;
		
		/// <summary>
		/// Descriptors keyed by name, compared case-insensitively; when a name appears twice in the
		/// manifests, the later descriptor replaces the earlier one.
		/// </summary>
		Dictionary <string, AndroidComponentDescriptorBase> componentDescriptors;
		/// <summary>
		/// Built by EnqueueDownloads; maps a component name, or COMPONENT_MAIN_SDK_NAME, to the
		/// queued download so that GetArchivePath can find the saved file.
		/// </summary>
		Dictionary <string, DownloadItemUrl> componentToUrl;		
		/// <summary>
		/// Local paths of every manifest fetched during detection, exposed through
		/// NoInstallDownloadedPaths.
		/// </summary>
		List <string> detectionDownloads;

		protected override string IconBaseName {
			get { return "android"; }
		}

		/// <summary>
		/// True only when an existing SDK is reused, meaning the main SDK is not downloaded again;
		/// this matches the case in which GetAdditionalInfo has something to report.
		/// </summary>
		public override bool HasAdditionalInfo {
			get { return NeedsInstall && selectedSdk != null && !selectedSdk.DownloadCharter.DownloadSdk; }
		}

		public override string VersionShort {
			get { return GetMyVersion ().ToString (); }
		}

		/// <summary>
		/// Each read calls GetAllDownloadURLs, which downloads and parses the manifests again.
		/// </summary>
		public override List<string> AllDownloadURLs {
			get {
				return GetAllDownloadURLs ();
			}
		}

		public override string ShortServerName {
			get { return "Google"; }
		}

		public override List<string> NoInstallDownloadedPaths {
			get { return detectionDownloads; }
		}

		static AndroidSoftwareItem ()
		{
			InitSdkComponents ();
		}

		/// <summary>
		/// The TargetDir placeholders are expanded first; a blank result keeps the default private
		/// path. At this point selectedSdk is still null, so the documentation variables describe
		/// the private target path.
		/// </summary>
		public override void Init (UpdateInfo info)
		{
			base.Init (info);

			string tmp = Utilities.ParseDirectoryWithSpecialFolderPlaceholders (Info.TargetDir as string).SafeTrim ();
			if (!String.IsNullOrEmpty (tmp))
				privateSdkTargetPath = tmp;

			UpdateManualInstallationEnvironment ();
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

		/// <summary>
		/// Location written to the registry by the official SDK installer; Detect lists it first,
		/// and InstallFromExe reads it again after running that installer.
		/// </summary>
		string GetSdkLocationFromRegistry ()
		{
			return Utilities.GetRegistryKeyValue ("SOFTWARE\\Android SDK Tools", "Path", true);
		}

		/// <summary>
		/// Adds a custom private target root to the shared search list, unless it is the same as
		/// the default root that the list already holds.
		/// </summary>
		void InitForPlatform (UpdateInfo info)
		{
			if (String.Compare (defaultPrivateSdkTargetPath, privateSdkTargetPath, StringComparison.Ordinal) == 0)
				return;

			privateSdkTargetPaths.Add (privateSdkTargetPath);
		}

		/// <summary>
		/// Publishes the variables and conditions used by the manual installation instructions. The
		/// target folder is the chosen SDK, or the private path before any choice is made, and both
		/// "Need" conditions stay true until a chosen SDK's charter says otherwise.
		/// </summary>
		void UpdateManualInstallationEnvironment ()
		{
			string targetDir = selectedSdk == null ? privateSdkTargetPath : selectedSdk.Path;
			SetDocVariableValue ("TargetDir", targetDir);
			SetDocVariableValue ("Platforms", platforms ?? DEFAULT_PLATFORMS);
			
			NdkInfo ndkInfo = Info.NDK;
			if (ndkInfo != null) {
				SetDocVariableValue ("NDKTargetDir", Utilities.ParseDirectoryWithSpecialFolderPlaceholders (ndkInfo.TargetDir));
				SetDocVariableValue ("NDKUrl", ndkInfo.Url);
				// Example: an NdkInfo with Version 10 and VersionTag "e" is published as "r10e".
				SetDocVariableValue ("NDKVersion", String.Format ("r{0}{1}", ndkInfo.Version, ndkInfo.VersionTag));
			}
			SetDocCondition ("NeedMainSDK", selectedSdk == null || selectedSdk.DownloadCharter == null || selectedSdk.DownloadCharter.DownloadSdk);
			SetDocCondition ("NeedNDK", selectedSdk == null || selectedSdk.DownloadCharter == null || selectedSdk.DownloadCharter.DownloadNdk);

			UpdateManualInstallationEnvironmentForPlatform (targetDir, ndkInfo);
		}
		
		void UpdateManualInstallationEnvironmentForPlatform (string targetDir, NdkInfo ndk)
		{
			if (ndk != null)
				SetDocCondition ("NDKTargetDirIsLibrary", false);
			SetDocCondition ("TargetDirIsLibrary", false);

			// Manager executables are expected in the root of the target folder, so they are
			// located by plain path combination.
			SetDocExecutable ("SdkManager", new DocExecutable {Path = Path.Combine (targetDir, "SDK Manager.exe")});
			SetDocExecutable ("AvdManager", new DocExecutable {Path = Path.Combine (targetDir, "AVD Manager.exe")});
		}

		/// <summary>
		/// All state is reset on each call, so the result always reflects a fresh detection pass.
		/// The manifest is fetched first because Detect builds component lists from its
		/// descriptors, and the emulator device check runs before Detect because CheckSdkLocations
		/// copies that result into each charter.
		/// </summary>
		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking if Android SDK needs to be updated/installed");

			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;
			UserInteractionRequired = false;

			FetchManifest ();

			updateAvds = AvdImagesNeedUpdate ();
			detectedSdks = Detect ();
			switch (detectedSdks.Count) {
				// Detect adds a fallback instance whenever it finds nothing, so this case is
				// reached only if that fallback is removed.
				case 0:
					throw new InvalidOperationException ("No Android SDK detected. This should not happen.");
					
				case 1:
					selectedSdk = detectedSdks [0];
					break;
					
				// With several SDKs, the user is asked to choose as soon as one of them needs a
				// download; if none needs one, no choice is offered and nothing is installed.
				default:
					foreach (var sdk in detectedSdks) {
						if (sdk.DownloadCharter.NoDownloads)
							continue;

						UserInteractionRequired = true;
						break;
					}
					NeedsInstall = UserInteractionRequired;
					break;
			}

			// For a single SDK, installing is needed when it lacks files or when emulator devices
			// still have to be created.
			if (!UserInteractionRequired && selectedSdk != null)
				NeedsInstall = !selectedSdk.DownloadCharter.NoDownloads || selectedSdk.DownloadCharter.UpdateAvds;
			if (NeedsInstall)
				Log.Info ("Android SDK needs to be updated/installed");

			// Ties the prompt to the need to install, so even a single detected SDK goes through
			// the selection step when anything is to be done.
			UserInteractionRequired = NeedsInstall;
			return NeedsInstall;
		}

		/// <summary>
		/// Builds an ordered candidate list: the registry location of the official SDK, then every
		/// path known to the SDK tooling, then the private path stored in the registry, then each
		/// private root. Contains drops exact duplicates, so the first position of a path wins.
		/// </summary>
		List <AndroidSdkInstance> Detect ()
		{
			// We want to have the "official" one always present
			var sdkLocations = new List <string> ();
			string officialSdkPath = GetSdkLocationFromRegistry ();
			
			if (!String.IsNullOrEmpty (officialSdkPath)) {
				sdkLocations.Add (officialSdkPath);
			} else {
				// An empty registry value becomes null so that CheckSdkLocations skips its
				// comparison against the official path.
				officialSdkPath = null;
			}
			
			foreach (string p in Xamarin.AndroidTools.AndroidSdk.AllAndroidSdkPaths) {
				string path = (p ?? String.Empty).Trim ();
				if (!String.IsNullOrEmpty (path) && !sdkLocations.Contains (path)) {
					sdkLocations.Add (path);
				}
			}
			
			string privateSdkPath;
			if (Utilities.GetRegistryKeyValue <string> (Utilities.UserName, Utilities.XamarinBaseRegistryKey, "PrivateAndroidSdkPath", out privateSdkPath)) {
				if (!String.IsNullOrEmpty (privateSdkPath) && !sdkLocations.Contains (privateSdkPath)) {
					sdkLocations.Add (privateSdkPath);
				}
			}
			
			foreach (string basePrivatePath in privateSdkTargetPaths) {
				privateSdkPath = Path.Combine (basePrivatePath, "android-sdk-windows");
				if (!sdkLocations.Contains (privateSdkPath)) {
					sdkLocations.Add (privateSdkPath);
				}
			}
			
			List<AndroidSdkInstance> sdks = CheckSdkLocations (sdkLocations, updateAvds, officialSdkPath);
			if (sdks == null)
				sdks = new List <AndroidSdkInstance> ();
			
			// With no SDK on disk, one target is made up. If the main package URL has the .exe
			// extension, the official installer's default destination is used and marked official;
			// otherwise the private path is used. DownloadSdk is forced to true in both cases.
			if (sdks.Count == 0) {
				bool isExe = String.Compare (Path.GetExtension (Info.Url), ".exe", StringComparison.OrdinalIgnoreCase) == 0;
				var sdk = new AndroidSdkInstance {
						Path = isExe ? Constants.Windows.AndroidSdkDefaultOfficialDestination : privateSdkTargetPath,
						IsOfficial = isExe,
						Selected = true,
						Version = VersionShort,
						DownloadCharter = new AndroidDownloadsCharter()
					};
				sdk.Components = GetComponentList (sdk.Path, sdk.DownloadCharter);
				sdk.DownloadCharter.UpdateAvds = updateAvds;
				sdk.DownloadCharter.DownloadSdk = true;
				sdks.Add (sdk);
			}
			
			return sdks;
		}

		/// <summary>
		/// Each existing directory in the list becomes an instance: its version and DownloadSdk
		/// flag come from SdkAtPathNeedsUpdate, its missing components from GetComponentList, and
		/// the emulator device flag is copied from the caller. Only an ordinal, case-sensitive
		/// match with officialSdkPath marks an instance official.
		/// </summary>
		public List <AndroidSdkInstance> CheckSdkLocations (List <string> sdkLocations, bool updateAvds, string officialSdkPath = null)
		{
			var ret = new List <AndroidSdkInstance> ();
			AndroidSdkInstance instance;
			for (int i = 0; i < sdkLocations.Count; i++) {
				if (!IsSdkAtLocation (sdkLocations [i], out instance))
					continue;
					
				if (instance == null)
					continue;

				SdkAtPathNeedsUpdate (instance.Path, instance);
				// GetComponentList resets the platform-tools, tools and build-tools flags on the
				// charter from the manifest components, so its result takes the place of the file
				// probes made by PopulateSdkCharter.
				instance.Components = GetComponentList (instance.Path, instance.DownloadCharter);
				instance.DownloadCharter.UpdateAvds = updateAvds;

				if (officialSdkPath != null && String.Compare (officialSdkPath, instance.Path, StringComparison.Ordinal) == 0)
					instance.IsOfficial = true;
				else
					instance.IsOfficial = false;

				Log.Debug ("Android SDK instance at {0} needs AVD update? {1}", instance.Path, instance.DownloadCharter.UpdateAvds ? "Yes" : "No");
				ret.Add (instance);
			}

			return ret;
		}

		/// <summary>
		/// Download callback that copies the response into the output stream in 8 KB blocks until
		/// Read returns zero or less.
		/// </summary>
		void DoDownloadManifest (long totalBytes, Stream responseStream, Stream outputStream, object state)
		{
			const int bufferLength = 8192;

			var buffer = new byte[bufferLength];
			int chunkLength = bufferLength;
			int bytesRead = 0;

			for (;;) {
				bytesRead = responseStream.Read (buffer, 0, chunkLength);
				if (bytesRead <= 0)
					break;

				outputStream.Write (buffer, 0, bytesRead);
			}
		}

		/// <summary>
		/// Returns the part after the first colon, so "xmlns:sdk" gives "sdk"; a name without a
		/// colon is returned whole, and a blank name gives an empty string.
		/// </summary>
		static string GetXMLNamespaceName (string xmlns)
		{
			xmlns = xmlns.SafeTrim ();
			if (String.IsNullOrEmpty (xmlns))
				return String.Empty;

			int colon;
			if ((colon = xmlns.IndexOf (':')) < 0)
				return xmlns;

			return xmlns.Substring (colon + 1);
		}

		/// <summary>
		/// A namespace prefix is registered for every attribute on the root element, taken from its
		/// name. The manager stays null when no attribute yields a name, and any later query that
		/// uses the "sdk:" prefix then fails, so each manifest's root must declare that prefix.
		/// </summary>
		static XmlDocument LoadXML (string xml, string documentName, out XmlNamespaceManager nsmgr)
		{
			var xmlDocument = new XmlDocument ();
			xmlDocument.LoadXml (xml);

			XmlElement rootElement = xmlDocument.DocumentElement;
			nsmgr = null;

			if (rootElement.Attributes != null) {
				string nsName;
				foreach (XmlAttribute attr in rootElement.Attributes) {
					if (attr == null || String.IsNullOrEmpty (attr.Name))
						continue;

					nsName = GetXMLNamespaceName (attr.Name);
					if (String.IsNullOrEmpty (nsName))
						continue;

					if (nsmgr == null)
						nsmgr = new XmlNamespaceManager (xmlDocument.NameTable);

					Log.Debug ("Adding {0} XML namespace '{1}' == '{2}'", documentName, nsName, attr.Value);
					nsmgr.AddNamespace (nsName, attr.Value);
				}
			}

			return xmlDocument;
		}

		/// <summary>
		/// Reads the item settings, downloads the repository manifest, and turns its tool,
		/// platform, build-tool, sample and system-image entries into descriptors. It then follows
		/// the add-ons list to every system image site. A failed download only logs and returns,
		/// which leaves the descriptors unset.
		/// </summary>
		void FetchManifest ()
		{
			Log.Info ("Fetching Android SDK manifest.");
			repoUrl = Info.RepositoryUrl as string;

			if (String.IsNullOrEmpty (repoUrl))
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.NoRepositoryUrl);

			Log.Info ("Manifest URL: {0}", repoUrl);

			int lastSlash = repoUrl.LastIndexOf ('/');
			if (lastSlash > 6)
				baseDownloadUrl = repoUrl.Substring (0, lastSlash);
			else
				baseDownloadUrl = repoUrl;

			platforms = Info.Platforms as string;
			if (String.IsNullOrEmpty (platforms)) {
				Log.Info ("Using default platforms: {0}", DEFAULT_PLATFORMS);
				platforms = DEFAULT_PLATFORMS;
			}

			samples = Info.Samples as string;
			if (String.IsNullOrEmpty (samples)) {
				Log.Info ("Using default samples: {0}", DEFAULT_SAMPLES);
				samples = DEFAULT_SAMPLES;
			}

			string boolStr = Info.DownloadDocs as string;
			if (String.IsNullOrEmpty (boolStr)) {
				Log.Info ("Using default docs: {0}", DEFAULT_DOWNLOAD_DOCS);
				boolStr = DEFAULT_DOWNLOAD_DOCS;
			}
			// A value such as "yes" does not parse as a Boolean, so the documentation is not
			// downloaded.
			if (!Boolean.TryParse (boolStr, out downloadDocs)) {
				Log.Info ("DownloadDocs in the installer manifest wasn't a valid boolean value, will NOT download docs");
				downloadDocs = false;
			}

			repositoryManifestFile = Utilities.DownloadUrl (repoUrl, DoDownloadManifest, true, null, 25 * 1000, null);
			if (String.IsNullOrEmpty (repositoryManifestFile)) {
				Log.Error ("Android repository manifest download failed.");
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other, null, true);
				return;
			}
			detectionDownloads = new List<string> () { repositoryManifestFile };

			XmlNamespaceManager nsmgr;
			XmlElement root;
			XmlNodeList nodes;
			
			try {
				XmlDocument repoManifest = LoadXML (File.ReadAllText (repositoryManifestFile), "Android repository manifest", out nsmgr);
				root = repoManifest.DocumentElement;

				var licenseElement = root.SelectSingleNode ("sdk:license", nsmgr) as XmlElement;
				if (licenseElement != null) {
					licenseFromManifest = licenseElement.InnerText.Trim ();
				}

				// These entries are looked up by the fixed names "platform-tool", "tool" and "doc"
				// later on. If CreateDescriptor returns null, AddDescriptor throws, and the catch
				// below turns that into an InstallException.
				AddDescriptor (AndroidComponentDescriptorBase.CreateDescriptor (root.SelectSingleNode ("sdk:platform-tool", nsmgr) as XmlElement, nsmgr, null));
				AddDescriptor (AndroidComponentDescriptorBase.CreateDescriptor (root.SelectSingleNode ("sdk:tool", nsmgr) as XmlElement, nsmgr, null));
				AddDescriptor (AndroidComponentDescriptorBase.CreateDescriptor (root.SelectSingleNode ("sdk:doc", nsmgr) as XmlElement, nsmgr, null));

				nodes = root.SelectNodes ("sdk:platform | sdk:build-tool | sdk:sample | sdk:system-image", nsmgr);
				foreach (XmlNode node in nodes) {
					XmlElement element = node as XmlElement;
					if (element == null)
						continue;
					AddDescriptor (AndroidComponentDescriptorBase.CreateDescriptor (element, nsmgr, null));
				}
			} catch (Exception ex) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other, null, true);
				Log.Exception ("Failed to parse the Android SDK manifest. Exception was thrown.", ex);
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.FailedToParseAndroidManifest, ex);
			}

			// The add-ons list lives beside the repository manifest, under the same base URL; only
			// its system image sites are used here.
			string addonsManifestUrl = baseDownloadUrl + "/addons_list-2.xml";
			repositoryManifestFile = Utilities.DownloadUrl (addonsManifestUrl, DoDownloadManifest, true, null, 25 * 1000, null);
			if (String.IsNullOrEmpty (repositoryManifestFile)) {
				Log.Error ("Android add-ons manifest download failed.");
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other, null, true);
				return;
			}
			detectionDownloads.Add (repositoryManifestFile);

			try {
				XmlDocument repoManifest = LoadXML (File.ReadAllText (repositoryManifestFile), "Android repository manifest", out nsmgr);
				root = repoManifest.DocumentElement;

				nodes = root.SelectNodes ("sdk:sys-img-site", nsmgr);
				foreach (XmlNode node in nodes) {
					DownloadAndParseSystemImages (node, nsmgr, baseDownloadUrl);
				}
			} catch (Exception ex) {
				Log.Exception ("Failed to read the Android system image manifests. Exception was thrown.", ex);
			}
		}

		/// <summary>
		/// Downloads one system image site manifest and adds a descriptor for each of its
		/// system-image entries. The descriptors carry the site's own folder URL, so their archives
		/// resolve against that folder and not against the main repository.
		/// </summary>
		void DownloadAndParseSystemImages (XmlNode descNode, XmlNamespaceManager descNsmgr, string baseDownloadUrl)
		{
			XmlElement element = descNode.SelectSingleNode ("sdk:url", descNsmgr) as XmlElement;
			string url = element == null ? null : element.InnerText.SafeTrim ();

			if (String.IsNullOrEmpty (url)) {
				Log.Warning ("Android repository sdk:sys-img-site lacks URL element. Ignoring.");
				return;
			}

			element = descNode.SelectSingleNode ("sdk:name", descNsmgr) as XmlElement;
			string name = element == null ? null : element.InnerText.SafeTrim ();
			if (String.IsNullOrEmpty (name))
				name = "Android System Images";

			Uri downloadUri;
			if (!Uri.TryCreate (url, UriKind.RelativeOrAbsolute, out downloadUri)) {
				Log.Warning ("Invalid URL for Android SDK system images site '{0}': {1}", name, url);
				return;
			}

			if (!downloadUri.IsAbsoluteUri)
				downloadUri = new Uri (new Uri (baseDownloadUrl + "/"), url);

			string repoUrl = downloadUri.ToString ();
			int lastSlash = repoUrl.LastIndexOf ('/');
			if (lastSlash > 6)
				repoUrl = repoUrl.Substring (0, lastSlash);

			// The manifest is stored under the relative path it was listed with, such as
			// "sys-img/x86/list.xml" becoming "sys-img\x86\list.xml". A rooted path or one with
			// ".." falls back to the bare file name, so "../list.xml" is stored as "list.xml".
			string filename = Path.GetFileName (downloadUri.LocalPath);
			string destRelFile = url.Replace ('/', Path.DirectorySeparatorChar);
			if (!IsRelativePathWithinBase (destRelFile)) {
				Log.Debug ("Storing Android system images '{0}' manifest as '{1}'", name, filename);
				destRelFile = filename;
			}
			Log.Debug ("Downloading Android system images '{0}' manifest from {1}", name, downloadUri);
			string file = Utilities.DownloadUrl (downloadUri.ToString (), DoDownloadManifest, true, null, 25 * 1000, destRelFile);

			if (String.IsNullOrEmpty (file)) {
				Log.Warning ("Android system images site '{0}' manifest download failed.", name);
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other, null, true);
				return;
			}
			detectionDownloads.Add (file);

			XmlNamespaceManager nsmgr;
			XmlDocument xmlDocument = LoadXML (File.ReadAllText (file), name + " manifest", out nsmgr);
			XmlElement rootElement = xmlDocument.DocumentElement;
			XmlNodeList nodes = rootElement.SelectNodes ("sdk:system-image", nsmgr);

			XmlElement siElement;
				
			foreach (XmlNode node in nodes) {
				siElement = node as XmlElement;
				if (siElement == null)
					continue;

				AddDescriptor (AndroidComponentDescriptorBase.CreateDescriptor (siElement, nsmgr, repoUrl));
			}
		}

		/// <summary>
		/// Accepts only a non-empty, non-rooted path in which no segment, once trimmed, is "..".
		/// IsPathRooted throws ArgumentException for paths with invalid characters on .NET
		/// Framework, and such paths are rejected too.
		/// </summary>
		static bool IsRelativePathWithinBase (string relativePath)
		{
			if (String.IsNullOrEmpty (relativePath))
				return false;

			try {
				if (Path.IsPathRooted (relativePath))
					return false;
			} catch (ArgumentException) {
				return false;
			}

			foreach (string segment in relativePath.Split (new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })) {
				if (segment.Trim () == "..")
					return false;
			}

			return true;
		}

		/// <summary>
		/// A missing descriptor is treated as fatal here, so every caller's manifest entry must
		/// produce one.
		/// </summary>
		void AddDescriptor (AndroidComponentDescriptorBase descriptor)
		{
			if (descriptor == null)
				throw new InvalidOperationException ("Android SDK component descriptor was not created.");

			if (componentDescriptors == null)
				componentDescriptors = new Dictionary <string, AndroidComponentDescriptorBase> (StringComparer.OrdinalIgnoreCase);

			componentDescriptors [descriptor.Name] = descriptor;
		}

		Version GetMyVersion ()
		{
			string verStr = Info.Version;
			Version ret = null;

			if (!String.IsNullOrEmpty (verStr)) {
				if (verStr [0] == 'r')
					verStr = verStr.Substring (1);
				uint ver;
				if (uint.TryParse (verStr, out ver))
					ret = new Version ((int)ver, 0).CloneFillWithZeros ();
			}

			if (ret == null)
				ret = new Version (0, 0, 0, 0);

			return ret;
		}

		void SdkAtPathNeedsUpdate (string sdkPath, AndroidSdkInstance instance)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");
			
			IsInstalled = true;
			AndroidDownloadsCharter charter = instance.DownloadCharter;

			string sourcePropsPath = Path.Combine (sdkPath, "tools", "source.properties");
			var sourceProps = Utilities.ReadAndroidProperties (sourcePropsPath);
			Version version;
			string revision;
			if (!sourceProps.GetPkgRevision (out revision, out version)) {
				InstalledVersion = new Version (0, 0, 0, 0);
				instance.Version = "r0";
				Log.Info ("Could not retrieve Pkg.Revision from {0}, r0 assumed", sourcePropsPath);
			} else {
				instance.Version = "r" + revision;
				InstalledVersion = version;
			}

			Version latestVersion = GetMyVersion ();
			charter.DownloadSdk = latestVersion > InstalledVersion;
		}
		
		/// <summary>
		/// Probes an SDK folder for the files that mark each part of the SDK. A missing manager
		/// executable means the whole SDK is downloaded and the other probes are skipped. The
		/// build-tools check looks in the folder of the newest revision the manifest offers.
		/// </summary>
		void PopulateSdkCharter (string sdkPath, AndroidDownloadsCharter charter)
		{
			string path = Path.Combine (sdkPath, sdkComponents ["manager"]);
			if (!File.Exists (path)) {
				Log.Info ("{0} not found in '{1}'.", sdkComponents ["manager"], sdkPath);
				charter.DownloadSdk = true;
				return;
			}

			path = Path.Combine (sdkPath, "tools", sdkComponents ["emulator"]);
			if (!File.Exists (path)) {
				Log.Info ("{0} not found in '{1}'.", Path.Combine ("tools", sdkComponents ["emulator"]), sdkPath);
				charter.DownloadTools = true;
			}
			
			path = Path.Combine (sdkPath, "tools", sdkComponents ["android"]);
			if (!File.Exists (path)) {
				Log.Info ("{0} not found in '{1}'.", Path.Combine ("tools", sdkComponents ["android"]), sdkPath);
				charter.DownloadTools = true;
			}

			path = Path.Combine (sdkPath, "platform-tools", sdkComponents ["adb"]);
			if (!File.Exists (path)) {
				Log.Info ("{0} not found in '{1}'.", Path.Combine ("platform-tools", sdkComponents ["adb"]), sdkPath);
				charter.DownloadPlatformTools = true;
			}

			AndroidBuildToolDescriptor descriptor = GetBuildToolDescriptor ();
			path = Path.Combine (sdkPath, "build-tools", descriptor.Revision, sdkComponents ["aapt"]);
			if (!File.Exists (path)) {
				Log.Info ("{0} not found in '{1}'.", Path.Combine ("build-tools", descriptor.Revision, sdkComponents ["aapt"]), sdkPath);
				charter.DownloadBuildTools = true;
			}

			if (String.IsNullOrEmpty (platforms))
				return;
			
			// Example with platforms "15,19,21" when only platforms\android-19 exists: someMissing
			// becomes true, allPlatformsAreMissing stays false, and the charter is left as it is.
			// If none of the three exist, the SDK is flagged as incomplete.
			bool allPlatformsAreMissing = true;
			bool someMissing = false;
			foreach (string API in platforms.Split (',')) {
				if (API == null)
					continue;

				string trimAPI = API.Trim ();
				if (trimAPI.Length == 0)
					continue;

				path = Path.Combine (sdkPath, "platforms", "android-" + trimAPI);
				if (!Directory.Exists (path)) {
					Log.Info ("Platform '{0}' is missing from the SDK installation at {1}", API, sdkPath);
					someMissing = true;
					continue;
				}

				allPlatformsAreMissing = false;
			}
			
			if (allPlatformsAreMissing) {
				Log.Info ("All Android platforms are missing from Android SDK installation at {0}", sdkPath);
				charter.IncompleteOfficialSdk = true;
				return;
			}

			if (someMissing) {
				Log.Info ("Some Android platforms are missing from Android SDK installation at {0}", sdkPath);
			}
		}

		/// <summary>
		/// Picks the highest build-tool revision that parses as a Version, sorted in descending
		/// order: from "19.1.0" and "21.1.2" it takes 21.1.2. If no revision parses, revs[0] throws
		/// ArgumentOutOfRangeException, and GetDescriptor throws when the manifest has no
		/// descriptor for the chosen revision.
		/// </summary>
		AndroidBuildToolDescriptor GetBuildToolDescriptor ()
		{
			var revs = new List <Version> ();
			Version rev;
			foreach (string s in AndroidBuildToolDescriptor.AvailableRevisions) {
				if (!Version.TryParse (s, out rev)) {
					Log.Warning ("Failed to parse build-tool revision '{0}' as a valid version number", s);
					continue;
				}

				revs.Add (rev);
			}
			
			revs.Sort ((Version x, Version y) => y.CompareTo (x));
			return GetDescriptor (AndroidBuildToolDescriptor.GetToolName (revs [0].ToString ())) as AndroidBuildToolDescriptor;
		}
		
		/// <summary>
		/// Any existing directory counts as an SDK location; what it lacks is recorded in the
		/// charter and not used to reject it.
		/// </summary>
		bool IsSdkAtLocation (string sdkPath, out AndroidSdkInstance instance)
		{
			instance = null;
			if (String.IsNullOrEmpty (sdkPath))
				return false;
			if (!Directory.Exists (sdkPath))
				return false;

			var charter = new AndroidDownloadsCharter ();
			PopulateSdkCharter (sdkPath, charter);
			instance = new AndroidSdkInstance {
				Path = sdkPath,
				DownloadCharter = charter
			};
			return true;
		}

		/// <summary>
		/// A prompt is queued only when NeedsUpdate decided that something must be installed; the
		/// whole detected list is offered, together with the emulator device flag.
		/// </summary>
		public override void ScheduleUserInteractions ()
		{
			if (!NeedsInstall || !UserInteractionRequired)
				return;

			Log.Info ("Asking user to select the Android SDK to update");
			var interaction = new AndroidSelectSdkInteraction (this) {
				Proceed = false,
				InteractionId = (int) UserInteractions.SelectSdkForPlatform,
				AvailableSdks = detectedSdks,
				UpdateAVDs = updateAvds
			};

			InstallationState.Instance.UserInteractions.Add (interaction);
		}

		/// <summary>
		/// Applies the user's choice. Without Proceed the installation is aborted. Otherwise the
		/// first SDK marked Selected is taken, or, when the default location was requested, the
		/// first official one; with no SDK chosen an InstallException is thrown.
		/// </summary>
		public override void UserInteractionComplete (IUserInteractionState theState)
		{
			var interaction = theState as AndroidSelectSdkInteraction;
			if (interaction == null)
				return;

			if (!interaction.Proceed) {
				Log.Warning ("User chose no SDK to use in installation.");
				interaction.AbortInstallation = true;
				return;
			}

			selectedSdk = null;
			if (interaction.AvailableSdks != null && interaction.AvailableSdks.Count > 0) {
				selectedSdk = interaction.AvailableSdks.FirstOrDefault (instance => instance != null && instance.Selected);
				
				if (selectedSdk == null && interaction.UseDefaultSdkLocation)
					selectedSdk = interaction.AvailableSdks.FirstOrDefault (instance => instance != null && instance.IsOfficial);
			}

			if (selectedSdk == null) {
				interaction.AbortInstallation = true;
				throw new InstallException ("No Android SDK location selected for installation.");
			}

			// The license is shown only when the main SDK will be downloaded, so the item is added
			// to or removed from the license list to match the SDK just chosen.
			if (!WantToShowLicense ())
				InstallationState.Instance.RemoveLicenseItem (this);
			else
				InstallationState.Instance.AddLicenseItem (this);

			Log.Info ("User chose to update Android SDK at: {0}", selectedSdk.Path);
			UpdateManualInstallationEnvironment ();
			Log.Debug ("Android SDK needs AVD update? {0}", selectedSdk.DownloadCharter.UpdateAvds ? "Yes" : "No");
			// Both branches mark the SDK present; installing is still needed when files are
			// missing or emulator devices must be created.
			if (selectedSdk.DownloadCharter.NoDownloads && !selectedSdk.DownloadCharter.UpdateAvds) {
				DetectionResult = SoftwareItemDetectionResult.Present;
				NeedsInstall = false;
			} else {
				DetectionResult = SoftwareItemDetectionResult.Present;
				NeedsInstall = true;
			}
			interaction.AbortInstallation = false;
		}

		/// <summary>
		/// Queues one work item holding every archive to fetch, all aimed at the drive of the
		/// chosen SDK. Each URL is recorded in componentToUrl under the component name so that
		/// Install can find the saved file. A component without an archive URL is skipped here, so
		/// Install later fails when it cannot find that component's archive.
		/// </summary>
		public override void EnqueueDownloads ()
		{
			if (selectedSdk == null) {
				Log.Error ("No selected SDK, cannot enqueue downloads");
				return;
			}

			AndroidDownloadsCharter charter = selectedSdk.DownloadCharter;
			string destDrive = Utilities.GetDriveForPath (selectedSdk.Path);
			string downloadUrl;
			DownloadItemUrl item;
			var items = new List <DownloadItemUrl> ();
			componentToUrl = new Dictionary <string, DownloadItemUrl> (StringComparer.Ordinal);

			if (charter.DownloadSdk) {
				downloadUrl = Info == null ? null : Info.Url;
				if (!String.IsNullOrEmpty (downloadUrl)) {
					item = new DownloadItemUrl {
						Url = downloadUrl,
						DestinationDrive = destDrive
					};
					items.Add (item);
					componentToUrl [COMPONENT_MAIN_SDK_NAME] = item;
				}
			}

			List <AndroidComponentBase> components = selectedSdk.Components;
			if (components != null && components.Count > 0) {
				Log.Info ("{0} Android SDK components need to be downloaded.", components.Count);
				foreach (AndroidComponentBase component in components) {
					if (component.Installed)
						continue;
					
					if (String.IsNullOrEmpty (component.ArchiveUrl)) {
						Log.Error ("Component {0} is missing archive URL", component.Name);
						continue;
					}

					Log.Debug ("Enqueueing component: {0} (\"{1}\")", component.Name, component.Description);
					downloadUrl = GetComponentDownloadUrl (component, baseDownloadUrl);
					item = new DownloadItemUrl {
						Url = downloadUrl,
						DestinationDrive = destDrive
					};
					componentToUrl [component.Name] = item;
					items.Add (item);
				}
			}
			
			DownloadItem = new DownloadServiceWorkItem {
				Urls = items
			};
			EnqueueDownloadItem (DownloadItem);
		}

		/// <summary>
		/// Absolute archive URLs are used as they are; relative ones are joined with "/" onto the
		/// component's repository URL when it has one, otherwise onto baseDownloadUrl.
		/// </summary>
		string GetComponentDownloadUrl (AndroidComponentBase component, string baseUrl)
		{
			if (!component.IsRelativeUrl)
				return component.ArchiveUrl;
			
			string componentBaseUrl = !String.IsNullOrEmpty (component.RepositoryUrl) ? component.RepositoryUrl : baseDownloadUrl;
			return componentBaseUrl + "/" + component.ArchiveUrl;
		}
		
		bool WantToShowLicense ()
		{
			return NeedsInstall && selectedSdk != null && selectedSdk.DownloadCharter.DownloadSdk;
		}
		
		/// <summary>
		/// The plain-text license from the repository manifest is preferred; only when it is absent
		/// is an RTF license read from the bundled resources.
		/// </summary>
		protected override string GetLicense ()
		{
			if (!WantToShowLicense ())
				return null;

			// First we attempt to extract the license from the repository manifest...
			if (!String.IsNullOrEmpty (licenseFromManifest)) {
				LicenseIsRtf = false;
				return licenseFromManifest;
			}

			// ...failing which we attempt to read it from bundled resources.
			LicenseIsRtf = true;
			return Utilities.GetLicenseFromResources (Info.GenericName, false);
		}

		/// <summary>
		/// Puts each message on its own line without a leading or trailing line break.
		/// </summary>
		void Append (StringBuilder sb, string s)
		{
			if (sb.Length > 0)
				sb.AppendLine ();

			sb.Append (s);
		}
		
		/// <summary>
		/// Lists the partial updates that will be made to an existing SDK, one resource line per
		/// flag set in the charter. It returns false when the whole SDK is downloaded or when no
		/// flag is set.
		/// </summary>
		public override bool GetAdditionalInfo (out string linkTitle, out string title, out string detail)
		{
			linkTitle = title = detail = null;
			if (selectedSdk == null)
				return false;

			AndroidDownloadsCharter charter = selectedSdk.DownloadCharter;
			
			if (charter.DownloadSdk)
				return false;
			
			var sb = new StringBuilder ();
			if (charter.DownloadDocs)
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadDocs);
			if (charter.DownloadSamples)
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadSamples);
			if (charter.DownloadAPIs)
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadAPIs);
			if (charter.DownloadPlatformTools)
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadPlatformTools);
			if (charter.DownloadTools)
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadTools);
			if (charter.UpdateAvds)
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_UpdateAVDS);
			if (charter.DownloadNdk)
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadNDK);
			if (charter.DownloadBuildTools)
				Append (sb, Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_DownloadBuildTools);

			if (sb.Length == 0) {
				linkTitle = title = detail = null;
				return false;
			}
			
			linkTitle = Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_LinkTitle;
			title = Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AdditionalInfo_Title;
			detail = sb.ToString ();

			return true;
		}

		/// <summary>
		/// Two lookups lead from a component name to a file: componentToUrl gives the queued URL,
		/// and downloadedPaths maps that URL to the saved file. A miss at any step gives null, and
		/// Install turns null into an InstallException.
		/// </summary>
		string GetArchivePath (string key, Dictionary <string, string> downloadedPaths)
		{
			if (String.IsNullOrEmpty (key) ||
			    downloadedPaths == null || downloadedPaths.Count == 0 ||
			    componentToUrl == null || componentToUrl.Count == 0)
				return null;

			DownloadItemUrl diu;
			if (!componentToUrl.TryGetValue (key, out diu) || String.IsNullOrEmpty (diu.Url))
				return null;

			string savedFilePath;
			if (!downloadedPaths.TryGetValue (diu.Url, out savedFilePath) || String.IsNullOrEmpty (savedFilePath))
				return null;

			return savedFilePath;
		}

		void InstallFromZip (string archivePath, string destinationPath)
		{
			if (!AndroidUtilities.InstallArchive ("Android SDK", archivePath, true, destinationPath))
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AndroidInstallFailed);
		}

		/// <summary>
		/// Runs the official installer with the "/S" argument and a short path, elevated through
		/// the "runas" verb when the item needs admin rights, which works because UseShellExecute
		/// is true. Every failure is logged and rethrown as an InstallException. The return value
		/// is the SDK folder that the installer recorded in the registry, or null, in which case
		/// the caller keeps its original target.
		/// </summary>
		string InstallFromExe (string sfxPath, string destinationPath)
		{
			Log.Info ("Installing main Android SDK using the official installer.");

			try {
				var si = new System.Diagnostics.ProcessStartInfo {
					FileName = Utilities.GetShortPath (sfxPath),
					Arguments = "/S",
					CreateNoWindow = true,
					UseShellExecute = true
				};

				if (Info.NeedsAdminRights) {
					si.Verb = "runas";
				}

				UpdateStatus ("Running Android SDK self-executable installer, it may take a minute");
				var proc = System.Diagnostics.Process.Start (si);
				proc.WaitForExit ();

				if (proc.ExitCode != 0) {
					Log.Error ("Android SDK sfx installation exited with error code: {0}", proc.ExitCode);
					throw new InstallException ("Android SDK installation failed. See the log file for more information.");
				}

				Utilities.LogStatus (InstallationStatus.Successful, InstallationFailureCause.Other, null, true);
			} catch (InstallException) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.ExternalProcessFailure, null, true);
				throw;
			} catch (Exception ex) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.ExternalProcessFailure, null, true);
				throw new InstallException ("Android SDK installation failed. See the log file for more information.", ex);
			}

			string sdkPath = GetSdkLocationFromRegistry ();
			if (!String.IsNullOrEmpty (sdkPath) && Directory.Exists (sdkPath))
				return sdkPath;

			return null;
		}

		/// <summary>
		/// Ends running processes whose executable lies under the target folder, so the files being
		/// replaced are not held open. The match is a case-insensitive prefix test on the
		/// executable's directory.
		/// </summary>
		void KillAndroidProcesses (string targetPath)
		{
			Log.Info ("Making sure no Android utility from the target directory is running");
			foreach (System.Diagnostics.Process proc in System.Diagnostics.Process.GetProcesses ()) {
				if (proc == null)
					continue;

				try {
					if (proc.HasExited)
						continue;
				} catch (Exception) {
					continue;
				}

				string filePath = null;
				bool noModule = false;
				try {
					if (proc.MainModule == null)
						continue;
					filePath = proc.MainModule.FileName;
					if (String.IsNullOrEmpty (filePath))
						continue;
				} catch (Exception) {
					noModule = true;
				}

				// When the main module cannot be read, the executable's path is unknown, so only a
				// process named adb is ended, and it is matched by name alone.
				if (noModule) {
					// Don't log all processes which threw exceptions when accessing the module
					try {
						if (String.Compare ("adb", proc.ProcessName, StringComparison.OrdinalIgnoreCase) == 0) {
							Log.Info ("Last resort: killing adb process by name (PID: {0})", proc.Id);
							DoKillProcess (proc, "adb");
						}
					} catch (Exception ex) {
						Log.Warning ("Emergency kill failed for adb. Installation may fail.");
						Log.Warning (ex.ToString ());
					}
					continue;
				}

				string dirPath = Path.GetDirectoryName (filePath);
				if (!dirPath.StartsWith (targetPath, StringComparison.OrdinalIgnoreCase))
					continue;

				DoKillProcess (proc, filePath);
			}
		}

		/// <summary>
		/// Waits up to three seconds after Kill; failures are only logged, so installation goes on
		/// and may then meet locked files.
		/// </summary>
		void DoKillProcess (System.Diagnostics.Process p, string name)
		{
			try {
				Log.Info ("Killing process {0}", name);
				p.Kill ();
				if (!p.HasExited) {
					if (!p.WaitForExit (3000) || !p.HasExited)
						Log.Warning ("Killed process didn't die. Installation may fail.");
				}
			} catch (System.ComponentModel.Win32Exception w32e) {
				var sb = new StringBuilder ();
				sb.AppendLine (w32e.Message);
				sb.AppendLine (w32e.ErrorCode.ToString ());
				sb.AppendLine (w32e.NativeErrorCode.ToString ());

				sb.AppendLine (w32e.StackTrace);
				sb.AppendLine (w32e.Source);

				Exception ie = w32e.GetBaseException ();
				sb.AppendLine ("Base exception:");
				sb.AppendLine (ie.Message);

				Log.Warning ("Failed to kill the process. Installation may fail.");
				Log.Warning (sb.ToString ());
			} catch (Exception ex) {
				Log.Warning ("Failed to kill the process. Installation may fail.");
				Log.Warning (ex.ToString ());
			}
		}
		
		/// <summary>
		/// Waits for downloads only when something was queued, then works in order: running tools
		/// are stopped, the main SDK is unpacked, the path is registered, components are installed,
		/// and emulator devices are created. OnInstallationEnd runs in the finally block on every
		/// path.
		/// </summary>
		public override bool Install (uint tryNumber)
		{
			if (selectedSdk == null)
				throw new InstallException ("No selected Android SDK, cannot proceed with installation.");

			List <AndroidComponentBase> components = selectedSdk.Components;
			AndroidDownloadsCharter charter = selectedSdk.DownloadCharter;

			bool needComponents = components != null && components.Count > 0;
			DownloadServiceWorkItem item;
			Dictionary <string, string> downloadedPaths;
			if (needComponents || charter.DownloadSdk) {
				WaitForDownloadToFinish (tryNumber);
				item = ValidateDownloadItem ();
				downloadedPaths = item.DownloadedFilePaths;
			} else {
				item = null;
				downloadedPaths = null;
			}

			string destinationPath = selectedSdk.Path;
			Log.Info ("Installing Android SDK and components.");
			UpdateStatus (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.Status_Installing);

			OnInstallationStart ();
			KillAndroidProcesses (destinationPath);
			
			try {
				string archivePath;
				// The main SDK goes first, because components are extracted into its folder, and
				// the official installer may place it somewhere else and so change
				// destinationPath.
				if (charter.DownloadSdk) {
					Log.Info ("Installing main Android SDK archive.");
					archivePath = GetArchivePath (COMPONENT_MAIN_SDK_NAME, downloadedPaths);
					
					if (String.IsNullOrEmpty (archivePath))
						throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.NoMainArchiveFilePath);
					
					if (!File.Exists (archivePath))
						throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.NoMainArchiveFile);
					
					UpdateStatus (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.Status_UnpackingArchive);
					try {
						Log.Debug ("Unpacking main Android SDK archive.");
						string archiveExt = Path.GetExtension (archivePath);

						if (String.Compare (archiveExt, ".exe", StringComparison.OrdinalIgnoreCase) == 0) {
							// Official SDK package, we need to install differently
							string sdkPath = InstallFromExe (archivePath, destinationPath);

							if (!String.IsNullOrEmpty (sdkPath)) {
								Log.Info ("Official Android SDK has been installed to {0}.", sdkPath);
								destinationPath = sdkPath;
							}
						} else if (String.Compare (archiveExt, ".zip", StringComparison.OrdinalIgnoreCase) == 0) {
							InstallFromZip (archivePath, destinationPath);
						} else {
							throw new InstallException ("Unknown archive type for main Android SDK");
						}
					} catch (InstallException) {
						Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other, null, true);
						throw;
					} catch (Exception ex) {
						Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other, null, true);
						throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AndroidInstallFailed, ex);
					}
				}

				// Maybe we just installed to the official SDK path.
				string __unused = Xamarin.AndroidTools.AndroidSdk.AndroidSdkPath;

				Log.Info ("Resetting IDE's Android SDK location to '{0}'", destinationPath);
				Xamarin.AndroidTools.AndroidSdk.SetPreferredAndroidSdkPath (destinationPath);

				// The private location is stored as a short path, together with the version that
				// was installed there.
				if (charter.UpdatePrivateSdkRegistry && !String.IsNullOrEmpty (destinationPath)) {
					Log.Info ("Updating private Android SDK location in the Windows registry.");
					string destShortPath = Utilities.GetShortPath (destinationPath);

					Utilities.SetRegistryKeyValue (Utilities.UserName, Utilities.XamarinBaseRegistryKey, "PrivateAndroidSdkPath", destShortPath, RegistryValueKind.String);
					Utilities.SetRegistryKeyValue (Utilities.UserName, Utilities.XamarinBaseRegistryKey, "PrivateAndroidSdkVersion", Info.Version);
				}

				// Each installed component is marked Installed, so on a retry the loop skips the
				// components that already succeeded. A failure stops the installation unless the
				// component allows IgnoreFailure.
				if (needComponents) {
					UpdateStatus (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.Status_UnpackingArchive);
					foreach (AndroidComponentBase component in components) {
						if (component.Installed)
							continue;

						archivePath = GetArchivePath (component.Name, downloadedPaths);
						if (String.IsNullOrEmpty (archivePath))
							throw new InstallException (String.Format (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.NoComponentArchiveFilePath, component.Name));
						
						if (!File.Exists (archivePath))
							throw new InstallException (String.Format (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.NoComponentArchiveFile, component.Name));
						
						UpdateStatus (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.Status_InstallingComponent, component.Description);
						try {
							Log.Info ("Installing component: {0} (\"{1}\")", component.Name, component.Description);
							component.Install (archivePath, destinationPath);
							component.Installed = true;
						} catch (Exception ex) {
							Log.Exception (
								String.Format ("Installation of Android component '{0}' failed with exception.", component.Name), 
								ex
							);
							if (!component.IgnoreFailure)
								throw;
							Log.Info ("Ignoring exception for component '{0}' - it is not critical to development.", component.Name);
						}
					}
				}
				
				// Emulator devices come last because CreateAvd needs the platform folders, system
				// images and mksdcard that the steps above install.
				if (charter.UpdateAvds) {
					Log.Debug ("Some AVDs need to be created");
					try {
						CreateAvds (destinationPath);
					} catch (InstallException) {
						throw;
					} catch (Exception ex) {
						throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.AVDCreationFailed, ex);
					} finally {
						UpdateStatus (String.Empty);
					}
				} else {
					Log.Debug ("No AVDs need to be created for this SDK");
				}

				// Listeners of the post-install event receive the final SDK path, which may be the
				// official installer's folder and not the selected path.
				if (!String.IsNullOrEmpty (destinationPath)) {
					dynamic table = new SoftwareItemState ();

					table.SdkInstallationPath = destinationPath;
					var args = new SoftwareItemPostInstallEventArgs {
						State = table
					};

					OnPostInstall (args);
				}
			} finally {
				OnInstallationEnd ();
			}

			return true;
		}

		/// <summary>
		/// Returns the descriptor for a name. A missing one throws InstallException when required
		/// is true, and returns null otherwise.
		/// </summary>
		AndroidComponentDescriptorBase GetDescriptor (string name, bool required = true)
		{
			AndroidComponentDescriptorBase ret = null;

			if (componentDescriptors == null || !componentDescriptors.TryGetValue (name, out ret) || ret == null) {
				if (required)
					throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.RequiredDescriptorNotFound);
				
				return null;
			}

			return ret;
		}
		
		/// <summary>
		/// Builds the list of components missing from an SDK folder and records each kind in the
		/// charter. Tools, platform-tools and build-tools are required descriptors; platforms,
		/// system images and samples are optional and skipped with a log entry when absent. Errors
		/// are logged and rethrown as InstallException.
		/// </summary>
		List <AndroidComponentBase> GetComponentList (string sdkInstallationPath, AndroidDownloadsCharter charter)
		{
			Log.Info ("Determining the list of components to install/update in {0}", sdkInstallationPath);

			char[] komaSplitter = new char[] { ',' };
			var ret = new List <AndroidComponentBase> ();
			if (componentDescriptors == null)
				throw new InvalidOperationException ("No component descriptors found.");

			try {
				Log.Info ("Checking Platform Tools component.");
				AndroidComponentBase component = GetDescriptor ("platform-tool").CreateComponent (baseDownloadUrl);
				
				if (component.IsInstallationNeeded (sdkInstallationPath)) {
					Log.Info ("Platform Tools need to be installed.");
					ret.Add (component);
					charter.DownloadPlatformTools = true;
				} else
					charter.DownloadPlatformTools = false;

				Log.Info ("Checking Tools component.");
				component = GetDescriptor ("tool").CreateComponent (baseDownloadUrl);
				if (component.IsInstallationNeeded (sdkInstallationPath)) {
					Log.Info ("Tools need to be installed.");
					ret.Add (component);
					charter.DownloadTools = true;
				} else
					charter.DownloadTools = false;

				Log.Info ("Checking Build Tools component.");
				component = GetBuildToolDescriptor ().CreateComponent (baseDownloadUrl);
				if (component.IsInstallationNeeded (sdkInstallationPath)) {
					Log.Info ("Build Tools need to be installed.");
					ret.Add (component);
					charter.DownloadBuildTools = true;
				} else
					charter.DownloadBuildTools = false;
				
				// Documentation is considered only when the charter already asks for it, and the
				// flag is then narrowed to whether the documentation is really missing.
				if (charter.DownloadDocs) {
					Log.Info ("Checking Documentation component.");
					component = GetDescriptor ("doc").CreateComponent (baseDownloadUrl);
					if (component.IsInstallationNeeded (sdkInstallationPath)) {
						Log.Info ("Documentation needs to be installed.");
						ret.Add (component);
						charter.DownloadDocs = true;
					} else
						charter.DownloadDocs = false;
				}
				
				// Example for "15,19": the descriptors "android-15" and
				// "system-image-15-armeabi-v7a" are looked up, then the same pair for 19; a
				// platform without a system image descriptor is logged and its image skipped.
				foreach (string api in platforms.Trim ().Split (komaSplitter, StringSplitOptions.RemoveEmptyEntries)) {
					string apiLevel = api.Trim ();
					if (String.IsNullOrEmpty (apiLevel))
						continue;
					
					Log.Info ("Checking API {0}", apiLevel);
					AndroidComponentDescriptorBase desc = GetDescriptor ("android-" + apiLevel, false);
					if (desc == null) {
						Log.Info ("Failed to create descriptor for Android platform API level {0}", apiLevel);
						continue;
					}

					component = desc.CreateComponent (baseDownloadUrl);
					if (component.IsInstallationNeeded (sdkInstallationPath)) {
						Log.Info ("API {0} needs to be installed", apiLevel);
						ret.Add (component);
						charter.DownloadAPIs = true;
					}

					desc = GetDescriptor ("system-image-" + apiLevel + "-armeabi-v7a", false);
					if (desc == null) {
						Log.Warning ("System image descriptor for API level {0} is missing", apiLevel);
						continue;
					}

					// The system image is created with no base URL, leaving its archive location
					// to the repository URL its descriptor was created with.
					component = desc.CreateComponent (null);
					if (component.IsInstallationNeeded (sdkInstallationPath)) {
						Log.Warning ("API {0} system image is missing", apiLevel);
						ret.Add (component);
						charter.DownloadSystemImages = true;
					}
				}
				
				charter.DownloadSamples = false;
				foreach (string apiLevel in samples.Trim ().Split (komaSplitter, StringSplitOptions.RemoveEmptyEntries)) {
					string level = apiLevel.Trim ();
					if (String.IsNullOrEmpty (level))
						continue;
					
					Log.Info ("Checking API {0} Samples", level);
					AndroidComponentDescriptorBase desc = GetDescriptor ("samples/android-" + level, false);
					if (desc == null) {
						Log.Info ("Failed to create descriptor for Android Samples API Level {0}", level);
						continue;
					}
					
					component = desc.CreateComponent (baseDownloadUrl);
					if (component.IsInstallationNeeded (sdkInstallationPath)) {
						Log.Info ("API {0} Samples are missing", level);
						ret.Add (component);
						charter.DownloadSamples = true;
					}
				}

				// The NDK check does not depend on the SDK folder, so no path is passed to it.
				NdkInfo ndk = Info.NDK;
				if (ndk != null) {
					Log.Info ("Checking NDK");
					component = new AndroidComponentNDK (ndk);
					if (component.IsInstallationNeeded (null)) {
						Log.Info ("Android NDK r{0}{1} needs to be installed", ndk.Version, ndk.VersionTag);
						ret.Add (component);
						charter.DownloadNdk = true;
					}
				}
			} catch (InstallException) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other, null, true);
				throw;
			} catch (Exception ex) {
				Utilities.LogStatus (InstallationStatus.Failed, InstallationFailureCause.Other, null, true);
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.CouldNotGetComponentList, ex);
			}

			return ret;
		}

		/// <summary>
		/// True when any configured emulator device lacks its folder, config.ini or userdata.img in
		/// the user's .android\avd folder; entries without a path are skipped.
		/// </summary>
		bool AvdImagesNeedUpdate ()
		{
			List <AvdInfo> avds = Info.AVDs;
			if (avds == null || avds.Count == 0)
				return false;

			string baseAvdPath, avdPath;
			bool ret = false;
			foreach (AvdInfo avd in avds) {
				GetAvdPaths (avd, out baseAvdPath, out avdPath);
				Log.Debug ("AVD paths: base: {0}; AVD: {1}", baseAvdPath, avdPath);
				if (String.IsNullOrEmpty (avdPath))
					continue;

				if (!AvdExists (avdPath)) {
					Log.Info ("AVD '{0}' needs to be created.", avd.Name);
					ret = true;
				}
			}

			return ret;
		}
		
		/// <summary>
		/// Creates each configured emulator device in turn and keeps the comma-separated AVDList
		/// registry value up to date. A failure for one device is logged and does not stop the
		/// others or the installation.
		/// </summary>
		void CreateAvds (string basePath)
		{
			Log.Debug ("Creating AVDs");
			List <AvdInfo> avds = Info.AVDs;
			
			if (avds == null || avds.Count == 0) {
			    Log.Info ("No AVD configurations found in the manifest. Skipping AVD creation.");
				return;
			}

			var avdList = new List <string> ();
			string ourList = GetOurAvdList ();

			if (!String.IsNullOrEmpty (ourList)) {
				string[] avdNames = ourList.Split (new char[] {','}, StringSplitOptions.None);
				string avdName;

				foreach (string name in avdNames) {
					avdName = name.Trim ();
					if (String.IsNullOrEmpty (avdName))
						continue;

					avdList.Add (avdName);
				}
			}

			Exception ex;
			foreach (AvdInfo avd in avds) {
				if (avd == null)
					continue;
				
				ex = null;
				UpdateStatus (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.Status_CreatingAVD, avd.Name);
				try {
					CreateAvd (basePath, avd, avdList);
				} catch (InstallException iex) {
					if (iex.InnerException != null)
						ex = iex.InnerException;
					else
						ex = iex;
					Log.Error ("Could not create AVD '{0}'. {1}", avd.Name, iex.Message);
				} catch (Exception e) {
					ex = e;
				}
				
				if (ex != null)
					Log.Exception ("Creation of AVD '{0}' failed with exception,", ex, avd.Name);
			}
		}
		
		/// <summary>
		/// Turns a configuration value into text for the device files. Null gives the default, a
		/// Boolean gives "yes" or "no", and anything else its text form unless that is empty.
		/// Example: a null BasePlatform gives "15", and a bool? holding true gives "yes".
		/// </summary>
		string GetAvdConfig <T> (T o, string deflt = null)
		{
			if (o == null)
				return deflt;

			if (typeof (T) == typeof (bool) || typeof (T) == typeof (bool?)) {
				bool b = (bool) (object) o;
				
				if (!b)
					return "no";
				else
					return "yes";
			}

			string str = o.ToString ();
			if (String.IsNullOrEmpty (str))
				return deflt;
			return str;
		}

		/// <summary>
		/// Devices live under the user's home folder in .android\avd, in "&lt;name&gt;.avd", with
		/// the name defaulting to "XamarinAndroid".
		/// </summary>
		void GetAvdPaths (AvdInfo info, out string avdBasePath, out string avdPath)
		{
			if (info == null) {
				avdBasePath = null;
				avdPath = null;
				return;
			}
			
			avdBasePath = Path.Combine (Utilities.ActualHomeDirectory, ".android", "avd");
			avdPath = Path.Combine (avdBasePath, GetAvdConfig (info.Name, DEFAULT_AVD_NAME) + ".avd");
		}
		
		/// <summary>
		/// A device counts as present only when its folder, its config.ini and its userdata.img all
		/// exist.
		/// </summary>
		bool AvdExists (string avdPath)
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
			
			string path = Path.Combine (avdPath, "config.ini");
			if (!File.Exists (path)) {
				Log.Debug ("AVD configuration not found at {0}", path);
				return false;
			}
			
			path = Path.Combine (avdPath, "userdata.img");
			if (!File.Exists (path)) {
				Log.Debug ("AVD user data not found at {0}", path);
				return false;
			}

			Log.Debug ("AVD found at {0}", avdPath);
			return true;
		}

		/// <summary>
		/// The ABI comes from the platform's build.prop and defaults to "armeabi". Three layouts
		/// are tried in order: system-images\&lt;target&gt;\default\&lt;abi&gt;, then
		/// system-images\&lt;target&gt;\&lt;abi&gt;, then platforms\&lt;target&gt;\images. The last
		/// one is returned without an existence check, so the caller checks the file. The out
		/// parameter carries the folder relative to the SDK, for the image.sysdir.1 setting.
		/// </summary>
		string GetAvdUserDataImagePath (string basePath, string target, string platformPath, out string relativeImageDirectory, out string abi)
		{
			string buildPropPath = Path.Combine (platformPath, "build.prop");
			JavaProperties buildProp;

			if (File.Exists (buildPropPath)) {
				buildProp = Utilities.ReadAndroidProperties (buildPropPath);
				abi = buildProp.GetProperty ("ro.product.cpu.abi", "armeabi");
			} else {
				abi = "armeabi";
			}

			relativeImageDirectory = Path.Combine ("system-images", target, "default", abi);
			string path = Path.Combine (basePath, relativeImageDirectory, "userdata.img");
			if (File.Exists (path)) {
				return path;
			}

			// Fall back to old image path
			relativeImageDirectory = Path.Combine ("system-images", target, abi);
			path = Path.Combine (basePath, relativeImageDirectory, "userdata.img");
			if (File.Exists (path)) {
				return path;
			}

			relativeImageDirectory = Path.Combine ("platforms", target, "images");
			return Path.Combine (basePath, relativeImageDirectory, "userdata.img");
		}
		
		void CreateAvd (string basePath, AvdInfo info, List <string> avdList)
		{
			// Spaces and tabs in the name become underscores for the .ini file and the list entry;
			// defaults give target "android-15" and an SD card size of "512M".
			string name = GetAvdConfig (info.Name, DEFAULT_AVD_NAME).Replace (' ', '_').Replace ('\t', '_');
			uint? platform = info.BasePlatform;

			var platformStr = GetAvdConfig (platform, DEFAULT_AVD_PLATFORM);
			string target = "android-" + platformStr;
			string sdCardSize = (GetAvdConfig (info.SdCardSize, DEFAULT_AVD_SD_SIZE) + "M");
			string ramStr = GetAvdConfig (info.RamSize, DEFAULT_AVD_RAM_SIZE);
			string skin = GetAvdConfig (info.SkinName, DEFAULT_AVD_SKIN);
			string relImagesDir;
			string abi;
			
			string platformPath = Path.Combine (basePath, "platforms", target);
			Log.Debug ("Creating AVD {0}", name);
			
			if (!Directory.Exists (platformPath))
				throw new InstallException (String.Format ("Android platform directory '{0}' not found", platformPath));
			
			string avdBasePath, avdPath;
			GetAvdPaths (info, out avdBasePath, out avdPath);

			// An existing device is left alone and only recorded in the registry list.
			if (AvdExists (avdPath)) {
				Log.Debug ("AVD {0} at {1} already exists", name, avdPath);
				SaveAvdList (avdList, name);
				return;
			}

			string userDataPath = GetAvdUserDataImagePath (basePath, target, platformPath, out relImagesDir, out abi);
			string mksdcardPath = Path.Combine (basePath, "tools", sdkComponents ["mksdcard"]);

			if (!File.Exists (userDataPath))
				throw new InstallException (String.Format ("User data image file for AVD does not exist in '{0}'", userDataPath));
			
			try {
				if (!Directory.Exists (avdPath)){
					Directory.CreateDirectory (avdPath);
					Utilities.SetFileSystemEntryOwner (avdPath, Utilities.UserName);
				}
			} catch (Exception ex) {
				throw new InstallException (String.Format ("Failed to create AVD directory '{0}'", avdPath), ex);
			}
			
			// The top-level <name>.ini links the device name to its target and folder; each
			// written file is then handed to the user because the installer may run as another
			// account.
			string iniAvdFilePath = Path.Combine (avdBasePath, name + ".ini");
			Log.Debug ("Generating AVD configuration file {0}", iniAvdFilePath);
			try {
				using (var sw = new StreamWriter (iniAvdFilePath, false, Encoding.ASCII)) {
					sw.WriteLine ("target=" + target);
					sw.WriteLine ("path=" + avdPath);
				}
				Utilities.SetFileSystemEntryOwner (iniAvdFilePath, Utilities.UserName);
			} catch (Exception ex) {
				throw new InstallException (String.Format ("Failure to write AVD ini file '{0}'", iniAvdFilePath), ex);
			}
			
			iniAvdFilePath = Path.Combine (avdPath, "config.ini");
			Log.Debug ("Generating emulator configuration file {0}", iniAvdFilePath);
			try {
				using (var sw = new StreamWriter (iniAvdFilePath, false, Encoding.ASCII)) {
					string val;
					
					sw.WriteLine ("sdcard.size={0}", sdCardSize);
					sw.WriteLine ("skin.name={0}", skin);
					sw.WriteLine ("skin.path={0}", Path.Combine ("platforms", target, "skins", skin));
					sw.WriteLine ("hw.cpu.arch=arm");
					sw.WriteLine ("abi.type={0}", abi);
					sw.WriteLine ("hw.ramSize={0}", ramStr);
					sw.WriteLine ("image.sysdir.1={0}", relImagesDir);
					sw.WriteLine ("vm.heapSize={0}", GetAvdConfig (info.HeapSize, DEFAULT_AVD_HEAPSIZE));
					sw.WriteLine ("hw.lcd.density={0}", GetAvdConfig (info.LcdDensity, DEFAULT_AVD_LCDDENSITY));
					// Any ABI other than plain armeabi also gets the cortex-a8 CPU model line.
					if (String.Compare (abi, "armeabi", StringComparison.OrdinalIgnoreCase) != 0)
						sw.WriteLine ("hw.cpu.model=cortex-a8");
					
					// Optional hardware keys are written only when the manifest sets them, with
					// Boolean values as yes or no.
					val = GetAvdConfig (info.Accelerometer);
					if (!String.IsNullOrEmpty (val))
						sw.WriteLine ("hw.accelerometer={0}", val);

					val = GetAvdConfig (info.AudioInput);
					if (!String.IsNullOrEmpty (val))
						sw.WriteLine ("hw.audioInput={0}", val);

					val = GetAvdConfig (info.AudioOutput);
					if (!String.IsNullOrEmpty (val))
						sw.WriteLine ("hw.audioOutput={0}", val);

					val = GetAvdConfig (info.Battery);
					if (!String.IsNullOrEmpty (val))
						sw.WriteLine ("hw.battery={0}", val);

					val = GetAvdConfig (info.Camera);
					if (!String.IsNullOrEmpty (val))
						sw.WriteLine ("hw.camera={0}", val);

					val = GetAvdConfig (info.Gps);
					if (!String.IsNullOrEmpty (val))
						sw.WriteLine ("hw.gps={0}", val);
					
					val = GetAvdConfig (info.GsmModem);
					if (!String.IsNullOrEmpty (val))
						sw.WriteLine ("hw.gsmModem={0}", val);

					val = GetAvdConfig (info.TouchScreen);
					if (!String.IsNullOrEmpty (val))
						sw.WriteLine ("hw.touchScreen={0}", val);

					val = GetAvdConfig (info.KeyboardLid);
					if (!String.IsNullOrEmpty (val))
						sw.WriteLine ("hw.keyboard.lid={0}", val);
				}
				Utilities.SetFileSystemEntryOwner (iniAvdFilePath, Utilities.UserName);
			} catch (Exception ex) {
				throw new InstallException (String.Format ("Failure to write AVD configuration file '{0}'", iniAvdFilePath), ex);
			}
			
			iniAvdFilePath = Path.Combine (avdPath, "userdata.img");
			Log.Debug ("Copying user data image from {0} to {1}", userDataPath, iniAvdFilePath);
			try {
				File.Copy (userDataPath, iniAvdFilePath);
				Utilities.SetFileSystemEntryOwner (iniAvdFilePath, Utilities.UserName);
			} catch (Exception ex) {
				throw new InstallException (String.Format ("Failure to copy user data image file from '{0}' to '{1}'", userDataPath, iniAvdFilePath), ex);
			}
			
			try {
				var startInfo = new System.Diagnostics.ProcessStartInfo ();
				
				iniAvdFilePath = Path.Combine (avdPath, "sdcard.img");
				Log.Debug ("Generating SD card image {0}", iniAvdFilePath);
				startInfo.FileName = mksdcardPath;
				// Example with the defaults: the arguments read -l MfA 512M followed by the quoted
				// sdcard.img path, so the card size matches the sdcard.size entry in config.ini.
				startInfo.Arguments = "-l MfA " + sdCardSize + " \"" + iniAvdFilePath + "\"";
				startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
				
				System.Diagnostics.Process mksdcardAVD = System.Diagnostics.Process.Start (startInfo);
				
				mksdcardAVD.WaitForExit ();
				if (mksdcardAVD.ExitCode != 0) {
					throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.SDImageCreationFailed);
				}
				Utilities.SetFileSystemEntryOwner (iniAvdFilePath, Utilities.UserName);
			} catch (InstallException) {
				throw;
			} catch (Exception ex) {
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.SDImageCreationFailed, ex);
			}
			
			Log.Debug ("AVD '{0}' created in '{1}'.", name, avdPath);
			SaveAvdList (avdList, name);
		}
		
		string GetOurAvdList ()
		{
			string avdString;
			if (Utilities.GetRegistryKeyValue <string> (Utilities.UserName, Utilities.XamarinBaseRegistryKey, "AVDList", out avdString)) {
				return avdString;
			}

			return null;
		}
		
		/// <summary>
		/// Adds the name when it is not yet present, compared case-insensitively, then writes the
		/// whole list back as one comma-joined registry value.
		/// </summary>
		void SaveAvdList (List <string> avdList, string avdName)
		{
			if (!avdList.Contains (avdName, StringComparer.OrdinalIgnoreCase))
				avdList.Add (avdName);
			
			Utilities.SetRegistryKeyValue (Utilities.UserName, Utilities.XamarinBaseRegistryKey, "AVDList", String.Join (",", avdList.ToArray ()), RegistryValueKind.String);
		}

		/// <summary>
		/// Lists the URLs an installation could need without checking what is already installed:
		/// the main package, tools, platform-tools, optional documentation, build-tools, NDK, each
		/// platform with its armeabi-v7a system image, and the samples. It fetches the manifests
		/// again, and every failure inside the loop is rethrown as InstallException.
		/// </summary>
		List <string> GetAllDownloadURLs ()
		{
			var items = new List <string> ();

			if (Info.Url != null)
				items.Add (Info.Url);

			FetchManifest ();
			char[] komaSplitter = new char[] { ',' };
			if (componentDescriptors == null)
				throw new InvalidOperationException ("No component descriptors found.");

			try {
				var component = GetDescriptor ("platform-tool").CreateComponent (baseDownloadUrl);
				Log.Debug ("Platform Tools URL: {0}", component.ArchiveUrl);
				items.Add (GetComponentDownloadUrl (component, baseDownloadUrl));

				component = GetDescriptor ("tool").CreateComponent (baseDownloadUrl);
				Log.Debug ("Tools URL: {0}", component.ArchiveUrl);
				items.Add (GetComponentDownloadUrl (component, baseDownloadUrl));

				if (downloadDocs) {
					component = GetDescriptor ("doc").CreateComponent (baseDownloadUrl);
					Log.Debug ("Documentation URL: {0}", component.ArchiveUrl);
					items.Add (GetComponentDownloadUrl (component, baseDownloadUrl));
				}
				
				component = GetBuildToolDescriptor ().CreateComponent (baseDownloadUrl);
				Log.Debug ("Build tools URL: {0}", component.ArchiveUrl);
				items.Add (GetComponentDownloadUrl (component, baseDownloadUrl));
			
				AndroidComponentNDK ndk = new AndroidComponentNDK (Info.NDK);
				if (ndk.AllURLs != null) {
					foreach (string url in ndk.AllURLs) {
						if (!String.IsNullOrEmpty (url))
							items.Add (url);
					}
				}
				
				foreach (string api in platforms.Trim ().Split (komaSplitter, StringSplitOptions.RemoveEmptyEntries)) {
					string apiLevel = api.Trim ();
					if (String.IsNullOrEmpty (apiLevel))
						continue;
					
					var desc = GetDescriptor ("android-" + apiLevel, false);
					if (desc == null) {
						Log.Info ("Failed to create descriptor for Android platform API level {0}", apiLevel);
						continue;
					}

					component = desc.CreateComponent (baseDownloadUrl);
					Log.Debug ("Platform API {0} URL: {1}", apiLevel, component.ArchiveUrl);
					items.Add (GetComponentDownloadUrl (component, baseDownloadUrl));

					desc = GetDescriptor ("system-image-" + apiLevel + "-armeabi-v7a", false);
					if (desc != null) {
						// A system image descriptor with its own base URL is resolved against that
						// URL instead of baseDownloadUrl.
						component = desc.CreateComponent (String.IsNullOrEmpty (desc.BaseDownloadURL) ? baseDownloadUrl : desc.BaseDownloadURL);
						Log.Debug ("Platform API {0} System Image URL: {1}", apiLevel, component.ArchiveUrl);
						items.Add (GetComponentDownloadUrl (component, baseDownloadUrl));
					}
				}
				
				foreach (string api in samples.Trim ().Split (komaSplitter, StringSplitOptions.RemoveEmptyEntries)) {
					string apiLevel = api.Trim ();
					if (String.IsNullOrEmpty (apiLevel))
						continue;
					
					var desc = GetDescriptor ("samples/android-" + apiLevel, false);
					if (desc == null) {
						Log.Info ("Failed to create descriptor for Android Samples API Level {0}", apiLevel);
						continue;
					}
					
					component = desc.CreateComponent (baseDownloadUrl);
					Log.Debug ("Samples API Level {0} component URL: {1}", apiLevel, component.ArchiveUrl);
					items.Add (GetComponentDownloadUrl (component, baseDownloadUrl));
				}
				
			} catch (Exception ex) {
				throw new InstallException (Resources.Xamarin_Web_Installer_Installer_AndroidSoftwareItem.CouldNotGetComponentList, ex);
			}

			return items;
		}
	}
}
