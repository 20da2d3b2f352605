/*
 * Windows-side pieces of the installer that Handlers hands to the core: the tasks run after an
 * item installs, and the page asking the user to close Visual Studio.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Xamarin.Web.Installer.Installer;

namespace Xamarin.Web.Installer.Windows
{
	/// <summary>
	/// Records the Android SDK folder an item reports after installing (SdkInstallationPath) as
	/// the preferred SDK for the Android tools.
	/// </summary>
	public static class PostInstallTasks
	{
		public static void SetUp (ISoftwareItem si)
		{
			if (si is BaseSoftwareItem item)
				item.PostInstall += OnPostInstall;
		}

		public static void CleanUp (ISoftwareItem si)
		{
			if (si is BaseSoftwareItem item)
				item.PostInstall -= OnPostInstall;
		}

		static void OnPostInstall (object sender, SoftwareItemPostInstallEventArgs e)
		{
			dynamic state = e?.State;
			string sdkPath = state?.SdkInstallationPath as string;
			if (String.IsNullOrEmpty (sdkPath))
				return;
			Log.Info ("Setting {0} as the preferred Android SDK", sdkPath);
			Xamarin.AndroidTools.AndroidSdk.SetPreferredAndroidSdkPath (sdkPath);
		}
	}

	public class KillVSInteraction : UserControl
	{
		public KillVSInteraction ()
		{
			Controls.Add (new Label {
				Dock = DockStyle.Fill,
				Text = "Visual Studio is running. Please save your work and close every Visual Studio window; the installation continues once Visual Studio has exited.",
				Padding = new Padding (8)
			});
			Size = new Size (480, 120);
		}
	}
}
