/*
 * Build-tools component. Init sets the files whose presence shows an install: aapt and aidl, with
 * .exe on Windows, under build-tools and the revision. Detect compares the revision in the
 * installed source.properties with the manifest revision. Install unpacks the archive into that
 * folder and then writes a new source.properties. OS comes from AndroidUtilities.GetPlatformOS and
 * feeds the archive selection in the base Init.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Kajabity.Tools.Java;

namespace Xamarin.Installer.AndroidSDK
{
	using Common;

	class AndroidComponentBuildTool : AndroidComponentBase
	{
		public override string Name {
			get { return String.Format (BUILD_TOOL_COMPONENT_NAME_FORMAT, Revision); }
		}

		public override string OS {
			get { return AndroidUtilities.GetPlatformOS (); }
		}

		/// <summary>
		/// Hides the base IsPreview and is derived from whether the descriptor has a
		/// PreviewRevision, not copied from descriptor.IsPreview.
		/// </summary>
		public bool IsPreview { get; private set; }

		internal AndroidComponentBuildTool (AndroidSDKInstaller installer)
			: base (installer)
		{}

		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			// The base call must come first, because it sets Revision, which the paths below
			// depend on.
			base.Init (descriptor, repositoryUrl);
			IsPreview = !String.IsNullOrEmpty (descriptor.PreviewRevision);

			string dirPath = Path.Combine ("build-tools", Revision);
			switch (AndroidSDKContext.Instance.Platform) {
			case AndroidSDKPlatform.Linux:
			case AndroidSDKPlatform.Mac:
				ExistenceCheckPaths = new List<string> {
					Path.Combine (dirPath, "aapt"),
					Path.Combine (dirPath, "aidl")
				};
				break;

			case AndroidSDKPlatform.Windows:
				ExistenceCheckPaths = new List<string> {
					Path.Combine (dirPath, "aapt.exe"),
					Path.Combine (dirPath, "aidl.exe")
				};
				break;

			default:
				// Other platforms abort Init after the base part has already run.
				throw new InvalidOperationException ("Unsupported platform");
			}
		}

		internal override void Install (string archivePath, string targetBasePath)
		{
			Logger.Info ("Installing Android SDK Build Tools component");
			bool failed = false;
			Exception exception = null;
			try {
				// DoInstall extracts into build-tools and the revision under targetBasePath.
				// source.properties is written only after a successful install.
				if (!DoInstall (archivePath, targetBasePath, new string[] { "build-tools", Revision })) {
                    Logger.Error ("Android SDK Build Tools component failed to install.");
					failed = true;
				} else {
					UpdateSourceProperties (targetBasePath);
				}
			} catch (Exception ex) {
				Logger.Exception ("Failed to install Android SDK Build Tools component", ex);
				failed = true;
				exception = ex;
			}

			// Every failure, whether returned or thrown, ends in one InvalidOperationException.
			// Its inner exception is null when DoInstall only returned false.
			if (failed) {
				throw new InvalidOperationException (Properties.Resources.ComponentInstallationFailed, exception);
			}
		}

		protected override bool Detect (string androidSdkRoot)
		{
			// Returning true without a root leaves NeedsUpdate true, and PerformDetection then
			// skips the file check.
			if (String.IsNullOrEmpty (androidSdkRoot))
				return true;

			JavaProperties props = AndroidUtilities.ReadAndroidProperties (Path.Combine (androidSdkRoot, "build-tools", Revision, "source.properties"));

			string revision;
			Version version;

			// If no package revision can be read, true is returned with Present false and
			// NeedsUpdate still true, so the file check still runs.
			if (!props.GetPkgRevision (out revision, out version, Name))
				return true;

			Present = true;
			// Example: manifest 26.0.2 against installed 26.0.1 compares greater, so NeedsUpdate
			// is set and Detect returns false.
			return SetNeedsUpdateForDetect (AndroidExtensions.TryParseAsAndroidVersion (Revision, true) > version);
		}

		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
			JavaProperties props = new JavaProperties ();

			// Both OS keys get the same upper-cased host OS value.
			props.SetProperty ("Archive.Os", OS.ToUpperInvariant ());
			props.SetProperty ("Archive.HostOs", OS.ToUpperInvariant ());
			props.SetProperty ("Pkg.Revision", Revision);

			SaveLicenseInProperties (props);
			// The repository manifest URL, not the archive's own URL, is what gets stored as
			// Pkg.SourceUrl.
			SaveUrlInProperties (props, RepositoryUrl);

			SaveProperties (props, androidSdkRoot, "build-tools", Revision);
		}
	}
}
