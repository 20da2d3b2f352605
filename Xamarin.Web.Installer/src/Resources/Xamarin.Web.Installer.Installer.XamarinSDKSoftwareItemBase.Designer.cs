#pragma warning disable 1591

namespace Xamarin.Web.Installer.Resources {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("GenResX", "1.0.0.0")]
    public static partial class Xamarin_Web_Installer_Installer_XamarinSDKSoftwareItemBase {
        
        public static string VS_NotInstalled_LinkTitle {
            get {
                return ResourceManager.GetString("VS_NotInstalled_LinkTitle", resourceCulture);
            }
        }
        
        public static string VS_NotInstalled_Text {
            get {
                return ResourceManager.GetString("VS_NotInstalled_Text", resourceCulture);
            }
        }
        
        public static string VS_NotInstalled_Title {
            get {
                return ResourceManager.GetString("VS_NotInstalled_Title", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
