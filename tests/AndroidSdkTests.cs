using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Installer.AndroidSDK;
using Xamarin.Installer.Common;
using Xunit;

public class AndroidSdkTests
{
	sealed class OfflineHelpers : IHelpers
	{
		public string Manifest;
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
		public bool DownloadToString (Uri url, out string output) { output = Manifest; return output != null; }
		public string GetPathForNamedDownload (string name) => null;
		public string GetRegistryKeyValue (string subKeyPath, string keyName, bool check64Node) => null;
	}

	[Fact]
	public void DiscoverFailsWhenTheManifestCannotBeDownloaded ()
	{
		var installer = new AndroidSDKInstaller (new OfflineHelpers ());
		Assert.False (installer.Discover ("24.4.1"));
	}

	static AndroidSDKInstaller DiscoverSdkWithPlatform19 (out string sdk)
	{
		sdk = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "sdk-" + Guid.NewGuid ().ToString ("N"))).FullName;
		Directory.CreateDirectory (Path.Combine (sdk, "platforms", "android-19"));
		File.WriteAllText (Path.Combine (sdk, "platforms", "android-19", "source.properties"), "Pkg.Revision=4\nPlatform.Version=4.4\nAndroidVersion.ApiLevel=19\n");
		File.WriteAllText (Path.Combine (sdk, "platforms", "android-19", "android.jar"), "");
		var helpers = new OfflineHelpers { Manifest = "<sdk><platform api=\"19\" version=\"4.4\" revision=\"4\"><urls><url>android-19_r04.zip</url></urls></platform></sdk>" };
		var installer = new AndroidSDKInstaller (helpers);
		Assert.True (installer.Discover ("24.4.1", new List <string> { sdk }));
		return installer;
	}

	[Fact]
	public void DiscoverFindsTheInstalledPlatformOfAnSdk ()
	{
		AndroidSDKInstaller installer = DiscoverSdkWithPlatform19 (out string sdk);
		AndroidComponentBase platform = installer.FindInstance (sdk).Components.Single (c => c.Name == "android-19");
		Assert.True (platform.Present);
		Assert.False (platform.NeedsUpdate);
	}

	[Fact]
	public void SdkSelectionPageOpensAndSelectsTheFirstSdk ()
	{
		AndroidSDKInstaller installer = DiscoverSdkWithPlatform19 (out string sdk);
		var state = new Xamarin.Web.Installer.Installer.AndroidSoftwareItem.AndroidSelectSdkInteraction (new Xamarin.Web.Installer.Installer.AndroidSoftwareItem (), installer, new AndroidSDKInstaller.InstallationSet ()) {
			InteractionId = 1,
			AvailableSdks = installer.DiscoveredSdkInstances
		};

		var page = (System.Windows.Forms.Control) WindowsInstaller.Handlers.GetInteractionUI (state).Control;
		using (var form = new System.Windows.Forms.Form ()) {
			form.Controls.Add (page);
			form.Show ();
		}

		Assert.True (state.Proceed);
		Assert.True (installer.DiscoveredSdkInstances [0].Selected);
	}
}
