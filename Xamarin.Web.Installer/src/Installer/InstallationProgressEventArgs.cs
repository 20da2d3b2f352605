/*
 * Carries a progress message and percentage raised through InstallationProgress events.
 */
using System;

namespace Xamarin.Web.Installer.Installer
{
	public class InstallationProgressEventArgs : EventArgs
	{
		public string Message { get; set; }
		public double Percentage { get; set; }
	}
}
