/*
 * Describes the Xamarin.Android SDK and its Visual Studio add-in to the installer. It supplies the
 * file lists, registry key, MSBuild folder name and per-edition feature names that the
 * XamarinSDKSoftwareItemBase logic uses for detection and installation. Version detection asks the
 * base class first and falls back to reading the install directory from the registry only if that
 * fails. Install builds a list of extra installer features, passes it to PrepareInstallation and
 * then runs the base install.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Xamarin.Web.Installer.Installer {
	public class MonoAndroidSdkSoftwareItem : XamarinSDKSoftwareItemBase
	{
		const string CODE_POINT = "MfA";
		
		static readonly string[] mfaMSBuildTools = new string[] {
			"mandroid.exe",
			"Xamarin.Android.Build.Tasks.dll",
			"Xamarin.Android.Common.targets",
			"Xamarin.Android.CSharp.targets"
		};

		static readonly string[] mfaExtensionFiles = new string[] {
			"Mono.Android.VisualStudio.dll",
			"Xamarin.AndroidDesigner.dll",
			"Mono.Android.VisualStudio.pkgdef",
			"Mono.AndroidTools.dll"
		};

		protected override string IconBaseName {
			get { return "mfa"; }
		}

		public override string ShortServerName {
			get { return "Xamarin"; }
		}

		protected override string ExtensionName {
			get { return "Xamarin.Android"; }
		}
		
		public override void UserInteractionComplete (IUserInteractionState state)
		{
			base.UserInteractionComplete (state);
		}
		
		public override bool HasAdditionalInfo {
			// True only when the SDK or the add-in is already present, and also either the
			// matching Visual Studio is absent or the add-in is still missing. For example, with
			// the SDK present, Visual Studio present and the add-in installed, the result is
			// false.
			get { return (!SdkMissing || !VsAddinMissing) && (!CorrectVisualStudioInstalled || (CorrectVisualStudioInstalled && VsAddinMissing)); }
		}
		
		protected override string[] ExtensionFiles {
			get { return mfaExtensionFiles; }
		}
		
		protected override string[] MSBuildFiles {
			get { return mfaMSBuildTools; }
		}
		
		protected override string RegistryRootKeyName {
			get { return @"SOFTWARE\Novell\Mono for Android"; }
		}
		
		protected override string ExtensionVSRoot {
			get { return "Xamarin.Android"; }
		}
		
		protected override string MSBuildProductRootDirName {
			get { return "Android"; }
		}

		protected override bool GetExtensionVersion (out string extensionVersion, out Version version)
		{
			// The base lookup wins, and the registry fallback below runs only when it fails.
			if (base.GetExtensionVersion (out extensionVersion, out version))
				return true;

			// Reads InstallDirectory from the LocalMachine key and treats the last segment of that
			// path as the version.
			if (Utilities.GetRegistryKeyValue (RegistryRootKeyName, "InstallDirectory", out extensionVersion, Microsoft.Win32.RegistryHive.LocalMachine, true) && !String.IsNullOrEmpty (extensionVersion)) {
				string installDir = extensionVersion;
				// A value ending in \4.8.1 yields "4.8.1". A value with no backslash leaves no
				// version string, so the parse below fails.
				int dp = extensionVersion.LastIndexOf ('\\');
				if (dp > -1)
					extensionVersion = extensionVersion.Substring (dp + 1);
				else
					extensionVersion = null;

				// A segment that is not a dotted number is rejected here, including the empty one
				// left by a trailing backslash, and the method then reports failure.
				if (!Version.TryParse (extensionVersion, out version)) {
					Log.Debug ("Failed to detect {0} version from the InstalledVersion key. Key value was '{1}'", ExtensionName, installDir);
					extensionVersion = null;
				}
			}

			return !String.IsNullOrEmpty (extensionVersion) && version != null;
		}	
		
		public override bool GetAdditionalInfo (out string linkTitle, out string title, out string detail)
		{
			linkTitle = title = detail = null;
			StringBuilder sb = new StringBuilder ();
			bool ret = GetAdditionalInfo (sb);
			// AdditionalInfoRenderDetail turns the builder text and the flag into the detail
			// string and may set the link title and title by reference. The method reports true if
			// any of the three ends up non-empty.
			detail = AdditionalInfoRenderDetail (sb, ret, ref linkTitle, ref title);	
			return !String.IsNullOrEmpty (title) || !String.IsNullOrEmpty (linkTitle) || !String.IsNullOrEmpty (detail);	
		}

		protected override string GetVSFeatureName (int vsEditionTag)
		{
			switch (vsEditionTag) {
				case VisualStudioDetector.VS_2010_TAG:
					return "XamarinAndroid_VS2010_AddIn";

				case VisualStudioDetector.VS_2012_TAG:
					return "XamarinAndroid_VS2012_AddIn";
					
				case VisualStudioDetector.VS_2013_TAG:
					return "XamarinAndroid_VS2013_AddIn";
					
				default:
					// Only the 2010, 2012 and 2013 edition tags map to a feature, and any other
					// tag throws.
					throw new NotSupportedException ("Unsupported VS edition");
			}
		}

		public override bool Install (uint tryNumber)
		{
			// The PCL profiles feature is requested on every install, while the SDK feature is
			// added only when the SDK was not detected.
			List<string> extraFeatures = new List<string> {
				"XamarinPclProfiles"
			};
				
			if (SdkMissing)
				extraFeatures.Add ("XamarinAndroid_MFASDK");
			
			// The feature list is handed over before base.Install runs.
			PrepareInstallation (extraFeatures);
			return base.Install (tryNumber);
		}
	}
}
