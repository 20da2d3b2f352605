/*
 * Decides whether the Community edition of the 2015 development environment must be installed or
 * updated, then runs the downloaded setup passively with switches built from the manifest entry.
 * NeedsUpdate reads the restart mode and bundled toolkit version from the manifest and stores them
 * in fields that Install uses later. NeedsUpdate must therefore run before Install, or the
 * chaining package name is built from a null version. Install waits for the download, launches the
 * setup and waits for it to exit. In Internal mode it offers a restart for exit code 3010; other
 * failures are recorded and the setup log is copied into the installer log before throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Web.Installer.Installer
{
	public class VisualStudioCESoftwareItem : BaseSoftwareItem
	{
		const string ComponentName = "Visual Studio 2015 Community Edition";

		protected override string IconBaseName {
			get { return "vsce"; }
		}

		/// <summary>
		/// Parsed case-insensitively from the manifest's Restart value, so "askuser" selects
		/// AskUser.
		/// </summary>
		enum RestartMode
		{
			// Do whatever the default behavior of the installer is.
			Allow,

			// Pass /norestart and just inform the user
			// from our installer.
			Internal,

			// Pass /ForceRestart.
			Force,

			// Pass /PromptRestart so that the installer
			// asks the user whether to restart.
			AskUser
		};

		/// <summary>
		/// Starts as Allow, the first member, and keeps its earlier value whenever the manifest
		/// supplies no recognisable mode.
		/// </summary>
		RestartMode restartMode;

		/// <summary>
		/// Set by NeedsUpdate and appended to the /ChainingPackage value, so "4.0" yields
		/// Xamarin_Community_4.0.
		/// </summary>
		string bundledXamarinVersion;

		public override string ShortServerName { get { return "Microsoft"; } }

		public override bool NeedsUpdate ()
		{
			Log.Info ("Checking whether {0} needs to be installed/updated", ComponentName);

			// Each call starts from "not installed, must install"; these values stand when no 2015
			// installation is detected.
			IsInstalled = false;
			NeedsInstall = true;
			InstalledVersion = null;
			if (Info.HasExtraElements && Info.Restart != null) {
				var rxStr = Info.Restart as string;
				RestartMode rx;
				// An empty or unrecognised value leaves restartMode unchanged rather than failing.
				if (!string.IsNullOrEmpty (rxStr) && Enum.TryParse (rxStr, true, out rx)) {
					restartMode = rx;
				}

				bundledXamarinVersion = (Info.BundledXamarinVersion as string).SafeTrim ();
			} else {
				bundledXamarinVersion = null;
			}

			// Thrown both when the extra elements are absent and when the version is blank, before
			// any detection runs.
			if (string.IsNullOrEmpty (bundledXamarinVersion))
				throw new InvalidOperationException ("Invalid manifest - missing the BundledXamarinVersion element");

			if (VisualStudioDetector.VS2015.IsPresent) {
				IsInstalled = true;
				InstalledVersion = VisualStudioDetector.VS2015.InternalVersion;

				// Any other detected edition blocks installation, so an existing non-community
				// install is never replaced.
				if (String.Compare ("community", VisualStudioDetector.VS2015.Edition, StringComparison.OrdinalIgnoreCase) != 0) {
					Log.Info ("{0} will not be installed. Visual Studio {1} is already installed", ComponentName, VisualStudioDetector.VS2015.Edition);
					NeedsInstall = false;
				} else {
					string newVersionString = Info.Version;
					Version newVersion;
					// On a parse failure NeedsInstall stays true, so the setup still runs.
					if (!Version.TryParse (newVersionString, out newVersion)) {
						Log.Error ("Failed to parse new {0} version from '{1}'", ComponentName, newVersionString);
					} else {
						// Versions compare component by component, so manifest 14.0.25420 against
						// installed 14.0.23107 gives true.
						NeedsInstall = newVersion > InstalledVersion;
					}
				}
			}

			if (NeedsInstall)
				Log.Info ("{0} must be installed/updated", ComponentName);

			return NeedsInstall;
		}

		protected override string DestinationFileNameForURL (string url)
		{
			// The URL is ignored, so the setup is always saved under this one name.
			return "vs_community.exe";
		}

		public override bool Install (uint tryNumber)
		{
			// Check whether the download has finished
			WaitForDownloadToFinish (tryNumber);

			// Launch the installation
			var paths = ValidateDownloadItem ().DownloadedFilePaths;
			string cmd = paths[Info.Url as string];
			// GetTempFileName creates an empty file, so LogErrorAndThrow's length check shows
			// whether the setup wrote to it.
			string logFile = Path.GetTempFileName ();
			try {
				var args = new List<string> {
					"/ChainingPackage", "Xamarin_Community_" + bundledXamarinVersion,
					"/installselectableitems", "XamarinVSCore",
					"/log", logFile,
					"/passive"
				};

				// Internal, Force and AskUser each add one switch, then jump to the shared launch
				// code under Allow, which adds none.
				switch (restartMode) {
				case RestartMode.Internal:
					args.Add ("/norestart");
					goto case RestartMode.Allow;
				case RestartMode.Force:
					args.Add ("/ForceRestart");
					goto case RestartMode.Allow;
				case RestartMode.AskUser:
					args.Add ("/PromptRestart");
					goto case RestartMode.Allow;

				case RestartMode.Allow:
					var psi = new ProcessStartInfo {
						FileName = cmd,
						Arguments = string.Join (" ", args),
						CreateNoWindow = true,
						UseShellExecute  = true,
					};

					// The runas verb asks Windows for elevation and works only because
					// UseShellExecute is true.
					if (Info.NeedsAdminRights)
						psi.Verb = "runas";

					Log.Info ("Running {0} installer, log file: {1}", ComponentName, logFile);
					UpdateStatus ("Running {0} installer", ComponentName);
					int exitCode;
					using (var p = Process.Start (psi)) {
						p.WaitForExit();
						exitCode = p.ExitCode;
					}

					if (exitCode != 0) {
						Log.Error ("{0} installation exited with error code: {1}", ComponentName, exitCode);

						// 3010 means a restart is required
						if (restartMode == RestartMode.Internal && exitCode == 3010) {
							var res = System.Windows.Forms.MessageBox.Show (
								"Please save all your work before clicking OK. If you cancel now you need to restart as soon as possible before using Visual Studio",
								"Xamarin Installer: restart required",
								System.Windows.Forms.MessageBoxButtons.OKCancel,
								System.Windows.Forms.MessageBoxIcon.Information);

							if (res == System.Windows.Forms.DialogResult.OK)
								Utilities.RestartSystem (15);
						} else {
							LogErrorAndThrow (logFile, new InstallException (String.Format ("{0} installation failed. See the log file {1} for more information.", ComponentName, logFile)));
						}
					}
					// Reached on exit code 0 or on 3010 in Internal mode.
					Utilities.LogStatus (InstallationStatus.Successful, cause: InstallationFailureCause.Other, keepInstallInfo: true);
					return true;

				default:
					throw new InvalidOperationException (String.Format ("Internal error: unsupported restart mode ({0})", restartMode));
				}
			} catch (InstallException) {
				// Catches the exception LogErrorAndThrow raises inside the try, so it is recorded
				// as failed and rethrown unchanged rather than wrapped again.
				Utilities.LogStatus (InstallationStatus.Failed, cause: InstallationFailureCause.ExternalProcessFailure, keepInstallInfo: true);
				throw;
			} catch (Exception ex) {
				// Any other error, including a failed process start, is recorded and wrapped with
				// the original as inner exception.
				Utilities.LogStatus (InstallationStatus.Failed, cause: InstallationFailureCause.ExternalProcessFailure, keepInstallInfo: true);
				LogErrorAndThrow (logFile, new InstallException (String.Format ("{0} installation failed. See the log file for more information.", ComponentName), ex));
			}

			return false;
		}

		/// <summary>
		/// Never returns normally: a non-empty setup log is copied between markers into the
		/// installer log, then the given exception is thrown.
		/// </summary>
		void LogErrorAndThrow (string logFile, Exception ex)
		{
			Log.Error ("{0} installation failed", ComponentName);
			var fi = new FileInfo (logFile);
			if (fi.Exists && fi.Length > 0) {
				Log.Info ("{0} installer log file ({1}) contents follows", ComponentName, logFile);
				Log.Info ("==== LOG START ====");
				Log.FileContents (LogErrorLevel.Info, logFile);
				Log.Info ("==== LOG END ====");
			}

			throw ex;
		}
	}
}
