/*
 * Event data carrying a single status text string.
 */
using System;

namespace Xamarin.Web.Installer.Installer
{
	
	public class SoftwareItemStatusUpdateEventArgs : EventArgs
	{
		public string StatusText {
			get;
			set;
		}
	}
}
