/*
 * Finds Android SDK folders on the machine, checks which of their components are missing or out of
 * date against a downloaded repository manifest, and then builds download lists and installs what
 * is needed. The flow has a fixed order. Discover parses the manifests into shared component
 * descriptors and the licenses map. It then creates one AndroidSdkInstance per distinct folder,
 * with detected components, and pulls any NDK component out into a single installer-wide slot.
 * After that, the GetComponentsForSet-based queries (licenses, update checks, download items) and
 * Install all work from an InstallationSet. Install expects each download to have already been
 * stored under the component's Name, because it looks archives up by that name through the
 * helpers. Progress is reported through the InstallationProgress event, and failures either throw
 * or are logged and ignored, per component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

using Kajabity.Tools.Java;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	/// <summary>
	/// Holds mutable per-run state (descriptors, licenses, discovered instances, the NDK slot), so
	/// one instance should serve one discover-then-install sequence.
	/// </summary>
	public class AndroidSDKInstaller
	{
		/// <summary>
		/// Key that GetLicenses uses to add the main SDK license ahead of component licenses
		/// whenever the instance needs a main SDK update.
		/// </summary>
		public const string MainSDKLicenseID = "android-sdk-license";

		static readonly Uri DefaultXamarinManifestURL = new Uri ("https://download.installer.example/Installer/android-sdk.xml");
		/// <summary>
		/// The UTF-8 preamble decoded into a one-character string, so LoadXML can strip it with a
		/// plain string comparison.
		/// </summary>
		static string utf8BOM = Encoding.UTF8.GetString (Encoding.UTF8.GetPreamble ());
		const string DEFAULT_BASE_REPOSITORY_URL = "https://dl-ssl.google.com/android/repository/";
		/// <summary>
		/// Substituted into DEFAULT_REPOSITORY_MANIFEST_NAME_FORMAT by ResetURIs, giving
		/// repository-12.xml relative to the base repository URL.
		/// </summary>
		const int DEFAULT_REPOSITORY_VERSION_NUMBER_START = 12;
		const string DEFAULT_REPOSITORY_MANIFEST_NAME_FORMAT = "repository-{0}.xml";
		const string DEFAULT_ADDONS_LIST_NAME = "addons_list-2.xml";

		const string COMPONENT_MAIN_SDK_NAME = "Android SDK";
		const string COMPONENT_NDK_NAME = "Android NDK";

		/// <summary>
		/// Built from the helpers' home directory in the constructor; only the Mac default SDK path
		/// is derived from it.
		/// </summary>
		readonly string		macLibraryDir;
		readonly string		macDefaultSdkTargetPath;

		/// <summary>
		/// Overwritten by every ParseManifest call, so after Discover it holds whichever manifest
		/// was parsed last.
		/// </summary>
		XmlDocument			androidManifest;
		/// <summary>
		/// Set through the out parameter of ParseManifest for the main manifest only; LoadLicenses
		/// resolves its prefix with this manager, even while system-image manifests are being
		/// parsed.
		/// </summary>
		XmlNamespaceManager	globalNsmgr;
		/// <summary>
		/// Case-insensitive map from license id to license text, created on first use; when an id
		/// repeats across manifests, the first text seen is kept.
		/// </summary>
		Dictionary<string, string> licenses;
		/// <summary>
		/// Descriptors parsed from the manifests; DetectSdkComponents creates one component per
		/// descriptor for every SDK folder, and GetDownloadItems(InstallationSet) creates fresh
		/// components from them.
		/// </summary>
		List<AndroidComponentDescriptorBase>	globalComponentDescriptors;
		/// <summary>
		/// Per-component-type values keyed by Type; only the NDK target directory is stored here by
		/// Discover.
		/// </summary>
		Dictionary<Type, object> componentData;
		List<AndroidSdkInstance> discoveredInstances;
		/// <summary>
		/// Chosen from the helpers' file-system case sensitivity, so that paths differing only in
		/// case map to one SDK instance on case-insensitive systems.
		/// </summary>
		StringComparer filesystemComparer;
		StringComparison filesystemComparison;
		/// <summary>
		/// The single NDK component kept by Discover, set only when that component reports it needs
		/// an update.
		/// </summary>
		AndroidComponentNDK ndkInstance;

		string	baseRepositoryURL;
		string	googleRepositoryManifestNameFormat;
		string	googleAddonsListName;
		int?	googleRepositoryVersionNumberStart;

		Uri xamarinManifestURL;
		Uri repositoryManifestURL;
		public event EventHandler<InstallationProgressEventArgs> InstallationProgress;

		/// <summary>
		/// Blank or whitespace values fall back to the default: setting "  " stores null, and the
		/// getter then returns DEFAULT_BASE_REPOSITORY_URL. Every set recomputes the derived URIs.
		/// </summary>
		public string BaseRepositoryURL {
			get { return GetURIComponent (baseRepositoryURL, DEFAULT_BASE_REPOSITORY_URL); }
			set { SetURIComponent (value, ref baseRepositoryURL); }
		}

		public string GoogleRepositoryManifestNameFormat {
			get { return GetURIComponent (googleRepositoryManifestNameFormat, DEFAULT_REPOSITORY_MANIFEST_NAME_FORMAT); }
			set { SetURIComponent (value, ref googleRepositoryManifestNameFormat); }
		}

		public string GoogleAddonsListName {
			get { return GetURIComponent (googleAddonsListName, DEFAULT_ADDONS_LIST_NAME); }
			set { SetURIComponent (value, ref googleAddonsListName); }
		}

		/// <summary>
		/// Setting a value recomputes the manifest URI, so setting 13 switches the manifest name to
		/// repository-13.xml.
		/// </summary>
		public int GoogleRepositoryVersionNumberStart {
			get {
				if (googleRepositoryVersionNumberStart.HasValue)
					return googleRepositoryVersionNumberStart.Value;
				return DEFAULT_REPOSITORY_VERSION_NUMBER_START;
			}
			set {
				googleRepositoryVersionNumberStart = value;
				ResetURIs ();
			}
		}

		/// <summary>
		/// In XamarinMode this ignores the stored value and returns XamarinManifestURL; otherwise
		/// it returns the URI computed by ResetURIs.
		/// </summary>
		public Uri RepositoryManifestURL {
			get { return XamarinMode ? XamarinManifestURL : repositoryManifestURL; }
			private set { repositoryManifestURL = value; }
		}

		public Uri XamarinManifestURL {
			get { return GetURIComponent (xamarinManifestURL, DefaultXamarinManifestURL); }
			set { SetURIComponent (value, ref xamarinManifestURL); }
		}

		/// <summary>
		/// Computed only by ResetURIs while XamarinMode is false, and left unchanged otherwise.
		/// </summary>
		public Uri GoogleAddonsListURL { get; private set; }

		public List<AndroidSdkInstance> DiscoveredSdkInstances {
			get { return discoveredInstances; }
		}

		/// <summary>
		/// Set by Discover from the first NDK component found across all discovered instances.
		/// </summary>
		public bool NeedsNDKUpdate { get; private set; }
		/// <summary>
		/// Changing this does not call ResetURIs; the non-Xamarin URIs are refreshed only when a
		/// URI property setter runs or the constructor runs with it false.
		/// </summary>
		public bool XamarinMode { get; set; }

		/// <summary>
		/// XamarinMode is assigned before XamarinManifestURL, because that setter calls ResetURIs,
		/// which checks the mode to decide whether the repository URIs get computed.
		/// </summary>
		public AndroidSDKInstaller (IHelpers helpers, bool xamarinMode = true)
		{
			if (helpers == null)
				throw new ArgumentNullException ("helpers");

			// Stores the helpers in a static shared by CommonUtilities, so a second installer
			// instance replaces the helpers that the first one uses.
			CommonUtilities.Helpers = helpers;
			XamarinMode = xamarinMode;
			filesystemComparer = helpers.IsCaseSensitiveFileSystem ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
			filesystemComparison = helpers.IsCaseSensitiveFileSystem ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

			macLibraryDir = Path.Combine (helpers.HomeDirectory, "Library");
			macDefaultSdkTargetPath = Path.GetFullPath (Path.Combine (macLibraryDir, "Developer", "Xamarin", "android-sdk-macosx"));
			XamarinManifestURL = DefaultXamarinManifestURL;
			// Computes the repository URIs for the non-Xamarin mode; in XamarinMode it returns
			// without changes.
			ResetURIs ();
		}

		/// <summary>
		/// A null path means the platform default SDK path, while an empty string throws. Otherwise
		/// the path is made absolute and compared with each discovered instance path using the
		/// file-system comparison. It returns null when nothing matches or when Discover has not
		/// found any instances.
		/// </summary>
		public AndroidSdkInstance FindInstance (string forPath)
		{
			if (forPath == null)
				return FindInstance (GetDefaultSdkPath ());
			if (String.IsNullOrEmpty (forPath))
				throw new ArgumentException ("must not be an empty string", "forPath");

			string path = Path.GetFullPath (forPath);
			if (discoveredInstances == null || discoveredInstances.Count == 0) {
				Logger.Info ("No Android SDK instance matching the '{0}' path", path);
				return null;
			}

			return discoveredInstances.FirstOrDefault (sdk => String.Compare (sdk.Path, path, filesystemComparison) == 0);
		}

		/// <summary>
		/// Downloads and parses the manifests into the given list. A failed download returns false,
		/// while a manifest that downloads but can't be parsed throws. XamarinMode uses one
		/// manifest; the other mode also reads the add-ons list, which in turn downloads each
		/// system-image site manifest.
		/// </summary>
		bool CreateDescriptors (ref List <AndroidComponentDescriptorBase> componentDescriptors)
		{
			string manifest;
			if (!CommonUtilities.Helpers.DownloadToString (RepositoryManifestURL, out manifest))
				return false;

			if (XamarinMode)
				return ParseXamarinAndroidManifest (manifest, ref componentDescriptors);

			// Relative URLs found in the main manifest and the add-ons list are resolved against
			// this base.
			var repoURL = new Uri (BaseRepositoryURL);
			if (!ParseGoogleAndroidManifest (manifest, repoURL, ref componentDescriptors))
				throw new InvalidOperationException ("Unable to parse Android SDK repository manifest");

			if (!CommonUtilities.Helpers.DownloadToString (GoogleAddonsListURL, out manifest))
				return false;

			if (!ParseAddonsList (manifest, repoURL, ref componentDescriptors))
				throw new InvalidOperationException ("Unable to parse Android SDK Add-ons list");

			return true;
		}

		/// <summary>
		/// A later call for the same type replaces the earlier value.
		/// </summary>
		void AddComponentData (Type componentType, object data)
		{
			if (componentType == null)
				throw new ArgumentNullException ("componentType");

			if (componentData == null)
				componentData = new Dictionary <Type, object> ();

			componentData [componentType] = data;
		}

		/// <summary>
		/// Returns false with default(T) when nothing is stored for the type. A stored value of
		/// another type makes the cast throw InvalidCastException.
		/// </summary>
		internal bool GetComponentData <T> (Type componentType, out T data)
		{
			data = default (T);
			if (componentData == null || !componentData.ContainsKey (componentType))
				return false;

			data = (T)componentData [componentType];
			return true;
		}

		/// <summary>
		/// Run this before any of the update, license, download or install methods, because they
		/// all rely on the descriptors and instances it builds. With fromScratch false, the
		/// existing descriptors are reused and earlier instances are kept, with new folders added.
		/// The method returns false only when a manifest download fails.
		/// </summary>
		public bool Discover (string mainSDKVersionString, List <string> sdkLocations = null, string ndkTargetDirectory = null, bool fromScratch = true)
		{
			mainSDKVersionString = mainSDKVersionString.SafeTrim ();
			if (String.IsNullOrEmpty (mainSDKVersionString))
				throw new ArgumentException ("Must not be null, empty or all whitespace", "mainSDKVersionString");

			ndkTargetDirectory = ndkTargetDirectory.SafeTrim ();
			if (!String.IsNullOrEmpty (ndkTargetDirectory))
				AddComponentData (typeof (AndroidComponentNDK), ndkTargetDirectory);

			// With extendZeroPart the parsed version gets zero parts filled in, so version
			// comparisons such as the one in DetectSdkComponents are not thrown off by missing
			// parts.
			Version mainSDKVersion = mainSDKVersionString.TryParseAsAndroidVersion (extendZeroPart: true);
			// Descriptors are reloaded when starting from scratch or on the first call; otherwise
			// the earlier manifest results are reused without any download.
			if (fromScratch || globalComponentDescriptors == null) {
				if (globalComponentDescriptors != null)
					globalComponentDescriptors.Clear ();
				if (!CreateDescriptors (ref globalComponentDescriptors))
					return false;
			}

			// Keyed by full path with the file-system comparer, so a folder listed several times,
			// possibly in different case, is detected only once.
			var sdkInstances = new Dictionary <string, AndroidSdkInstance> (filesystemComparer);
			if (!fromScratch && discoveredInstances != null)
				discoveredInstances.ForEach (delegate (AndroidSdkInstance instance) {
					if (instance == null || sdkInstances.ContainsKey (instance.Path))
						return;
					sdkInstances [instance.Path] = instance;
				});
			var allSdkPaths = new List <string> ();

			// Folder sources are checked in this order: paths known to the Android tools, then the
			// caller's locations, then platform defaults. Duplicates are removed below.
			if (AndroidTools.AndroidSdk.AllAndroidSdkPaths != null)
				allSdkPaths.AddRange (AndroidTools.AndroidSdk.AllAndroidSdkPaths);

			if (sdkLocations != null)
				allSdkPaths.AddRange (sdkLocations);

			AddDefaultSdkPaths (allSdkPaths);

			string defaultSdkPath = GetDefaultSdkPath ();
			foreach (string loc in allSdkPaths) {
				if (String.IsNullOrEmpty (loc))
					continue;

				// Normalises relative paths and trailing parts, so the dictionary lookup and the
				// IsDefault comparison work on the same absolute form.
				string fullPath = Path.GetFullPath (loc);
				if (sdkInstances.ContainsKey (fullPath))
					continue;

				var sdk = new AndroidSdkInstance () {
					Path = fullPath,
					IsDefault = String.Compare (fullPath, defaultSdkPath, filesystemComparison) == 0
				};

				// Creates and detects a fresh set of components from the global descriptors for
				// each new folder; folders already in the dictionary keep their earlier
				// components.
				DetectSdkComponents (sdk, mainSDKVersion);
				sdkInstances [fullPath] = sdk;
			}

			// Instances already listed are not added again; Contains uses the list's default
			// equality for AndroidSdkInstance.
			if (fromScratch)
				discoveredInstances = sdkInstances.Values.ToList ();
			else
				sdkInstances.Values.ToList ().ForEach (delegate (AndroidSdkInstance instance) {
					if (discoveredInstances.Contains (instance))
						return;
					discoveredInstances.Add (instance);
				});

			// A single discovered SDK is selected automatically, so callers don't have to pick
			// one.
			if (discoveredInstances.Count == 1)
				discoveredInstances [0].Selected = true;

			// The NDK component is removed from every instance, so per-instance installs never
			// handle it. The first one found becomes the installer-wide NDK, installed once
			// through InstallNDK.
			AndroidComponentNDK ndkComponent = null;
			foreach (AndroidSdkInstance di in discoveredInstances) {
				AndroidComponentNDK component = GetComponents <AndroidComponentNDK> (di, null, checkNeedsUpdate: false).FirstOrDefault ();
				if (component != null) {
					if (ndkComponent == null)
						ndkComponent = component;
					di.Components.Remove (component);
				}
			}
			if (ndkComponent != null) {
				NeedsNDKUpdate = ndkComponent.NeedsUpdate;
				if (NeedsNDKUpdate) // if it was installed and no updates are needed, we're OK.
					ndkInstance = ndkComponent;
			}
			
			return true;
		}

		/// <summary>
		/// Windows adds both the legacy local base path and the current one, each with AndroidSDK
		/// appended; Mac adds only the Library-based default. Other platforms add nothing here.
		/// </summary>
		void AddDefaultSdkPaths (List <string> sdkPaths)
		{
			switch (AndroidSDKContext.Instance.Platform) {
				case AndroidSDKPlatform.Mac:
					sdkPaths.Add (GetDefaultSdkPath ());
					break;

				case AndroidSDKPlatform.Windows:
					sdkPaths.Add (Path.GetFullPath (Path.Combine (AndroidUtilities.LegacyGetLocalBasePath (), "AndroidSDK")));
					sdkPaths.Add (GetDefaultSdkPath ());
					break;
			}
		}

		/// <summary>
		/// Throws on any platform other than Mac or Windows, so Discover and a null FindInstance
		/// call fail there.
		/// </summary>
		string GetDefaultSdkPath ()
		{
			switch (AndroidSDKContext.Instance.Platform) {
				case AndroidSDKPlatform.Mac:
					return macDefaultSdkTargetPath;

				case AndroidSDKPlatform.Windows:
					return Path.GetFullPath (Path.Combine (AndroidUtilities.GetLocalBasePath (), "AndroidSDK"));

				default:
					throw new InvalidOperationException ("Internal error: unsupported platform");
			}
		}

		/// <summary>
		/// Returns an empty string, and logs, both when no licenses were loaded and when the id is
		/// unknown; a null id throws.
		/// </summary>
		public string GetLicense (string licenseId)
		{
			if (licenseId == null)
				throw new ArgumentNullException ("licenseId");

			if (licenses == null) {
				Logger.Debug ("No Android SDK licenses loaded");
				return String.Empty;
			}

			string license;
			if (licenses.TryGetValue (licenseId, out license))
				return license;

			Logger.Warning ("License ID '{0}' not found", licenseId);
			return String.Empty;
		}

		/// <summary>
		/// Returns null when the set yields no components. Ids are compared case-insensitively, so
		/// each license text appears at most once.
		/// </summary>
		public List <string> GetLicenses (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			List <AndroidComponentBase> components = GetComponentsForSet (instance, installationSet);
			if (components == null || components.Count == 0)
				return null;

			var usedIds = new HashSet <string> (StringComparer.OrdinalIgnoreCase);
			var ret = new List <string> ();
			if (instance.NeedsMainSDKUpdate) {
				ret.Add (GetLicense (MainSDKLicenseID));
				usedIds.Add (MainSDKLicenseID);
			}

			ForEachOutdatedComponent (components, installationSet, delegate (AndroidComponentBase component) {
				if (!usedIds.Contains (component.UsesLicense)) {
					ret.Add (GetLicense (component.UsesLicense));
					usedIds.Add (component.UsesLicense);
				}
				return false;
			});

			if (ret.Count < 0)
				return null;

			return ret;
		}

		/// <summary>
		/// By default only components reporting NeedsUpdate are returned; checkNeedsUpdate false
		/// returns every component of type T, for example to find the NDK or the newest build
		/// tools.
		/// </summary>
		static IEnumerable <T> GetComponents <T> (AndroidSdkInstance instance, Func <T, bool> matches = null, bool checkNeedsUpdate = true) where T: AndroidComponentBase
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");
			return instance.Components.OfType <T> ().Where (c => (!checkNeedsUpdate || c.NeedsUpdate) && (matches == null || matches (c)));
		}

		/// <summary>
		/// The ABI must be equal and the tag must match exactly with case taken into account.
		/// </summary>
		static bool SystemImageMatchesSpec (AndroidComponentSystemImage c, SystemImageSpec spec)
		{
			return c.Abi == spec.ABI && String.Compare (c.TagId, spec.Tag, StringComparison.Ordinal) == 0;
		}

		/// <summary>
		/// Collects the components that an install of this set would touch. These are outdated
		/// tools, at most one build tool, outdated platform tools, outdated non-preview platforms
		/// and system images for the requested API levels, and then the add-ons that those
		/// components or present packages depend on. Add-ons are added without a NeedsUpdate
		/// filter.
		/// </summary>
		List <AndroidComponentBase> GetComponentsForSet (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");
			if (installationSet == null)
				throw new ArgumentNullException ("installationSet");

			var ret = new List <AndroidComponentBase> ();

			ret.AddRange (GetComponents <AndroidComponentTool> (instance));

			AndroidComponentBuildTool buildTool = null;
			if (installationSet.BuildToolVersion != null) {
				// The lookup sees every build tool, and finding none throws; a current one is then
				// dropped, as below. SingleOrDefault also throws if two build tools parse to the
				// requested version.
				buildTool = GetComponents <AndroidComponentBuildTool> (instance, null, false).SingleOrDefault (c => c.Revision.TryParseAsAndroidVersion (extendZeroPart: true) == installationSet.BuildToolVersion);
				if (buildTool == null)
					throw new InvalidOperationException (String.Format ("Build Tools v{0} not found in the Android SDK repository", installationSet.BuildToolVersion));
				if (!buildTool.NeedsUpdate)
					buildTool = null;
			} else {
				// Find the latest non-preview build tools
				buildTool = GetComponents <AndroidComponentBuildTool> (instance, null, false).Where (c => !c.IsPreview).OrderByDescending (c => c.Revision.TryParseAsAndroidVersion (extendZeroPart: true)).FirstOrDefault (c => c != null);
				// The newest non-preview build tool is chosen among all of them, installed or not.
				// For example, with 23.0.1 outdated and 24.0.0 current, 24.0.0 is picked and then
				// dropped, so no build tool is added.
				if (buildTool != null && !buildTool.NeedsUpdate)
					buildTool = null;
			}

			if (buildTool != null)
				ret.Add (buildTool);

			ret.AddRange (GetComponents <AndroidComponentPlatformTool> (instance));

			if (installationSet.Platforms != null && installationSet.Platforms.Count > 0) {
				// Maps each API level to its requested system image specs; level keys are
				// case-insensitive, and the first entry for a repeated level wins.
				var apis = new Dictionary <string, List <SystemImageSpec>> (StringComparer.OrdinalIgnoreCase);
				installationSet.Platforms.ForEach (delegate (InstallationSetPlatform c) {
					if (apis.ContainsKey (c.ApiLevel))
						return;
					apis [c.ApiLevel] = c.SystemImages ?? new List <SystemImageSpec> ();
				});

				// Preview platforms are never included here, even when their API level is
				// requested.
				ret.AddRange (GetComponents <AndroidComponentPlatform> (instance).Where (c => !c.IsPreview && apis.ContainsKey (c.ApiLevel)).Select (c => c));
				// A system image is included only when its API level was requested and one of that
				// level's specs matches its ABI and tag; a level with no specs contributes no
				// images.
				ret.AddRange (GetComponents <AndroidComponentSystemImage> (instance).Where (c => apis.ContainsKey (c.ApiLevel) && apis [c.ApiLevel].Any (abiSpec => SystemImageMatchesSpec (c, abiSpec))).Select (c => c));
			}

			// Add-on dependencies are followed from components already on disk and from components
			// just chosen for this set.
			IEnumerable <AndroidComponentBase> packages = instance.Components.Where (c => (c.AddonsInfo?.Count > 0) && (c.Present || ret.Contains (c)));
			var addons = new List <AndroidComponentBase> ();
			foreach (AndroidComponentBase package in packages) {
				AddAddons (package.AddonsInfo, addons, instance);
			}

			ret.AddRange (addons);

			return ret;
		}

		/// <summary>
		/// Runs AddAddon for each dependency; a null or empty list does nothing.
		/// </summary>
		void AddAddons (List <AndroidAddonDependencyInfo> addonDeps, List <AndroidComponentBase> components, AndroidSdkInstance instance = null)
		{
			if (addonDeps == null || addonDeps.Count == 0)
				return;

			foreach (AndroidAddonDependencyInfo adi in addonDeps) {
				AddAddon (adi, components, instance);
			}
		}

		void AddAddon (AndroidAddonDependencyInfo adi, List <AndroidComponentBase> components, AndroidSdkInstance instance)
		{
			if (adi == null)
				return;

			AndroidComponentAddon addon;
			// An add-on component already detected in the instance is preferred, so its detected
			// state is reused instead of a new component being created.
			if ((instance?.Components?.Count ?? 0) > 0) {
				addon = instance.Components.OfType <AndroidComponentAddon> ().FirstOrDefault (a => AddonMatches (adi, a));
				if (addon != null) {
					StoreAddon (addon, components);
					return;
				}
			}

			// With no descriptors loaded there is nothing to create the add-on from, so the
			// dependency is skipped without error.
			if ((globalComponentDescriptors?.Count ?? 0) == 0) {
				return;
			}

			AndroidAddonDescriptor desc = globalComponentDescriptors.OfType <AndroidAddonDescriptor> ().FirstOrDefault (d => AddonMatches (adi, d));
			if (desc == null)
				return;

			// The descriptor's own base URL is used, since add-on archives live beside the
			// manifest they came from and not under BaseRepositoryURL.
			addon = desc.CreateComponent (desc.BaseURL?.ToString (), this) as AndroidComponentAddon;
			if (addon == null)
				throw new InvalidOperationException (String.Format ("Unable to create component from Android AddOn descriptor [Vendor = {0} ({1}); Name = {2} ({3})]", desc.VendorDisplay, desc.VendorId, desc.NameDisplay, desc.NameId));

			StoreAddon (addon, components);
		}

		/// <summary>
		/// Ignores duplicates, so an add-on required by several packages is listed once.
		/// </summary>
		void StoreAddon (AndroidComponentAddon addon, List <AndroidComponentBase> components)
		{
			if (addon == null || components == null || components.Contains (addon))
				return;

			components.Add (addon);
		}

		static bool AddonMatches (AndroidAddonDependencyInfo adi, AndroidComponentAddon addon)
		{
			return AddonMatches (adi, addon.ApiLevel, addon.NameDisplay, addon.NameId, addon.VendorDisplay, addon.VendorId);
		}

		static bool AddonMatches (AndroidAddonDependencyInfo adi, AndroidAddonDescriptor addonDesc)
		{
			return AddonMatches (adi, addonDesc.ApiLevel, addonDesc.NameDisplay, addonDesc.NameId, addonDesc.VendorDisplay, addonDesc.VendorId);
		}

		/// <summary>
		/// All five fields must match exactly, with ordinal case-sensitive comparison; a single
		/// differing field, such as the display name, means no match.
		/// </summary>
		static bool AddonMatches (AndroidAddonDependencyInfo adi, string apiLevel, string nameDisplay, string nameId, string vendorDisplay, string vendorId)
		{
			return
				String.Compare (adi.ApiLevel, apiLevel, StringComparison.Ordinal) == 0 &&
				String.Compare (adi.NameDisplay, nameDisplay, StringComparison.Ordinal) == 0 &&
				String.Compare (adi.NameId, nameId, StringComparison.Ordinal) == 0 &&
				String.Compare (adi.VendorDisplay, vendorDisplay, StringComparison.Ordinal) == 0 &&
				String.Compare (adi.VendorId, vendorId, StringComparison.Ordinal) == 0;
		}

		static bool AddonMatches (AndroidComponentAddon addon, string apiLevel, string nameDisplay, string nameId, string vendorDisplay, string vendorId)
		{
			return
				String.Compare (addon.ApiLevel, apiLevel, StringComparison.Ordinal) == 0 &&
				String.Compare (addon.NameDisplay, nameDisplay, StringComparison.Ordinal) == 0 &&
				String.Compare (addon.NameId, nameId, StringComparison.Ordinal) == 0 &&
				String.Compare (addon.VendorDisplay, vendorDisplay, StringComparison.Ordinal) == 0 &&
				String.Compare (addon.VendorId, vendorId, StringComparison.Ordinal) == 0;
		}

		/// <summary>
		/// True only for an outdated platform whose API level appears in the set, compared
		/// case-insensitively; a set without platforms yields false.
		/// </summary>
		static bool PlatformNeedsUpdate (AndroidComponentPlatform component, InstallationSet installationSet)
		{
			if (component == null || !component.NeedsUpdate || installationSet.Platforms == null)
				return false;

			return installationSet.Platforms.Any (c => String.Compare (c.ApiLevel, component.ApiLevel, StringComparison.OrdinalIgnoreCase) == 0);
		}

		/// <summary>
		/// Requires an outdated image whose API level is requested and which matches one of that
		/// level's specs by ABI and tag.
		/// </summary>
		static bool SystemImageNeedsUpdate (AndroidComponentSystemImage component, InstallationSet installationSet)
		{
			if (component == null || !component.NeedsUpdate || installationSet.Platforms == null)
				return false;

			return installationSet.Platforms.Select (c => String.Compare (c.ApiLevel, component.ApiLevel, StringComparison.OrdinalIgnoreCase) == 0 && c.SystemImages != null && c.SystemImages.Any (si => SystemImageMatchesSpec (component, si))).Any (c => c);
		}

		/// <summary>
		/// The set is not consulted; any outdated add-on counts.
		/// </summary>
		static bool AddonNeedsUpdate (AndroidComponentAddon addon, InstallationSet set)
		{
			return addon != null && addon.NeedsUpdate;
		}

		public void ForEachOutdatedComponent (AndroidSdkInstance instance, InstallationSet installationSet, Func <AndroidComponentBase, bool> func)
		{
			ForEachOutdatedComponent (GetComponentsForSet (instance, installationSet), installationSet, func);
		}

		/// <summary>
		/// Visits components in list order and calls func for each one that needs an update and is
		/// either essential or a requested platform, system image or add-on. Returning true from
		/// func stops the walk.
		/// </summary>
		static void ForEachOutdatedComponent (List <AndroidComponentBase> components, InstallationSet installationSet, Func <AndroidComponentBase, bool> func)
		{
			if (components == null || components.Count == 0)
				return;

			if (func == null)
				throw new ArgumentNullException ("func");

			foreach (AndroidComponentBase component in components) {
				if (component == null)
					continue;
				// Non-essential components other than requested platforms, system images and
				// add-ons are skipped, even when they report NeedsUpdate.
				if (!component.IsEssential && !PlatformNeedsUpdate (component as AndroidComponentPlatform, installationSet) && !SystemImageNeedsUpdate (component as AndroidComponentSystemImage, installationSet) && !AddonNeedsUpdate (component as AndroidComponentAddon, installationSet))
					continue;
				if (component.NeedsUpdate && func (component))
					break;
			}
		}

		/// <summary>
		/// The NDK flag is installer-wide, so any instance reports it needs an update while the NDK
		/// does.
		/// </summary>
		public bool InstanceNeedsUpdate (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			var needsUpdate = false;
			List <AndroidComponentBase> components = GetComponentsForSet (instance, installationSet);
			if (instance.NeedsMainSDKUpdate || components == null || components.Count == 0)
				return instance.NeedsMainSDKUpdate || NeedsNDKUpdate;

			// The callback returns true, so the walk stops at the first outdated component.
			ForEachOutdatedComponent (components, installationSet, component => needsUpdate = true);

			return needsUpdate || NeedsNDKUpdate;
		}

		/// <summary>
		/// Returns true as soon as an outdated component of type T is visited, because the
		/// callback's true result ends the walk; otherwise the flag ends false.
		/// </summary>
		bool HasAnyUpdatesOf <T> (AndroidSdkInstance instance, InstallationSet installationSet) where T: AndroidComponentBase
		{
			var hasUpdates = false;
			List <AndroidComponentBase> components = GetComponentsForSet (instance, installationSet);
			if (components == null || components.Count == 0)
				return false;

			ForEachOutdatedComponent (components, installationSet, component => hasUpdates = component is T);

			return hasUpdates;
		}

		/// <summary>
		/// This and the similar methods below differ only in the component type passed to
		/// HasAnyUpdatesOf.
		/// </summary>
		public bool HasDocUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf <AndroidComponentDoc> (instance, installationSet);
		}

		public bool HasSampleUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf <AndroidComponentSamples> (instance, installationSet);
		}

		public bool HasPlatformUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf <AndroidComponentPlatform> (instance, installationSet);
		}

		public bool HasPlatformToolUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf <AndroidComponentPlatformTool> (instance, installationSet);
		}

		public bool HasBuildToolUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf <AndroidComponentBuildTool> (instance, installationSet);
		}

		public bool HasToolUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf <AndroidComponentTool> (instance, installationSet);
		}

		public bool HasAddonUpdates (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			return HasAnyUpdatesOf <AndroidComponentAddon> (instance, installationSet);
		}

		/// <summary>
		/// Used when building downloads from descriptors rather than from detected components.
		/// Platforms match by API level, and system images by API level and ABI only, not by tag.
		/// Essential descriptors are always included.
		/// </summary>
		static bool DescriptorInSet (AndroidComponentDescriptorBase desc, InstallationSet installationSet)
		{
			if (desc == null)
				return false;

			var pdesc = desc as AndroidPlatformDescriptor;
			if (pdesc != null && installationSet.Platforms != null && installationSet.Platforms.Any (c => String.Compare (c.ApiLevel, pdesc.ApiLevel, StringComparison.OrdinalIgnoreCase) == 0))
				return true;

			var sdesc = desc as AndroidSystemImageDescriptor;
			if (sdesc != null && installationSet.Platforms != null && installationSet.Platforms.Select (c => String.Compare (c.ApiLevel, sdesc.ApiLevel, StringComparison.OrdinalIgnoreCase) == 0 && c.SystemImages != null && c.SystemImages.Any (si => si.ABI == AndroidUtilities.StringToAbi (sdesc.Abi))).Any (c => c))
				return true;

			if (desc.IsEssential)
				return true;

			return false;
		}

		/// <summary>
		/// Id and Name both use the component Name, which InstallComponent later uses to find the
		/// downloaded archive.
		/// </summary>
		static AndroidDownloadItem CreateDownloadItem (AndroidComponentBase component)
		{
			var di = new AndroidDownloadItem {
				Description = component.Description,
				Name = component.Name,
				Id = component.Name,
				Url = component.FullArchiveURL,
				Component = component
			};

			Logger.Debug ("Android SDK component '{0}' download URL: {1}", di.Name, di.Url);

			return di;
		}

		/// <summary>
		/// The fixed name must match the lookup in InstallEssentials for the archive to be found at
		/// install time.
		/// </summary>
		static AndroidDownloadItem CreateMainSdkDownloadItem (InstallationSet installationSet)
		{
			Logger.Debug ("Main Android SDK download URL: {0}", installationSet.MainSdkUrl);
			return new AndroidDownloadItem {
				Description = "Main Android SDK Archive",
				Name = COMPONENT_MAIN_SDK_NAME,
				Id = COMPONENT_MAIN_SDK_NAME,
				Url = installationSet.MainSdkUrl
			};
		}

		/// <summary>
		/// Throws unless Discover stored an outdated NDK; callers check ndkInstance and
		/// NeedsNDKUpdate first.
		/// </summary>
		AndroidDownloadItem CreateNdkDownloadItem ()
		{
			if (ndkInstance == null)
				throw new InvalidOperationException ("NDK instance is not defined");

			Logger.Debug ("Android NDK download URL: {0}", ndkInstance.FullArchiveURL);
			return new AndroidDownloadItem {
				Description = "Android NDK Installer",
				Name = COMPONENT_NDK_NAME,
				Id = COMPONENT_NDK_NAME,
				Url = ndkInstance.FullArchiveURL
			};
		}

		/// <summary>
		/// Builds downloads for a fresh SDK from descriptors, without checking what any folder
		/// already has. The list is read-only, with the main SDK archive first, then components in
		/// descriptor order, then the NDK.
		/// </summary>
		public IList <AndroidDownloadItem> GetDownloadItems (InstallationSet installationSet)
		{
			var components = new List <AndroidComponentBase> ();
			foreach (AndroidComponentDescriptorBase desc in globalComponentDescriptors) {
				if (!DescriptorInSet (desc, installationSet))
					continue;

				// Components are created with BaseRepositoryURL here; descriptors that carry their
				// own base URL, such as system-image ones, may resolve archives elsewhere.
				components.Add (desc.CreateComponent (BaseRepositoryURL, this));
			}

			var ret = new List <AndroidDownloadItem> ();
			if (installationSet.MainSdkUrl != null)
				ret.Add (CreateMainSdkDownloadItem (installationSet));

			ret.AddRange (components.Select (c => CreateDownloadItem (c)));

			if (ndkInstance != null && NeedsNDKUpdate)
				ret.Add (CreateNdkDownloadItem ());

			return ret.AsReadOnly ();
		}

		/// <summary>
		/// Per-instance variant: the main SDK is listed only if this instance needs it, and
		/// components come from GetComponentsForSet.
		/// </summary>
		public IList <AndroidDownloadItem> GetDownloadItems (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			List <AndroidComponentBase> components = GetComponentsForSet (instance, installationSet);
			var ret = new List <AndroidDownloadItem> ();

			if (installationSet.MainSdkUrl != null && instance.NeedsMainSDKUpdate)
				ret.Add (CreateMainSdkDownloadItem (installationSet));

			if (components != null && components.Count > 0)
				ret.AddRange (components.Select (c => CreateDownloadItem (c)));

			if (ndkInstance != null && NeedsNDKUpdate)
				ret.Add (CreateNdkDownloadItem ());

			return ret.AsReadOnly ();
		}

		/// <summary>
		/// With no arguments the format is used as is, so braces in a plain message are not parsed
		/// by String.Format.
		/// </summary>
		void OnInstallationProgress (string format, params object [] args)
		{
			if (InstallationProgress == null)
				return;

			string message;
			if (format == null)
				message = String.Empty;
			else if (args == null || args.Length == 0)
				message = format;
			else
				message = String.Format (format, args);

			InstallationProgress (this, new InstallationProgressEventArgs {
				Message = message
			});
		}

		/// <summary>
		/// Installs in a fixed order: essentials, including the main SDK, then each requested
		/// platform followed by its system images, then outdated add-ons, and finally the NDK.
		/// Components already marked as installed are skipped, so repeated steps do nothing.
		/// </summary>
		public void Install (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");
			if (installationSet == null)
				throw new ArgumentNullException ("installationSet");

			List <AndroidComponentBase> components = GetComponentsForSet (instance, installationSet);
			if (components != null && components.Count > 0) {
				InstallEssentials (components, instance, installationSet);
				if (installationSet.Platforms != null && installationSet.Platforms.Count > 0) {
					foreach (InstallationSetPlatform platform in installationSet.Platforms) {
						InstallPlatformAPI (components, instance, platform.ApiLevel);
						if (platform.SystemImages != null) {
							foreach (SystemImageSpec sis in platform.SystemImages) {
								InstallSystemImage (components, instance, platform.ApiLevel, sis);
							}
						}
					}
				}

				// Only outdated add-ons are installed, each once, in the order they appear in the
				// set.
				var addons = new List <AndroidComponentAddon> ();
				foreach (AndroidComponentAddon addon in components.OfType <AndroidComponentAddon> ()) {
					if (addon == null || !addon.NeedsUpdate)
						continue;
					if (addons.Contains (addon))
						continue;
					addons.Add (addon);
				}
				InstallComponents (addons, instance);
			}

			// The NDK step runs even when the instance has no other components to install.
			if (ndkInstance == null || !NeedsNDKUpdate)
				return;

			InstallNDK ();
		}

		public void InstallEssentials (AndroidSdkInstance instance, InstallationSet installationSet)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");
			if (installationSet == null)
				throw new ArgumentNullException ("installationSet");

			InstallEssentials (GetComponentsForSet (instance, installationSet).ToList (), instance, installationSet);
		}

		/// <summary>
		/// The main SDK goes first, because essential components are unpacked into the SDK folder
		/// it provides.
		/// </summary>
		void InstallEssentials (List <AndroidComponentBase> components, AndroidSdkInstance instance, InstallationSet installationSet)
		{
			if (components == null || components.Count == 0)
				return;

			// Main SDK is always essential
			if (instance.NeedsMainSDKUpdate) {
				// The archive is looked up by the same name CreateMainSdkDownloadItem gave the
				// download.
				string mainSdkArchivePath = CommonUtilities.Helpers.GetPathForNamedDownload (COMPONENT_MAIN_SDK_NAME).SafeTrim ();
				if (String.IsNullOrEmpty (mainSdkArchivePath))
					throw new InvalidOperationException ("Main Android SDK component installation requested but archive not found.");

				InstallMainSdk (mainSdkArchivePath, instance.Path);
			}

			InstallComponents (components.Where (c => c.IsEssential).ToList (), instance, "Installing essential components");
		}

		/// <summary>
		/// Public entry: the API level is trimmed and required, and only outdated platforms of the
		/// instance are considered.
		/// </summary>
		public void InstallPlatformAPI (AndroidSdkInstance instance, string apiLevel)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");

			apiLevel = apiLevel.SafeTrim ();
			if (String.IsNullOrEmpty (apiLevel))
				throw new ArgumentException ("must not be null, empty or all white space", "apiLevel");

			InstallPlatformAPI (GetComponents <AndroidComponentPlatform> (instance).ToList <AndroidComponentBase> (), instance, apiLevel);
		}

		/// <summary>
		/// API levels are compared ordinally here, while set membership elsewhere ignores case, so
		/// "L" and "l" match in GetComponentsForSet but not here.
		/// </summary>
		void InstallPlatformAPI (List <AndroidComponentBase> components, AndroidSdkInstance instance, string apiLevel)
		{
			if (components == null || components.Count == 0)
				return;

			InstallComponents (components.OfType <AndroidComponentPlatform> ().Where (c => String.Compare (apiLevel, c.ApiLevel, StringComparison.Ordinal) == 0).ToList (), instance);
		}

		/// <summary>
		/// Outdated images are first filtered by ABI and tag here, then by API level in the private
		/// overload.
		/// </summary>
		public void InstallSystemImage (AndroidSdkInstance instance, string apiLevel, SystemImageSpec sis)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");

			apiLevel = apiLevel.SafeTrim ();
			if (String.IsNullOrEmpty (apiLevel))
				throw new ArgumentException ("must not be null, empty or all white space", "apiLevel");

			InstallSystemImage (GetComponents <AndroidComponentSystemImage> (instance).Where (c => SystemImageMatchesSpec (c, sis)).ToList <AndroidComponentBase> (), instance, apiLevel, sis);
		}

		void InstallSystemImage (List <AndroidComponentBase> components, AndroidSdkInstance instance, string apiLevel, SystemImageSpec sis)
		{
			if (components == null || components.Count == 0)
				return;

			List <AndroidComponentSystemImage> sysImages = components.OfType <AndroidComponentSystemImage> ().Where (c => String.Compare (apiLevel, c.ApiLevel, StringComparison.Ordinal) == 0).ToList ();
			InstallComponents (sysImages, instance);
		}

		/// <summary>
		/// Each identity field is trimmed and required; the add-on is then chosen among the
		/// instance's outdated add-ons by an exact match on all five fields.
		/// </summary>
		public void InstallAddon (AndroidSdkInstance instance, string apiLevel, string nameId, string nameDisplay, string vendorId, string vendorDisplay)
		{
			if (instance == null)
				throw new ArgumentNullException ("instance");
			apiLevel = apiLevel?.Trim ();
			if (String.IsNullOrEmpty (apiLevel))
				throw new ArgumentException ("Must contain a valid API level", "apiLevel");
			nameId = nameId?.Trim ();
			if (String.IsNullOrEmpty (nameId))
				throw new ArgumentException ("Must contain a valid addon name ID", "nameId");
			nameDisplay = nameDisplay?.Trim ();
			if (String.IsNullOrEmpty (nameDisplay))
				throw new ArgumentException ("Must contain a valid addon name", "nameDisplay");
			vendorId = vendorId?.Trim ();
			if (String.IsNullOrEmpty (vendorId))
				throw new ArgumentException ("Must contain a valid addon vendor ID", "vendorId");
			vendorDisplay = vendorDisplay?.Trim ();
			if (String.IsNullOrEmpty (vendorDisplay))
				throw new ArgumentException ("Must contain a valid addon vendor name", "vendorDisplay");

			InstallAddon (GetComponents <AndroidComponentAddon> (instance).ToList <AndroidComponentBase> (), instance, apiLevel, nameId, nameDisplay, vendorId, vendorDisplay);
		}

		void InstallAddon (List <AndroidComponentBase> components, AndroidSdkInstance instance, string apiLevel, string nameId, string nameDisplay, string vendorId, string vendorDisplay)
		{
			if (components == null || components.Count == 0)
				return;

			List <AndroidComponentAddon> addons = components.OfType <AndroidComponentAddon> ().Where (c => AddonMatches (c, apiLevel, nameDisplay, nameId, vendorDisplay, vendorId)).ToList ();
			InstallComponents (addons, instance);
		}

		/// <summary>
		/// The optional progress message is raised once before the batch, and each component also
		/// reports its own progress.
		/// </summary>
		void InstallComponents <T> (List <T> components, AndroidSdkInstance instance, string progressMessageFormat = null, params object [] args) where T: AndroidComponentBase
		{
			if (components == null || components.Count == 0)
				return;

			if (!String.IsNullOrEmpty (progressMessageFormat))
				OnInstallationProgress (progressMessageFormat, args);

			foreach (T component in components) {
				InstallComponent (component, instance);
			}
		}

		void InstallComponent (AndroidComponentBase component, AndroidSdkInstance instance)
		{
			// Already-installed components return at once, so the overlapping calls in Install
			// don't unpack an archive twice.
			if (component == null || component.InstallationCompleted)
				return;

			// The download must have been stored under the component's Name; a missing path or a
			// missing file throws before any progress is raised.
			string archivePath = CommonUtilities.Helpers.GetPathForNamedDownload (component.Name).SafeTrim ();
			if (String.IsNullOrEmpty (archivePath))
				throw new InvalidOperationException (String.Format ("Android SDK component '{0}' wasn't downloaded properly, no matching archive path found", component.Name));

			if (!File.Exists (archivePath))
				throw new InvalidOperationException (String.Format ("Android SDK component '{0}' archive {1} does not exist", component.Name, archivePath));

			OnInstallationProgress ("Installing {0}", component.Description);
			try {
				Logger.Info ("Installing component: {0} (\"{1}\")", component.Name, component.Description);
				component.Install (archivePath, instance.Path);
				// Set only after Install returns, so a failed component stays pending and is tried
				// again on the next call.
				component.InstallationCompleted = true;
			} catch (Exception ex) {
				Logger.Exception (String.Format ("Installation of Android SDK component '{0}' failed with exception.", component.Name), ex);
				// Non-critical components log and continue; any other failure is rethrown and
				// stops the remaining installs.
				if (component.IgnoreFailure)
					Logger.Info ("Ignoring exception for component '{0}' - it is not critical to development.", component.Name);
				else
					throw;
			}
		}

		/// <summary>
		/// Does nothing unless Discover found an outdated NDK. The archive must be stored under the
		/// fixed NDK name.
		/// </summary>
		public void InstallNDK ()
		{
			if (!NeedsNDKUpdate || ndkInstance == null)
				return; // already uptodate

			string ndkArchivePath = CommonUtilities.Helpers.GetPathForNamedDownload (COMPONENT_NDK_NAME).SafeTrim ();
			if (String.IsNullOrEmpty (ndkArchivePath))
				throw new InvalidOperationException (String.Format ("Android NDK wasn't downloaded properly, no matching archive path found"));

			if (!File.Exists (ndkArchivePath))
				throw new InvalidOperationException (String.Format ("Android NDK archive {0} does not exist", ndkArchivePath));

			Logger.Info ("Instaling Android NDK r{0}{1}", ndkInstance.Version, ndkInstance.VersionTag);
			try {
				OnInstallationProgress ("Installing Android NDK (please be patient)");
				// No SDK path is given, so the NDK component chooses its destination itself,
				// presumably from the target directory stored through AddComponentData.
				ndkInstance.Install (ndkArchivePath, null);
			} catch (Exception ex) {
				Logger.Exception ("Installation of Android NDK failed with exception.", ex);
				if (ndkInstance.IgnoreFailure)
					Logger.Info ("Ignoring exception for Android NDK - it is not critical to development.");
				else
					throw;
			}
		}

		/// <summary>
		/// The extension chooses the method: on Windows, ".exe" runs the official installer and
		/// returns once the registry reports an existing folder, and throws when it reports none.
		/// ".zip" on any platform is unpacked into the destination. For example, ".exe" on Mac
		/// reaches the final branch and throws.
		/// </summary>
		void InstallMainSdk (string archivePath, string destinationPath)
		{
			string winTempPath = destinationPath;
			string ext = Path.GetExtension (archivePath);
			if (AndroidSDKContext.Instance.Platform == AndroidSDKPlatform.Windows && String.Compare (ext, ".exe", StringComparison.OrdinalIgnoreCase) == 0) {
				winTempPath = InstallMainSdkFromExe (archivePath, destinationPath);
				if (!String.IsNullOrEmpty (winTempPath)) {
					Logger.Info ("Official Android SDK has been installed to {0}.", winTempPath);
					return;
				}
				throw new InvalidOperationException ("Official Android SDK installer left no installation folder");
			} else if (String.Compare (ext, ".zip", StringComparison.OrdinalIgnoreCase) == 0) {
				InstallMainSdkFromZip (archivePath, destinationPath);
				return;
			} else
				throw new InvalidOperationException ("Unknown archive type for main Android SDK");
		}

		static void InstallMainSdkFromZip (string archivePath, string destinationPath)
		{
			// leaveTopDirectory keeps the archive's top folder; the install fails by throwing when
			// InstallArchive returns false.
			if (!AndroidUtilities.InstallArchive (COMPONENT_MAIN_SDK_NAME, archivePath, leaveTopDirectory: true, destinationRelativePath: destinationPath))
				throw new InvalidOperationException ("Android SDK main archive installation failed");
		}

		/// <summary>
		/// Runs the self-extracting installer with "/S" for a silent install, then reads the
		/// install folder from the registry value. It returns that folder only if it exists, and
		/// null otherwise.
		/// </summary>
		string InstallMainSdkFromExe (string sfxPath, string destinationPath, bool needsAdminRights = true)
		{
			const string RegistryKey = @"SOFTWARE\Android SDK Tools";
			const string RegistryValue = "Path";

			Logger.Info ("Installing main Android SDK using the official installer.");

			try {
				// Self-extractable exe
				var start = new ProcessStartInfo {
					FileName = CommonUtilities.GetShortPath (sfxPath),
					Arguments = "/S",
					CreateNoWindow = true,
					UseShellExecute = true
				};
				// The runas verb asks Windows to elevate, which works only because UseShellExecute
				// is true.
				if (needsAdminRights)
					start.Verb = "runas";

				OnInstallationProgress ("Running Android SDK self-executable installer, it may take a minute");
				var process = Process.Start (start);
				// Blocks until the installer exits. A non-zero exit code throws, and the catch
				// below wraps every failure, including that one, in a new
				// InvalidOperationException.
				process.WaitForExit ();
				if (process.ExitCode != 0) {
					Logger.Error ("Android SDK sfx installation exited with error code: {0}", process.ExitCode);
					throw new InvalidOperationException ("Android SDK installation failed. See the log file for more information.");
				}
			} catch (Exception ex) {
				throw new InvalidOperationException ("Android SDK installation failed. See the log file for more information.", ex);
			}

			// The true argument is passed to the helpers' registry lookup; a missing or blank
			// value leads to a null result.
			string destPath = CommonUtilities.Helpers.GetRegistryKeyValue (RegistryKey, RegistryValue, true)?.SafeTrim ();
			if (!String.IsNullOrEmpty (destPath) && Directory.Exists (destPath))
				return destPath;

			return null;
		}

		/// <summary>
		/// Creates one component per global descriptor and lets each detect itself in the folder.
		/// It then reads the tools revision and checks that the platform's core tool files are
		/// present. The resulting Version, VersionString and NeedsMainSDKUpdate are stored on the
		/// instance.
		/// </summary>
		void DetectSdkComponents (AndroidSdkInstance sdkInstance, Version mainSdkVersion)
		{
			if (String.IsNullOrEmpty (sdkInstance.Path))
				throw new InvalidOperationException ("Internal error: Android SDK instance without associated path");

			Logger.Debug ("Detecting Android SDK in '{0}'", sdkInstance.Path);

			var components = new List <AndroidComponentBase> ();
			// Components are rebuilt from the descriptors, so DetectSdkComponents must run after
			// the descriptors are loaded.
			foreach (AndroidComponentDescriptorBase desc in globalComponentDescriptors) {
				AndroidComponentBase component = desc.CreateComponent (BaseRepositoryURL, this);
				component.PerformDetection (sdkInstance.Path);
				components.Add (component);
			}
			sdkInstance.Components = components;

			var toolsSourceProps = Path.Combine (sdkInstance.Path, "tools", "source.properties");
			JavaProperties properties = AndroidUtilities.ReadAndroidProperties (toolsSourceProps);
			string revString;
			Version version;
			// Without a readable Pkg.Revision the folder is treated as revision r0 and marked for
			// a main SDK update, and the file check is skipped.
			if (!properties.GetPkgRevision (out revString, out version)) {
				sdkInstance.Version = new Version (0, 0, 0, 0);
				sdkInstance.VersionString = "r0";
				sdkInstance.NeedsMainSDKUpdate = true;
				Logger.Info ("Could not retrieve Pkg.Revision from {0}, r0 assumed", toolsSourceProps);
				return;
			}

			sdkInstance.VersionString = "r" + revString;
			sdkInstance.Version = version;
			sdkInstance.NeedsMainSDKUpdate = version < mainSdkVersion;

			// Do we have all the operating system specific files?
			List <string> filesToCheck;
			// File names differ by platform: Windows checks the .bat and .exe tools, and Linux and
			// Mac the bare names. Any other platform throws.
			switch (AndroidSDKContext.Instance.Platform) {
				case AndroidSDKPlatform.Linux:
				case AndroidSDKPlatform.Mac:
					filesToCheck = new List <string> {
						Path.Combine ("tools", "android"),
						Path.Combine ("tools", "mksdcard"),
						Path.Combine ("tools", "emulator")
					};
					break;

				case AndroidSDKPlatform.Windows:
					filesToCheck = new List <string> {
						Path.Combine ("tools", "android.bat"),
						Path.Combine ("tools", "mksdcard.exe"),
						Path.Combine ("tools", "emulator.exe")
					};
					break;

				default:
					throw new InvalidOperationException ("Unsupported platform");
			}

			double percent;
			// The result depends on both the flag and the percentage; for example, a 2-of-3 result
			// such as 66.7 percent marks the SDK for a main update.
			bool allFilesExist = AndroidUtilities.CheckWhetherFilesExist (sdkInstance.Path, "Android SDK Core", filesToCheck, out percent);
			if (!allFilesExist || percent < 100.0) {
				if (allFilesExist)
					Logger.Info ("'Android SDK Core' has less than 100% of its files on disk. Update is necessary.");
				// Mark the SDK as requiring update
				sdkInstance.NeedsMainSDKUpdate = true;
			}
		}

		/// <summary>
		/// Strips a leading BOM and parses the text with XmlResolver set to null. When asked, it
		/// registers each root attribute as a namespace under the part after the colon, so
		/// xmlns:sdk becomes prefix sdk and queries such as sdk:license resolve.
		/// </summary>
		static XmlDocument LoadXML (string xml, string documentName, bool initializeNamespace, out XmlNamespaceManager nsmgr)
		{
			// Removes a decoded BOM so the parser sees the XML declaration first.
			if (xml.StartsWith (utf8BOM, StringComparison.Ordinal))
				xml = xml.Remove (0, utf8BOM.Length);

			var doc = new XmlDocument ();
			// With no resolver, external DTDs and entities referenced by the manifest are not
			// fetched.
			doc.XmlResolver = null;
			doc.LoadXml (xml);

			nsmgr = new XmlNamespaceManager (doc.NameTable);
			if (initializeNamespace) {
				XmlElement root = doc.DocumentElement;
				if (root.Attributes != null) {
					foreach (XmlAttribute attr in root.Attributes) {
						if (attr == null || String.IsNullOrEmpty (attr.Name))
							continue;
						string ns = GetXMLNamespaceName (attr.Name);
						if (String.IsNullOrEmpty (ns))
							continue;
						Logger.Debug ("Adding {0} XML namespace '{1}' == '{2}'", documentName, ns, attr.Value);
						nsmgr.AddNamespace (ns, attr.Value);
					}
				}
			}

			return doc;
		}

		/// <summary>
		/// Keeps everything up to and including the last slash, so a manifest URL ending in
		/// /sys-img/list.xml gives a base ending in /sys-img/; relative archive names are resolved
		/// against it.
		/// </summary>
		static Uri GetBaseURL (Uri fullURL)
		{
			string url = fullURL.ToString ();
			int lastIdx = url.LastIndexOf ('/');
			if (lastIdx >= 0)
				return new Uri (url.Substring (0, lastIdx + 1), UriKind.Absolute);

			return fullURL;
		}

		/// <summary>
		/// Reads each sys-img-site entry and downloads its manifest. Entries without a URL or with
		/// a malformed one are skipped with a warning, while a failed download or parse stops and
		/// returns false. Relative site URLs are resolved against the repository base.
		/// </summary>
		bool ParseAddonsList (string addonsList, Uri baseURL, ref List <AndroidComponentDescriptorBase> componentDescriptors)
		{
			if (String.IsNullOrEmpty (addonsList)) {
				Logger.Error ("Empty Android add-ons list");
				return false;
			}

			XmlNamespaceManager nsmgr;
			XmlDocument doc = LoadXML (addonsList, "Android add-ons list", true, out nsmgr);

			// An add-ons list without any sys-img-site entries counts as a failure.
			XmlNodeList siteUrls = doc.DocumentElement.SelectNodes ("./sdk:sys-img-site", nsmgr);
			if (siteUrls == null || siteUrls.Count == 0) {
				Logger.Error ("No system image sites defined in add-ons list");
				return false;
			}

			foreach (XmlNode node in siteUrls) {
				var element = node as XmlElement;
				if (element == null)
					continue;

				string name = element.GetChildValue ("sdk:name").SafeTrim ();
				if (String.IsNullOrEmpty (name))
					name = "unnamed";

				string url = element.GetChildValue ("sdk:url").SafeTrim ();
				if (String.IsNullOrEmpty (url)) {
					Logger.Warning ("Add-on '{0}' has no associated URL", name);
					continue;
				}

				Uri repoUrl;
				if (!Uri.TryCreate (url, UriKind.RelativeOrAbsolute, out repoUrl)) {
					Logger.Warning ("Android SDK Add-On URL '{0}' has invalid format and will be ignored", url);
					continue;
				}

				if (!repoUrl.IsAbsoluteUri)
					repoUrl = new Uri (baseURL, repoUrl);
				string manifest;
				if (!CommonUtilities.Helpers.DownloadToString (repoUrl, out manifest))
					return false;

				Logger.Debug ("Parsing the '{0}' manifest", name);
				// Each site manifest's own folder becomes the base URL for its descriptors, so
				// image archives resolve next to that manifest.
				if (!ParseGoogleSystemImageManifest (manifest, GetBaseURL (repoUrl), ref componentDescriptors)) {
					Logger.Error ("Unable to parse system image manifest");
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Parses a manifest, loads its licenses and appends one descriptor per child element that
		/// CreateDescriptor accepts. The list is created if null, and existing entries are kept. A
		/// root without children is an error unless emptyDocumentOK.
		/// </summary>
		bool ParseManifest (string manifest, string name, bool emptyDocumentOK, bool initializeNamespace, Uri baseURL, ref List <AndroidComponentDescriptorBase> componentDescriptors, out XmlNamespaceManager nsmgr)
		{
			nsmgr = null;
			if (String.IsNullOrEmpty (manifest)) {
				Logger.Error ("Empty Android SDK manifest");
				return false;
			}

			// The out parameter is assigned here; for the main manifest it aliases globalNsmgr,
			// which LoadLicenses on the next line then uses.
			androidManifest = LoadXML (manifest, name, initializeNamespace, out nsmgr);
			XmlElement root = androidManifest.DocumentElement;
			// Licenses are read before the empty-document check, so a manifest with licenses only
			// still adds its licenses.
			LoadLicenses (root);

			if (root.ChildNodes == null || root.ChildNodes.Count == 0) {
				if (emptyDocumentOK)
					return true;
				Logger.Error ("{0} manifest is empty", name);
				return false;
			}
			AndroidComponentDescriptorBase desc;

			if (componentDescriptors == null)
				componentDescriptors = new List <AndroidComponentDescriptorBase> ();

			foreach (XmlNode node in root.ChildNodes) {
				var element = node as XmlElement;
				if (element == null)
					continue;

				desc = AndroidComponentDescriptorBase.CreateDescriptor (element, nsmgr, baseURL, XamarinMode);
				if (desc != null)
					componentDescriptors.Add (desc);
			}

			return true;
		}

		/// <summary>
		/// System-image manifests may be empty and use a local namespace manager, leaving
		/// globalNsmgr from the main manifest in place.
		/// </summary>
		bool ParseGoogleSystemImageManifest (string manifest, Uri baseURL, ref List <AndroidComponentDescriptorBase> componentDescriptors)
		{
			XmlNamespaceManager nsmgr;
			return ParseManifest (manifest, "Android add-on repository", true, true, baseURL, ref componentDescriptors, out nsmgr);
		}

		bool ParseGoogleAndroidManifest (string manifest, Uri baseURL, ref List <AndroidComponentDescriptorBase> componentDescriptors)
		{
			return ParseManifest (manifest, "Android main repository", false, true, baseURL, ref componentDescriptors, out globalNsmgr);
		}

		/// <summary>
		/// Namespaces are not registered for this manifest; descriptors resolve relative URLs
		/// against the manifest's own folder.
		/// </summary>
		bool ParseXamarinAndroidManifest (string manifest, ref List <AndroidComponentDescriptorBase> componentDescriptors)
		{
			return ParseManifest (manifest, "Xamarin Android SDK manifest", false, false, GetBaseURL (RepositoryManifestURL), ref componentDescriptors, out globalNsmgr);
		}

		/// <summary>
		/// XamarinMode reads licenses/license children without a prefix; the other mode reads
		/// sdk:license through globalNsmgr. Licenses without an id, or with a blank one, are
		/// skipped, and an id already loaded keeps its first text.
		/// </summary>
		void LoadLicenses (XmlElement root)
		{
			XmlNodeList nodes = root.SelectNodes (XamarinMode ? "licenses/license" : "sdk:license", globalNsmgr);
			if (nodes == null || nodes.Count == 0) {
				return;
			}

			if (licenses == null)
				licenses = new Dictionary <string, string> (StringComparer.OrdinalIgnoreCase);
			foreach (XmlNode node in nodes) {
				var element = node as XmlElement;
				string id;

				if (element == null || !element.GetAttributeValue <string> ("id", out id))
					continue;

				id = id.SafeTrim ();
				if (String.IsNullOrEmpty (id) || licenses.ContainsKey (id)) {
					continue;
				}

				licenses [id] = element.InnerText;
			}
		}

		/// <summary>
		/// Returns the part after the first colon, so "xmlns:sdk" gives "sdk"; a name without a
		/// colon is returned whole, and a blank one gives an empty string.
		/// </summary>
		static string GetXMLNamespaceName (string xmlns)
		{
			xmlns = xmlns.SafeTrim ();
			if (String.IsNullOrEmpty (xmlns))
				return String.Empty;

			const char nsPart = ':';
			int idx;
			if ((idx = xmlns.IndexOf (nsPart)) < 0)
				return xmlns;

			return xmlns.Substring (idx + 1);
		}

		/// <summary>
		/// For example, with the defaults the manifest URI is the base URL plus repository-12.xml
		/// and the add-ons URI the base URL plus addons_list-2.xml. An invalid base URL throws
		/// UriFormatException from any setter that calls this.
		/// </summary>
		void ResetURIs ()
		{
			if (XamarinMode)
				return;

			var repositoryURI = new Uri (BaseRepositoryURL);
			RepositoryManifestURL = new Uri (repositoryURI, String.Format (GoogleRepositoryManifestNameFormat, GoogleRepositoryVersionNumberStart));
			GoogleAddonsListURL = new Uri (repositoryURI, GoogleAddonsListName);
		}

		/// <summary>
		/// Strings are trimmed, and a blank result is stored as null so the getter falls back to
		/// its default. Other reference types are stored unchanged, with null also meaning the
		/// default.
		/// </summary>
		void SetURIComponent <T> (T value, ref T field) where T: class
		{
			if (typeof (T) == typeof (string)) {
				string str = (value as string).SafeTrim ();
				if (!String.IsNullOrEmpty (str))
					field = str as T;
				else
					field = null;
			} else
				field = value;
			ResetURIs ();
		}

		/// <summary>
		/// Strings fall back when null or empty; other types only when null.
		/// </summary>
		static T GetURIComponent <T> (T field, T deflt) where T: class
		{
			if (typeof (T) == typeof (string)) {
				if (!String.IsNullOrEmpty (field as string))
					return field;
				return deflt;
			}

			return (field == null) ? deflt : field;
		}

		/// <summary>
		/// BuildToolVersion null means the newest non-preview build tools; MainSdkUrl null means no
		/// main SDK download item is created.
		/// </summary>
		public sealed class InstallationSet
		{
			public Version BuildToolVersion { get; set; }
			public List <InstallationSetPlatform> Platforms { get; set; }
			public Uri MainSdkUrl { get; set; }
		}

		/// <summary>
		/// ApiLevel matches components case-insensitively when the set is built, and ordinally
		/// during install; SystemImages null requests no images for that level.
		/// </summary>
		public sealed class InstallationSetPlatform
		{
			public string ApiLevel { get; set; }
			public List <SystemImageSpec> SystemImages { get; set; }
		}
	}
}
