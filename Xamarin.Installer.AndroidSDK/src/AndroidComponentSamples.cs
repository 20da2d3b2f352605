/*
 * Handles an optional samples package for one API level. Init takes the level and code name from
 * an AndroidSamplesDescriptor, and Install unpacks into samples/android-<level> and writes
 * source.properties. Detect compares the installed API level and revision from that file.
 */
using System;
using System.IO;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	internal class AndroidComponentSamples : AndroidComponentBase
	{
		/// <summary>
		/// Always true, so failures of this component are reported as ignorable.
		/// </summary>
		public override bool IgnoreFailure
		{
			get { return true; }
		}

		public uint ApiLevel { get; private set; }
		public string CodeName { get; private set; }

		/// <summary>
		/// Uses only the API level and never the code name, so level 23 gives "android-23".
		/// </summary>
		public override string Name
		{
			get { return String.Format ("android-{0}", ApiLevel); }
		}

		internal AndroidComponentSamples (AndroidSDKInstaller installer)
			: base (installer)
		{
		}

		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			base.Init (descriptor, repositoryUrl);
			var samplesDescriptor = descriptor as AndroidSamplesDescriptor;
			if (samplesDescriptor == null)
				throw new InvalidOperationException ("Unexpected descriptor type");

			ApiLevel    = samplesDescriptor.ApiLevel;
			CodeName    = samplesDescriptor.CodeName;
		}

		internal override void Install (string archivePath, string androidSdkRoot)
		{
			Logger.Info ("Installing Android SDK Samples for API level {0} component", ApiLevel);
			var fail = false;
			Exception installException = null;
			try {
				if (!DoInstall (archivePath, androidSdkRoot, "samples", Name)) {
					Logger.Error ("Android SDK Samples for API level {0} component failed to install.", ApiLevel);
					fail = true;
				} else {
					UpdateSourceProperties (androidSdkRoot);
				}
			} catch (Exception e) {
				Logger.Exception("Failed to install Android SDK Samples for API level {0} component. Exception was thrown.", e, ApiLevel);
				fail = true;
				installException = e;
			}

			if (fail)
				throw new InvalidOperationException (Properties.Resources.ComponentInstallationFailed, installException);
		}

		/// <summary>
		/// Early returns keep the existing Present and NeedsUpdate values, and a missing
		/// AndroidVersion.ApiLevel counts as 0.
		/// </summary>
		protected override bool Detect (string androidSdkRoot)
		{
			if (String.IsNullOrEmpty (androidSdkRoot))
				return true;

			var props = AndroidUtilities.ReadAndroidProperties (Path.Combine (androidSdkRoot, "samples", Name, "source.properties"));

			if (!props.GetPkgRevision (out _, out Version revision, Name))
				return true;

			Present = true;

			if (!props.GetProperty <uint> ("AndroidVersion.ApiLevel", out uint sLevel))
				sLevel = 0;
			// An installed level above the catalogue level never needs an update, as with installed
			// 24 against catalogue 23, and a lower one, as with 22 against 23, always does. At the
			// same level the package revisions decide.
			if (sLevel > ApiLevel)
				return SetNeedsUpdateForDetect (false);

			return SetNeedsUpdateForDetect (sLevel < ApiLevel || Revision.TryParseAsAndroidVersion (true) > revision);
		}

		/// <summary>
		/// Writes the API level as a number string alongside the revision, OS, architecture, URLs
		/// and license into samples/&lt;Name&gt;/source.properties.
		/// </summary>
		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
			var props = new Kajabity.Tools.Java.JavaProperties ();
			props.SetProperty ("Pkg.Desc", Description);
			props.SetProperty ("Archive.Os", OS.ToUpperInvariant ());
			props.SetProperty ("AndroidVersion.ApiLevel", ApiLevel.ToString ());
			props.SetProperty ("Pkg.Revision", Revision);
			props.SetProperty ("Archive.Arch", Arch.ToUpperInvariant ());
			SaveUrlInProperties (props, DescriptionUrl, "Pkg.DescUrl");
			SaveUrlInProperties (props, RepositoryUrl, "Pkg.SourceUrl");
			SaveLicenseInProperties (props);

			SaveProperties (props, androidSdkRoot, "samples", Name);
		}
	}
}
