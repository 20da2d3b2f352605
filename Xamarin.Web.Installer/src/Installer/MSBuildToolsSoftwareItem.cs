/*
 * Decides whether the standalone Microsoft Build Tools need installing and, if so, runs the
 * downloaded installer. NeedsUpdate returns false when a present supported Visual Studio edition
 * matches the requested release. Otherwise it reads the tools directories from two registry values
 * and sets NeedsInstall only when neither directory holds all three check files. Install waits for
 * and validates the download, runs it passively with a temporary log file, and reports success or
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Microsoft.Win32;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer.Installer
{
	public class MSBuildToolsSoftwareItem : BaseSoftwareItem
	{
		const int DEFAULT_VS_RELEASE = 14;

		const string MSBUILD_TOOLS_KEY = @"SOFTWARE\Microsoft\MSBuild\ToolsVersions\14.0";
		const string MSBUILD_TOOLS32_KEY = @"SOFTWARE\Microsoft\MSBuild\14.0";
		const string MSBUILD_TOOLS_PATH_VALUE = "MSBuildToolsPath";
		const string MSBUILD_TOOLS_PATH32_VALUE = "MSBuildOverrideTasksPath";

		/// <summary>
		/// Every one of these files must be in a tools directory for that directory to count as a
		/// working install.
		/// </summary>
		static readonly List<string> checkFiles = new List<string> {
			"csc.exe",
			"Microsoft.Build.dll",
			"MSBuild.exe"
		};

		public override string ShortServerName { get { return "Xamarin"; } }
		protected override string IconBaseName { get { return "msbuildtools"; } }

		public override bool NeedsUpdate() {
			Log.Info ("Checking whether Microsoft Build Tools {0} are installed", Info.Version);

			// A missing, blank or non-numeric VSRelease falls back to 14; for example "15" gives
			// 15 and "abc" gives 14.
			string s = (Info.VSRelease as string).SafeTrim ();

			int vsrelease;
			if (string.IsNullOrEmpty (s) || !int.TryParse (s, out vsrelease))
				vsrelease = DEFAULT_VS_RELEASE;

			if (VisualStudioDetector.SupportedEditions.Where (vs => vs != null && vs.SimpleVersion == vsrelease && vs.IsPresent).Count () > 0) {
				Log.Info ("Visual Studio {0} found. Not installing standalone Microsoft Build Tools", VisualStudioDetector.SupportedEditions.FirstOrDefault (vs => vs.SimpleVersion == vsrelease).Version);
				return false;
			}

			string path;
			if (!Utilities.GetRegistryKeyValue (MSBUILD_TOOLS_KEY, MSBUILD_TOOLS_PATH_VALUE, out path))
				path = null;

			string path32;
			// The 32-bit lookup passes extra arguments, naming the local machine hive explicitly.
			if (!Utilities.GetRegistryKeyValue (MSBUILD_TOOLS32_KEY, MSBUILD_TOOLS_PATH32_VALUE, out path32, RegistryHive.LocalMachine, true))
				path32 = null;

			// Installation is needed only when both locations fail; if the 64-bit path is unknown
			// but the 32-bit directory holds all three files, NeedsInstall is false.
			NeedsInstall = !ToolsExist (path, "64-bit") && !ToolsExist (path32, "32-bit");
			return NeedsInstall;
		}

		bool ToolsExist (string path, string name)
		{
			path = path.SafeTrim ();
			
			Log.Info ("Checking whether {0} Microsoft Build Tools exist", name);
			if (String.IsNullOrEmpty (path)) {
				Log.Info ("{0} Microsoft Build Tools path not known", name);
				return false;
			}
			
			if (!Directory.Exists (path))
			{
				Log.Info ("{0} Microsoft Build Tools path '{1}' does not exist", name, path);
				return false;
			}

			Log.Info ("Microsoft Build Tools path '{0}' found. Checking for presence of MSBuild files.", path);

			// All stops at the first missing file, so only that one is logged.
			return checkFiles.All (
				f => {
					string check_for = Path.Combine (path, f);
					if (!File.Exists (check_for)) {
						Log.Info ("Microsoft Build Tools file '{0}' does not exist", check_for);
						return false;
					}

					return true;
				}
			);
		}

		public override bool Install (uint tryNumber)
		{
			string archive = null;

			// The download must finish before ValidateDownloadItem and the lookup of the file
			// path.
			WaitForDownloadToFinish (tryNumber);
			DownloadServiceWorkItem di = ValidateDownloadItem ();

			UpdateStatus ("Installing {0}", Name);
			// The downloaded file is found by using Info.Url as the key.
			if (!di.DownloadedFilePaths.TryGetValue (Info.Url, out archive) || String.IsNullOrEmpty (archive))
				throw new InstallException ("MSBuild archive not downloaded");

			if (!File.Exists (archive))
				throw new InstallException ("MSBuild archive does not exist");

			// GetTempFileName creates an empty file, whose path the installer receives through
			// /Log.
			string log_file = Path.GetTempFileName ();

			OnInstallationStart ();
			try {
				var pstart = new ProcessStartInfo ();
				pstart.FileName = CommonUtilities.GetShortPath (archive);
				pstart.Arguments = $"/Passive /Log \"{CommonUtilities.GetShortPath (log_file)}\"";
				pstart.CreateNoWindow = true;
				// Shell execute must stay on, because the "runas" verb only triggers elevation
				// when it is used.
				pstart.UseShellExecute = true;

				if (Info.NeedsAdminRights)
					pstart.Verb = "runas";

				Log.Info ("Starting {0} installation: {1} {2}", Name, pstart.FileName, pstart.Arguments);
				int exitCode;
				using (Process p = Process.Start (pstart)) {
					p.WaitForExit ();
					exitCode = p.ExitCode;
				}
					
				// A non-zero exit throws InstallException, which the first catch rethrows after
				// recording the failure, without dumping the installer log.
				if (exitCode != 0) {
					Log.Error ("{0} installation exited with error code: {1}", Name, exitCode);
					throw new InstallException (String.Format ("{0} installation failed. See the log file for more information.", Name));
				}

				Utilities.LogStatus (Reporting.InstallationStatus.Successful);
			} catch (InstallException) {
				Utilities.LogStatus (Reporting.InstallationStatus.Failed, Reporting.InstallationFailureCause.ExternalProcessFailure);
				throw;
			} catch (Exception e) {
				Utilities.LogStatus (Reporting.InstallationStatus.Failed, Reporting.InstallationFailureCause.ExternalProcessFailure);
				Log.Exception ("{0} installation failed with exception.", e, Name);

				Log.Info ("BEGIN >>>>>> {0} installation log", Name);
				Log.FileContents (LogErrorLevel.Info, log_file);
				Log.Info ("END >>>>>> {0} installation log", Name);

				throw new InstallException (String.Format ("{0} installation failed with exception", Name), e);
			} finally {
				// Runs on success and on every failure path, pairing with OnInstallationStart.
				OnInstallationEnd ();
			}
			return true;
		}
	}
}
