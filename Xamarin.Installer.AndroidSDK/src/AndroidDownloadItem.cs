/*
 * One downloadable item with its URL, identity, description and linked component. It reports
 * installation complete only when a component is linked and that component says it finished.
 */
using System;

namespace Xamarin.Installer.AndroidSDK
{
	public class AndroidDownloadItem
	{
		public Uri Url { get; internal set; }
		public string Id { get; internal set; }
		public string Name { get; internal set; }
		public string Description { get; internal set; }

		public bool IsComponentInstallationComplete {
			get {
				if (Component == null)
					return false;

				return Component.InstallationCompleted;
			}
		}

		internal AndroidComponentBase Component { get; set; }
	}
}
