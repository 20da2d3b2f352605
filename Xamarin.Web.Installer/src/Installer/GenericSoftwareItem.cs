/*
 * Fallback item with a generic icon and unknown server name that always reports it needs updating.
 */
using Newtonsoft.Json.Linq;

namespace Xamarin.Web.Installer.Installer {
	public class GenericSoftwareItem : BaseSoftwareItem
	{
		protected override string IconBaseName {
			get { return "generic"; }
		}
		
		public override string ShortServerName {
			get { return "Unknown"; }
		}
		
		public override bool NeedsUpdate ()
		{
			return NeedsInstall = true;
		}
	}
}
