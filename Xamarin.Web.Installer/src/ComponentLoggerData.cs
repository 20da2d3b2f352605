/*
 * Wraps a component's name, version and installed flag as a report item tagged for RemoteLogger;
 * it rejects a missing name and stores a missing version as an empty string.
 */
namespace Xamarin.Web.Installer {

	using System;

	public class ComponentLoggerData : ILoggerData
	{
		public Type LoggerType { get; set; }
		public int LoggerId { get; set; }
		public object Data { get; set; }

		public ComponentLoggerData (string name, string version, bool isInstalled)
		{
			if (string.IsNullOrEmpty (name))
				throw new ArgumentException ("name");

			if (string.IsNullOrEmpty (version))
				version = string.Empty;

			LoggerType = typeof (RemoteLogger);
			Data = new Xamarin.Web.Installer.Reporting.Models.ReportItem {
				CName = name,
				CVer = version,
				CPre = isInstalled.ToString ()
			};
		}
	}
}
