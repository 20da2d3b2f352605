/*
 * What the installer's screens, tasks and logs see of a software item and of a pending user
 * interaction; BaseSoftwareItem implements the first, each item's interaction classes the second.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Web.Installer.Installer
{
	public enum SoftwareItemDetectionResult
	{
		Unknown,
		InProgress,
		Present,
		Missing,
		Notice,
		Failed
	}

	public interface IUserInteractionState
	{
		event EventHandler BusyStart;
		event EventHandler BusyStop;
		int InteractionId { get; }
		bool Proceed { get; set; }
		bool AbortInstallation { get; set; }
		ISoftwareItem Owner { get; }
		bool IsCompleted ();
		bool IsVisible ();
		void BeginBusy ();
		void EndBusy ();
	}

	public interface ISoftwareItem
	{
	}
}
