/*
 * Represents one Android platform package. Init copies the API level, version, tag, code name,
 * minimum tools revision and layoutlib data from an AndroidPlatformDescriptor. Install unpacks the
 * archive under platforms/<Name> and then writes source.properties. Detect reads that same file
 * back to decide whether the installed copy is present and older than the catalogue entry. Name
 * ties these steps together, because it picks both the install folder and the file Detect reads,
 * so Init must run before either of them.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Kajabity.Tools.Java;
using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	internal class AndroidComponentPlatform : AndroidComponentBase
	{
		public Version Version { get; private set; }
		public string VersionTag { get; private set; }
		public string ApiLevel { get; private set; }
		public string CodeName { get; private set; }
		public uint MinToolsRev { get; private set; }
		public AndroidLayoutlibSpec Layoutlib { get; private set; }

		/// <summary>
		/// Prefers the code name over the API level: ApiLevel "23" with no code name gives
		/// "android-23", while a code name "O" gives "android-O".
		/// </summary>
		public override string Name
		{
			// "android-{0}", CodeName ?? api-level
			get { return String.Format ("android-{0}", String.IsNullOrEmpty (CodeName) ? ApiLevel : CodeName); }
		}

		public override string OS
		{
			get { return AndroidUtilities.GetPlatformOS (); }
		}

		internal AndroidComponentPlatform (AndroidSDKInstaller installer)
			: base (installer)
		{
		}

		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			base.Init (descriptor, repositoryUrl);
			var platformDescriptor = descriptor as AndroidPlatformDescriptor;
			if (platformDescriptor == null)
				throw new InvalidOperationException ("Unexpected descriptor type");

			Version         = platformDescriptor.Version;
			VersionTag      = platformDescriptor.VersionTag;
			ApiLevel        = platformDescriptor.ApiLevel;
			MinToolsRev     = platformDescriptor.MinToolsRev;
			CodeName        = platformDescriptor.CodeName;
			Layoutlib       = platformDescriptor.Layoutlib;
			// Lists android.jar inside the platform folder as the path to check for an installed
			// copy.
			ExistenceCheckPaths = new List <string> { Path.Combine (
					"platforms", Name, "android.jar"
				)};
		}

		/// <summary>
		/// A false result from DoInstall and a thrown exception both end in the same
		/// InvalidOperationException, and only the exception case carries an inner exception.
		/// source.properties is written only after DoInstall succeeds.
		/// </summary>
		internal override void Install (string archivePath, string androidSdkRoot)
		{
			Logger.Info ("Installing Android SDK Platform API level {0} component", ApiLevel);
			var fail = false;
			Exception installException = null;
			try {
				if (!DoInstall (archivePath, androidSdkRoot, "platforms", Name)) {
					Logger.Error ("Android SDK Platform API level {0} component failed to install.", ApiLevel);
					fail = true;
				} else {
					UpdateSourceProperties (androidSdkRoot);
				}
			} catch (Exception e) {
				Logger.Exception("Failed to install Android SDK Platform API level {0} component. Exception was thrown.", e, ApiLevel);
				fail = true;
				installException = e;
			}

			if (fail)
				throw new InvalidOperationException (Properties.Resources.ComponentInstallationFailed, installException);
		}

		/// <summary>
		/// Starts with Present false and NeedsUpdate true, so a missing root, revision or
		/// Platform.Version returns early with the platform counted as absent.
		/// </summary>
		protected override bool Detect (string androidSdkRoot)
		{
			Present     = false;
			NeedsUpdate = true;

			if (String.IsNullOrEmpty (androidSdkRoot))
				return true;

			var props   = AndroidUtilities.ReadAndroidProperties (Path.Combine (androidSdkRoot, "platforms", Name, "source.properties"));

			if (!props.GetPkgRevision (out _, out Version revision, Name))
				return true;

			if (!props.GetProperty <string> ("Platform.Version", out var platformVersion) || String.IsNullOrEmpty (platformVersion))
				return true;

			Present = true;

			// An unparsable version, or one with neither a number nor a tag, keeps NeedsUpdate
			// true even though Present is already set.
			if (!AndroidUtilities.ParsePlatformVersion (platformVersion, out Version parsedVersion, out var parsedTag) ||
			    (parsedVersion == null && String.IsNullOrEmpty (parsedTag))) {
				Logger.Info ("Unable to parse valid version from '{0}' for Platform API level {1} component. Will install unconditionally.", platformVersion, ApiLevel);
				return true;
			}

			// When only a tag is installed, the decision rests on IsNewerVersionTag alone.
			if (parsedVersion == null)
				return SetNeedsUpdateForDetect (IsNewerVersionTag (parsedTag));

			// Numeric versions decide first: catalogue 7.1.1 against an installed 7.1.0 needs an
			// update, and 7.0.0 against 7.1.0 does not. Only equal versions fall through to the
			// tag and then to the package revision.
			if (Version < parsedVersion)
				return SetNeedsUpdateForDetect (false);

			if (Version > parsedVersion)
				return SetNeedsUpdateForDetect (true);

			if (!String.IsNullOrEmpty (VersionTag) && IsNewerVersionTag (parsedTag))
				return SetNeedsUpdateForDetect (true);

			return SetNeedsUpdateForDetect (Revision.TryParseAsAndroidVersion (true) > revision);
		}

		/// <summary>
		/// Compares tags ordinally, so "rc2" is newer than an installed "rc1". An empty tag on
		/// either side counts as newer and so forces an update.
		/// </summary>
		bool IsNewerVersionTag (string installedVersionTag)
		{
			if (String.IsNullOrEmpty (VersionTag) || String.IsNullOrEmpty (installedVersionTag))
				return true;
			return String.Compare (VersionTag, installedVersionTag, StringComparison.Ordinal) > 0;
		}

		/// <summary>
		/// The code name and layoutlib keys are written only when set, and each layoutlib value is
		/// checked on its own, so a spec with only Api writes just Layoutlib.Api.
		/// </summary>
		protected override void UpdateSourceProperties (string targetBasePath)
		{
			var props = new JavaProperties ();
			props.SetProperty ("Pkg.Desc", Description);
			props.SetProperty ("Archive.Arch", Arch.ToUpperInvariant ());
			props.SetProperty ("Platform.Version", Version.ToString ());
			props.SetProperty ("Platform.MinToolsRev", MinToolsRev.ToString ());
			props.SetProperty ("Archive.Os", OS.ToUpperInvariant ());
			props.SetProperty ("Archive.HostOs", OS.ToUpperInvariant ());
			SaveUrlInProperties (props, DescriptionUrl, "Pkg.DescUrl");
			SaveUrlInProperties (props, RepositoryUrl, "Pkg.SourceUrl");
			SaveLicenseInProperties (props);
			props.SetProperty ("Pkg.Revision", Revision);
			props.SetProperty ("AndroidVersion.ApiLevel", ApiLevel);
			if (!String.IsNullOrEmpty (CodeName))
				props.SetProperty ("AndroidVersion.CodeName", CodeName);
			if (Layoutlib != null) {
				if (Layoutlib.Api != null)
					props.SetProperty ("Layoutlib.Api", Layoutlib.Api.Value.ToString ());
				if (Layoutlib.Revision != null)
					props.SetProperty ("Layoutlib.Revision", Layoutlib.Revision.Value.ToString ());
			}

			SaveProperties (props, targetBasePath, "platforms",  Name);
		}
	}
}
