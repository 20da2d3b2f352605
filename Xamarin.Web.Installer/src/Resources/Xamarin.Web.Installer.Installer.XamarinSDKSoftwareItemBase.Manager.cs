/*
 * Gives lazy access to the ResourceManager for the XamarinSDKSoftwareItemBase string table
 * embedded in the assembly that holds this class, with warning 1591 (missing XML documentation)
 * turned off around it.
 */
#pragma warning disable 1591

namespace Xamarin.Web.Installer.Resources {
    public static partial class Xamarin_Web_Installer_Installer_XamarinSDKSoftwareItemBase {
        static global::System.Resources.ResourceManager resourceMan;
        static global::System.Globalization.CultureInfo resourceCulture;

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Built on the first read and kept in resourceMan; later reads reuse it.
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager ("Xamarin.Web.Installer.Installer.XamarinSDKSoftwareItemBase", typeof (Xamarin_Web_Installer_Installer_XamarinSDKSoftwareItemBase).Assembly);
                return resourceMan;
            }
        }
    }
}

#pragma warning restore 1591
