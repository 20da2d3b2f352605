/*
 * Plain data holder for one NDK release: version, tag, download URLs and target directory, with no
 * checks on any value.
 */
using System;

namespace Xamarin.Installer.AndroidSDK
{
	public sealed class NdkInfo
	{
		public string Version { get; set; }
		public string VersionTag { get; set; }

		public string Url { get; set; }

		// Split URLs for 32- and 64-bit versions of the NDK
		public string Url32Bit { get; set; }
		public string Url64Bit { get; set; }

		public string TargetDir { get; set; }
	}
}
