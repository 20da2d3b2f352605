/*
 * Handles one system image package identified by API level, ABI, tag and add-on vendors. Init
 * builds two candidate folders, a tagged one and an untagged one. Detect picks the one that exists
 * on disk, sets the existence check files inside it and compares the installed ABI and revision.
 * Install and UpdateSourceProperties then both use the folder index Detect recorded, so Detect
 * should run first; otherwise the tagged folder at index 0 is used.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	internal class AndroidComponentSystemImage : AndroidComponentBase
	{
		/// <summary>
		/// Holds the candidate relative folders from Init and the index of the one Detect found.
		/// The index starts at 0, which is the tagged layout.
		/// </summary>
		List <string> possibleBasePaths;
		int detectedBasePathIndex;

		public AndroidSystemImageAbi Abi
		{
			get { return AndroidUtilities.StringToAbi (AbiString); }
		}

		public string AbiString { get; private set; }
		public string ApiLevel { get; private set; }
		public string TagId { get; private set; }
		public string TagDisplay { get; private set; }

		public override string Name
		{
			// Built from the API level, the ABI string and the vendor text formatted from
			// AddonsInfo.
			get { return String.Format (SYSTEM_IMAGE_NAME_FORMAT, ApiLevel, AbiString, AndroidSystemImageDescriptor.FormatAddonVendors (AddonsInfo)); }
		}

		internal AndroidComponentSystemImage (AndroidSDKInstaller installer)
			: base (installer)
		{
		}

		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			base.Init (descriptor, repositoryUrl);
			var systemImageDescriptor = descriptor as AndroidSystemImageDescriptor;
			if (systemImageDescriptor == null)
				throw new InvalidOperationException ("Unexpected descriptor type");

			ApiLevel    = systemImageDescriptor.ApiLevel;
			AbiString   = systemImageDescriptor.Abi;
			// A missing tag becomes "default", so the tagged path always has a tag segment, for
			// example system-images/android-23/default/x86.
			TagId       = systemImageDescriptor.TagId ?? "default";
			TagDisplay  = systemImageDescriptor.TagDisplay;
			AddonsInfo  = systemImageDescriptor.AddonsInfo;

			possibleBasePaths = new List <string> {
				Path.Combine ("system-images", "android-" + ApiLevel, TagId, AbiString),
				Path.Combine ("system-images", "android-" + ApiLevel, AbiString)
			};
		}

		internal override void Install (string archivePath, string androidSdkRoot)
		{
			Logger.Info ("Installing Android SDK Platform API level {0}, ABI {1}, tag {2} system image.", ApiLevel, AbiString, TagId);
			var fail = false;
			Exception installException = null;
			try {
				if (!DoInstall (archivePath, Path.Combine (androidSdkRoot, possibleBasePaths [detectedBasePathIndex]))) {
					Logger.Error ("Android SDK Platform API level {0}, ABI {1}, tag {2} system image.", ApiLevel, AbiString, TagId);
					fail = true;
				} else {
					UpdateSourceProperties (androidSdkRoot);
				}
			} catch (Exception e) {
				Logger.Exception ("Android SDK Platform API level {0}, ABI {1}, tag {2} system image failed to install.", e, ApiLevel, AbiString, TagId);
				fail = true;
				installException = e;
			}

			if (fail)
				throw new InvalidOperationException (Properties.Resources.ComponentInstallationFailed, installException);
		}

		protected override bool Detect (string androidSdkRoot)
		{
			Present     = false;
			NeedsUpdate = true;

			if (String.IsNullOrEmpty (androidSdkRoot))
				return true;

			string basePath = null;
			// The loop does not stop at the first hit, so when both folders exist the later
			// untagged one wins.
			for (int i = 0; i < possibleBasePaths.Count; i++) {
				if (Directory.Exists (Path.Combine (androidSdkRoot, possibleBasePaths [i]))) {
					detectedBasePathIndex = i;
					basePath = possibleBasePaths [i];
				}
			}

			// Unlike the other early returns, this one returns false when neither folder exists,
			// still with Present false and NeedsUpdate true.
			if (String.IsNullOrEmpty (basePath))
				return false;

			ExistenceCheckPaths = new List <string> { 
				Path.Combine (basePath, "kernel-qemu"),
				Path.Combine (basePath, "system.img"),
				Path.Combine (basePath, "ramdisk.img"),
				Path.Combine (basePath, "userdata.img"),
			};

			var props   = AndroidUtilities.ReadAndroidProperties (Path.Combine (androidSdkRoot, basePath, "source.properties"));
			if (!props.GetPkgRevision (out _, out Version revision, Name))
				return true;
			
			Present = true;

			if (!props.GetProperty <string> ("SystemImage.Abi", out string abi) || String.IsNullOrEmpty (abi))
				return true;

			// With a case-insensitive ABI match, such as "x86" against "X86", a newer catalogue
			// revision means an update. A different ABI also falls back to comparing revisions.
			if (String.Compare (abi, AbiString, StringComparison.OrdinalIgnoreCase) == 0)
				return SetNeedsUpdateForDetect (Revision.TryParseAsAndroidVersion (true) > revision);

			return SetNeedsUpdateForDetect (Revision.TryParseAsAndroidVersion (true) > revision);
		}

		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
			var props = new Kajabity.Tools.Java.JavaProperties ();
			string sdkPath, sdkUrl;

			// Every add-on with both a vendor id and a display name writes the same two keys, so
			// the last such add-on in the list is the one recorded.
			if (AddonsInfo != null && AddonsInfo.Count > 0) {
				foreach (var ai in AddonsInfo) {
					if (!String.IsNullOrEmpty (ai?.VendorDisplay)) {
						if (!String.IsNullOrEmpty (ai?.VendorId)) {
							props.SetProperty ("Addon.VendorDisplay", ai.VendorDisplay);
							props.SetProperty ("Addon.VendorId", ai.VendorId);
						}
					}
				}
			}

			props.SetProperty ("Pkg.Desc", Description);
			props.SetProperty ("AndroidVersion.ApiLevel", ApiLevel);
			props.SetProperty ("Pkg.Revision", Revision);
			props.SetProperty ("SystemImage.Abi", AbiString);

			// Tag keys are written only for a tag other than "default", compared ignoring case.
			if (!String.IsNullOrEmpty (TagId) && String.Compare (TagId, "default", StringComparison.OrdinalIgnoreCase) != 0) {
				if (!String.IsNullOrEmpty (TagDisplay))
					props.SetProperty ("SystemImage.TagDisplay", TagDisplay);
				props.SetProperty ("SystemImage.TagId", TagId);
			}

			// Pkg.SourceUrl is the archive URL's scheme and host joined by a slash to the
			// directory part of its path, with the file name dropped.
			sdkPath = Path.GetDirectoryName (FullArchiveURL.AbsolutePath);
			sdkUrl = FullArchiveURL.GetComponents (UriComponents.SchemeAndServer, UriFormat.SafeUnescaped) + "/" + sdkPath;
			SaveUrlInProperties (props, new Uri (sdkUrl), "Pkg.SourceUrl");
			SaveLicenseInProperties (props);

			SaveProperties (props, androidSdkRoot, possibleBasePaths [detectedBasePathIndex]);
		}
	}
}
