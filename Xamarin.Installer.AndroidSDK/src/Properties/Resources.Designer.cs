namespace Xamarin.Installer.AndroidSDK.Properties {
    internal class Resources {
        static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager ("Xamarin.Installer.AndroidSDK.Properties.Resources", typeof (Resources).Assembly);
                return resourceMan;
            }
        }

        internal static string ComponentInstallationFailed => ResourceManager.GetString ("ComponentInstallationFailed");

        internal static string NoSuitableArchiveFound => ResourceManager.GetString ("NoSuitableArchiveFound");
    }
}
