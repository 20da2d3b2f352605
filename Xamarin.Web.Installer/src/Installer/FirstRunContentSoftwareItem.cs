/*
 * Decides whether bundled training content must be installed by comparing the version recorded in
 * its updateinfo file with the available version. A missing folder, index.html or updateinfo, or
 * any version that is empty or fails to parse, counts as needing an install.
 */
using System;
using System.IO;

namespace Xamarin.Web.Installer.Installer
{
	public class FirstRunContentSoftwareItem : BaseSoftwareItem
	{
		protected override string IconBaseName {
			get { return "frc"; }
		}
		
		public override string ShortServerName {
			get { return "Xamarin"; }
		}
		
		public override bool NeedsUpdate ()
		{
			// Set first so every early return below reports an install; only the final comparison
			// can clear it.
			NeedsInstall = true;
			
			string location = Utilities.FirstRunContentLocation;
			if (string.IsNullOrEmpty (location) || !Directory.Exists (location))
				return true;
			
			string indexFile = Path.Combine (location, "index.html");
			if (!File.Exists (indexFile))
				return true;
			
			string updateInfoFile = Path.Combine (location, "updateinfo");
			if (!File.Exists (updateInfoFile))
				return true;
			
			string ver = File.ReadAllText (updateInfoFile);
			if (string.IsNullOrEmpty (ver))
				return true;
			
			// The version is the second space-separated token, so text such as "v 3" yields "3".
			string[] parts = ver.Split (new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length < 2 || string.IsNullOrEmpty (parts [1]))
				return true;
			
			ver = GetVersionWithFixup (parts [1].Trim ());
			if (ver == null)
				return true;
			
			Version installedVersion;
			if (!Version.TryParse (ver, out installedVersion)) {
				Log.Info ("Failed to parse installed Training Material version, will reinstall");
				return true;
			}
			
			ver = GetVersionWithFixup (Info.Version as string);
			if (ver == null)
				return true;
			
			Version availableVersion;
			if (!Version.TryParse (ver, out availableVersion)) {
				Log.Info ("Failed to parse available Training Material version, will reinstall");
				return true;
			}
			
			NeedsInstall = availableVersion > installedVersion;

			return NeedsInstall;
		}
		
		string GetVersionWithFixup (string ver)
		{
			if (string.IsNullOrEmpty (ver))
				return null;
			
			// Version.TryParse needs at least two parts, so a bare "3" becomes "3.0".
			if (ver.IndexOf ('.') < 0) {
				ver = ver + ".0";
			}
			
			return ver;
		}
	}
}
