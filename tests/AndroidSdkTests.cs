/*
 * Tests AndroidSDKInstaller against SDK folders built in the temp directory and manifests served
 * from memory by OfflineHelpers, so no network is used. Each test writes the source.properties and
 * marker files of the components it needs, passes the folder to Discover, then checks the
 * components, licenses or download items found for that instance. Two tests also show the SDK
 * selection page in a WinForms form and read back what it wrote into its interaction state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Installer.AndroidSDK;
using Xamarin.Installer.Common;
using Xunit;

public class AndroidSdkTests
{
	/// <summary>
	/// Every member except DownloadToString returns a fixed empty answer: sizes of 0, null paths,
	/// no special files and no registry values.
	/// </summary>
	sealed class OfflineHelpers : IHelpers
	{
		/// <summary>
		/// Returned for every download while Manifests is null; if both are null, every download
		/// fails.
		/// </summary>
		public string Manifest;
		/// <summary>
		/// When set, each download gets the text stored under its URL's file name instead.
		/// </summary>
		public Dictionary <string, string> Manifests;
		public bool Is64BitOS => true;
		public string HomeDirectory => Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
		public string UserName => Environment.UserName;
		public bool IsCaseSensitiveFileSystem => true;
		public void SetOperationStatus (OperationStatus status) { }
		public bool IsSpecialFile (string filePath) => false;
		public void CopySpecialFile (string source, string target) { }
		public ulong GetUrlContentLength (Uri url) => 0;
		public string Unzip (string baseDirectory, string archivePath, string fileOwnerName = null) => null;
		public ulong GetAndroidComponentOnDiskSize (Uri url) => 0;
		public bool DownloadToString (Uri url, out string output)
		{
			output = Manifests == null ? Manifest : Manifests.TryGetValue (Path.GetFileName (url.LocalPath), out string text) ? text : null;
			return output != null;
		}
		public string GetPathForNamedDownload (string name) => null;
		public string GetRegistryKeyValue (string subKeyPath, string keyName, bool check64Node) => null;
	}

	[Fact]
	public void DiscoverFailsWhenTheManifestCannotBeDownloaded ()
	{
		// No manifest is set, so the download fails and Discover is expected to return false.
		var installer = new AndroidSDKInstaller (new OfflineHelpers ());
		Assert.False (installer.Discover ("24.4.1"));
	}

	/// <summary>
	/// Builds an SDK whose platforms/android-19 holds revision 4 and runs Discover with a manifest
	/// offering that same revision; the SDK path is returned through sdk.
	/// </summary>
	static AndroidSDKInstaller DiscoverSdkWithPlatform19 (out string sdk)
	{
		// The "N" format gives 32 hex digits without dashes, so each call gets its own folder.
		sdk = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "sdk-" + Guid.NewGuid ().ToString ("N"))).FullName;
		Directory.CreateDirectory (Path.Combine (sdk, "platforms", "android-19"));
		// Revision 4 here equals the manifest's revision="4", which is what
		// DiscoverFindsTheInstalledPlatformOfAnSdk relies on for NeedsUpdate to be false.
		File.WriteAllText (Path.Combine (sdk, "platforms", "android-19", "source.properties"), "Pkg.Revision=4\nPlatform.Version=4.4\nAndroidVersion.ApiLevel=19\n");
		File.WriteAllText (Path.Combine (sdk, "platforms", "android-19", "android.jar"), "");
		var helpers = new OfflineHelpers { Manifest = "<sdk><platform api=\"19\" version=\"4.4\" revision=\"4\"><urls><url>android-19_r04.zip</url></urls></platform></sdk>" };
		var installer = new AndroidSDKInstaller (helpers);
		// The second argument lists the folders to search, here only the SDK just built.
		Assert.True (installer.Discover ("24.4.1", new List <string> { sdk }));
		return installer;
	}

	[Fact]
	public void DiscoverFindsTheInstalledPlatformOfAnSdk ()
	{
		AndroidSDKInstaller installer = DiscoverSdkWithPlatform19 (out string sdk);
		// Single throws unless exactly one component of this instance is named android-19.
		AndroidComponentBase platform = installer.FindInstance (sdk).Components.Single (c => c.Name == "android-19");
		Assert.True (platform.Present);
		Assert.False (platform.NeedsUpdate);
	}

	/// <summary>
	/// Opens the SDK selection page for these SDKs, as the installer does, and returns its state.
	/// </summary>
	static Xamarin.Web.Installer.Installer.AndroidSoftwareItem.AndroidSelectSdkInteraction ShowSdkPage (AndroidSDKInstaller installer, List <AndroidSdkInstance> sdks)
	{
		// The state is given a new software item and an empty InstallationSet; InteractionId and
		// AvailableSdks are set before the UI is built from it.
		var state = new Xamarin.Web.Installer.Installer.AndroidSoftwareItem.AndroidSelectSdkInteraction (new Xamarin.Web.Installer.Installer.AndroidSoftwareItem (), installer, new AndroidSDKInstaller.InstallationSet ()) {
			InteractionId = 1,
			AvailableSdks = sdks
		};

		var page = (System.Windows.Forms.Control) WindowsInstaller.Handlers.GetInteractionUI (state).Control;
		// Form.Show creates the page's handles and raises its load events as the installer's
		// window would; the using block disposes the form right away, so the test reads only what
		// the page put into state while being shown.
		using (var form = new System.Windows.Forms.Form ()) {
			form.Controls.Add (page);
			form.Show ();
		}
		return state;
	}

	[Fact]
	public void SdkSelectionPageOpensAndSelectsTheFirstSdk ()
	{
		AndroidSDKInstaller installer = DiscoverSdkWithPlatform19 (out string sdk);
		// The installer's own discovered list is passed, so its first entry is the SDK built
		// above.
		var state = ShowSdkPage (installer, installer.DiscoveredSdkInstances);

		// No button is clicked: the page is expected to set Proceed and select the first SDK on
		// its own.
		Assert.True (state.Proceed);
		Assert.True (installer.DiscoveredSdkInstances [0].Selected);
	}

	[Fact]
	public void SdkSelectionPageOffersTheDefaultLocation ()
	{
		// An installer that discovered nothing and a list holding one null entry; the page is
		// expected to fall back to the default SDK location.
		var state = ShowSdkPage (new AndroidSDKInstaller (new OfflineHelpers ()), new List <AndroidSdkInstance> { null });

		Assert.True (state.Proceed);
		Assert.True (state.UseDefaultSdkLocation);
	}

	/// <summary>
	/// A new SDK folder holding the given files.
	/// </summary>
	static string Sdk (params (string Name, string Text)[] files)
	{
		// Each name is a relative path with forward slashes; its parent folders are made before
		// writing, so ("tools/source.properties", ...) creates tools first. Sdk() with no files
		// gives an empty folder.
		string sdk = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "sdk-" + Guid.NewGuid ().ToString ("N"))).FullName;
		foreach (var file in files) {
			Directory.CreateDirectory (Path.GetDirectoryName (Path.Combine (sdk, file.Name)));
			File.WriteAllText (Path.Combine (sdk, file.Name), file.Text);
		}
		return sdk;
	}

	static AndroidSdkInstance Discover (AndroidSDKInstaller installer, string sdk)
	{
		// Asserts that discovery succeeds before looking up the instance for that path.
		Assert.True (installer.Discover ("24.4.1", new List <string> { sdk }));
		return installer.FindInstance (sdk);
	}

	/// <summary>
	/// Two platforms, api 19 under license a and api 21 under license b, with the license texts
	/// kept in the licenses element; against an empty SDK both are missing.
	/// </summary>
	const string TwoPlatforms = "<sdk><licenses><license id=\"a\">License A</license><license id=\"b\">License B</license></licenses>" +
		"<platform api=\"19\" version=\"4.4\" revision=\"4\" license=\"a\"><urls><url>android-19_r04.zip</url></urls></platform>" +
		"<platform api=\"21\" version=\"5.0\" revision=\"2\" license=\"b\"><urls><url>android-21_r02.zip</url></urls></platform></sdk>";

	[Fact]
	public void LicensesListEveryOutdatedComponentsLicense ()
	{
		// The SDK is empty, so both requested platforms are outdated and the test expects the
		// texts of both licenses, not their ids.
		var installer = new AndroidSDKInstaller (new OfflineHelpers { Manifest = TwoPlatforms });
		AndroidSdkInstance instance = Discover (installer, Sdk ());
		var set = new AndroidSDKInstaller.InstallationSet { Platforms = new List <AndroidSDKInstaller.InstallationSetPlatform> {
			new AndroidSDKInstaller.InstallationSetPlatform { ApiLevel = "19" }, new AndroidSDKInstaller.InstallationSetPlatform { ApiLevel = "21" } } };

		List <string> licenses = installer.GetLicenses (instance, set);

		Assert.Contains ("License A", licenses);
		Assert.Contains ("License B", licenses);
	}

	[Fact]
	public void DownloadItemsForASetWithoutPlatformsListTheEssentials ()
	{
		var installer = new AndroidSDKInstaller (new OfflineHelpers { Manifest = TwoPlatforms });
		Discover (installer, Sdk ());

		// An InstallationSet with nothing set, checked against the whole installer rather than one
		// instance; the test expects no download items at all.
		Assert.Empty (installer.GetDownloadItems (new AndroidSDKInstaller.InstallationSet ()));
	}

	[Fact]
	public void AnOlderMainSdkNeedsAnUpdateEvenWithAllItsToolFiles ()
	{
		// Tools revision 20 with android.bat, mksdcard.exe and emulator.exe all present; the test
		// expects the main SDK still to be flagged, so the files alone do not make it current.
		string sdk = Sdk (("tools/source.properties", "Pkg.Revision=20\n"), ("tools/android.bat", ""), ("tools/mksdcard.exe", ""), ("tools/emulator.exe", ""));
		Assert.True (Discover (new AndroidSDKInstaller (new OfflineHelpers { Manifest = TwoPlatforms }), sdk).NeedsMainSDKUpdate);
	}

	[Fact]
	public void AnInstalledSystemImageWithAnOlderRevisionNeedsAnUpdate ()
	{
		// The trailing slash lets each file name be appended directly to form a path under the x86
		// folder.
		string image = "system-images/android-19/default/x86/";
		// Installed revision 3 against revision 5 in the manifest: 3 < 5, so the image is expected
		// to be present and to need an update.
		string sdk = Sdk ((image + "source.properties", "Pkg.Revision=3\nSystemImage.Abi=x86\n"), (image + "kernel-qemu", ""), (image + "system.img", ""), (image + "ramdisk.img", ""), (image + "userdata.img", ""));
		var installer = new AndroidSDKInstaller (new OfflineHelpers { Manifest = "<sdk><system-image api=\"19\" abi=\"x86\" revision=\"5\"><urls><url>x86-19_r05.zip</url></urls></system-image></sdk>" });

		// Single expects the installed image and the manifest's entry to end up as one component.
		AndroidComponentBase systemImage = Discover (installer, sdk).Components.OfType <AndroidComponentSystemImage> ().Single ();

		Assert.True (systemImage.Present);
		Assert.True (systemImage.NeedsUpdate);
	}

	[Fact]
	public void ARequestedBuildToolThatIsCurrentIsNotInstalledAgain ()
	{
		string tool = "build-tools/23.0.1/";
		// Revision 23.0.1 on disk equals the manifest's revision="23.0.1".
		string sdk = Sdk ((tool + "source.properties", "Pkg.Revision=23.0.1\n"), (tool + "aapt.exe", ""), (tool + "aidl.exe", ""));
		var installer = new AndroidSDKInstaller (new OfflineHelpers { Manifest = "<sdk><build-tool revision=\"23.0.1\"><urls><url>build-tools_r23.0.1.zip</url></urls></build-tool></sdk>" });
		AndroidSdkInstance instance = Discover (installer, sdk);

		var set = new AndroidSDKInstaller.InstallationSet { BuildToolVersion = new Version (23, 0, 1, 0) };
		Assert.DoesNotContain (installer.GetDownloadItems (instance, set), item => item.Name.Contains ("build-tool"));
	}

	[Fact]
	public void GoogleSystemImagesKeepTheirAddons ()
	{
		// Binds the sdk prefix to the same repository namespace in all three manifests.
		const string Ns = "xmlns:sdk=\"http://schemas.android.com/sdk/android/repository/12\"";
		// Three manifests keyed by file name: the repository with platform 19, an addons list that
		// points to sys-img.xml, and that system image list with a google_apis tag and a google
		// add-on.
		var installer = new AndroidSDKInstaller (new OfflineHelpers { Manifests = new Dictionary <string, string> {
			{ "repository-12.xml", "<sdk:sdk-repository " + Ns + "><sdk:platform><sdk:version>4.4</sdk:version><sdk:api-level>19</sdk:api-level><sdk:revision>4</sdk:revision>" +
				"<sdk:archives><sdk:archive><sdk:size>4</sdk:size><sdk:url>android-19_r04.zip</sdk:url></sdk:archive></sdk:archives></sdk:platform></sdk:sdk-repository>" },
			{ "addons_list-2.xml", "<sdk:sdk-addons-list " + Ns + "><sdk:sys-img-site><sdk:url>sys-img.xml</sdk:url></sdk:sys-img-site></sdk:sdk-addons-list>" },
			{ "sys-img.xml", "<sdk:sdk-sys-img " + Ns + "><sdk:system-image><sdk:api-level>19</sdk:api-level><sdk:revision>5</sdk:revision><sdk:abi>x86</sdk:abi>" +
				"<sdk:tag-id>google_apis</sdk:tag-id><sdk:add-on><sdk:vendor-id>google</sdk:vendor-id><sdk:vendor-display>Google Inc.</sdk:vendor-display></sdk:add-on>" +
				"<sdk:archives><sdk:archive><sdk:size>4</sdk:size><sdk:url>x86-19_r05.zip</sdk:url></sdk:archive></sdk:archives></sdk:system-image></sdk:sdk-sys-img>" } } }, false) {
			// Only the file name of each URL is looked up by OfflineHelpers, so this loopback
			// address is never contacted; the manifest name is set to the plain key held in
			// Manifests.
			BaseRepositoryURL = "http://127.0.0.1/android/",
			GoogleRepositoryManifestNameFormat = "repository-12.xml"
		};

		AndroidComponentBase systemImage = Discover (installer, Sdk ()).Components.OfType <AndroidComponentSystemImage> ().Single ();

		// The vendor-id from the add-on element in sys-img.xml is expected on the discovered
		// image.
		Assert.Equal ("google", systemImage.AddonsInfo.Single ().VendorId);
	}
}
