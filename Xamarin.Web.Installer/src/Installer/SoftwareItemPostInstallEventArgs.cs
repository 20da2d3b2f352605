/*
 * Event data carrying a software item's state after installation.
 */
using System;

namespace Xamarin.Web.Installer.Installer
{
	
	public class SoftwareItemPostInstallEventArgs : EventArgs
	{
		public SoftwareItemState State {
			get; set;
		}
	}
}
