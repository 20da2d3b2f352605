/*
 * Tests the installer core's static services. Those that need fresh static state (the log writers,
 * the local time zone) run in a separate application domain through RunInDomain, which passes one
 * string in under "data" and reads one value back from "result". The others use shared singletons,
 * so they undo their subscriptions in finally blocks. Xml parses an inline fragment into the
 * element that UpdateInfo and the renderer read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Xamarin.Analytics;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using Xunit;

/// <summary>
/// The installer core's rules that the jobs rest on: logging, notifications, the manifest, the
/// instruction pages, the remote log session and the analytics time stamps.
/// </summary>
public class CoreTests
{
	/// <summary>
	/// LoadXml throws on malformed text, so a typo in a test's XML fails that test.
	/// </summary>
	static XmlElement Xml (string text)
	{
		var doc = new XmlDocument ();
		doc.LoadXml (text);
		return doc.DocumentElement;
	}

	/// <summary>
	/// Runs the method in a fresh application domain, with its own static state, and returns
	/// what it stored under "result".
	/// </summary>
	static object RunInDomain (CrossAppDomainDelegate method, string data = null)
	{
		// The new domain reuses the current setup, so it loads the same assemblies; the callbacks
		// are static methods, so no object has to cross into it and values travel only through
		// SetData and GetData.
		AppDomain domain = AppDomain.CreateDomain ("core", null, AppDomain.CurrentDomain.SetupInformation);
		try {
			domain.SetData ("data", data);
			domain.DoCallBack (method);
			return domain.GetData ("result");
		} finally {
			// Unloading in finally also frees the domain when the callback throws.
			AppDomain.Unload (domain);
		}
	}

	[Fact]
	public void QuittingTheWritersDeliversTheLastMessages ()
	{
		string path = Path.Combine (Path.GetTempPath (), "quit-" + Guid.NewGuid ().ToString ("N") + ".log");
		// The domain is unloaded when RunInDomain returns, so the file is expected to hold the
		// message by then.
		RunInDomain (LogAndQuit, path);
		Assert.Contains ("last words", File.ReadAllText (path));
	}

	static void LogAndQuit ()
	{
		Log.RegisterLogger (new FileLogger ((string) AppDomain.CurrentDomain.GetData ("data")));
		Log.Info ("last words");
		// Called right after queuing the message; the test expects the message written before the
		// writers stop.
		Log.QuitWriters ();
	}

	[Fact]
	public void EventTimesAreUnixSecondsInAnyTimeZone ()
	{
		string saved = Environment.GetEnvironmentVariable ("TZ");
		// Set before the domain is created; the old value is put back in finally, and a null saved
		// value removes the variable again.
		Environment.SetEnvironmentVariable ("TZ", "Asia/Tokyo");
		try {
			// The stamp is taken before "now", so the difference lies in -60..0 seconds; a stamp
			// shifted by Tokyo's nine hours would be off by 32400 seconds and fail.
			Assert.InRange ((long) RunInDomain (StoreTimestamp) - DateTimeOffset.UtcNow.ToUnixTimeSeconds (), -60, 0);
		} finally {
			Environment.SetEnvironmentVariable ("TZ", saved);
		}
	}

	static void StoreTimestamp ()
	{
		// Drops any cached local zone so the changed TZ is read afresh.
		TimeZoneInfo.ClearCachedData ();
		// The test unboxes the result as long, so anything else stored here makes that cast throw.
		AppDomain.CurrentDomain.SetData ("result", Xamarin.Analytics.MixPanel.Extensions.ToUnixTimestamp (DateTime.UtcNow));
	}

	[Fact]
	public void ProgressNotificationsPassAtMostOncePerSecond ()
	{
		var item = new NotificationItem { Kind = NotificationKind.Progress };
		int updates = 0;
		EventHandler <NotificationUpdateEventArgs> count = (sender, e) => updates++;
		NotificationService.Instance.Updated += count;
		NotificationService.Instance.Add (item);
		try {
			// Waits over a second first, so the first Notify passes and the second, within the
			// same second, is dropped: 1 update; after another 1.1 s the third passes: 2.
			Thread.Sleep (1100);
			item.Notify ();
			item.Notify ();
			Assert.Equal (1, updates);
			Thread.Sleep (1100);
			item.Notify ();
			Assert.Equal (2, updates);
		} finally {
			// The service is a shared instance, so the item and the handler are removed even when
			// an assertion fails.
			NotificationService.Instance.Remove (item);
			NotificationService.Instance.Updated -= count;
		}
	}

	[Fact]
	public void RemovingAValueThatIsNotListedLeavesTheCollection ()
	{
		IList list = new SynchronizedCollection <string> { "a" };
		// A value that is not in the list; no exception and an unchanged count of 1 are expected.
		list.Remove ("b");
		Assert.Single (list);
	}

	[Fact]
	public void ManifestAvdFlagsAndSystemImageOptionsAreReadAsWritten ()
	{
		// GPU and TrackBall are false and OrientationSensor true, so each flag has to be read from
		// its own element.
		var info = new UpdateInfo (Xml ("<Update><Name>Android SDK</Name><GenericName>ASDK</GenericName><Version>1</Version>" +
			"<systemimagetags>google_apis</systemimagetags><AVD><Name>Phone</Name><GPU>false</GPU><TrackBall>false</TrackBall><OrientationSensor>true</OrientationSensor></AVD></Update>"), 1);
		Assert.False (info.AVDs [0].GPUEnabled);
		Assert.False (info.AVDs [0].TrackBall);
		Assert.True (info.AVDs [0].OrientationSensor);
		Assert.Equal (new [] { "google_apis" }, info.SystemImageOptions.Tags);
	}

	[Fact]
	public void InstructionsRenderTheListItemsAfterANestedList ()
	{
		var item = new GenericSoftwareItem ();
		// The first ListItem holds a nested List; "after" is the sibling that follows it.
		item.Init (new UpdateInfo (Xml ("<Update><Name>Tool</Name><GenericName>TOOL</GenericName><Version>1</Version><ManualInstructions>" +
			"<List><ListItem>outer<List><ListItem>inner</ListItem></List></ListItem><ListItem>after</ListItem></List></ManualInstructions></Update>"), 1));
		var output = new StringWriter ();
		Assert.True (new InstallationDocsRenderer ().Render (new List <ISoftwareItem> { item }, output));
		// The item following the nested list is expected as its own li element.
		Assert.Contains ("<li>after</li>", output.ToString ());
	}

	[Fact]
	public void ARejectedLogSessionIsNotUsedForMessages ()
	{
		// The server answers Hello with Status 0, which the test treats as a rejected session.
		using (var server = new LocalServer { LogReply = "{\"Status\":0}" }) {
			var logger = new RemoteLogger (server.BaseUrl + "log", AnalyticsEnable.Yes);
			logger.Enqueue (new InternalErrorContext { Level = LogErrorLevel.Info, Data = "after a rejected hello" });
			// Gives the worker thread a second to send Hello before Quit is set; Join then waits
			// for it to finish.
			Thread.Sleep (1000);
			logger.Quit = true;
			logger.WorkerThread.Join ();
			Assert.Contains ("POST /log/Hello", server.Requests);
			Assert.DoesNotContain ("POST /log/LogMessage", server.Requests);
		}
	}
}
