/*
 * Component for license entries that does nothing: install and source-property updates are empty,
 * and detection returns false, so it is never found as installed.
 */
namespace Xamarin.Installer.AndroidSDK
{
	class AndroidComponentLicense : AndroidComponentBase
	{
		public override string Name { get { return "license"; } }

		internal AndroidComponentLicense (AndroidSDKInstaller installer) : base (installer)
		{
		}

		internal override void Install (string archivePath, string androidSdkRoot)
		{
		}

		protected override bool Detect (string androidSdkRoot)
		{
			return false;
		}

		protected override void UpdateSourceProperties (string androidSdkRoot)
		{
		}
	}
}
