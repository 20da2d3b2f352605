/*
 * Value sets of the installer core: installation outcome and its cause (sent as numbers in the
 * report items), notification kinds, AVD cameras, selection options and version comparisons.
 */
namespace Xamarin.Web.Installer
{
	public enum NotificationKind
	{
		Status,
		Progress
	}

	/// <summary>
	/// AVD camera settings, named as the emulator's config.ini writes them.
	/// </summary>
	public enum AVDCameraType
	{
		none,
		emulated,
		webcam0
	}

	/// <summary>
	/// Told the phases of TasksManager.GatherUrls and the problems it meets.
	/// </summary>
	public interface IGatherUrlsMonitor
	{
		void Phase (string description);
		void Warning (string message);
	}

	/// <summary>
	/// One optional feature of an item, as the manifest lists it.
	/// </summary>
	public class UpdateSelectionOption
	{
		public string Id { get; }
		public string Name { get; }
		public bool Selected { get; set; }
		public bool AlreadyInstalled { get; set; }
		public string IconBaseName { get; set; }

		public UpdateSelectionOption (string id, string name)
		{
			Id = id;
			Name = name;
		}
	}

	public enum VersionMatcherOperation
	{
		Equal,
		Not,
		Greater,
		GreaterOrEqual,
		LessThan,
		LessOrEqual
	}
}

namespace Xamarin.Analytics
{
	public enum AnalyticsEnable
	{
		No,
		Maybe,
		Yes
	}

	public enum TrackerMessageLevel
	{
		Info,
		Warning,
		Error
	}
}

namespace Xamarin.MacDev
{
	public abstract class PObject
	{
	}

	public enum PObjectContainerAction
	{
		Added,
		Changed,
		Removed,
		Cleared
	}
}
