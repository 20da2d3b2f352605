/*
 * Holds the fixed names, file names, registry locations, manifest paths and identifier strings
 * used across the installer, grouped into nested static classes by platform or purpose. Most
 * members are compile-time constants; the rest are readonly fields. On Windows, the default
 * Android SDK folder is computed the first time the Windows class is used. The manual-installation
 * classes hold string identifiers for conditions, executables and variables. Interactions holds
 * small numeric identifiers.
 */
namespace Xamarin.Web.Installer {

	using System;
	using System.IO;

	using Microsoft.Win32;

	using Xamarin.Installer.AndroidSDK;

	public static class Constants
	{
		public const string InstallationManifestName = "InstallationManifest.xml";
		public const string InstallationSizesName = "InstallationSizes.xml";

		public const string InstallationManifestResourceName = "InstallationManifest.xml";
		public const string InstallationSizesResourceName = "InstallationSizes.xml";
		public const string AddonsListName = "addons_list-2.xml";
		public static readonly string DefaultOfflineStorePath = "files";

		public const string XamarinInstallerDownloadsBaseUrl = "https://downloads.vendor.example/installer_assets/v3/";
		public const string NetworkAvailableCheckUrl = "http://google.com/";

		public const string BaseTempSubdirectoryName = "Universal";

		public const string XamarinSupportEmail = "support@vendor.example";
		public const string XamarinTutorialsUrl = "https://developer.vendor.example";
		/// <summary>
		/// The suffix is empty, so appending it to a manifest base path leaves the path unchanged.
		/// </summary>
		public const string UniversalManifestBaseUrlSuffix = "";

		public static class Mac {
			public const string MonoTouchManifestBaseUrl = "Mac/MonoTouch/";
			public const string MonoForAndroidManifestBaseUrl = "Mac/MonoForAndroid/";
			public const string UniversalManifestBaseUrl = "Mac/Universal/";

			/// <summary>
			/// Built with Path.Combine, so the separator matches the running platform.
			/// </summary>
			public static readonly string AnalyticsSettingsHomeRelativePath = Path.Combine ("Library", "Preferences", "Xamarin", "userAnalyticsSettings.xml");

			public const string MSBuildAndroidRoot = "Android";

			public const string MonoTouchHeadlessFlagFile = "/tmp/MONOTOUCH_HEADLESS_INSTALL";
			public const string MonoAndroidHeadlessFlagFile = "/tmp/MONODROID_HEADLESS_INSTALL";
		}

		public static class Windows
		{
			public const string UniversalManifestBaseUrl = "Windows/Universal/";

			/// <summary>
			/// This literal is only a starting value: the static constructor below replaces it
			/// before any member of Windows can be read.
			/// </summary>
			public static readonly string AndroidSdkDefaultOfficialDestination = "C:\\Program Files\\Android\\android-sdk";

			public const string MSBuildVendorRoot = "Xamarin";
			public const string MSBuildAndroidRoot = "Android";
			public const string MSBuildIOSRoot = "iOS";

			public const string XamarinRegistryRootKey = "SOFTWARE\\Xamarin";
			/// <summary>
			/// Registry keys below are opened under the current-user hive, so their values are per
			/// user.
			/// </summary>
			public static readonly RegistryHive XamarinRegistryHive = RegistryHive.CurrentUser;
			/// <summary>
			/// Joins the root key and the XamarinVS subkey at compile time.
			/// </summary>
			public const string XamarinVSRegistryKey = XamarinRegistryRootKey + "\\XamarinVS";
			public const string XamarinVSInstalledVersionRegistryKey = "InstalledVersion";
			public const string XamarinAnalyticsAskedRegistrySubKey = "AnalyticsAsked";
			public const string XamarinAnalyticsConsentRegistrySubKey = "AnalyticsConsent";

			/// <summary>
			/// When Utilities.OSInformation.Is64Bit is true, the 32-bit Program Files (x86) folder
			/// is chosen; otherwise the plain Program Files folder is used. The default then
			/// becomes that folder\Android\android-sdk, for example C:\Program Files
			/// (x86)\Android\android-sdk.
			/// </summary>
			static Windows ()
			{
				string programFilesDir;
				if (Utilities.OSInformation.Is64Bit) {
					programFilesDir = Environment.GetFolderPath (Environment.SpecialFolder.ProgramFilesX86);
				} else {
					programFilesDir = Environment.GetFolderPath (Environment.SpecialFolder.ProgramFiles);
				}
				Constants.Windows.AndroidSdkDefaultOfficialDestination = Path.Combine (programFilesDir, Constants.Windows.MSBuildAndroidRoot, "android-sdk");
			}
		}

		public static class Android {
			public const string DefaultTag = "default";
			public const AndroidSystemImageAbi DefaultABI = AndroidSystemImageAbi.ARMv7;
		}

		public static class AndroidManualInstallationDocConditions {
			public const string TargetDirIsLibrary = "TargetDirIsLibrary";
			public const string NDKTargetDirIsLibrary = "NDKTargetDirIsLibrary";
			public const string NeedMainSDK = "NeedMainSDK";
			public const string NeedNDK = "NeedNDK";
		}

		public static class AndroidManualInstallationDocExecutables {
			public const string SdkManager = "SdkManager";
			public const string AvdManager = "AvdManager";
		}

		public static class AndroidManualInstallationDocVariables {
			public const string TargetDir = "TargetDir";
			public const string Platforms = "Platforms";

			// NDK:
			public const string NDKTargetDir = "NDKTargetDir";
			public const string NDKUrl = "NDKUrl";
			public const string NDKVersion = "NDKVersion";
		}

		public static class CommonManualInstallationDocExecutables {
			public const string TerminalApp = "TerminalApp";
		}

		public static class CommonManualInstallationDocVariables {
			public const string Name = "Name";
			public const string Version = "Version";
			public const string Url = "Url";
		}

		public static class Interactions {
			public const int AndroidSelectSdk = 1;
			public const int MfAKillVS = 2;
		}

		public static class ManualInstructionsDefaults {
			/// <summary>
			/// Contains one {0} placeholder, so callers must supply an argument to String.Format.
			/// The angle brackets around it are HTML-escaped.
			/// </summary>
			public const string NotAvailableHTML =
				"\n<html>\n<head><title>Manual installation instructions not available</title></head>\n<body>\n" +
				"<p>We apologize but manual installation instructions cannot be generated at this point.</p>\n" +
				"<p>Please contact <strong>Xamarin Support &lt;{0}&gt;</strong> for help. Thank you!</p>\n</body>\n";
		}

		/// <summary>
		/// Several of these names share the same string, so they cannot be told apart by value.
		/// </summary>
		public static class ProductNames {
			public const string Android = "Xamarin.Android";
			public const string MonoTouch = "Xamarin.iOS";
			public const string MonoTouchForVS = "Xamarin.iOS for Visual Studio";
			public const string XamarinForVS = "Xamarin";
			public const string UniversalInstaller = "Xamarin";
		}

		public static class SelectionOptions {
			public const string XISDK = "XISDK";
			public const string XASDK = "XASDK";
		}

		/// <summary>
		/// Folder names; the Android and MonoTouch entries carry the same strings as the matching
		/// product names.
		/// </summary>
		public static class WindowsExtensionDirs {
			public const string Android = "Xamarin.Android";
			public const string MonoTouch = "Xamarin.iOS";
			public const string XamarinForVS = "Xamarin";
			public const string ProductRoot = "Xamarin";
		}
	}
}
