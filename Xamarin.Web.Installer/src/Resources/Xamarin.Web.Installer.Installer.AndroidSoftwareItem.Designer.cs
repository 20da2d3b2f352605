#pragma warning disable 1591

namespace Xamarin.Web.Installer.Resources {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("GenResX", "1.0.0.0")]
    public static partial class Xamarin_Web_Installer_Installer_AndroidSoftwareItem {
        static global::System.Resources.ResourceManager resourceMan;
        static global::System.Globalization.CultureInfo resourceCulture;

        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager ("Xamarin.Web.Installer.Installer.AndroidSoftwareItem", typeof (Xamarin_Web_Installer_Installer_AndroidSoftwareItem).Assembly);
                return resourceMan;
            }
        }

        public static string AVDCreationFailed {
            get {
                return ResourceManager.GetString("AVDCreationFailed", resourceCulture);
            }
        }

        public static string AdditionalInfo_DownloadAPIs {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadAPIs", resourceCulture);
            }
        }

        public static string AdditionalInfo_DownloadAddons {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadAddons", resourceCulture);
            }
        }

        public static string AdditionalInfo_DownloadBuildTools {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadBuildTools", resourceCulture);
            }
        }

        public static string AdditionalInfo_DownloadDocs {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadDocs", resourceCulture);
            }
        }

        public static string AdditionalInfo_DownloadNDK {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadNDK", resourceCulture);
            }
        }

        public static string AdditionalInfo_DownloadPlatformTools {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadPlatformTools", resourceCulture);
            }
        }

        public static string AdditionalInfo_DownloadSamples {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadSamples", resourceCulture);
            }
        }

        public static string AdditionalInfo_DownloadTools {
            get {
                return ResourceManager.GetString("AdditionalInfo_DownloadTools", resourceCulture);
            }
        }

        public static string AdditionalInfo_LinkTitle {
            get {
                return ResourceManager.GetString("AdditionalInfo_LinkTitle", resourceCulture);
            }
        }

        public static string AdditionalInfo_Title {
            get {
                return ResourceManager.GetString("AdditionalInfo_Title", resourceCulture);
            }
        }

        public static string AdditionalInfo_UpdateAVDS {
            get {
                return ResourceManager.GetString("AdditionalInfo_UpdateAVDS", resourceCulture);
            }
        }

        public static string AndroidInstallFailed {
            get {
                return ResourceManager.GetString("AndroidInstallFailed", resourceCulture);
            }
        }

        public static string CouldNotGetComponentList {
            get {
                return ResourceManager.GetString("CouldNotGetComponentList", resourceCulture);
            }
        }

        public static string SDImageCreationFailed {
            get {
                return ResourceManager.GetString("SDImageCreationFailed", resourceCulture);
            }
        }

        public static string Status_CreatingAVD {
            get {
                return ResourceManager.GetString("Status_CreatingAVD", resourceCulture);
            }
        }

        public static string Status_Installing {
            get {
                return ResourceManager.GetString("Status_Installing", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
