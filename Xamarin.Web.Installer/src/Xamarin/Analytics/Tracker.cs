/*
 * Queues usage events in memory and sends them from one background thread through MixPanelTracker.
 * Init must run first with a non-empty token and user id, because it creates the tracker, the
 * queue and the worker. The AnalyticsEnable mode gates the flow: with No, Event queues nothing;
 * with Maybe, events pile up unsent; with Yes, the worker drains them. All five public methods are
 * marked Conditional, so call sites compiled without ANALYTICS drop the calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using Xamarin.Analytics;
using Xamarin.Analytics.MixPanel;

namespace Xamarin.Analytics
{
	// Application Tracker/Analytics.
	public static class Tracker
	{
		sealed class MixPanelEvent
		{
			public string Name;
			public Dictionary<string, object> Properties;
		}

		public static event Action<TrackerMessageLevel, string> TrackerMessage;

		static ConcurrentQueue<MixPanelEvent>	mixPanelEvents;

		static bool quit;

		static MixPanelTracker	tracker;
		static AnalyticsEnable	enabled;

		public static bool Enabled {
			get { return tracker != null && enabled == AnalyticsEnable.Yes; }
		}

		/// <summary>
		/// True exactly when the mode is Maybe, since Maybe already makes Enabled false. While it
		/// holds, as in the No mode, the worker leaves the queue alone, so events wait for Enable.
		/// </summary>
		public static bool QueueMode {
			get { return !Enabled && enabled == AnalyticsEnable.Maybe; }
		}

		[Conditional ("ANALYTICS")]
		public static void Init (string token, string userId, AnalyticsEnable enabled = AnalyticsEnable.Maybe, Dictionary<string, object> commonProperties = null)
		{
			// Once a tracker exists, Init does nothing. A call that returned early for a missing
			// token or the No mode leaves the tracker null, so a later call can still initialise.
			if (tracker != null)
				return;

			if (string.IsNullOrEmpty (token) || string.IsNullOrEmpty (userId))
				return;

			Tracker.enabled = enabled;

			if (enabled == AnalyticsEnable.No)
				return;

			tracker = new MixPanelTracker (token, userId, commonProperties);

			mixPanelEvents = new ConcurrentQueue<MixPanelEvent> ();
			new Thread (WriterWorker) { IsBackground = true }.Start ();
		}

		[Conditional ("ANALYTICS")]
		public static void Enable ()
		{
			enabled = AnalyticsEnable.Yes;
		}

		[Conditional ("ANALYTICS")]
		public static void Disable ()
		{
			enabled = AnalyticsEnable.No;
		}

		[Conditional ("ANALYTICS")]
		public static void Event (string name, Dictionary<string, object> properties = null)
		{
			if (tracker == null || enabled == AnalyticsEnable.No || string.IsNullOrEmpty (name))
				return;

			MixPanelEvent mevent = new MixPanelEvent () {
				Name = name,
				Properties = properties
			};

			mixPanelEvents.Enqueue (mevent);
		}

		[Conditional ("ANALYTICS")]
		public static void Stop ()
		{
			// The worker checks this only between passes, so it finishes its current draining pass
			// before leaving.
			quit = true;
		}

		static void WriterWorker ()
		{
			while (!quit) {
				while (Enabled && !mixPanelEvents.IsEmpty) {
					MixPanelEvent mevent;
					if (mixPanelEvents.TryDequeue (out mevent) && mevent != null && !string.IsNullOrEmpty (mevent.Name)) {
						try {
							Exception exception;
							bool res = tracker.Event (mevent.Name, mevent.Properties, out exception);
							// A false result with, for instance, a WebException logs "MP failed
							// with exception. System.Net.WebException". With no exception it logs
							// "MP failed without exception. ".
							if (!res)
								Message (TrackerMessageLevel.Info, "MP failed with{0} exception. {1}", exception == null ? "out" : string.Empty, exception != null ? exception.GetType().FullName : string.Empty);
						} catch (Exception e) {
							Message (TrackerMessageLevel.Info, "MP failed badly with exception. {0}", e.GetType().FullName);
						}
					}
				}
				if (!Enabled) {
					Thread.Sleep (1000);
				} else if (QueueMode) {
					Thread.Sleep (500);
				} else {
					Thread.Sleep (100);
				}
			}
		}

		static void Message (TrackerMessageLevel level, string format, params object[] args)
		{
			string message;
			// Formatting runs only when arguments are given, so text with literal braces and no
			// arguments passes through as is.
			if (args == null || args.Length == 0)
				message = format;
			else
				message = string.Format (format, args);

			if (TrackerMessage == null)
				Console.Error.WriteLine ("[{0}] {1}", level, message);
			else
				TrackerMessage (level, message);
		}
	}
}
