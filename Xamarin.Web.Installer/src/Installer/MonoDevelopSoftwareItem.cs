/*
 * Detects and installs Xamarin Studio by reading its version and install folder from the registry,
 * trying the Xamarin key before the older Novell one. NeedsUpdate compares the detected version
 * with the offered package. It records the binary path in the shared InstallationState only when
 * the installed copy is current, and clears that path otherwise. Install runs the base installer,
 * then reads the registry again to confirm the result and store the binary path.
 */
using System;
using System.IO;

using Microsoft.Win32;

namespace Xamarin.Web.Installer.Installer {
	
	public class MonoDevelopSoftwareItem : BaseSoftwareItem
	{
		const string CODE_POINT = "Xamarin Studio";
		
		/// <summary>
		/// Formatted with the vendor name, this gives SOFTWARE\Xamarin\XamarinStudio and
		/// SOFTWARE\Novell\XamarinStudio.
		/// </summary>
		const string RegistryKeyFormat = @"SOFTWARE\{0}\XamarinStudio";
		static readonly string NovellRegistryKey = String.Format (RegistryKeyFormat, "Novell");
		public static readonly string XamarinRegistryKey = String.Format (RegistryKeyFormat, "Xamarin");
		
		protected override string IconBaseName {
			get { return "monodevelop"; }
		}
		
		public override string ShortServerName {
			get { return CODE_POINT; }
		}

		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking whether Xamarin Studio needs installation/updating");			
			// Starts from "not installed, needs install", so each failed check below leaves the
			// item marked for installation.
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;
						
			string installedVersion, installedReleaseId, dir, mdPath;
			Version previousVersion;
			
			// Each failed check only logs, and NeedsInstall stays true from the reset above.
			if (!VerifyInstallation (out installedVersion, out installedReleaseId, out dir, out mdPath)) {
				Log.Info ("Xamarin Studio not detected.");
			} else if (dir == null) {
				Log.Info ("Xamarin Studio installation folder not found.");
			} else if (mdPath == null) {
				Log.Info ("Xamarin Studio binary not found.");
			} else if (!Version.TryParse (installedVersion, out previousVersion)) {
				Log.Error ("Failed to parse previous Xamarin Studio version from '{0}'", installedVersion);
			} else {
				InstalledVersion = previousVersion;
				IsInstalled = true;
				
				Version curVersion;
				
				// If the offered version cannot be parsed, the item counts as installed but still
				// needs install, and the shared MonoDevelopPath is left untouched.
				if (!Version.TryParse (Info.Version, out curVersion)) {
					Log.Error ("Failed to parse new Xamarin Studio version from '{0}'", Info.Version);
				} else {
					// Only a strictly newer offered version triggers an install. For example,
					// installed 5.0.1 and offered 5.0.2 gives true, while an equal or older
					// offered version gives false.
					NeedsInstall = curVersion > previousVersion;
					if (curVersion == previousVersion && !String.IsNullOrEmpty (installedReleaseId)) {
						// check the release ID
						dynamic releaseId = Info.ReleaseId;
						string s = releaseId as string;
						long id, iid;
						if (!String.IsNullOrEmpty (s) && Int64.TryParse (s, out id) && Int64.TryParse (installedReleaseId, out iid) && id > iid)
							NeedsInstall = true;
					}
					
					// The shared path is cleared while an install is pending and set to the
					// detected binary only when the installed copy is current.
					if (NeedsInstall) {
						Log.Info ("Installed Xamarin Studio is older.");
						InstallationState.Instance.MonoDevelopPath = null;
					} else {
						InstallationState.Instance.MonoDevelopPath = mdPath;
					}
				}
			}
			
			if (NeedsInstall)
				Log.Info ("Xamarin Studio {0} needs to be installed.", Info.Version);

			return NeedsInstall;
		}
		
		public override bool Install (uint tryNumber)
		{
			// A failed base install is returned as is, without touching the shared path.
			if (!base.Install (tryNumber))
				return false;

			string version, releaseId, path, mdPath;
			// Re-reading the registry confirms the installer left a usable binary and supplies its
			// path.
			if (!VerifyInstallation (out version, out releaseId, out path, out mdPath)) {
				Log.Error ("Xamarin Studio not found after successful installation.");
				return false;
			}
			
			InstallationState.Instance.MonoDevelopPath = mdPath;
			return true;
		}
		
		bool VerifyInstallation (out string monoDevelopVersion, out string monoDevelopReleaseId, out string installDir, out string mdPath)
		{
			return GetMonoDevelopInfoFromRegistry (out monoDevelopVersion, out monoDevelopReleaseId, out installDir, out mdPath);
		}
		
		bool GetMonoDevelopInfoFromRegistry (out string version, out string monoDevelopReleaseId, out string installDir, out string mdBinaryPath)
		{
			mdBinaryPath = null;
			monoDevelopReleaseId = null;
			installDir = null;
			
			// The Xamarin key is tried first, and the Novell key is read only when the Xamarin key
			// yields no version. Whichever key supplied the version is also used for Path and
			// ReleaseId.
			version = Utilities.GetRegistryKeyValue (XamarinRegistryKey, "Version", true);
			string key;
			
			if (String.IsNullOrEmpty (version)) {
				version = Utilities.GetRegistryKeyValue (NovellRegistryKey, "Version", true);
				if (String.IsNullOrEmpty (version))
					return false;
				
				key = NovellRegistryKey;
			} else {
				key = XamarinRegistryKey;
			}

			monoDevelopReleaseId = Utilities.GetRegistryKeyValue (key, "ReleaseId", true);
			installDir = Utilities.GetRegistryKeyValue (key, "Path", true);
			// A missing or nonexistent directory fails detection, though the version out value
			// keeps what was read.
			if (String.IsNullOrEmpty (installDir) || !Directory.Exists (installDir)) {
				installDir = null;
				return false;
			}

			// The binary is expected at <Path>\bin\XamarinStudio.exe, and detection fails if that
			// file is absent.
			mdBinaryPath = Path.Combine (installDir, "bin", "XamarinStudio.exe");
			if (!File.Exists (mdBinaryPath)) {
				mdBinaryPath = null;
				return false;
			}

			return true;
		}
	}
}
