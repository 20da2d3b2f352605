#pragma warning disable 1591

namespace Xamarin.Web.Installer.Resources {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("GenResX", "1.0.0.0")]
    public static partial class Xamarin_Web_Installer_DownloadService {
        static global::System.Resources.ResourceManager resourceMan;
        static global::System.Globalization.CultureInfo resourceCulture;

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager ("Xamarin.Web.Installer.DownloadService", typeof (Xamarin_Web_Installer_DownloadService).Assembly);
                return resourceMan;
            }
        }

        public static string Error_Downloading {
            get {
                return ResourceManager.GetString("Error_Downloading", resourceCulture);
            }
        }

        public static string Error_DownloadingFromServer {
            get {
                return ResourceManager.GetString("Error_DownloadingFromServer", resourceCulture);
            }
        }

        public static string Error_DownloadingFromServerDetail {
            get {
                return ResourceManager.GetString("Error_DownloadingFromServerDetail", resourceCulture);
            }
        }

        public static string Error_DownloadingFromServerDetailWithReason {
            get {
                return ResourceManager.GetString("Error_DownloadingFromServerDetailWithReason", resourceCulture);
            }
        }

        public static string Error_DownloadingFromServerWithReason {
            get {
                return ResourceManager.GetString("Error_DownloadingFromServerWithReason", resourceCulture);
            }
        }

        public static string Error_DownloadingWithReason {
            get {
                return ResourceManager.GetString("Error_DownloadingWithReason", resourceCulture);
            }
        }

        public static string Error_ItemDone {
            get {
                return ResourceManager.GetString("Error_ItemDone", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
