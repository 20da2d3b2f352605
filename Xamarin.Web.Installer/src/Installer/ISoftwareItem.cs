/*
 * What the installer's screens, tasks and logs see of a software item and of a pending user
 * interaction; BaseSoftwareItem implements the first, each item's interaction classes the second.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Web.Installer.Installer
{
	/// <summary>
	/// DetectionResult on ISoftwareItem holds one of these values and has a setter, so code outside
	/// the item can also change it.
	/// </summary>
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
		/// <summary>
		/// Proceed and AbortInstallation are settable, so the user's answer can be written onto the
		/// state object by whatever shows the interaction.
		/// </summary>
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
		string Name { get; }
		string GenericName { get; }
		string VersionShort { get; }
		string VersionFull { get; }
		Version InstalledVersion { get; }
		string InstalledVersionFull { get; }
		SoftwareItemDetectionResult DetectionResult { get; set; }
		Exception Exception { get; set; }
		bool NeedsInstall { get; set; }
		bool HasAdditionalInfo { get; }
		string License { get; }
		bool LicenseShown { get; set; }
		bool LicenseAccepted { get; set; }
		System.Xml.XmlNode ManualInstructionsRoot { get; }
		bool SupportsDownloads { get; }
		List <string> AllDownloadURLs { get; }
		List <string> NoInstallDownloadedPaths { get; }

		void Init (UpdateInfo info);
		bool NeedsUpdate ();
		void ScheduleUserInteractions ();
		void EnqueueDownloads ();
		/// <summary>
		/// These defaults are ordinary optional arguments: a call that omits them passes false to
		/// IsDocConditionSet and null to GetDocVariableValue.
		/// </summary>
		bool IsDocConditionSet (string name, bool defaultValue = false);
		string GetDocVariableValue (string name, string defaultValue = null);
		DocExecutable GetDocExecutable (string name);
	}
}
