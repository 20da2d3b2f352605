/*
 * Handles the tools package. Init reads the minimum platform-tools revision and lists the android,
 * mksdcard and emulator launchers for the host platform as existence checks. Install unpacks the
 * archive into the tools folder, and Detect compares the installed package revision with the
 * catalogue revision.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	internal class AndroidComponentTool : AndroidComponentBase
	{
		public override string Name
		{
			get { return TOOLS_COMPONENT_NAME; }
		}

		public uint MinPlatformToolsRev { get; set; }

		public override string OS
		{
			get { return AndroidUtilities.GetPlatformOS (); }
		}

		internal AndroidComponentTool (AndroidSDKInstaller installer)
			: base (installer)
		{
		}

		internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
		{
			base.Init (descriptor, repositoryUrl);

			var toolDescriptor = descriptor as AndroidToolDescriptor;
			if (toolDescriptor == null)
				throw new InvalidOperationException ("Unexpected descriptor type");

			MinPlatformToolsRev  = toolDescriptor.MinPlatformToolsRev;

			// Linux and Mac use bare names, Windows uses android.bat plus two .exe files, and any
			// other platform makes Init throw.
			switch (AndroidSDKContext.Instance.Platform) {
				case AndroidSDKPlatform.Linux:
				case AndroidSDKPlatform.Mac:
					ExistenceCheckPaths = new List <string> {
						Path.Combine (TOOLS_COMPONENT_NAME, "android"),
						Path.Combine (TOOLS_COMPONENT_NAME, "mksdcard"),
						Path.Combine (TOOLS_COMPONENT_NAME, "emulator")
					};
					break;

				case AndroidSDKPlatform.Windows:
					ExistenceCheckPaths = new List <string> {
						Path.Combine (TOOLS_COMPONENT_NAME, "android.bat"),
						Path.Combine (TOOLS_COMPONENT_NAME, "mksdcard.exe"),
						Path.Combine (TOOLS_COMPONENT_NAME, "emulator.exe")
					};
					break;

				default:
					throw new InvalidOperationException ("Unsupported platform");
			}
		}

		/// <summary>
		/// Any failure, whether a false DoInstall result or an exception, is rethrown as one
		/// InvalidOperationException. On success UpdateSourceProperties runs, which for this
		/// component writes nothing.
		/// </summary>
		internal override void Install (string archivePath, string androidSdkRoot)
		{
			Logger.Info ("Installing Android SDK Tools");
			var fail = false;
			Exception installException = null;
			try {
				if (!DoInstall (archivePath, androidSdkRoot, TOOLS_COMPONENT_NAME)) {
					Logger.Error ("Android SDK Tools component failed to install.");
					fail = true;
				} else {
					UpdateSourceProperties (androidSdkRoot);
				}
			} catch (Exception e) {
				Logger.Exception("Failed to install Android SDK Tools component. Exception was thrown.", e);
				installException = e;
				fail = true;
			}

			if (fail)
				throw new InvalidOperationException (Properties.Resources.ComponentInstallationFailed, installException);
		}

		/// <summary>
		/// A null or empty root, or an unreadable revision, returns early without changing Present
		/// or NeedsUpdate. Otherwise the package counts as present and needs an update only when
		/// the catalogue revision is strictly greater, for example 25.2.5 against 25.2.3.
		/// </summary>
		protected override bool Detect (string androidSdkRoot)
		{
			if (String.IsNullOrEmpty (androidSdkRoot))
				return true;

			var props   = AndroidUtilities.ReadAndroidProperties (Path.Combine (androidSdkRoot, TOOLS_COMPONENT_NAME, "source.properties"));
			if (!props.GetPkgRevision (out _, out Version revision, Name))
				return true;

			Present = true;

			if (!props.GetProperty <uint> ("Platform.MinPlatformToolsRev", out uint minPlatformToolsRev))
				minPlatformToolsRev = 0;

			return SetNeedsUpdateForDetect (Revision.TryParseAsAndroidVersion (true) > revision);
		}

		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
		}
	}
}
