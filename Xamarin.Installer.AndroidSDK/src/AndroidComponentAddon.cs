/*
 * Handles one add-on package (such as Google APIs for an API level). Install unpacks it into
 * add-ons/addon-<name>-<vendor>-<level> and writes source.properties; Detect reads that file back.
 */
using System;
using System.IO;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	internal class AndroidComponentAddon : AndroidComponentBase
	{
		public string ApiLevel { get; private set; }
		public string VendorId { get; private set; }
		public string VendorDisplay { get; private set; }
		public string NameId { get; private set; }
		public string NameDisplay { get; private set; }

		public override string Name
		{
			// This is the folder under add-ons that Install, Detect and UpdateSourceProperties all
			// use, so changing the pattern moves where all three look.
			get { return String.Format ("addon-{0}-{1}-{2}", NameId, VendorId, ApiLevel); }
		}

		internal AndroidComponentAddon (AndroidSDKInstaller installer)
			: base (installer)
		{
		}

		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			// The base Init runs first. Any descriptor other than AndroidAddonDescriptor then
			// throws before a field is set.
			base.Init (descriptor, repositoryUrl);
			var addonDescriptor = descriptor as AndroidAddonDescriptor;
			if (addonDescriptor == null)
				throw new InvalidOperationException ("Unexpected descriptor type");

			ApiLevel = addonDescriptor.ApiLevel;
			VendorId = addonDescriptor.VendorId;
			VendorDisplay = addonDescriptor.VendorDisplay;
			NameId = addonDescriptor.NameId;
			NameDisplay = addonDescriptor.NameDisplay;
		}

		internal override void Install (string archivePath, string androidSdkRoot)
		{
			Logger.Info ("Installing Android SDK add-on {0} by {1} for API level {2}", NameDisplay, VendorDisplay, ApiLevel);
			Exception installException = null;
			try {
				// source.properties is written only after a successful unpack, so a failed install
				// leaves no revision file for Detect to read.
				if (DoInstall (archivePath, androidSdkRoot, "add-ons", Name)) {
					UpdateSourceProperties (androidSdkRoot);
					return;
				}
				// A false result falls through to the throw with no inner exception. A thrown
				// exception is logged and becomes the inner one, so every failure ends in
				// InvalidOperationException.
				Logger.Error ("Android SDK add-on {0} failed to install.", Name);
			} catch (Exception e) {
				Logger.Exception ("Failed to install Android SDK add-on {0}. Exception was thrown.", e, Name);
				installException = e;
			}

			throw new InvalidOperationException (Properties.Resources.ComponentInstallationFailed, installException);
		}

		protected override bool Detect (string androidSdkRoot)
		{
			// With no SDK root, or no readable Pkg.Revision in the add-on's source.properties, the
			// method returns true before Present is set.
			if (String.IsNullOrEmpty (androidSdkRoot))
				return true;

			var props = AndroidUtilities.ReadAndroidProperties (Path.Combine (androidSdkRoot, "add-ons", Name, "source.properties"));
			if (!props.GetPkgRevision (out _, out Version revision, Name))
				return true;

			Present = true;
			return SetNeedsUpdateForDetect (Revision.TryParseAsAndroidVersion (true) > revision);
		}

		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
			var props = new Kajabity.Tools.Java.JavaProperties ();
			props.SetProperty ("Pkg.Desc", Description);
			// Pkg.Revision is the key GetPkgRevision reads back in Detect, so the two must use the
			// same name.
			props.SetProperty ("Pkg.Revision", Revision);
			props.SetProperty ("AndroidVersion.ApiLevel", ApiLevel);
			props.SetProperty ("Addon.VendorId", VendorId);
			props.SetProperty ("Addon.VendorDisplay", VendorDisplay);
			props.SetProperty ("Addon.NameId", NameId);
			props.SetProperty ("Addon.NameDisplay", NameDisplay);
			SaveUrlInProperties (props, RepositoryUrl, "Pkg.SourceUrl");
			SaveLicenseInProperties (props);

			// The file is saved into add-ons/Name, the same path Detect reads.
			SaveProperties (props, androidSdkRoot, "add-ons", Name);
		}
	}
}
