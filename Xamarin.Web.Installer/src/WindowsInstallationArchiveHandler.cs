/*
 * Maps archive file extensions to install actions for the base InstallationArchiveHandler. .msi
 * files go to Utilities.InstallMSI, and .vsix files go to the VSIXInstaller.exe next to the newest
 * detected Visual Studio. Keys are compared ordinally, so letter case counts when an extension is
 * looked up.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Xamarin.Installer.Common;
using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer
{
	public class WindowsInstallationArchiveHandler : InstallationArchiveHandler
	{
	    readonly Dictionary<string, Action<string, bool>> handlers;

	    protected override Dictionary<string, Action<string, bool>> ExtensionHandlers
	    {
		    get { return handlers; }
	    }

	    public WindowsInstallationArchiveHandler ()
	    {
		    handlers = new Dictionary<string, Action<string, bool>> (StringComparer.Ordinal) {
			    {".msi", InstallMsi},
			    {".vsix", InstallVSIX},
		    };
	    }

	    void InstallVSIX (string file, bool needsPrivileges)
	    {
		    Log.Info ("Installing Visual Studio Extension (VSIX)");

		    string path = null;
		    VisualStudioEdition detectedVS = null;

		    // Editions are visited in SupportedEditions order, which rises by Tag. An edition with
		    // a higher Tag and an existing VSIXInstaller.exe replaces the earlier pick, so path
		    // ends up at the newest present edition that has the installer.
		    foreach (var ed in VisualStudioDetector.SupportedEditions) {
			    if (ed == null || !ed.IsPresent || String.IsNullOrEmpty (ed.DevenvPath))
				    continue;
			    if (detectedVS == null) {
				    detectedVS = ed;
			    } else if (detectedVS.Tag >= ed.Tag) {
				    continue;
			    }

			    string candidate = Path.Combine (Path.GetDirectoryName (ed.DevenvPath), "VSIXInstaller.exe");
				Log.Debug ("Considering VSIX installer from {0}", candidate);
				if (!File.Exists (candidate))
				    continue;
				path = candidate;
				detectedVS = ed;
		    }

			// Throws when no edition supplied an existing installer, even if some Visual Studio is
			// present.
			if (String.IsNullOrEmpty (path))
				throw new InvalidOperationException ("No Visual Studio detected. Cannot install a VSIX package.");

			int exitCode = 0;
			Log.Debug ("Using VSIX installer from {0}", path);
			// Runs the installer quietly on the package. A nonzero exit code logs the code and any
			// captured output, then throws.
			string sout = CommonUtilities.RunCommand (path, out exitCode, "/q", file);
			if (exitCode != 0) {
				Log.Error ("Failed to install the {0} archive. VSIX installer exited with error code {1}", file, exitCode);
				if (!String.IsNullOrEmpty (sout))
					Log.Error (sout);
				throw new InvalidOperationException ("VSIX installation failed");
			}
	    }

	    void InstallMsi (string file, bool needsPrivileges)
	    {
		    // Passes the privilege flag and the base class's ProcessCommandArguments through
		    // unchanged.
		    Utilities.InstallMSI (file, needsPrivileges, ProcessCommandArguments);
	    }
	}
}
