/*
 * Names an add-on that a package depends on, by API level, vendor and name (id and display text).
 * Unsure marks a dependency that the vendor manifest could not confirm.
 */
namespace Xamarin.Installer.AndroidSDK
{
	public class AndroidAddonDependencyInfo
	{
		public string ApiLevel { get; set; }
		public string NameDisplay { get; set; }
		public string NameId { get; set; }
		public string VendorDisplay { get; set; }
		public string VendorId { get; set; }
		public bool Unsure { get; set; }
	}

	public enum AndroidSystemImageAbi
	{
		Armeabi,
		ARMv7,
		X86,
		X86_64
	}

	public enum AndroidSDKPlatform
	{
		Windows,
		Mac,
		Linux
	}

	/// <summary>
	/// The platform the SDK is installed for, read once from the running system: Mac on macOS,
	/// otherwise Windows, since the program that runs this part is the Windows installer (under
	/// Mono it keeps its Windows layout too).
	/// </summary>
	public sealed class AndroidSDKContext
	{
		public static AndroidSDKContext Instance { get; } = new AndroidSDKContext ();

		public AndroidSDKPlatform Platform { get; }

		AndroidSDKContext ()
		{
			if (System.Environment.OSVersion.Platform != System.PlatformID.Win32NT && System.IO.Directory.Exists ("/System/Library"))
				Platform = AndroidSDKPlatform.Mac;
			else
				Platform = AndroidSDKPlatform.Windows;
		}
	}
}
