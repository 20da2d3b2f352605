/*
 * Detects an existing GTK# install through registry keys under the Novell or Xamarin vendor and a
 * gtk-sharp.dll on disk, then compares its version with the available one. NeedsUpdate sets
 * IsInstalled, InstalledVersion and NeedsInstall. An install is reported unless the registry, the
 * folder, the assembly and both versions all check out and the available version is not newer.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Xamarin.Web.Installer.Installer
{
	public class GtkSharpSoftwareItem : BaseSoftwareItem
	{
		const string CODE_POINT = "GTK#";
		
		protected override string IconBaseName {
			get { return "gtksharp"; }
		}
		
		string shortServerName;
		/// <summary>
		/// Computed on first read and cached; an empty result would be recomputed, but detection
		/// never returns one.
		/// </summary>
		public override string ShortServerName {
			get {
				if (string.IsNullOrEmpty (shortServerName))
					shortServerName = DetectShortServerName ();
				return shortServerName;
			}
		}
		
		string DetectShortServerName ()
		{
			string link = Info != null ? Info.Url : null;
			if (!string.IsNullOrEmpty (link)) {
				// Novell is tested before Xamarin, so a URL containing both names gives "Novell".
				if (link.IndexOf ("novell", StringComparison.OrdinalIgnoreCase) >= 0)
					return "Novell";
				if (link.IndexOf ("xamarin", StringComparison.OrdinalIgnoreCase) >= 0)
					return "Xamarin";
			}

			return "GtkSharp";
		}

		/// <summary>
		/// Returns true only when both the Version and InstallFolder default values exist; a
		/// missing version leaves installFolder null.
		/// </summary>
		bool GetInstallInfoFromRegistry (string vendorName, out string gtkSharpVersion, out string installFolder)
		{
			installFolder = null;
			
			gtkSharpVersion = Utilities.GetDefaultRegistryKeyValue (string.Format ("SOFTWARE\\{0}\\GtkSharp\\Version", vendorName), false);
			if (gtkSharpVersion == null)
				return false;
			
			installFolder = Utilities.GetDefaultRegistryKeyValue (string.Format ("SOFTWARE\\{0}\\GtkSharp\\InstallFolder", vendorName), false);
			if (installFolder == null)
				return false;
			
			return true;
		}
		
		public override bool NeedsUpdate ()
		{
			Version currentVer;
			
			Log.Info ("Checking whether GTK# needs installation/updating");
			
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;

			string gtkSharpVersion;
			string installFolder;

			// Novell keys are tried first. Xamarin keys are tried only when Novell lacks either
			// key or has an empty version, and their out values then replace Novell's.
			bool detected = (GetInstallInfoFromRegistry ("Novell", out gtkSharpVersion, out installFolder) && !string.IsNullOrEmpty (gtkSharpVersion)) ||
				(GetInstallInfoFromRegistry ("Xamarin", out gtkSharpVersion, out installFolder) && !string.IsNullOrEmpty (gtkSharpVersion));

			if (!detected) {
				Log.Info ("Previous GTK# not detected");
			} else if (installFolder != null && Directory.Exists (installFolder)) {
				string asmLoc = Path.Combine (installFolder, "lib", "gtk-sharp-2.0", "gtk-sharp.dll");
				if (!File.Exists (asmLoc)) {
					Log.Info ("Previous GTK# in Windows registry and on disk, but missing gtk-sharp.dll");
				} else {
					Version installedVersion;
					if (!Version.TryParse (gtkSharpVersion, out installedVersion)) {
						Log.Error ("Failed to parse previous GTK# version from '{0}'", gtkSharpVersion);
					} else {
						InstalledVersion = installedVersion;
						IsInstalled = true;
						// If the new version fails to parse, the item still counts as installed
						// but NeedsInstall stays true.
						if (!Version.TryParse (Info.Version as string, out currentVer)) {
							Log.Error ("Failed to parse new GTK# version from '{0}'", Info.Version);
						} else {
							NeedsInstall = currentVer > installedVersion;
							if (NeedsInstall)
								Log.Info ("Previous GTK# is older.");
						}
					}
				}
			} else {
				Log.Info ("Previous GTK# in Windows registry but not on disk.");
			}

			if (NeedsInstall)
				Log.Info ("GTK# {0} needs to be installed.", Info.Version);

			return NeedsInstall;
		}
	}
}
