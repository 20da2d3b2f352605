/*
 * Holds a UI control object together with a title and subtitle.
 */
namespace Xamarin.Web.Installer.Installer
{
	public class InteractionUI
	{
		public object Control { get; set; }
		public string Title { get; set; }
		public string Subtitle { get; set; }
	}
}
