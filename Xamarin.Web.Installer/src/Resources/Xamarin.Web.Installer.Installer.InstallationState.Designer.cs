#pragma warning disable 1591

namespace Xamarin.Web.Installer.Resources {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("GenResX", "1.0.0.0")]
    public static partial class Xamarin_Web_Installer_Installer_InstallationState {
        static global::System.Resources.ResourceManager resourceMan;
        static global::System.Globalization.CultureInfo resourceCulture;

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager ("Xamarin.Web.Installer.Installer.InstallationState", typeof (Xamarin_Web_Installer_Installer_InstallationState).Assembly);
                return resourceMan;
            }
        }

        public static string CannotContinueWithoutManifest {
            get {
                return ResourceManager.GetString("CannotContinueWithoutManifest", resourceCulture);
            }
        }

        public static string CannotWriteManifestToFile {
            get {
                return ResourceManager.GetString("CannotWriteManifestToFile", resourceCulture);
            }
        }

        public static string NoManifestFile {
            get {
                return ResourceManager.GetString("NoManifestFile", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
