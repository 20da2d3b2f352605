/*
 * Describes Xamarin.iOS for Visual Studio to the shared SDK installer base: its MSBuild and
 * extension file lists, registry root, MSBuild folder name and per-edition add-in feature names.
 * There is no version-detection override here, so that lookup is the base class's. Install always
 * requests the Bonjour responder, SandCastle and PCL profile features and adds the iOS SDK feature
 * only when the SDK was not detected. It hands the list to PrepareInstallation before running the
 * base install.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Xamarin.Web.Installer.Installer {
	public class MTVSSoftwareItem : XamarinSDKSoftwareItemBase
	{
		const string CODE_POINT = "MTVS";
		
		static readonly string[] mtvsMSBuildTools = new string[] {
			"mtouch.exe",
			"Xamarin.MonoTouch.Build.Tasks.dll",
			"Xamarin.MonoTouch.Common.targets",
			"Xamarin.MonoTouch.CSharp.targets"
		};

		static readonly string[] mtvsExtensionFiles = new string[] {
			"Mono.IOS.VisualStudio.dll",
			"MonoTouch.Tools.dll",
			"Mono.IOS.VisualStudio.pkgdef",
			"Xamarin.Utilities.dll"
		};

		protected override string IconBaseName {
			get { return "mt"; }
		}

		public override string ShortServerName {
			get { return "Xamarin"; }
		}

		protected override string ExtensionName {
			get { return "Xamarin.iOS for Visual Studio"; }
		}
		
		protected override string[] ExtensionFiles {
			get { return mtvsExtensionFiles; }
		}
		
		protected override string[] MSBuildFiles {
			get { return mtvsMSBuildTools; }
		}
		
		protected override string RegistryRootKeyName {
			get { return @"SOFTWARE\Xamarin\iOS"; }
		}
		
		protected override string ExtensionVSRoot {
			get { return "Xamarin.iOS"; }
		}
		
		protected override string MSBuildProductRootDirName {
			get { return "iOS"; }
		}
		
		public override bool HasAdditionalInfo {
			// Uses the same rule as the Android item: true when the SDK or add-in is present and
			// either the matching Visual Studio is absent or the add-in is missing.
			get { return (!SdkMissing || !VsAddinMissing) && (!CorrectVisualStudioInstalled || (CorrectVisualStudioInstalled && VsAddinMissing)); }
		}
		
		public override bool GetAdditionalInfo (out string linkTitle, out string title, out string detail)
		{
			linkTitle = null;
			title = null;
			detail = null;
			StringBuilder sb = new StringBuilder ();
			bool ret = GetAdditionalInfo (sb);
			// The detail comes from the rendered builder text, and any non-empty title, link title
			// or detail makes the call return true.
			detail = AdditionalInfoRenderDetail (sb, ret, ref linkTitle, ref title);
			return !String.IsNullOrEmpty (title) || !String.IsNullOrEmpty (linkTitle) || !String.IsNullOrEmpty (detail);
		}

		protected override string GetVSFeatureName (int vsEditionTag)
		{
			switch (vsEditionTag) {
				case VisualStudioDetector.VS_2010_TAG:
					return "XamarinIOS_VS2010_AddIn";

				case VisualStudioDetector.VS_2012_TAG:
					return "XamarinIOS_VS2012_AddIn";
					
				case VisualStudioDetector.VS_2013_TAG:
					return "XamarinIOS_VS2013_AddIn";
					
				default:
					// Edition tags other than 2010, 2012 and 2013 throw NotSupportedException.
					throw new NotSupportedException ("Unsupported VS edition");
			}
		}

		public override bool Install (uint tryNumber)
		{
			List<string> extraFeatures = new List<string> {
				"XamarinIOS_BonjourResponder_Feature",
				"XamarinIOS_SandCastle",
				"XamarinPclProfiles"
			};
				
			if (SdkMissing)
				extraFeatures.Add ("XamarinIOS_MonoTouchSDK");
			
			PrepareInstallation (extraFeatures);
			return base.Install (tryNumber);
		}
	}

}
