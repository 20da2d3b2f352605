/*
 * Finds installed Visual Studio 2012, 2013 and 2015 by reading the local-machine registry in the
 * static constructor, and stores the results on three shared VisualStudioEdition objects. For each
 * release, CheckVersion probes servicing keys under the Wow6432Node base first and then the plain
 * SOFTWARE base, trying each accepted edition name in turn. On a hit, Detect fills in the edition
 * name, the two version numbers, the devenv path and the extensions folder, the last two read from
 * the setup key. Callers read VS2012, VS2013, VS2015 or SupportedEditions, which this class sets
 * only during type initialisation.
 */
using System;
using Microsoft.Win32;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
    public static class VisualStudioDetector
    {
	    /// <summary>
	    /// Tags are release years, and InstallVSIX compares them to prefer the newest installation.
	    /// </summary>
	    public const int VS_2010_TAG = 2010;
	    public const int VS_2012_TAG = 2012;
	    public const int VS_2013_TAG = 2013;
		public const int VS_2015_TAG = 2015;

	    const RegistryHive vsHive = RegistryHive.LocalMachine;
	    const string vsWow64RegistryBase = "SOFTWARE\\Wow6432Node";
	    const string vsRegistryBase = "SOFTWARE";
	    /// <summary>
	    /// Formatted with the version key and an edition name, giving for example
	    /// SOFTWARE\Wow6432Node\Microsoft\DevDiv\VS\Servicing\11.0\professional.
	    /// </summary>
	    const string vsRegistrySubKeyFormat = "\\Microsoft\\DevDiv\\VS\\Servicing\\{0}\\{1}";
	    const string vsSetupRegistryKeyFormat = "\\Microsoft\\VisualStudio\\{0}\\Setup\\VS";

	    static readonly string[] correctVS2010Editions = {"VSTSCore", "VSTDCore", "PROCore"};
	    static readonly string[] correctVS2012Editions = {"ultimate", "premium", "professional"};
	    static readonly string[] correctVS2013Editions = {"ultimate", "premium", "professional", "community", "core"};
		static readonly string[] correctVS2015Editions = {"enterprise", "professional", "community"};

	    /// <summary>
	    /// Order matters here: the Wow6432Node base is tried first, and the first base that yields
	    /// a value wins in both GetVSPath and CheckVersion.
	    /// </summary>
	    static readonly string[] vsKeyBases = {vsWow64RegistryBase, vsRegistryBase};

	    public static VisualStudioEdition VS2012 { get; private set; }
	    public static VisualStudioEdition VS2013 { get; private set; }
	    public static VisualStudioEdition VS2015 { get; private set; }

	    public static VisualStudioEdition[] SupportedEditions { get; private set; }

	    /// <summary>
	    /// Detection runs here, so the first access to any member of the class performs all the
	    /// registry reads. Each edition starts out marked not present.
	    /// </summary>
	    static VisualStudioDetector ()
	    {
		    VS2012 = new VisualStudioEdition {
			    Version = "2012",
				SimpleVersion = 11,
			    IsPresent = false,
			    Tag = VS_2012_TAG,
			    InstallerFeatureName = "VisualStudio11Addin"
		    };
		    VS2013 = new VisualStudioEdition {
			    Version = "2013",
				SimpleVersion = 12,
			    IsPresent = false,
			    Tag = VS_2013_TAG,
			    InstallerFeatureName = "VisualStudio12Addin"
		    };
		    VS2015 = new VisualStudioEdition {
		    	Version = "2015",
		    	SimpleVersion = 14,
				IsPresent = false,
				Tag = VS_2015_TAG,
				InstallerFeatureName = "VisualStudio14Addin"
		    };

		    SupportedEditions = new [] { VS2012, VS2013, VS2015 };
		    Detect ();
	    }

	    static void Detect ()
	    {
		    string detectedEdition;
		    Version internalVersion;
		    Version internalDetectedVersion;
		    // An edition is marked present only when CheckVersion returns true. Otherwise its path
		    // and version properties keep their unset defaults.
		    if (CheckVersion (correctVS2012Editions, "11.0", out detectedEdition, out internalVersion, out internalDetectedVersion)) {
			    VS2012.IsPresent = true;
			    VS2012.Edition = detectedEdition;
			    VS2012.DevenvPath = GetDevenvPath ("11.0");
			    VS2012.ExtensionsDir = GetExtensionsDir ("11.0");
			    VS2012.InternalVersion = internalVersion;
			    VS2012.InternalDetectedVersion = internalDetectedVersion;
		    }

		    if (CheckVersion (correctVS2013Editions, "12.0", out detectedEdition, out internalVersion, out internalDetectedVersion)) {
			    VS2013.IsPresent = true;
			    VS2013.Edition = detectedEdition;
			    VS2013.DevenvPath = GetDevenvPath ("12.0");
			    VS2013.ExtensionsDir = GetExtensionsDir ("12.0");
			    VS2013.InternalVersion = internalVersion;
			    VS2013.InternalDetectedVersion = internalDetectedVersion;
		    }

			if (CheckVersion (correctVS2015Editions, "14.0", out detectedEdition, out internalVersion, out internalDetectedVersion)) {
				VS2015.IsPresent = true;
				VS2015.Edition = detectedEdition;
				VS2015.DevenvPath = GetDevenvPath ("14.0");
				VS2015.ExtensionsDir = GetExtensionsDir ("14.0");
				VS2015.InternalVersion = internalVersion;
				VS2015.InternalDetectedVersion = internalDetectedVersion;
			}
	    }

	    static string GetDevenvPath (string versionKey)
	    {
		    return GetVSPath (versionKey, "EnvironmentPath");
	    }

	    /// <summary>
	    /// Returns null when no EnvironmentDirectory value is found, and otherwise the Extensions
	    /// folder inside that directory.
	    /// </summary>
	    static string GetExtensionsDir (string versionKey)
	    {
		    string directory = GetVSPath (versionKey, "EnvironmentDirectory");
		    if (String.IsNullOrEmpty (directory))
			    return null;
		    return System.IO.Path.Combine (directory, "Extensions");
	    }

	    static string GetVSPath (string versionKey, string which)
	    {
			string ret;
			foreach (string keyBase in vsKeyBases) {
				// A failed read moves on to the next base, and the method returns null once both
				// bases fail.
				if (!Utilities.GetRegistryKeyValue (keyBase + String.Format (vsSetupRegistryKeyFormat, versionKey), which, out ret, RegistryHive.LocalMachine, logValueNotFound: true))
					continue;

				return ret;
			}

			return null;
	    }

	    /// <summary>
	    /// Stops at the first edition key that has an Install value at all. If that value is not 1,
	    /// the result is false, yet the out values are still filled and no later edition or base is
	    /// tried.
	    /// </summary>
	    static bool CheckVersion (string[] supportedEditions, string versionKey, out string detectedEdition, out Version internalVersion, out Version internalDetectedVersion)
	    {
		    ulong ret;
		    string subKey;

			foreach (string keyBase in vsKeyBases) {
				foreach (string edition in supportedEditions) {
					subKey = String.Format (keyBase + vsRegistrySubKeyFormat, versionKey, edition);
					if (!Utilities.GetRegistryKeyValue (subKey, "Install", out ret, RegistryHive.LocalMachine, logValueNotFound: true))
						continue;

					string detectedVersion;
					if (!Utilities.GetRegistryKeyValue (subKey, "Version", out detectedVersion, RegistryHive.LocalMachine, logValueNotFound: true)) {
						internalVersion = new Version (0, 0, 0, 0);
					} else {
						internalVersion = ParseVersion (detectedVersion);
					}

					if (!Utilities.GetRegistryKeyValue (subKey, "DetectedVersion", out detectedVersion, RegistryHive.LocalMachine, logValueNotFound: true)) {
						internalDetectedVersion = new Version (0, 0, 0, 0);
					} else {
						internalDetectedVersion = ParseVersion (detectedVersion);
					}

					detectedEdition = edition;
					return ret == 1;
				}
			}

			// No key matched in either base, so all outputs are null.
			internalVersion = null;
			internalDetectedVersion = null;
			detectedEdition = null;
		    return false;
	    }

	    static Version ParseVersion (string v)
	    {
		    v = v.SafeTrim ();
		    Version ret;
		    if (!Version.TryParse (v, out ret))
			    return new Version (0, 0, 0, 0);
		    return ret;
	    }
    }
}
