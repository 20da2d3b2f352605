#pragma warning disable 1591

namespace Xamarin.Web.Installer.Resources {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("GenResX", "1.0.0.0")]
    public static partial class Xamarin_Web_Installer_Installer_BaseSoftwareItem {
        static global::System.Resources.ResourceManager resourceMan;
        static global::System.Globalization.CultureInfo resourceCulture;

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager ("Xamarin.Web.Installer.Installer.BaseSoftwareItem", typeof (Xamarin_Web_Installer_Installer_BaseSoftwareItem).Assembly);
                return resourceMan;
            }
        }

        public static string DownloadFailedException {
            get {
                return ResourceManager.GetString("DownloadFailedException", resourceCulture);
            }
        }

        public static string DownloadFailedNoFiles {
            get {
                return ResourceManager.GetString("DownloadFailedNoFiles", resourceCulture);
            }
        }

        public static string NoDownloadItem {
            get {
                return ResourceManager.GetString("NoDownloadItem", resourceCulture);
            }
        }

        public static string WaitingForDownloadToFinish {
            get {
                return ResourceManager.GetString("WaitingForDownloadToFinish", resourceCulture);
            }
        }

        public static string WaitingForDownloadToFinishRetry {
            get {
                return ResourceManager.GetString("WaitingForDownloadToFinishRetry", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
