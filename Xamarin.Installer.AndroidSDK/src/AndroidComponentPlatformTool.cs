/*
 * Handles the single platform-tools package. Init chooses the adb binary name for the host
 * platform as the existence check. Install unpacks the archive into the platform-tools folder and
 * writes its source.properties, and Detect reads that file back and compares package revisions.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	internal class AndroidComponentPlatformTool : AndroidComponentBase
	{
		public override string Name
		{
			get { return PLATFORM_TOOLS_COMPONENT_NAME; }
		}

		public override string OS
		{
			get { return AndroidUtilities.GetPlatformOS (); }
		}

		internal AndroidComponentPlatformTool (AndroidSDKInstaller installer)
			: base (installer)
		{
		}

		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			base.Init (descriptor, repositoryUrl);

			// Linux and Mac share the bare adb name, Windows needs adb.exe, and any other platform
			// value stops Init with an exception.
			switch (AndroidSDKContext.Instance.Platform) {
				case AndroidSDKPlatform.Linux:
				case AndroidSDKPlatform.Mac:
					ExistenceCheckPaths = new List <string> {
						Path.Combine (PLATFORM_TOOLS_COMPONENT_NAME, "adb")
					};
					break;

				case AndroidSDKPlatform.Windows:
					ExistenceCheckPaths = new List <string> {
						Path.Combine (PLATFORM_TOOLS_COMPONENT_NAME, "adb.exe")
					};
					break;

				default:
					throw new InvalidOperationException ("Unsupported platform");
			}
		}

		/// <summary>
		/// Both a false DoInstall result and an exception end in one InvalidOperationException,
		/// with the inner exception set only in the second case.
		/// </summary>
		internal override void Install (string archivePath, string androidSdkRoot)
		{
			Logger.Info ("Installing Android SDK Platform Tools component");
			var fail = false;
			Exception installException = null;
			try {
				if (!DoInstall (archivePath, androidSdkRoot, PLATFORM_TOOLS_COMPONENT_NAME)) {
					Logger.Error ("Android SDK Platform Tools component failed to install.");
					fail = true;
				} else {
					UpdateSourceProperties (androidSdkRoot);
				}
			} catch (Exception e) {
				Logger.Exception ("Failed to install Android SDK Platform Tools component", e);
				fail = true;
				installException = e;
			}

			if (fail)
				throw new InvalidOperationException (Properties.Resources.ComponentInstallationFailed, installException);
		}

		/// <summary>
		/// Unlike the platform component, this does not reset Present or NeedsUpdate first, so
		/// early returns keep whatever values they already held. Once a revision is read, an update
		/// is needed only when the catalogue revision is strictly greater.
		/// </summary>
		protected override bool Detect (string androidSdkRoot)
		{
			if (String.IsNullOrEmpty (androidSdkRoot))
				return true;

			var props       = AndroidUtilities.ReadAndroidProperties (Path.Combine (androidSdkRoot, PLATFORM_TOOLS_COMPONENT_NAME, "source.properties"));
			if (!props.GetPkgRevision (out _, out Version installedRevision, Name))
				return true;
			
			Present = true;

			return SetNeedsUpdateForDetect (Revision.TryParseAsAndroidVersion (true) > installedRevision);
		}

		/// <summary>
		/// Writes the description, the host OS and architecture in upper case, the revision, the
		/// URLs and the license to platform-tools/source.properties, which is the file Detect
		/// reads.
		/// </summary>
		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
			var props = new Kajabity.Tools.Java.JavaProperties ();
			props.SetProperty ("Pkg.Desc", Description);
			props.SetProperty ("Archive.Os", OS.ToUpperInvariant ());
			props.SetProperty ("Archive.Arch", Arch.ToUpperInvariant ());
			props.SetProperty ("Pkg.Revision", Revision);
			SaveUrlInProperties (props, DescriptionUrl, "Pkg.DescUrl");
			SaveUrlInProperties (props, RepositoryUrl, "Pkg.SourceUrl");
			SaveLicenseInProperties (props);

			SaveProperties (props, androidSdkRoot, PLATFORM_TOOLS_COMPONENT_NAME);
		}
	}
}
