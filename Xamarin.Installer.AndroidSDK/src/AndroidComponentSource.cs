/*
 * Component for source entries that does nothing: install and source-property updates are empty,
 * and detection returns false, so it is never found installed.
 */
namespace Xamarin.Installer.AndroidSDK
{
	class AndroidComponentSource : AndroidComponentBase
	{
		public override string Name { get { return "source"; } }

		internal AndroidComponentSource (AndroidSDKInstaller installer) : base (installer)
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
