/*
 * Plain data pair of an ABI value and a tag string.
 */
namespace Xamarin.Installer.AndroidSDK
{
	public class SystemImageSpec
	{
		public AndroidSystemImageAbi ABI { get; set; }
		public string Tag { get; set; }
	}
}
