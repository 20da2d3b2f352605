/*
 * Base for one installable SDK component. It is set up from a parsed descriptor, picks the archive
 * that suits the host, checks what is on disk and writes source.properties after installation.
 * Init must run first, because it copies the descriptor data, selects the archive through
 * FindMatchingArchive and decides whether the archive URL is relative to the repository.
 * PerformDetection calls the subclass Detect and then checks ExistenceCheckPaths, forcing an
 * update when too few files are found. Subclasses implement Install; AndroidComponentBuildTool
 * does so with DoInstall followed by UpdateSourceProperties, which fills JavaProperties through
 * the license and URL helpers and stores it with SaveProperties.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

using Kajabity.Tools.Java;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	public abstract class AndroidComponentBase
	{
		const string  ANY                              = "any";
		/// <summary>
		/// PerformDetection forces an update when the percentage reported by CheckWhetherFilesExist
		/// is below this value.
		/// </summary>
		const double ALLOWED_MISSING_FILES_PERCENTAGE = 90.0;

		internal const string PLATFORM_TOOLS_COMPONENT_NAME     = "platform-tools";
		internal const string TOOLS_COMPONENT_NAME              = "tools";
		internal const string PLATFORM_COMPONENT_NAME_FORMAT    = "android-{0}";
		internal const string SAMPLE_COMPONENT_NAME_FORMAT      = "android-{0}";
		internal const string DOCS_COMPONENT_NAME               = "docs";
		internal const string SYSTEM_IMAGE_NAME_FORMAT          = "system-image-{0}-{1}-{2}";
		internal const string NDK_NAME_FORMAT                   = "NDK r{0}{1}";
		internal const string BUILD_TOOL_COMPONENT_NAME_FORMAT  = "build-tool {0}";
		internal const string ADDON_COMPONENT_NAME_FORMAT       = "addon-{0}-{1}-{2}-{3}-{4}";

		/// <summary>
		/// Set by Init. Once set, the Archive* getters read from it and ignore the backing fields
		/// behind the protected setters.
		/// </summary>
		AndroidArchive archive;
		string archiveUrl;
		ulong archiveSize;
		Uri fullURL;

		public abstract string Name { get; }

		/// <summary>
		/// True if the component is absolutely essential for the Mono for Android build
		/// </summary>
		public bool IsEssential { get; private set; }

		/// <summary>
		/// True if installation should proceed even if it fails
		/// </summary>
		public virtual bool IgnoreFailure {
			get { return false; }
		}

		/// <summary>
		/// True if the URL returned by the ArchiveUrl properties is relative (used for path
		/// completion when downloading the component)
		/// </summary>
		public bool IsRelativeUrl { get; protected set; }

		/// <summary>
		/// Download URL
		/// </summary>
		public string ArchiveUrl {
			get {
				if (archive != null)
					return archive.Url;
				return archiveUrl;
			}

			// Clearing fullURL makes FullArchiveURL rebuild from the new value. This only matters
			// while archive is null, because the getter prefers archive.Url.
			protected set {
				archiveUrl = value;
				fullURL = null;
			}
		}

		public Uri FullArchiveURL {
			get {
				// Built on first use and cached. A relative URL is resolved against RepositoryUrl
				// with standard Uri rules, so a bare file name replaces the last path segment of
				// the repository manifest URL.
				if (fullURL == null && !String.IsNullOrEmpty (ArchiveUrl))
					fullURL = IsRelativeUrl ? new Uri (RepositoryUrl, ArchiveUrl) : new Uri (ArchiveUrl);

				return fullURL;
			}
		}

		/// <summary>
		/// Download archive size
		/// </summary>
		public ulong ArchiveSize {
			get {
				if (archive != null)
					return archive.Size;
				return archiveSize;
			}

			protected set {
				archiveSize = value;
			}
		}

		public string ArchiveChecksum {
			get {
				if (archive != null)
					return archive.Checksum;
				// Without a selected archive there is no checksum, and both the value and its type
				// come back null.
				return null;
			}
		}

		public string ArchiveChecksumType {
			get {
				if (archive != null)
					return archive.ChecksumType;
				return null;
			}
		}

		public bool InstallationCompleted { get; set; }

		/// <summary>
		/// True if the component was successfully detected on the disk
		/// </summary>
		public bool Present { get; protected set; }

		/// <summary>
		/// True if the component has been deemed to require an update
		/// </summary>
		public bool NeedsUpdate { get; protected set; }

		/// <summary>
		/// Component's parent repository URL
		/// </summary>
		public Uri RepositoryUrl { get; private set; }

		/// <summary>
		/// Version string
		/// </summary>
		public string Revision { get; private set; }

		/// <summary>
		/// Short description
		/// </summary>
		public string Description { get; protected set; }

		/// <summary>
		/// Component's web page URL (used in error messages)
		/// </summary>
		public string DescriptionUrl { get; private set; }

		/// <summary>
		/// Name of license file required by this component. The file must reside inside the
		/// <licenses> element in the parent repository.
		/// </summary>
		public string UsesLicense { get; private set; }

		/// <summary>
		/// Is it a preview version
		/// </summary>
		public bool IsPreview { get; private set; }


		public virtual string OS {
			get { return ANY; }
		}

		public virtual string Arch {
			get { return ANY; }
		}

		protected AndroidSDKInstaller Installer { get; private set; }
		protected List<string> ExistenceCheckPaths { get; set; }
		internal List<AndroidAddonDependencyInfo> AddonsInfo  { get; set; }

		internal AndroidComponentBase (AndroidSDKInstaller installer)
		{
			if (installer == null)
				throw new ArgumentNullException (nameof(installer));
			this.Installer = installer;
		}

		internal abstract void Install (string archivePath, string androidSdkRoot);
		protected abstract void UpdateSourceProperties (string androidSdkRoot);
		protected abstract bool Detect (string androidSdkRoot);

		public bool PerformDetection (string androidSdkRoot)
		{
			// Both flags are reset first so that a repeated detection never keeps results from an
			// earlier run; Detect may then set them.
			NeedsUpdate = true;
			Present     = false;

			// When Detect returns false, NeedsUpdate is forced to true and the method returns
			// false without running the file check.
			if (!Detect (androidSdkRoot))
				return SetNeedsUpdateForDetect (true);

			// With no SDK root or no paths to check, the result is whatever Detect left in
			// NeedsUpdate.
			if (String.IsNullOrEmpty (androidSdkRoot) || ExistenceCheckPaths == null || ExistenceCheckPaths.Count == 0)
				return NeedsUpdate;

			double percentage;
			bool exists = AndroidUtilities.CheckWhetherFilesExist (androidSdkRoot, "Component: " + Name, ExistenceCheckPaths, out percentage);
			// Example: a reported percentage of 50 is below 90, so NeedsUpdate is set even when
			// Detect judged the installed revision current.
			if (!exists || percentage < ALLOWED_MISSING_FILES_PERCENTAGE) {
				if (exists)
					Logger.Info ("Component '{0}' has less than {1}% of its files on disk. Update is necessary.", Name, ALLOWED_MISSING_FILES_PERCENTAGE);
				NeedsUpdate = true;
			}

			return NeedsUpdate;
		}

		internal virtual void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			if (descriptor == null)
				throw new ArgumentNullException (nameof(descriptor));
			if (repositoryUrl == null)
				throw new ArgumentNullException (nameof(repositoryUrl));

			// Descriptor data is copied before the archive search, so Name, which a subclass may
			// build from Revision, is ready for the messages below.
			RepositoryUrl     = repositoryUrl;
			IsEssential       = descriptor.IsEssential;
			Revision          = descriptor.Revision;
			Description       = descriptor.Description;
			DescriptionUrl    = descriptor.DescriptionUrl;
			AddonsInfo        = descriptor.AddonsInfo;
			IsPreview         = descriptor.IsPreview;

			// When no archive matches, Init ends with InvalidOperationException, and IsRelativeUrl
			// and UsesLicense are then left unset.
			archive           = FindMatchingArchive (descriptor);
			if (archive == null) {
				Logger.Error ("Android component '{0}': archive for OS {1} and architecture {2} not found in the manifest", descriptor.Name, OS, Arch);
				throw new InvalidOperationException (Properties.Resources.NoSuitableArchiveFound);
			}

			Uri componentURL;
			// An unparsable URL is treated as relative, so FullArchiveURL will combine it with
			// RepositoryUrl.
			if (Uri.TryCreate (archive.Url, UriKind.RelativeOrAbsolute, out componentURL))
				IsRelativeUrl = !componentURL.IsAbsoluteUri;
			else {
				Logger.Warning ("Failed to parse {0} URL '{1}', assuming a relative one", Name, archive.Url);
				IsRelativeUrl = true;
			}
			UsesLicense = descriptor.UsesLicense;
		}

		/// <summary>
		/// Adds a search entry unless one with the same selector string is already there, so the
		/// order of first appearance is kept.
		/// </summary>
		void AddSearchData (string os, string arch, uint osbits, List<ArchiveSearchData> searchData, HashSet<string> selectorsUsed)
		{
			string selector = AndroidComponentDescriptorBase.GetArchiveSelector (os, arch, osbits);
			if (selectorsUsed.Contains (selector))
				return;

			selectorsUsed.Add (selector);
			searchData.Add (new ArchiveSearchData {
				OS = os,
				Arch = arch,
				OSBits = osbits,
			});
		}

		AndroidArchive FindMatchingArchive (AndroidComponentDescriptorBase descriptor)
		{
			uint archBits = (uint)(CommonUtilities.Helpers.Is64BitOS ? 64 : 32);
			var searchData = new List<ArchiveSearchData> ();
			var selectorsUsed = new HashSet<string> (StringComparer.Ordinal);

			// Candidates run from most to least specific: exact OS, arch and bits, then bits 0,
			// then arch "any", then OS "any". Example: OS "linux", Arch "any" on a 64-bit host
			// gives linux:any:64 and linux:any:0. The next two calls repeat those and are skipped,
			// then any:any:64 and any:any:0 follow, four searches in all.
			AddSearchData (OS, Arch, archBits, searchData, selectorsUsed);
			AddSearchData (OS, Arch, 0, searchData, selectorsUsed);
			AddSearchData (OS, ANY, archBits, searchData, selectorsUsed);
			AddSearchData (OS, ANY, 0, searchData, selectorsUsed);
			AddSearchData (ANY, ANY, archBits, searchData, selectorsUsed);
			AddSearchData (ANY, ANY, 0, searchData, selectorsUsed);

			AndroidArchive archive;
			var sb = new StringBuilder ();
			foreach (ArchiveSearchData data in searchData) {
				// The first combination for which GetArchive returns an archive wins. Each failed
				// one is added to the list that is logged if nothing matches.
				archive = descriptor.GetArchive (data.OS, data.Arch, data.OSBits, true);
				if (archive != null)
					return archive;

				if (sb.Length > 0)
					sb.Append (", ");
				sb.AppendFormat ("{0}:{1}:{2}", data.OS, data.Arch, data.OSBits);
			}

			Logger.Error ("Failed to find archive for component '{0}'. Tried {1}", Name, sb.ToString ());
			return null;
		}

		/// <summary>
		/// The method either returns true or throws an exception. We need to return something because
		/// it's used directly in logical expressions.
		/// </summary>
		protected virtual bool DoInstall (string archivePath, string targetBasePath, params string[] targetPaths)
		{
			// A thrown exception and a false result both set the fatal operation status.
			// Exceptions are rethrown unchanged, and a false result is returned to the caller.
			bool result;
			try {
				result = AndroidUtilities.InstallArchive (Name, archivePath, targetBasePath, targetPaths);
			} catch (Exception) {
				Logger.SetOperationStatus (OperationStatus.FatalError);
				throw;
			}

			if (!result) {
				Logger.SetOperationStatus (OperationStatus.FatalError);
			}

			return result;
		}

		protected virtual void SaveProperties (JavaProperties props, string targetBasePath, params string[] targetPaths)
		{
			try {
				SavePropertiesInternal (props, targetBasePath, targetPaths);
			} catch (Exception ex) {
				Logger.Exception ("Failed to save Android properties file", ex);
				throw;
			}
		}

		void SavePropertiesInternal (JavaProperties props, string targetBasePath, params string[] targetPaths)
		{
			if (String.IsNullOrEmpty (targetBasePath))
				throw new ArgumentException ("targetBasePath");
			if (props == null)
				throw new ArgumentNullException ("props");

			// FileMode.Create replaces any existing source.properties. For a build tool, the
			// target paths are "build-tools" and the revision.
			string path = Path.Combine (AndroidUtilities.CombinePaths (targetBasePath, targetPaths), "source.properties");
			using (var fs = File.Open (path, FileMode.Create, FileAccess.Write, FileShare.None)) {
				props.Store (fs, String.Empty);
			}
		}

		protected void SaveLicenseInProperties (JavaProperties props)
		{
			if (props == null) {
				throw new ArgumentNullException (nameof (props));
			}

			if (String.IsNullOrEmpty (UsesLicense)) {
				return;
			}

			// The license reference is recorded even when the license text turns out to be empty.
			props.SetProperty ("Pkg.LicenseRef", UsesLicense);
			var license = new StringBuilder (Installer.GetLicense (UsesLicense));
			if (license.Length <= 0) {
				return;
			}

			// Line breaks become literal backslash sequences, so the whole license text is stored
			// as one property value.
			license
				.Replace ("\n", "\\n")
				.Replace ("\r", "\\r");

			props.SetProperty ("Pkg.License", license.ToString ());
		}

		protected void SaveUrlInProperties (JavaProperties props, string url, string propName = "Pkg.SourceUrl")
		{
			if (String.IsNullOrEmpty (url)) {
				return;
			}

			// Each colon gets a backslash in front of it, so a URL scheme separator ':' is written
			// as '\:'.
			props.SetProperty (propName, url.Replace (":", "\\:"));
		}

		protected void SaveUrlInProperties (JavaProperties props, Uri url, string propName = "Pkg.SourceUrl")
		{
			// A null Uri writes nothing. Otherwise its ToString form goes through the string
			// overload.
			if (url == null) {
				return;
			}
			SaveUrlInProperties (props, url.ToString (), propName);
		}

		/// <summary>
		/// Stores the flag and returns its inverse, so Detect can end with return
		/// SetNeedsUpdateForDetect(outdated).
		/// </summary>
		protected bool SetNeedsUpdateForDetect (bool value)
		{
			NeedsUpdate = value;
			return !value;
		}

		/// <summary>
		/// One OS, arch and bits combination to try, in the order FindMatchingArchive builds them.
		/// </summary>
		struct ArchiveSearchData
		{
			public uint OSBits;
			public string Arch;
			public string OS;
		}
	}
}
