/*
 * Provides product strings for the universal installer. The manifest and sizes download paths and
 * the embedded resource namespace depend on the platform passed in. Unix and MacOSX select the Mac
 * set, and every other PlatformID selects the Windows set. Resource file names, the product name
 * and the flavor name are fixed.
 */
using System;

namespace Xamarin.Web.Installer
{
	public class UniversalProductStringsProvider : IProductStringsProvider
	{
		public string ManifestDownloadRelativeURL { get; private set; }
		public string SizesDownloadRelativeURL { get; private set; }
		public string ManifestResourceNamespace { get; private set; }
		
		public string SizesResourceName { get {return "InstallationSizes.xml"; } }
		public string ManifestResourceName { get {return "InstallationManifest.xml"; } }
		
		public string ProductName { get { return "Xamarin"; } }
		public string InstallerFlavorName { get { return "Universal"; } }
		
		public UniversalProductStringsProvider (PlatformID platform)
		{			
			if (platform == PlatformID.Unix || platform == PlatformID.MacOSX) {
				ManifestDownloadRelativeURL = "Mac/Universal//InstallationManifest.xml";
				SizesDownloadRelativeURL = "Mac/Universal//InstallationSizes.xml";
				ManifestResourceNamespace = "MacInstaller.Resources";
			} else {
				ManifestDownloadRelativeURL = "Windows/Universal//InstallationManifest.xml";
				SizesDownloadRelativeURL = "Windows/Universal//InstallationSizes.xml";
				ManifestResourceNamespace = "WindowsInstaller.resources";
			}
		}
	}
}
