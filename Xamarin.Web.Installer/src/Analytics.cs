/*
 * Installer-side front for Tracker. Enabled is true while Tracker either sends events or holds
 * them in Maybe mode. When the mode is not No and both token and user id are non-empty, Init fills
 * a common-property dictionary with machine id, OS details, product name, debug flag and installer
 * version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Xamarin.Analytics;

namespace Xamarin.Web.Installer
{
	[SuppressMessage ("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
		Justification = "Ignore, the Analytics files are a concept where other code just uses them w.o. understanding")]
	public static class Analytics
	{
		/// <summary>
		/// With the mode at Maybe, this is true even before a tracker exists, since QueueMode looks
		/// only at the mode.
		/// </summary>
		public static bool Enabled
		{
			get { return Tracker.Enabled || Tracker.QueueMode; }
		}

		public static void SetMode(AnalyticsEnable mode)
		{
			if (mode == AnalyticsEnable.Yes)
				Tracker.Enable ();
			else if (mode == AnalyticsEnable.No)
				Tracker.Disable ();
		}

		public static void Init(
			string token, string userId, AnalyticsEnable enabled = AnalyticsEnable.Maybe,
			Dictionary<string, object> commonProperties = null)
		{
			if (enabled == AnalyticsEnable.No || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(userId))
				return;
			
			// Ordinal keys match the reserved names exactly, as MixPanelTracker's removal compares
			// them.
			if (commonProperties == null)
				commonProperties = new Dictionary<string, object>(StringComparer.Ordinal);

			// Indexer assignment overwrites any value the caller put under these keys.
			commonProperties["machineID"] = Utilities.MachineId;

			var os = "WIN";
			commonProperties["os"] = os;
			commonProperties["osArch"] = Utilities.OSInformation.Is64Bit ? "64" : "32";
			commonProperties["osVersion"] = Utilities.OSInformation.FullVersionString;

			var productName = "???";
			commonProperties["productName"] = productName;

			// These are strings rather than bools, so ToPropertyValue writes them quoted.
			commonProperties["debugBuild"] = Utilities.IsDebugBuild ? "1" : "0";

			commonProperties["installerVersion"] = Utilities.GetInstallerVersionString();

			Tracker.Init (token, userId, enabled, commonProperties);
		}

		public static void Event(string name, Dictionary<string, object> properties = null)
		{
			if (Enabled)
			{
				Tracker.Event (name, properties);
			}
		}

		public static void Stop()
		{
			Tracker.Stop ();
		}
	}
}
