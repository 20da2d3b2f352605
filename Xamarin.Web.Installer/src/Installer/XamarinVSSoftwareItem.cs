/*
 * Decides whether the IDE extension and its two mobile SDKs need installing, and turns that
 * decision into an MSI ADDLOCAL feature list. NeedsUpdate must run first. It finds which supported
 * Visual Studio editions are present, checks SDK folders under MSBuild and the installed extension
 * version in the registry or extension folders, and fills the shared missingFeatures and
 * additionalDownloads lists. SelectionOptionsChanged then adds or drops SDK features as the user
 * ticks options, GetAdditionalInfo renders both lists as text, and Install maps missingFeatures to
 * MSI feature names and hooks the archive handler so the installer process receives them. An extra
 * download is kept when its detector (currently a NuGet check keyed by id) reports a need, or when
 * no detector applies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

using Microsoft.Win32;

using Xamarin.Installer.Common;
using Xamarin.Installer;

namespace Xamarin.Web.Installer.Installer
{
	/// <summary>
	/// Its state is built by NeedsUpdate and then read by Install, HasAdditionalInfo and
	/// GetAdditionalInfo. Install throws when that earlier call found nothing to do.
	/// </summary>
	class XamarinVSSoftwareItem : BaseSoftwareItem
	{
		/// <summary>
		/// Every one of these must exist in the folder from GetFullSDKPath("Android") for the SDK
		/// to count as installed; one missing file makes Detect_SDKs queue the feature.
		/// </summary>
		static readonly string[] androidSDKFiles = new string[] {
			"mandroid.exe",
			"Mono.AndroidTools.dll",
			"Xamarin.Android.Bindings.targets",
			"Xamarin.Android.CSharp.targets"
		};

		static readonly string[] iosSDKFiles = new string[] {
			"mtouch.exe",
			"Xamarin.iOS.Common.targets",
			"Xamarin.iOS.CSharp.targets"
		};

		/// <summary>
		/// Checked in each folder named under the NuGet package's BindingPaths registry key; one
		/// folder holding all four files is enough to count NuGet tools as present.
		/// </summary>
		static readonly string[] nugetFiles = new string[] {
			"NuGet.Core.dll",
			"NuGet.Tools.dll",
			"NuGet.VisualStudio.dll",
			"NuGet.Options.dll",
		};

		/// <summary>
		/// Keys are compared ordinally, so they must match the year text exactly.
		/// </summary>
		static readonly Dictionary<string, InstallerFeature> vsNameToFeature = new Dictionary <string, InstallerFeature> (StringComparer.Ordinal) {
			{ "2012",  InstallerFeature.VSExtension_2012 },
			{ "2013",  InstallerFeature.VSExtension_2013 },
			{ "2015",  InstallerFeature.VSExtension_2015 },
		};

		/// <summary>
		/// The extension's versioned folder in a present edition must hold all of these for
		/// Detect_Merged and the filesystem version probe to accept it.
		/// </summary>
		static readonly string[] mergedExtensionFiles = new string[] {
			"dnssd.dll",
			"Mono.AndroidTools.dll",
			"Mono.Zeroconf.dll",
			"MonoTouch.Design.dll",
			"Mtb.Server.Common.dll",
			"Xamarin.Designer.dll",
			"Xamarin.VisualStudio.dll",
			"Xamarin.VisualStudio.Android.dll",
			"Xamarin.VisualStudio.IOS.dll",
		};

		/// <summary>
		/// None is only the starting value in GetAdditionalInfo; None or any unlisted value makes
		/// GetAdditionalInfo and GetMSIFeatureName throw.
		/// </summary>
		enum InstallerFeature
		{
			None,
			VSExtension_2012,
			VSExtension_2013,
			VSExtension_2015,
			IOS_SDK,
			Android_SDK,
		}

		/// <summary>
		/// Keyed by AdditionalUrl.Id with the default case-sensitive comparer; a download whose id
		/// has no entry is always kept by NeedsUpdate.
		/// </summary>
		readonly Dictionary <string, Func <AdditionalUrl, bool>> additionalDownloadDetectors;
		/// <summary>
		/// SDKs the user selected while an older extension is installed; Detect_SDKs treats them as
		/// missing even when their files exist, and GetAdditionalInfo words them as reinstalls.
		/// </summary>
		HashSet <InstallerFeature> alwaysInstallSDK;

		/// <summary>
		/// Features still to install, without duplicates; null until the first AddMissingFeature,
		/// so readers test both null and empty.
		/// </summary>
		List <InstallerFeature> missingFeatures;
		/// <summary>
		/// Assigned by NeedsUpdate only when at least one extra download is needed; otherwise it
		/// keeps its earlier value, which may be null.
		/// </summary>
		List <AdditionalUrl> additionalDownloads;
		protected override string IconBaseName {
			get { return "xvs"; }
		}

		public override string ShortServerName {
			get { return "Xamarin"; }
		}

		/// <summary>
		/// A missing supported Visual Studio counts as information on its own, so the warning shows
		/// even when no feature or download is listed.
		/// </summary>
		public override bool HasAdditionalInfo {
			get {
				if (!CorrectVisualStudioInstalled)
					return true;

				if ((missingFeatures != null && missingFeatures.Count > 0) || (additionalDownloads != null && additionalDownloads.Count > 0))
					return true;

				return false;
			}
		}

		/// <summary>
		/// Rebuilt from Info on every read.
		/// </summary>
		public override List <string> AllDownloadURLs {
			get { return GetAllDownloadURLs (); }
		}

		/// <summary>
		/// Set by CheckVisualStudioPresent; true when at least one supported edition reports
		/// IsPresent.
		/// </summary>
		protected bool CorrectVisualStudioInstalled { get; set; }

		/// <summary>
		/// Only downloads with id "nuget" get a real check; see NugetNeedsUpdate.
		/// </summary>
		public XamarinVSSoftwareItem () : base ()
		{
			additionalDownloadDetectors = new Dictionary <string, Func <AdditionalUrl, bool>> {
				{ "nuget", NugetNeedsUpdate }
			};
		}

		/// <summary>
		/// Builds the feature list from missingFeatures and installs through the base class. Any
		/// extension feature adds the shared VS feature, and AddMSIFeature drops repeats, so three
		/// present editions give one shared feature plus three per-edition add-in names.
		/// </summary>
		public override bool Install (uint tryNumber)
		{
			var features = new List <string> ();

			bool hasMissingFeatures = missingFeatures != null && missingFeatures.Count > 0;
			// Reaching here with both lists empty means NeedsUpdate was skipped or returned false.
			if ((additionalDownloads == null || additionalDownloads.Count == 0) && !hasMissingFeatures)
				throw new InvalidOperationException ("No missing features or additional downloads. Internal error");
			if (hasMissingFeatures) {
				foreach (InstallerFeature f in missingFeatures) {
					switch (f) {
						case InstallerFeature.VSExtension_2012:
						case InstallerFeature.VSExtension_2013:
						case InstallerFeature.VSExtension_2015:
							AddMSIFeature (features, "XamarinVSFeature");
							Log.Debug ("Will install Visual Studio {0} extension", FeatureToVSVersion (f));
							break;

						case InstallerFeature.IOS_SDK:
							if (!SDKSelectedForInstallation ("XISDK")) {
								Log.Debug ("Will NOT install Xamarin.iOS SDK");
								// continue also skips the GetMSIFeatureName call after the switch,
								// so a deselected SDK contributes no features at all, while break
								// falls through to it.
								continue;
							}
							AddMSIFeature (features, "XamarinPclProfiles");
							AddMSIFeature (features, "XamarinIOS_BonjourResponder_Feature");
							AddMSIFeature (features, "Xamarin_Bonjour");
							AddMSIFeature (features, "Apple_Bonjour");
							Log.Debug ("Will install Xamarin.iOS SDK");
							break;

						case InstallerFeature.Android_SDK:
							if (!SDKSelectedForInstallation ("XASDK")) {
								Log.Debug ("Will NOT install Xamarin.Android SDK");
								continue;
							}
							AddMSIFeature (features, "XamarinPclProfiles_ForAndroid");
							Log.Debug ("Will install Xamarin.Android SDK");
							break;
					}

					AddMSIFeature (features, GetMSIFeatureName (f));
				}

				// The callback closes over the local features list and runs when the archive
				// handler starts the package. It appends " ADDLOCAL=" plus the comma-joined names
				// to the existing arguments, skipping blank names so no empty entries or stray
				// commas appear, and sets UseShellExecute false only when something was appended.
				Utilities.ArchiveHandler.ProcessCommandArguments = (ProcessStartInfo pi, string file, bool needsPrivileges) => {
					if (features != null && features.Count > 0) {
						var sb = new StringBuilder ();

						foreach (string name in features) {
							string fn = name.SafeTrim ();
							if (String.IsNullOrEmpty (fn))
								continue;

							if (sb.Length > 0)
								sb.Append (',');
							sb.Append (fn);
						}

						if (sb.Length > 0) {
							pi.Arguments += " ADDLOCAL=" + sb.ToString ();
							pi.UseShellExecute = false;
						}
					}
				};
			}

			return base.Install (tryNumber);
		}

		/// <summary>
		/// When options exist, only the case where every one is deselected is rejected; one
		/// selected option is enough.
		/// </summary>
		public override bool AreSelectionOptionsValid (out string errorMessage)
		{
			if (SelectionOptions == null || SelectionOptions.Count == 0)
				return base.AreSelectionOptionsValid (out errorMessage);

			if (SelectionOptions.All (so => !so.Selected)) {
				errorMessage = "Unselecting all SDKs will make it impossible to create any applications.";
				return false;
			}

			errorMessage = null;
			return true;
		}

		/// <summary>
		/// Keeps missingFeatures in step with the two SDK checkboxes; a ticked box re-adds the SDK
		/// feature even when Detect_SDKs found it installed.
		/// </summary>
		public override void SelectionOptionsChanged ()
		{
			if (SelectionOptions == null || SelectionOptions.Count == 0)
				return;
			UpdateSelectableFeature (GetSelectionOption ("XISDK", SelectionOptions), InstallerFeature.IOS_SDK);
			UpdateSelectableFeature (GetSelectionOption ("XASDK", SelectionOptions), InstallerFeature.Android_SDK);
		}

		/// <summary>
		/// Case-insensitive match against the URLs NeedsUpdate kept; null entries are ignored.
		/// </summary>
		protected override bool IsAdditionalDownloadNeeded (string url)
		{
			if (additionalDownloads == null || additionalDownloads.Count == 0)
				return false;

			foreach (AdditionalUrl au in additionalDownloads) {
				if (au == null)
					continue;

				if (String.Compare (url, au.Url, StringComparison.OrdinalIgnoreCase) == 0)
					return true;
			}

			return false;
		}
		
		/// <summary>
		/// A null option (id not offered) leaves missingFeatures unchanged.
		/// </summary>
		void UpdateSelectableFeature (UpdateSelectionOption uso, InstallerFeature feature)
		{
			if (uso == null)
				return;

			if (uso.Selected) {
				AddMissingFeature (feature);
				return;
			}

			RemoveMissingFeature (feature);
		}

		/// <summary>
		/// Used in the Install log text; None and the SDK features give an empty string.
		/// </summary>
		string FeatureToVSVersion (InstallerFeature feature)
		{
			switch (feature) {
				case InstallerFeature.VSExtension_2012:
					return "2012";

				case InstallerFeature.VSExtension_2013:
					return "2013";

				case InstallerFeature.VSExtension_2015:
					return "2015";

				default:
					return String.Empty;
			}
		}
		
		/// <summary>
		/// Defaults to true when there are no options, or none with this id, so an SDK is installed
		/// unless the user explicitly deselected it.
		/// </summary>
		bool SDKSelectedForInstallation (string id)
		{
			if (String.IsNullOrEmpty (id) || SelectionOptions == null || SelectionOptions.Count == 0)
				return true;

			foreach (UpdateSelectionOption uso in SelectionOptions) {
				if (uso == null)
					continue;

				if (String.Compare (id, uso.Id, StringComparison.Ordinal) == 0)
					return uso.Selected;
			}

			return true;
		}
		
		/// <summary>
		/// A linear Contains keeps insertion order and prevents repeated names in ADDLOCAL.
		/// </summary>
		void AddMSIFeature (List <string> features, string featureName)
		{
			if (features.Contains (featureName))
				return;

			features.Add (featureName);
		}

		/// <summary>
		/// Info is read through dynamic, so Version is bound at run time; an unparsable string
		/// gives null, which NeedsUpdate and GetMSIFeatureName handle separately.
		/// </summary>
		Version GetUpdateVersion ()
		{
			dynamic info = Info;
			Version v;
			if (!Version.TryParse (info.Version, out v))
				return null;

			return v.CloneFillWithZeros ();
		}

		/// <summary>
		/// Returns true when the data or its vsver entry is missing or blank, or when a present
		/// edition listed in vsver lacks the NuGet PID or Package registry value, has no binding
		/// folder holding all nugetFiles, or has a PID below nugetVersion. It returns false only
		/// after every listed present edition passes.
		/// </summary>
		bool NugetNeedsUpdate (AdditionalUrl au)
		{
			if (au == null)
				return false;
			Log.Debug ("Checking if additional download {0} needs update", au.Id);

			// No data, just install. Xamarin would have specified additional information if they needed something more specific than this.
			if (au.Data == null) {
				Log.Debug ("No data, will install");
				return true;
			}

			string vsVer;
			if (!au.Data.TryGetValue ("vsver", out vsVer)) {
				Log.Debug ("No VS versions specified, will install");
				return true;
			}

			string v;
			if (!au.Data.TryGetValue ("nugetVersion", out v) || String.IsNullOrEmpty (v.SafeTrim ()))
				v = "0.0.0.0";

			v = v.SafeTrim ();
			Version nugetVersion;
			if (!Version.TryParse (v, out nugetVersion))
				nugetVersion = new Version (0, 0, 0, 0);

			vsVer = vsVer.SafeTrim ();
			if (String.IsNullOrEmpty (vsVer)) {
				Log.Debug ("No download version specified, will install");
				return true;
			}

			// Entries are trimmed again in the loop and blank ones skipped, so "2013, ,2015"
			// yields two usable names.
			IList <string> cl = Utilities.ReadCommaSeparatedList (vsVer, false);
			if (cl == null || cl.Count == 0) {
				Log.Debug ("No VS versions for this download, will install");
				return true;
			}

			Log.Debug ("Looking for VS version compatible with this download");
			// The first compatible edition that needs NuGet ends the search with true; editions
			// whose registry and files check out let the loop go on.
			foreach (VisualStudioEdition vse in VisualStudioDetector.SupportedEditions) {
				if (vse == null || !vse.IsPresent) {
					if (vse != null)
						Log.Debug ("VS version {0} is absent", vse.Version);
					else
						Log.Debug ("null vse");
					continue;
				}

				Log.Debug ("Checking whether VS {0} is compatible", vse.Version);
				bool compatible = false;

				foreach (string curVs in cl) {
					string vs = curVs.SafeTrim ();
					if (String.IsNullOrEmpty (vs))
						continue;

					if (String.Compare (vs, vse.Version, StringComparison.OrdinalIgnoreCase) == 0) {
						Log.Debug ("Compatibile with this download");
						compatible = true;
						break;
					}
				}

				if (compatible) {
					string pidStr;
					// The key path uses SimpleVersion; for example 12 reads
					// Software\Microsoft\VisualStudio\12.0_Config under HKCU.
					if (!Utilities.GetRegistryKeyValue <string> (String.Format (@"Software\Microsoft\VisualStudio\{0}.0_Config\InstalledProducts\NugetPackage", vse.SimpleVersion), "PID", out pidStr, RegistryHive.CurrentUser, true)) {
						// No NuGet at all, install unconditionally
						Log.Debug ("NuGet absent from VS {0} (no PID in registry), will install", vse.Version);
						return true;
					}
					pidStr = pidStr.SafeTrim ();

					Version ver;
					// An unparsable PID leaves ver null, which skips the version comparison, so
					// only the binding check can then force an install.
					if (!Version.TryParse (pidStr, out ver))
						ver = null;

					string package;
					// The Package value names the BindingPaths subkey read next.
					if (!Utilities.GetRegistryKeyValue <string> (String.Format (@"Software\Microsoft\VisualStudio\{0}.0_Config\InstalledProducts\NugetPackage", vse.SimpleVersion), "Package", out package, RegistryHive.CurrentUser, true)) {
						// No NuGet at all, install unconditionally
						Log.Debug ("NuGet absent from VS {0} (no Package in registry), will install", vse.Version);
						return true;
					}

					bool bindingsPresent = false;
					// Each value name under BindingPaths\<package> is treated as a folder path;
					// the first that holds all nugetFiles counts as present.
					using (RegistryKey bindingKey = Utilities.GetRegistryKey (String.Format (@"Software\Microsoft\VisualStudio\{0}.0_Config\BindingPaths\{1}", vse.SimpleVersion, package), RegistryHive.CurrentUser, true)) {
						if (bindingKey != null) {
							foreach (string binding in bindingKey.GetValueNames ()) {
								string bnd = binding.SafeTrim ();
								if (String.IsNullOrEmpty (bnd))
									continue;

								if (VerifyComponentIsReallyThere ("NuGet Tools Extension", bnd, nugetFiles)) {
									bindingsPresent = true;
									break;
								}
							}
						}
					}

					if (!bindingsPresent || (ver != null && ver < nugetVersion)) {
						Log.Info ("NuGet Tools v{0} need to be installed", nugetVersion);
						return true;
					}
				}
			}

			// Reached when no present edition appears in vsver, or when every one that does has
			// current NuGet tools.
			Log.Info ("NuGet Tools v{0} already installed or no compatible VS version found", nugetVersion);
			return false;
		}

		/// <summary>
		/// Starts by assuming an install is needed and clears NeedsInstall only when the installed
		/// extension is newer or both work lists end empty. Order matters: CheckVisualStudioPresent
		/// sets the flag used below, Detect_SDKs queues SDK features first, and Detect_Merged
		/// queues per-edition extension features as a side effect.
		/// </summary>
		public override bool NeedsUpdate ()
		{
			NeedsInstall = true;
			dynamic info = Info;
			IList <UpdateSelectionOption> selectionOptions = info.SelectionOptions;
			// Selection options come from Info here, while Detect_SDKs and Install read the
			// SelectionOptions property.
			ConfigureSelectionOptionIcons (selectionOptions);

			CheckVisualStudioPresent ();
			bool vsInstalled = CorrectVisualStudioInstalled;
			if (!vsInstalled)
				Log.Info ("No supported Visual Studio version installed. Visual Studio extensions will not be installed.");

			Detect_SDKs ();
			Version newVersion = GetUpdateVersion ();
			// With no parsable offered version, every feature is queued (extensions only for
			// present editions) and extra downloads are not examined.
			if (newVersion == null) {
				Log.Info ("Failed to parse {0} version from '{1}'. New version will be installed unconditionally.", "Xamarin", info.Version);

				AddAllFeatures ();

				return true;
			}
			newVersion = newVersion.CloneFillWithZeros ();

			Version curVersion = new Version (0, 0, 0, 0);
			// Detect_Merged runs only when a supported edition exists. When it fails, curVersion
			// may be null, but needsChecking is then false, so curVersion is never compared.
			bool needsChecking = vsInstalled && Detect_Merged (out curVersion);
			if (needsChecking) {
				InstalledVersion = curVersion;
				// A newer installed extension ends the check with nothing to do, even if SDK files
				// or extra downloads are missing; equal versions fall through.
				if (curVersion > newVersion) {
					NeedsInstall = false;
					return false;
				}

				// Current version is lower than the update version, check if SDKs are up to date
				if (missingFeatures != null && missingFeatures.Count > 0 && selectionOptions != null) {
					// Only runs when something is already missing; each selected SDK option is
					// recorded so a later Detect_SDKs treats it as missing.
					foreach (UpdateSelectionOption uso in selectionOptions) {
						if (uso == null || !uso.Selected)
							continue;

						if (alwaysInstallSDK == null)
							alwaysInstallSDK = new HashSet <InstallerFeature> ();
						
						if (String.Compare (uso.Id, "XISDK", StringComparison.Ordinal) == 0 && !alwaysInstallSDK.Contains (InstallerFeature.IOS_SDK))
							alwaysInstallSDK.Add (InstallerFeature.IOS_SDK);
						else if (String.Compare (uso.Id, "XASDK", StringComparison.Ordinal) == 0 && !alwaysInstallSDK.Contains (InstallerFeature.Android_SDK))
							alwaysInstallSDK.Add (InstallerFeature.Android_SDK);
					}
				}
			}

			// An entry is kept when it has a URL and either no id, no registered detector, or a
			// detector that returns true.
			List <AdditionalUrl> additionalUrls = info.AdditionalUrls;
			List <AdditionalUrl> needUrls = new List <AdditionalUrl> ();
			if (additionalUrls != null && additionalUrls.Count > 0) {
				foreach (AdditionalUrl au in additionalUrls) {
					string url = au != null ? au.Url.SafeTrim () : null;

					Log.Debug ("Considering additional download {0}: {1}", au?.Id, au?.Url);
					if (String.IsNullOrEmpty (url)) {
						Log.Debug ("No URL");
						continue;
					}

					if (String.IsNullOrEmpty (au.Id)) {
						Log.Debug ("No ID");
						needUrls.Add (au);
						continue;
					}

					Func <AdditionalUrl, bool> detector;
					if (!additionalDownloadDetectors.TryGetValue (au.Id, out detector) || detector == null) {
						Log.Debug ("No detector for this kind of download");
						needUrls.Add (au);
						continue;
					}

					if (detector (au)) {
						Log.Debug ("Will install the additional download");
						needUrls.Add (au);
					} else
						Log.Debug ("Not necessary to install the additional download");
				}

				// An empty result leaves additionalDownloads as it was rather than clearing it.
				if (needUrls.Count > 0)
					additionalDownloads = needUrls;
			}

			if (vsInstalled && (!needsChecking || curVersion < newVersion))
				AddAllFeatures ();

			if ((additionalDownloads == null || additionalDownloads.Count == 0) && (missingFeatures == null || missingFeatures.Count == 0))
				NeedsInstall = false;

			if (NeedsInstall) {
				// A running devenv process queues a user interaction asking for it to be closed
				// before installing.
				CheckIfVsIsRunning ();
				Log.Info ("{0} extension requires installation.", "Xamarin", info.Version);
			}

			return NeedsInstall;
		}

		/// <summary>
		/// Ordinal id match; the first matching non-null option wins.
		/// </summary>
		UpdateSelectionOption GetSelectionOption (string id, IList <UpdateSelectionOption> selectionOptions)
		{
			if (selectionOptions == null || selectionOptions.Count == 0)
				return null;

			foreach (UpdateSelectionOption uso in selectionOptions) {
				if (uso == null)
					continue;

				if (String.Compare (uso.Id, id, StringComparison.Ordinal) == 0)
					return uso;
			}

			return null;
		}

		void ConfigureSelectionOptionIcons (IList <UpdateSelectionOption> selectionOptions)
		{
			UpdateSelectionOption uso = GetSelectionOption ("XISDK", selectionOptions);
			if (uso != null)
				uso.IconBaseName = "mt";

			uso = GetSelectionOption ("XASDK", selectionOptions);
			if (uso != null)
				uso.IconBaseName = "mfa";
		}

		/// <summary>
		/// Replaces the titles only when more than one issue was written; a single issue keeps the
		/// titles set for it.
		/// </summary>
		string AdditionalInfoRenderDetail (StringBuilder sb, bool manyIssues, ref string linkTitle, ref string title)
		{
			if (manyIssues) {
				linkTitle = "See list of missing components";
				title = "List of missing components for Xamarin";
			}

			return sb.ToString ();
		}

		/// <summary>
		/// Without a supported edition, returns the fixed Visual Studio texts from resources.
		/// Otherwise it writes one line per missing feature that is still selected and one per
		/// needed download. The titles from the last entry are replaced by generic list titles once
		/// a second entry follows existing text.
		/// </summary>
		public override bool GetAdditionalInfo (out string linkTitle, out string title, out string detail)
		{
			linkTitle = null;
			title = null;
			detail = null;

			if (!CorrectVisualStudioInstalled) {
				title = Resources.Xamarin_Web_Installer_Installer_XamarinSDKSoftwareItemBase.VS_NotInstalled_Title;
				detail = Resources.Xamarin_Web_Installer_Installer_XamarinSDKSoftwareItemBase.VS_NotInstalled_Text;
				linkTitle = Resources.Xamarin_Web_Installer_Installer_XamarinSDKSoftwareItemBase.VS_NotInstalled_LinkTitle;

				return true;
			}

			bool manyIssues = false;
			var sb = new StringBuilder ();
			if (missingFeatures != null && missingFeatures.Count > 0) {
				foreach (InstallerFeature missing in missingFeatures) {
					VisualStudioEdition vse = null;
					string sdkName = null;
					InstallerFeature sdkFeature = InstallerFeature.None;

					// Tested before this entry writes anything, so manyIssues means text from an
					// earlier entry already exists.
					if (sb.Length > 0)
						manyIssues = true;

					switch (missing) {
						case InstallerFeature.VSExtension_2012:
							vse = VisualStudioDetector.VS2012;
							break;

						case InstallerFeature.VSExtension_2013:
							vse = VisualStudioDetector.VS2013;
							break;

						case InstallerFeature.VSExtension_2015:
							vse = VisualStudioDetector.VS2015;
							break;

						case InstallerFeature.IOS_SDK:
							// A deselected SDK is skipped entirely and writes no line.
							if (!SDKSelectedForInstallation ("XISDK"))
								continue;
							sdkName = "Xamarin.iOS";
							sdkFeature = InstallerFeature.IOS_SDK;
							break;

						case InstallerFeature.Android_SDK:
							if (!SDKSelectedForInstallation ("XASDK"))
								continue;
							sdkName = "Xamarin.Android";
							sdkFeature = InstallerFeature.Android_SDK;
							break;

						default:
							throw new InvalidOperationException (String.Format ("Unsupported installer feature {0}", missing));
					}

					if (vse != null) {
						sb.AppendFormat ("Visual Studio {0} extension {1} is missing or out of date.", vse.Version, "Xamarin");
						linkTitle = "Visual Studio extension missing";
						title = String.Format ("Visual Studio {0} extension not detected", vse.Version);
					}

					if (sdkName != null) {
						if (alwaysInstallSDK != null && alwaysInstallSDK.Contains (sdkFeature))
							sb.AppendFormat ("{0} SDK must be reinstalled to match VS extension version", sdkName);
						else
							sb.AppendFormat ("{0} SDK is missing or out of date.", sdkName);

						linkTitle = "SDK missing";
						title = String.Format ("{0} SDK not detected", sdkName);
					}

					sb.AppendLine ();
				}
			}

			if (additionalDownloads != null && additionalDownloads.Count > 0) {
				foreach (AdditionalUrl au in additionalDownloads) {
					if (au == null)
						continue;

					if (sb.Length > 0)
						manyIssues = true;

					// Without a description, an absolute URL shows its last path segment and
					// anything else shows the id.
					string message = au.Description.SafeTrim ();
					if (String.IsNullOrEmpty (message)) {
						Uri uri;
						if (Uri.TryCreate (au.Url, UriKind.RelativeOrAbsolute, out uri) && uri.IsAbsoluteUri)
							message = Path.GetFileName (uri.LocalPath);
						else
							message = au.Id;
						sb.AppendFormat ("Additional component {0} must be installed", message);
					} else
						sb.AppendFormat ("{0} must be installed", message);
					sb.AppendLine ();
				}
			}

			detail = AdditionalInfoRenderDetail (sb, manyIssues, ref linkTitle, ref title);

			// True when any of the three outputs got text.
			return !String.IsNullOrEmpty (title) || !String.IsNullOrEmpty (linkTitle) || !String.IsNullOrEmpty (detail);
		}

		/// <summary>
		/// Extension features are kept only for present editions, but both SDK features are always
		/// queued.
		/// </summary>
		void AddAllFeatures ()
		{
			AddMissingFeature (InstallerFeature.Android_SDK);
			AddMissingFeature (InstallerFeature.IOS_SDK);

			AddMissingFeature (InstallerFeature.VSExtension_2012);
			AddMissingFeature (InstallerFeature.VSExtension_2013);
			AddMissingFeature (InstallerFeature.VSExtension_2015);
		}

		/// <summary>
		/// Extension features for absent editions are dropped silently; SDK features are added once
		/// without any check.
		/// </summary>
		void AddMissingFeature (InstallerFeature feature)
		{
			switch (feature) {
				case InstallerFeature.VSExtension_2012:
					if (!VisualStudioDetector.VS2012.IsPresent)
						return;
					break;

				case InstallerFeature.VSExtension_2013:
					if (!VisualStudioDetector.VS2013.IsPresent)
						return;
					break;

				case InstallerFeature.VSExtension_2015:
					if (!VisualStudioDetector.VS2015.IsPresent)
						return;
					break;
			}

			if (missingFeatures == null)
				missingFeatures = new List <InstallerFeature> ();

			if (missingFeatures.Contains (feature))
				return;

			missingFeatures.Add (feature);
		}

		/// <summary>
		/// A feature that is not queued is a no-op.
		/// </summary>
		void RemoveMissingFeature (InstallerFeature feature)
		{
			if (missingFeatures == null || missingFeatures.Count == 0)
				return;

			if (!missingFeatures.Contains (feature))
				return;

			missingFeatures.Remove (feature);
		}

		/// <summary>
		/// An SDK counts as installed only when its MSBuild folder exists, holds all its files and
		/// is not in alwaysInstallSDK; then its option is marked AlreadyInstalled.
		/// </summary>
		void Detect_SDKs ()
		{
			bool always = alwaysInstallSDK != null && alwaysInstallSDK.Contains (InstallerFeature.Android_SDK);
			string fullSDKPath = GetFullSDKPath ("Android");
			if (always || !VerifyComponentIsReallyThere ("Xamarin.Android SDK", fullSDKPath, androidSDKFiles))
				AddMissingFeature (InstallerFeature.Android_SDK);
			else {
				UpdateSelectionOption uso = GetSelectionOption ("XASDK", SelectionOptions);
				if (uso != null)
					uso.AlreadyInstalled = true;
			}

			always = alwaysInstallSDK != null && alwaysInstallSDK.Contains (InstallerFeature.IOS_SDK);
			fullSDKPath = GetFullSDKPath ("iOS");
			if (always || !VerifyComponentIsReallyThere ("Xamarin.iOS SDK", fullSDKPath, iosSDKFiles))
				AddMissingFeature (InstallerFeature.IOS_SDK);
			else {
				UpdateSelectionOption uso = GetSelectionOption ("XISDK", SelectionOptions);
				if (uso != null)
					uso.AlreadyInstalled = true;
			}
		}

		/// <summary>
		/// A blank path returns false with a log, and an empty file list throws; otherwise the
		/// first missing file ends the check.
		/// </summary>
		bool VerifyComponentIsReallyThere (string sdkName, string sdkPath, string[] sdkFiles)
		{
			sdkPath = sdkPath.SafeTrim ();
			if (String.IsNullOrEmpty (sdkPath)) {
				Log.Info ("{0} not detected", sdkName);
				return false;
			}

			if (sdkFiles == null || sdkFiles.Length == 0)
				throw new ArgumentNullException ("sdkFiles");
			foreach (string f in sdkFiles) {
				if (!File.Exists (Path.Combine (sdkPath, f))) {
					Log.Info ("{0} file {1} does not exist", sdkName, f);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Tries the 32-bit Program Files folder first, then the native one, and returns null when
		/// neither MSBuild subfolder exists.
		/// </summary>
		string GetFullSDKPath (string productName)
		{
			string fullSDKPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ProgramFilesX86), "MSBuild", "Xamarin", productName);

			if (Directory.Exists (fullSDKPath))
				return fullSDKPath;

			fullSDKPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ProgramFiles), "MSBuild", "Xamarin", productName);
			if (!Directory.Exists (fullSDKPath))
				return null;

			return fullSDKPath;
		}

		/// <summary>
		/// Interaction id 2 starting at attempt 1; its IsCompleted keeps polling for devenv.
		/// </summary>
		protected void CheckIfVsIsRunning ()
		{
			if (Utilities.GetProcess ("devenv") == null)
				return;

			var kvsi = new KillVisualStudioInteraction {
				Proceed = false,
				InteractionId = 2,
				AttemptNumber = 1,
				Owner = this
			};
			AddUserInteraction (kvsi);
		}

		/// <summary>
		/// Reset first so a repeated call reflects the current machine state.
		/// </summary>
		protected void CheckVisualStudioPresent ()
		{
			CorrectVisualStudioInstalled = false;
			foreach (VisualStudioEdition vse in VisualStudioDetector.SupportedEditions) {
				if (!vse.IsPresent)
					continue;

				CorrectVisualStudioInstalled = true;
				break;
			}
		}

		/// <summary>
		/// Returns true only when the value exists and parses as a Version; on every failure both
		/// outs are reset to null.
		/// </summary>
		bool GetExtensionVersionFromRegistry (string extensionName, string rootKeyName, string versionKeyName, RegistryHive hive, out string extensionVersion, out Version version)
		{
			bool haveKey = Utilities.GetRegistryKeyValue <string> (rootKeyName, versionKeyName, out extensionVersion, hive, true);
			if (haveKey && extensionVersion != null)
				extensionVersion = extensionVersion.SafeTrim ();

			if (haveKey && !String.IsNullOrEmpty (extensionVersion)) {
				if (Version.TryParse (extensionVersion, out version))
					return true;

				Log.Info ("{0} version registry key found, but failed to parse valid version from {1}", extensionName, extensionVersion);
			}

			if (!haveKey)
				Log.Debug ("{0} version registry key not found", extensionName);
			else
				Log.Debug ("{0} version registry key found but no version information present", extensionName);

			version = null;
			extensionVersion = null;
			return false;
		}

		/// <summary>
		/// Builds ExtensionsDir plus a fixed vendor folder, the extension name and the version;
		/// without a version the path ends at the name folder. Returns null for absent editions or
		/// editions without an extensions directory.
		/// </summary>
		string GetFullExtensionPath (string extensionName, VisualStudioEdition vsEdition, Version version = null)
		{
			extensionName = extensionName.SafeTrim ();
			if (String.IsNullOrEmpty ("extensionName"))
				throw new ArgumentNullException ("extensionName");
			if (vsEdition == null)
				throw new ArgumentNullException ("vsEdition");

			if (!vsEdition.IsPresent || String.IsNullOrEmpty (vsEdition.ExtensionsDir))
				return null;

			return Path.Combine (vsEdition.ExtensionsDir, "Xamarin", extensionName, version == null ? String.Empty : version.ToString ());
		}

		/// <summary>
		/// Stops at the first edition whose folder yields a verified version, so the order of
		/// SupportedEditions decides which version is reported.
		/// </summary>
		bool GetExtensionVersionFromFilesystem (string extensionName, string[] extensionFiles, out Version version)
		{
			version = null;
			foreach (VisualStudioEdition vse in VisualStudioDetector.SupportedEditions) {
				if (GetExtensionVersionFromVS (extensionName, extensionFiles, vse, out version)) {
					Log.Debug ("Found extension {0} v{1} installed for VS {2}", extensionName, version, vse.Version);
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Editions tagged 2015 are never probed here. It picks the highest subfolder name that
		/// parses as a Version (among 3.9.1, 4.0 and temp, 4.0 wins) and accepts it only if that
		/// folder holds every file; lower folders are not tried.
		/// </summary>
		bool GetExtensionVersionFromVS (string extensionName, string[] extensionFiles, VisualStudioEdition vsEdition, out Version version)
		{
			version = null;
			if (!vsEdition.IsPresent || vsEdition.Tag == VisualStudioDetector.VS_2015_TAG)
				return false;

			string edExtDir = GetFullExtensionPath (extensionName, vsEdition);
			if (!Directory.Exists (edExtDir))
				return false;

			Version curVersion = null;
			string curVersionPath = null;
			foreach (string dir in Directory.EnumerateDirectories (edExtDir)) {
				Version ver;
				string t = Path.GetFileName (dir).Trim ();
				if (!Version.TryParse (t, out ver))
					continue;

				if (curVersion == null || curVersion < ver) {
					curVersion = ver.CloneFillWithZeros ();
					curVersionPath = dir;
				}
			}

			if (curVersion == null || !VerifyExtensionIsReallyThere (extensionName, vsEdition, curVersionPath, extensionFiles)) {
				Log.Debug ("Extension {0} not found in VS {1}", extensionName, vsEdition.Version);
				return false;
			}

			version = curVersion;
			return true;
		}

		/// <summary>
		/// Accepts the first supported edition whose folder for this exact version holds every
		/// file.
		/// </summary>
		bool VerifyExtensionIsReallyThere (string extensionName, Version version, string[] extensionFiles)
		{
			foreach (VisualStudioEdition v in VisualStudioDetector.SupportedEditions) {
				string path = GetFullExtensionPath (extensionName, v, version);
				if (VerifyExtensionIsReallyThere (extensionName, v, path, extensionFiles))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Every listed file must exist under extensionPath; the first missing one is logged and
		/// ends the check with false.
		/// </summary>
		bool VerifyExtensionIsReallyThere (string extensionName, VisualStudioEdition vsEdition, string extensionPath, string[] extensionFiles)
		{
			extensionName = extensionName.SafeTrim ();
			if (String.IsNullOrEmpty (extensionName))
				throw new ArgumentNullException ("extensionName");
			if (vsEdition == null)
				throw new ArgumentNullException ("vsEdition");
			extensionPath = extensionPath.SafeTrim ();
			if (String.IsNullOrEmpty ("extensionPath"))
				throw new ArgumentNullException ("extensionPath");

			if (extensionFiles == null || extensionFiles.Length == 0)
				throw new ArgumentNullException ("extensionFiles");

			foreach (string file in extensionFiles) {
				if (!File.Exists (Path.Combine (extensionPath, file))) {
					Log.Debug ("Extension {0} file {1} not found in VS {2}", extensionName, file, vsEdition.Version);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Add-in feature names changed form. Offered versions below 3.9.41 put the year into the
		/// name, while later or unparsable ones use the internal number. For example, 3.9.40 with
		/// VS 2013 uses 2013, and 3.9.41 uses 12.
		/// </summary>
		string GetMSIFeatureName (InstallerFeature feature)
		{
			bool oldName = false;
			Version updateVersion = GetUpdateVersion ();

			if (updateVersion != null) {
				oldName = updateVersion.Major < 3 ||
					(updateVersion.Major == 3 && updateVersion.Minor < 9) ||
					(updateVersion.Major == 3 && updateVersion.Minor == 9 && updateVersion.Build < 41);
			}

			string vsVersion = null;
			switch (feature) {
				case InstallerFeature.VSExtension_2012:
					vsVersion = oldName ? "2012" : "11";
					break;

				case InstallerFeature.VSExtension_2013:
					vsVersion = oldName ? "2013" : "12";
					break;

				case InstallerFeature.VSExtension_2015:
					vsVersion = oldName ? "2015" : "14";
					break;

				case InstallerFeature.IOS_SDK:
					return "XamarinIOS_MonoTouchSDK";

				case InstallerFeature.Android_SDK:
					return "XamarinAndroid_MFASDK";

				default:
					throw new InvalidOperationException (String.Format ("Unknown feature: {0}", feature));
			}

			if (String.IsNullOrEmpty (vsVersion))
				throw new InvalidOperationException ("Internal error");
			return "Xamarin_VS" + vsVersion + "_AddIn";
		}

		/// <summary>
		/// Lists the main package URL first, then every non-empty additional URL, whether or not
		/// NeedsUpdate kept it.
		/// </summary>
		List <string> GetAllDownloadURLs ()
		{
			var ret = new List <string> ();
			if (Info == null)
				return ret;

			ret.Add (Info.Url);
			List <AdditionalUrl> urls = Info.AdditionalUrls;

			if (urls != null && urls.Count > 0) {
				foreach (AdditionalUrl url in urls) {
					if (url == null || String.IsNullOrEmpty (url.Url))
						continue;
					ret.Add (url.Url);
				}
			}

			return ret;
		}

		/// <summary>
		/// Reads the installed version from the registry, then from extension folders. If neither
		/// gives one, all three extension features are queued (filtered by presence) and it returns
		/// false. Otherwise each present edition whose folder for that exact version lacks a listed
		/// file gets its feature queued; an edition with no path is skipped.
		/// </summary>
		bool Detect_Merged (out Version installedVersion)
		{
			installedVersion = null;

			string versionText;
			if (!GetExtensionVersionFromRegistry ("Xamarin", @"SOFTWARE\Xamarin\XamarinVS", "InstalledVersion", Constants.Windows.XamarinRegistryHive, out versionText, out installedVersion) || installedVersion == null) {
				if (!GetExtensionVersionFromFilesystem ("Xamarin", mergedExtensionFiles, out installedVersion) || installedVersion == null) {
					AddMissingFeature (InstallerFeature.VSExtension_2012);
					AddMissingFeature (InstallerFeature.VSExtension_2013);
					AddMissingFeature (InstallerFeature.VSExtension_2015);
					return false;
				}
			}

			foreach (VisualStudioEdition v in VisualStudioDetector.SupportedEditions) {
				if (!v.IsPresent)
					continue;

				string path = GetFullExtensionPath ("Xamarin", v, installedVersion);
				if (String.IsNullOrEmpty (path) || VerifyExtensionIsReallyThere ("Xamarin", v, path, mergedExtensionFiles))
					continue;

				// A present edition with any other tag throws, which aborts detection.
				switch (v.Tag) {
					case VisualStudioDetector.VS_2012_TAG:
						AddMissingFeature (InstallerFeature.VSExtension_2012);
						break;

					case VisualStudioDetector.VS_2013_TAG:
						AddMissingFeature (InstallerFeature.VSExtension_2013);
						break;

					case VisualStudioDetector.VS_2015_TAG:
						AddMissingFeature (InstallerFeature.VSExtension_2015);
						break;

					default:
						throw new InvalidOperationException (String.Format ("Unsupported VS version: {0}", v.Version));
				}
			}

			return true;
		}

		/// <summary>
		/// Polled until done; each IsCompleted call that still finds devenv adds one to
		/// AttemptNumber.
		/// </summary>
		internal class KillVisualStudioInteraction : IUserInteractionState
		{
			public event EventHandler BusyStart;
			public event EventHandler BusyStop;
			public bool Proceed { get; set; }
			public int InteractionId { get; internal set; }
			public int AttemptNumber { get; internal set; }
			public bool AbortInstallation { get; set; }
			public ISoftwareItem Owner { get; internal set; }

			public bool IsCompleted ()
			{
				// the detector is killed by VS on exit so we're always OK in such a case
				if (Utilities.RunningFromVS ())
					return true;

				if (Utilities.GetProcess ("devenv") == null)
					return true;
				AttemptNumber++;

				return false;
			}

			/// <summary>
			/// Goes through IsCompleted, so checking visibility also counts an attempt.
			/// </summary>
			public bool IsVisible ()
			{
				return !IsCompleted ();
			}

			public void BeginBusy ()
			{
			}

			public void EndBusy ()
			{
			}
		}
	}
}
