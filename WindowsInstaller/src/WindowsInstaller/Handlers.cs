using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Windows;
using Installer = Xamarin.Web.Installer.Installer;

namespace WindowsInstaller
{
	static class Handlers
	{
		public static void PostInstallationTasksSetUp (Installer.ISoftwareItem si)
		{
			PostInstallTasks.SetUp (si);
		}

		public static void PostInstallationTasksCleanUp (Installer.ISoftwareItem si)
		{
			PostInstallTasks.CleanUp (si);
		}

		public static Installer.InteractionUI GetInteractionUI (Installer.IUserInteractionState state)
		{
			if (state == null)
				return null;

			// MfAKillVS maps to the prompt for closing the running IDE and AndroidSelectSdk to the SDK
			// page; a null state or any other id returns null, so no page is shown.
			switch (state.InteractionId) {
			case Constants.Interactions.MfAKillVS:
				return new Installer.InteractionUI {
					Control = new KillVSInteraction (),
					Title = "Visual Studio instance detected",
					Subtitle = "Please follow the steps below"
				};

			case Constants.Interactions.AndroidSelectSdk:
				return new Installer.InteractionUI {
					Control = new AndroidSdkSelectionInteraction (state),
					Title = "Android SDK installation",
					Subtitle = "Select Android SDK location below"
				};
			}

			return null;
		}
	}
}
