/*
 * Event data pairing a detection result with the software item it belongs to.
 */
using System;

namespace Xamarin.Web.Installer.Installer
{
	
	public class SoftwareItemDetectionResultChangeEventArgs : EventArgs
	{
		public SoftwareItemDetectionResult DetectionResult {
			get; set;
		}

		public ISoftwareItem SoftwareItem {
			get; set;
		}
	}
}
