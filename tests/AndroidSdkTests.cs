using System;
using Xamarin.Installer.AndroidSDK;
using Xamarin.Installer.Common;
using Xunit;

public class AndroidSdkTests
{
	sealed class OfflineHelpers : IHelpers
	{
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
		public bool DownloadToString (Uri url, out string output) { output = null; return false; }
		public string GetPathForNamedDownload (string name) => null;
		public string GetRegistryKeyValue (string subKeyPath, string keyName, bool check64Node) => null;
	}

	[Fact]
	public void DiscoverFailsWhenTheManifestCannotBeDownloaded ()
	{
		var installer = new AndroidSDKInstaller (new OfflineHelpers ());
		Assert.False (installer.Discover ("24.4.1"));
	}
}
