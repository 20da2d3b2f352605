/*
 * Event data carrying one progress message, settable only within this assembly.
 */
using System;

namespace Xamarin.Installer.AndroidSDK
{
	public class InstallationProgressEventArgs : EventArgs
	{
		public string Message { get; internal set; }
	}
}
