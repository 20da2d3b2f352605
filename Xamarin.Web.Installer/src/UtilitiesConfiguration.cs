/*
 * Declares the abstract set of platform settings and file operations that an installer backend
 * must supply. These cover resource and manifest names, the local, log, temporary and first-run
 * folders, an archive handler, operating-system details and image loading. A concrete subclass has
 * to override every abstract member. FileExists is the only member with a shared implementation.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;


using Ionic.Zip;
using Newtonsoft.Json;
using Xamarin.Installer.Common;

using Xamarin.Web.Installer.Installer;




namespace Xamarin.Web.Installer
{
	public abstract class UtilitiesConfiguration {
		public abstract string ManifestResourceNamespace {get;}
		public abstract List<Assembly> ResourceAssemblies {get;}
		public abstract string LicenseResourceSuffix {get;}
		public abstract string ManifestResourceName {get;}
		public abstract string ManifestDownloadRelativeURL {get;}
		public abstract string SizesResourceName {get;}
		public abstract string SizesDownloadRelativeURL {get;}
		public abstract string LocalBasePath {get;}
		public abstract string LogFilesPath {get;}
		public abstract InstallationArchiveHandler ArchiveHandler {get;}
		public abstract string BaseTempSubdirectory {get;}
		public abstract OperatingSystemInfo OSInformation {get;}
		public abstract string TemporaryDirectory {get;}
		public abstract string FirstRunContentLocation {get;}
		public abstract string ProductName { get; }

		/// <summary>
		/// The return value reports whether validation could be done, and the separate isValid out
		/// value carries the verdict.
		/// </summary>
		public abstract bool ValidateFile (string path, out bool isValid);
		public abstract void RegisterSoftwareItemHandlers (Dictionary<string, Type> handlers);
		public abstract bool IsFileExecutable (string binaryPath, string name = null, bool silent = false);
		public abstract bool IsSpecialFile (string filePath);
		public abstract void CopySpecialFile (string source, string target);
		public abstract IImageResourceProvider GetImageResourceProvider ();

		public abstract void MakeFileExecutable (string binaryPath);

		public abstract void SetFileAttributes (string filePath, int attributes);

		/// <summary>
		/// followSymlinks is ignored. A null or empty path gives false without touching the file
		/// system, and otherwise File.Exists decides, which also gives false for a directory.
		/// </summary>
		public virtual bool FileExists (string filePath, bool followSymlinks = true)
		{
			if (string.IsNullOrEmpty (filePath))
				return false;

			return File.Exists (filePath);
		}

		protected UtilitiesConfiguration ()
		{
		}

		protected virtual void InitProduct ()
		{
		}
	}
}
