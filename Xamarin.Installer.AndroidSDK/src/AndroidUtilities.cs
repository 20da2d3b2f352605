/*
 * Android SDK file-system helpers: reading source.properties, checking that a component's files
 * are on disk, unpacking component archives into the SDK, and parsing the version forms found in
 * the repository manifests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

using Kajabity.Tools.Java;
using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	public static class AndroidUtilities
	{
		static readonly Regex specialFolder = new Regex (@"\{(\w+)\}", RegexOptions.Compiled);
		static readonly Regex platformVersion = new Regex (@"^\s*(\d+(?:\.\d+){0,3})?\s*([A-Za-z]\w*)?\s*$", RegexOptions.Compiled);
		static readonly Regex ndkRelease = new Regex (@"android-ndk-r(\d+)([a-z]*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		public static string GetPlatformOS ()
		{
			switch (AndroidSDKContext.Instance.Platform) {
				case AndroidSDKPlatform.Windows: return "windows";
				case AndroidSDKPlatform.Mac: return "macosx";
				default: return "linux";
			}
		}

		public static string GetLocalBasePath ()
		{
			return Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "Xamarin", "Universal");
		}

		public static string LegacyGetLocalBasePath ()
		{
			return Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "Xamarin", "MonoForAndroid");
		}

		public static AndroidSystemImageAbi StringToAbi (string abi)
		{
			switch (abi.SafeTrim ()?.ToLowerInvariant ()) {
				case "armeabi": return AndroidSystemImageAbi.Armeabi;
				case "x86": return AndroidSystemImageAbi.X86;
				case "x86_64": return AndroidSystemImageAbi.X86_64;
				default: return AndroidSystemImageAbi.ARMv7;
			}
		}

		/// <summary>
		/// An empty set when the file is missing or unreadable.
		/// </summary>
		public static JavaProperties ReadAndroidProperties (string path)
		{
			var props = new JavaProperties ();
			try {
				if (File.Exists (path)) {
					using (var fs = File.OpenRead (path))
						props.Load (fs);
				}
			} catch (Exception ex) {
				Logger.Warning ("Failed to read Android properties from {0}: {1}", path, ex.Message);
			}
			return props;
		}

		/// <summary>
		/// Replaces {Name} with the path of Environment.SpecialFolder.Name (case ignored); unknown
		/// names stay as they are.
		/// </summary>
		public static string ParseDirectoryWithSpecialFolderPlaceholders (string path)
		{
			if (String.IsNullOrEmpty (path))
				return path;
			return specialFolder.Replace (path, m => Enum.TryParse (m.Groups [1].Value, true, out Environment.SpecialFolder folder) ? Environment.GetFolderPath (folder) : m.Value);
		}

		/// <summary>
		/// Splits a platform version such as "4.4W" into 4.4 and "W", or "O" into no number and
		/// "O"; false when the text has neither.
		/// </summary>
		public static bool ParsePlatformVersion (string text, out Version version, out string tag)
		{
			version = null;
			tag = null;
			Match m = platformVersion.Match (text ?? String.Empty);
			if (!m.Success || (!m.Groups [1].Success && !m.Groups [2].Success))
				return false;
			if (m.Groups [1].Success)
				version = m.Groups [1].Value.TryParseAsAndroidVersion ();
			if (m.Groups [2].Success)
				tag = m.Groups [2].Value;
			return true;
		}

		/// <summary>
		/// Takes the release number and letter from an archive name such as android-ndk-r10e-...;
		/// without one, the revision's major number is the release.
		/// </summary>
		public static void ParseNDKVersionFromGoogleManifest (XmlElement element, XmlNamespaceManager nsmgr, Uri baseUrl, out string release, out string releaseTag)
		{
			release = null;
			releaseTag = null;
			XmlNodeList urls = element.SelectNodes ("sdk:archives/sdk:archive/sdk:url", nsmgr);
			foreach (XmlNode url in urls) {
				Match m = ndkRelease.Match (url.InnerText);
				if (m.Success) {
					release = m.Groups [1].Value;
					releaseTag = m.Groups [2].Value;
					return;
				}
			}
			release = element.GetChildElement (nsmgr, "sdk:revision")?.InnerText.TryParseAsAndroidVersion ()?.Major.ToString ();
			releaseTag = String.Empty;
		}

		public static string CombinePaths (string basePath, string [] paths)
		{
			var parts = new List <string> { basePath ?? String.Empty };
			if (paths != null)
				parts.AddRange (paths.Where (p => !String.IsNullOrEmpty (p)));
			return Path.Combine (parts.ToArray ());
		}

		/// <summary>
		/// Each path, relative to root, may be a file or a folder; percentage is the share found.
		/// An empty list counts as complete.
		/// </summary>
		public static bool CheckWhetherFilesExist (string root, string description, IEnumerable <string> paths, out double percentage)
		{
			var list = paths?.ToList () ?? new List <string> ();
			if (list.Count == 0) {
				percentage = 100;
				return true;
			}
			var missing = list.Where (p => !File.Exists (Path.Combine (root, p)) && !Directory.Exists (Path.Combine (root, p))).ToList ();
			foreach (string p in missing)
				Logger.Debug ("{0}: {1} is missing from {2}", description, p, root);
			percentage = (list.Count - missing.Count) * 100.0 / list.Count;
			return missing.Count == 0;
		}

		public static bool InstallArchive (string name, string archivePath, string destinationRelativePath = null, string [] targetPaths = null, bool leaveTopDirectory = false)
		{
			return InstallArchive (out _, name, archivePath, leaveTopDirectory, true, destinationRelativePath, targetPaths);
		}

		/// <summary>
		/// Unpacks the archive (through the host's IHelpers.Unzip) next to the destination, then
		/// copies its content there: the single top folder's content unless leaveTopDirectory is
		/// set. With overwrite an existing destination is removed first.
		/// </summary>
		public static bool InstallArchive (out string destinationDir, string name, string archivePath, bool leaveTopDirectory, bool overwrite, string destinationRelativePath, params string [] targetPaths)
		{
			destinationDir = CombinePaths (destinationRelativePath, targetPaths);
			if (String.IsNullOrEmpty (destinationDir) || !File.Exists (archivePath)) {
				Logger.Error ("Cannot install {0}: archive '{1}' or destination '{2}' missing", name, archivePath, destinationDir);
				return false;
			}

			string parent = Path.GetDirectoryName (Path.GetFullPath (destinationDir));
			Directory.CreateDirectory (parent);
			string unpacked = CommonUtilities.Helpers.Unzip (parent, archivePath);
			if (String.IsNullOrEmpty (unpacked) || !Directory.Exists (unpacked)) {
				Logger.Error ("Failed to unpack {0} from {1}", name, archivePath);
				return false;
			}

			try {
				string source = unpacked;
				string [] dirs = Directory.GetDirectories (unpacked);
				if (!leaveTopDirectory && dirs.Length == 1 && Directory.GetFiles (unpacked).Length == 0)
					source = dirs [0];

				if (overwrite && Directory.Exists (destinationDir))
					Directory.Delete (destinationDir, true);
				CommonUtilities.MoveDirectory (source, destinationDir, true, true, false, null);
			} finally {
				CommonUtilities.DeleteDirectoryRecursively (unpacked);
			}

			Logger.Info ("Installed {0} into {1}", name, destinationDir);
			return true;
		}
	}
}
