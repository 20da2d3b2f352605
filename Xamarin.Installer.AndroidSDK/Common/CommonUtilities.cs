/*
 * Process, path and folder helpers shared by the installer parts, and the IHelpers instance the
 * host program registers (AndroidSDKInstaller stores it here).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Xamarin.Installer.Common
{
	public static class CommonUtilities
	{
		public static IHelpers Helpers { get; set; }

		/// <summary>
		/// No 8.3 names are made here: the full path is returned, quoted by the caller's process start.
		/// </summary>
		public static string GetShortPath (string path)
		{
			return String.IsNullOrEmpty (path) ? path : Path.GetFullPath (path);
		}

		public static string RunCommand (string command, out int exitCode, params string[] args)
		{
			return RunCommand (null, command, out exitCode, args);
		}

		public static string RunCommand (string workingDirectory, string command, out int exitCode, params string[] args)
		{
			return RunCommand (workingDirectory, command, out exitCode, false, null, args);
		}

		/// <summary>
		/// Runs the command to completion and returns its standard output and error together; with
		/// useShellExecute the output is not captured. setup may adjust the start info first.
		/// </summary>
		public static string RunCommand (string workingDirectory, string command, out int exitCode, bool useShellExecute, Action <ProcessStartInfo> setup, params string[] args)
		{
			var psi = new ProcessStartInfo (command, String.Join (" ", args.Select (QuoteArgument))) {
				UseShellExecute = useShellExecute,
				CreateNoWindow = true,
				RedirectStandardOutput = !useShellExecute,
				RedirectStandardError = !useShellExecute
			};
			setup?.Invoke (psi);
			if (!String.IsNullOrEmpty (workingDirectory))
				psi.WorkingDirectory = workingDirectory;

			var output = new StringBuilder ();
			using (var process = new Process { StartInfo = psi }) {
				process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine (e.Data); };
				process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine (e.Data); };
				process.Start ();
				if (!useShellExecute) {
					process.BeginOutputReadLine ();
					process.BeginErrorReadLine ();
				}
				process.WaitForExit ();
				exitCode = process.ExitCode;
			}
			return output.ToString ();
		}

		static string QuoteArgument (string arg)
		{
			if (String.IsNullOrEmpty (arg))
				return "\"\"";
			return arg.IndexOfAny (new [] { ' ', '\t', '"' }) < 0 ? arg : "\"" + arg.Replace ("\"", "\\\"") + "\"";
		}

		/// <summary>
		/// Copies source's files, and with recursive its folders except those whose full path is in
		/// ignoreDirectories, into destination; deleteSource removes source afterwards.
		/// </summary>
		public static void MoveDirectory (string source, string destination, bool overwrite, bool recursive, bool deleteSource, HashSet <string> ignoreDirectories)
		{
			Directory.CreateDirectory (destination);
			foreach (string file in Directory.GetFiles (source))
				File.Copy (file, Path.Combine (destination, Path.GetFileName (file)), overwrite);
			if (recursive) {
				foreach (string dir in Directory.GetDirectories (source)) {
					if (ignoreDirectories == null || !ignoreDirectories.Contains (Path.GetFullPath (dir)))
						MoveDirectory (dir, Path.Combine (destination, Path.GetFileName (dir)), overwrite, true, false, ignoreDirectories);
				}
			}
			if (deleteSource)
				Directory.Delete (source, true);
		}

		public static bool DeleteDirectoryRecursively (string path, bool quietErrors = true)
		{
			try {
				if (Directory.Exists (path))
					Directory.Delete (path, true);
				return true;
			} catch (Exception ex) {
				if (!quietErrors)
					throw;
				Logger.Warning ("Failed to delete directory {0}: {1}", path, ex.Message);
				return false;
			}
		}
	}

	public static class CommonExtensions
	{
		public static string SafeTrim (this string s)
		{
			return s?.Trim ();
		}

		/// <summary>
		/// A copy whose undefined build and revision parts (-1) are 0, so 1.2 equals 1.2.0.0.
		/// </summary>
		public static Version CloneFillWithZeros (this Version v)
		{
			if (v == null)
				return null;
			return new Version (v.Major, v.Minor, Math.Max (v.Build, 0), Math.Max (v.Revision, 0));
		}

		/// <summary>
		/// The trimmed text of the first element the XPath selects, or null.
		/// </summary>
		public static string SelectSingleElementValue (this System.Xml.XmlElement element, string xpath)
		{
			return element?.SelectSingleNode (xpath)?.InnerText.SafeTrim ();
		}
	}

	/// <summary>
	/// The running system's version details, read from the environment.
	/// </summary>
	public class WindowsVersionInfo
	{
		public int SystemBits { get; }
		public string Name { get; }
		public Version Version { get; }
		public bool IsWindowsXP { get; }
		public string Edition { get; }
		public string ServicePack { get; }

		public WindowsVersionInfo (string machineName)
		{
			OperatingSystem os = Environment.OSVersion;
			SystemBits = Environment.Is64BitOperatingSystem ? 64 : 32;
			Name = os.Platform == PlatformID.Win32NT ? "Windows" : os.Platform.ToString ();
			Version = os.Version;
			IsWindowsXP = os.Platform == PlatformID.Win32NT && os.Version.Major == 5;
			Edition = os.VersionString;
			ServicePack = os.ServicePack;
		}

		public override string ToString ()
		{
			return Environment.OSVersion.VersionString;
		}
	}
}
