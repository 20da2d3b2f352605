/*
 * Carries an installation status, plus a failure cause unless it is None, to RemoteLogger as a
 * ReportItem; RemoteLogger sends such entries without waiting for its send interval.
 */
using System;

using Xamarin.Web.Installer.Reporting;
using Xamarin.Web.Installer.Reporting.Models;

namespace Xamarin.Web.Installer
{
	internal class StatusLoggerData : ILoggerData
	{
		public Type LoggerType { get; set; }
		public int LoggerId { get; set; }
		public object Data { get; set; }
		
		public StatusLoggerData (InstallationStatus status, InstallationFailureCause failureCause)
		{
			LoggerType = typeof (RemoteLogger);
			var item = new ReportItem {
				IS = status.AsString ()
			};

			if (failureCause != InstallationFailureCause.None)
				item.FC = failureCause.AsString ();
			
			Data = item;
		}
	}
}
