/*
 * Windows implementation of UtilitiesConfiguration. Operating-system details, the log folder, the
 * first-run folder and the resource assembly list are computed once in the static constructor and
 * shared by all instances. Product-specific names and URLs come from a strings provider created
 * per instance. On Windows XP, the local base folder, the temp folder and paths checked for
 * executables are converted with CommonUtilities.GetShortPath. The permission and special-file
 * hooks do nothing here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using System.Management;

using Ionic.Zip;
using Xamarin.Installer.Common;

using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer
{
#pragma warning disable 1591
#pragma warning disable 219
	internal class WindowsUtilitiesConfiguration : UtilitiesConfiguration
	{
		WindowsInstallationArchiveHandler archiveHandler;
		/// <summary>
		/// The static constructor sets osinfo first, because the first-run folder choice reads
		/// Is64Bit from it.
		/// </summary>
		static readonly OperatingSystemInfo osinfo;
		static readonly string productPathSuffix;
		static readonly string legacyProductPathSuffix;
		static readonly string logFilesPath;
		static readonly string frc;
		static readonly List <Assembly> resourceAssemblies;
		IProductStringsProvider stringsProvider;

		public override string ProductName {
			get {
				return stringsProvider.ProductName;
			}
		}

		static WindowsUtilitiesConfiguration ()
		{
			osinfo = new WindowsOperatingSystemInfo ();
			// Both product folders are two-part relative paths. The legacy one is used only by
			// LegacyGetLocalBasePath.
			var product = "Universal";
		
			productPathSuffix = Path.Combine ("Xamarin", product);
			legacyProductPathSuffix = Path.Combine ("Xamarin", "MonoForAndroid");
			
			// The log folder is fixed at type initialisation under the user application data path,
			// whereas LocalBasePath is recomputed on every read.
			logFilesPath = Path.Combine (Utilities.UserApplicationDataPath, productPathSuffix);

			// On a 64-bit system the first-run content is placed under the 32-bit Program Files
			// folder, and on a 32-bit system under the ordinary one.
			if (osinfo.Is64Bit)
				frc = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
			else
				frc = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

			frc = Path.Combine(frc, "Xamarin", "FirstRunContent");

			// Lists the entry assembly followed by the assembly containing this class.
			resourceAssemblies = new List <Assembly> () {
				Assembly.GetEntryAssembly (),
				Assembly.GetExecutingAssembly ()
			};
		}

		public WindowsUtilitiesConfiguration ()
		{
			// Every product name, manifest name, sizes name and download URL this class returns
			// comes from this provider.
			if (stringsProvider == null)
				stringsProvider = new UniversalProductStringsProvider (PlatformID.Win32NT);
		}

		/// <summary>
		/// When Utilities.HomeDirectory equals GetHomeDirectory, ignoring case, the base moves to
		/// the user application data folder, and otherwise HomeDirectory is used as is. If
		/// Path.Combine throws, for example on invalid path characters, the application data folder
		/// itself is returned without the product suffix.
		/// </summary>
		static string GetLocalBasePath (string productPathSuffix)
		{
			string home = Utilities.HomeDirectory;
			if (String.Compare (home, Utilities.GetHomeDirectory (), StringComparison.OrdinalIgnoreCase) == 0)
				home = Utilities.UserApplicationDataPath;
			string local_base_path;

			try {
				local_base_path = Path.Combine (home, productPathSuffix);
			} catch (Exception ex) {
				Log.Warning ("Failed to compose local base path from '{0}' and '{1}'. Will use the default location ({2})", home, productPathSuffix, Utilities.UserApplicationDataPath);
				Log.Warning (ex.ToString ());
				local_base_path = Utilities.UserApplicationDataPath;
			}

			if (osinfo.IsWindowsXp)
				return CommonUtilities.GetShortPath (local_base_path);
			return local_base_path;
		}

		static string GetLocalBasePath ()
		{
			return GetLocalBasePath (productPathSuffix);
		}

		internal static string LegacyGetLocalBasePath ()
		{
			return GetLocalBasePath (legacyProductPathSuffix);
		}

		public override OperatingSystemInfo OSInformation {
			get {
				return osinfo;
			}
		}

		/// <summary>
		/// Recomputed on each read, and shortened on XP like the local base folder.
		/// </summary>
		public override string TemporaryDirectory {
			get {
				string td = Path.GetTempPath ();
				if (osinfo.IsWindowsXp)
					return CommonUtilities.GetShortPath (td);
				return td;
			}
		}

		public override string LogFilesPath {
			get {
				return logFilesPath;
			}
		}

		public override string ManifestResourceNamespace {
			get {
				return stringsProvider.ManifestResourceNamespace;
			}
		}

		public override List <Assembly> ResourceAssemblies {
			get {
				return resourceAssemblies;
			}
		}

		public override string LicenseResourceSuffix {
			get {
				return "License.rtf";
			}
		}

		public override string ManifestDownloadRelativeURL {
			get {
				return stringsProvider.ManifestDownloadRelativeURL;
			}
		}

		public override string SizesDownloadRelativeURL {
			get {
				return stringsProvider.SizesDownloadRelativeURL;
			}
		}

		public override string LocalBasePath {
			get {
				return GetLocalBasePath ();
			}
		}

		public override string ManifestResourceName {
			get {
				return stringsProvider.ManifestResourceName;
			}
		}

		public override string SizesResourceName {
			get {
				return stringsProvider.SizesResourceName;
			}
		}

		/// <summary>
		/// The temp subfolder name is the product name itself.
		/// </summary>
		public override string BaseTempSubdirectory {
			get {
				return stringsProvider.ProductName;
			}
		}

		public override string FirstRunContentLocation {
			get {
				return frc;
			}
		}

		/// <summary>
		/// Created on first use and then reused by this instance.
		/// </summary>
		public override InstallationArchiveHandler ArchiveHandler {
			get {
				if (archiveHandler == null) {
					archiveHandler = new WindowsInstallationArchiveHandler ();
				}
				return archiveHandler;
			}
		}

		public override bool ValidateFile (string path, out bool isValid)
		{
			return Utilities.ValidateFile (path, out isValid);
		}

		/// <summary>
		/// Adds or overwrites entries for these six ids and leaves any other keys in the dictionary
		/// untouched.
		/// </summary>
		public override void RegisterSoftwareItemHandlers (Dictionary<string, Type> handlers)
		{
			handlers ["JDK"]           = typeof (GenericSoftwareItem);
			handlers ["GTKSHARP"]      = typeof (GtkSharpSoftwareItem);
			handlers ["MTVS"]          = typeof (MTVSSoftwareItem);
			handlers ["XVS"]           = typeof (XamarinVSSoftwareItem);
			handlers ["VSCE"]          = typeof (VisualStudioCESoftwareItem);
			handlers ["MSBUILDTOOLS"]  = typeof (MSBuildToolsSoftwareItem);
		}

		/// <summary>
		/// Only checks that the file exists; no permission or format test is made. Throws for a
		/// null or empty path. name defaults to the path and is used only in the log line, which
		/// silent suppresses.
		/// </summary>
		public override bool IsFileExecutable (string binaryPath, string name = null, bool silent = false)
		{
			if (String.IsNullOrEmpty (binaryPath))
				throw new ArgumentNullException ("binaryPath");
			if (String.IsNullOrEmpty (name))
				name = binaryPath;

			if (osinfo.IsWindowsXp)
				binaryPath = CommonUtilities.GetShortPath (binaryPath);

			if (!File.Exists (binaryPath)) {
				if (!silent)
					Log.Info ("{0} binary not found at '{1}'", name, binaryPath);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Always false here, and the copy method below has an empty body.
		/// </summary>
		public override bool IsSpecialFile (string filePath)
		{
			return false;
		}

		public override void CopySpecialFile (string source, string target)
		{
		}

		public override void MakeFileExecutable (string binaryPath)
		{
			// No-op on Windows
		}

		public override void SetFileAttributes (string filePath, int attributes)
		{
			// no-op on Windows
		}

		/// <summary>
		/// Returns a new provider on each call, and all of them share one static resource manager.
		/// </summary>
		public override IImageResourceProvider GetImageResourceProvider ()
		{
			return new WindowsImageResourceProvider ();
		}
	}
#pragma warning restore 219
#pragma warning restore 1591
}
