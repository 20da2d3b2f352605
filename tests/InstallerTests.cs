/*
 * Runs the installer's Main once for the whole test class and checks its effects. InstallerRun
 * points the installer at LocalServer through environment variables, serves a manifest with one
 * .msi item and an Android repository, starts a thread that answers the SDK dialog, then invokes
 * Main synchronously and keeps its exit code. The tests read the requests, log bodies and track
 * bodies the server recorded, the arguments file written by the fake msiexec, and the files
 * installed under the SDK and AVD folders. Log and analytics messages arrive from background
 * threads, so several tests poll for up to five seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xamarin.Web.Installer;
using Xunit;

/// <summary>
/// Runs WindowsInstaller.exe's Main once against a local server whose manifest lists one .msi
/// item; msiexec is a script the test puts first on PATH that records its arguments.
/// </summary>
public sealed class InstallerRun : IDisposable
{
	/// <summary>
	/// Field initializers run before the constructor body, so the fake msiexec is already first on
	/// PATH when Main is invoked.
	/// </summary>
	internal readonly LocalServer Server = new LocalServer ();
	public readonly string MsiexecLog = PutMsiexecOnPath ();
	/// <summary>
	/// Only a path; nothing is created here.
	/// </summary>
	public readonly string AndroidSdkDir = Path.Combine (Path.GetTempPath (), "android-" + Guid.NewGuid ().ToString ("N"));
	/// <summary>
	/// Main's return value is unboxed as int, so its entry point must return int.
	/// </summary>
	public readonly int ExitCode;

	public InstallerRun ()
	{
		Environment.SetEnvironmentVariable ("INSTALLER_SERVER_URL", Server.BaseUrl);
		Environment.SetEnvironmentVariable ("ANALYTICS_TRACK_URL", Server.BaseUrl + "track");
		// Removes AVD folders left by earlier runs, so the AVD test sees only what this run
		// created.
		if (Directory.Exists (LocalServer.AvdDirectory))
			foreach (string avd in Directory.GetDirectories (LocalServer.AvdDirectory, LocalServer.AvdName + "*"))
				Directory.Delete (avd, true);

		// The bytes are never read: the fake msiexec only records its arguments.
		Server.Files ["/files/tool.msi"] = Encoding.ASCII.GetBytes ("not a real msi");
		// AddAndroidRepository gives an XML fragment that is appended inside Updates next to the
		// .msi item.
		Server.Files ["/Windows/Universal/InstallationManifest.xml"] = Encoding.UTF8.GetBytes (
			"<Updates><Update><Name>Sample Tool</Name><GenericName>SAMPLE</GenericName><Version>1.0</Version>" +
			"<Url>" + Server.BaseUrl + "files/tool.msi</Url></Update>" + Server.AddAndroidRepository (AndroidSdkDir) + "</Updates>");

		// Started before Main because Main blocks until the installation ends; as a background
		// thread it does not keep the process alive afterwards.
		new Thread (() => ChooseSdk (AndroidSdkDir)) { IsBackground = true }.Start ();
		// The entry point of the assembly holding WindowsInstaller.Handlers is invoked with an
		// empty argument array, wrapped once because Main takes a single string[] parameter.
		ExitCode = (int) typeof (WindowsInstaller.Handlers).Assembly.EntryPoint.Invoke (null, new object [] { new string [0] });
	}

	/// <summary>
	/// Puts first on PATH an msiexec that writes its arguments to the returned file.
	/// </summary>
	public static string PutMsiexecOnPath ()
	{
		string log = Path.Combine (Path.GetTempPath (), "msiexec-" + Guid.NewGuid ().ToString ("N") + ".txt");
		string bin = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "fake-bin-" + Guid.NewGuid ().ToString ("N"))).FullName;
		// The script overwrites the log with its arguments on each call, so only the last msiexec
		// call is kept.
		File.WriteAllText (Path.Combine (bin, "msiexec"), "#!/bin/sh\necho \"$@\" > '" + log + "'\n");
		// File.WriteAllText sets no execute bit; chmod, /bin/sh and the ':' separator below
		// require a Unix-like host.
		System.Diagnostics.Process.Start ("chmod", "+x " + Path.Combine (bin, "msiexec")).WaitForExit ();
		// Changes PATH for the whole process, and it is not restored.
		Environment.SetEnvironmentVariable ("PATH", bin + ":" + Environment.GetEnvironmentVariable ("PATH"));
		return log;
	}

	/// <summary>
	/// Answers the Android SDK selection dialog with the given folder.
	/// </summary>
	public static void ChooseSdk (string sdkDir)
	{
		// Polls every 200 ms until a dialog has been answered.
		for (bool chosen = false; !chosen; Thread.Sleep (200)) {
			// The dialog is taken to be the first open form with a created handle and an accept
			// button.
			Form form = Application.OpenForms.Cast <Form> ().FirstOrDefault (f => f.IsHandleCreated && f.AcceptButton != null);
			// Invoke runs the delegate on the form's UI thread and waits for it, so chosen is set
			// before the loop tests it again; with no form, ?. skips the call.
			form?.Invoke ((Action) (() => {
				// Searches nested controls too; Single requires exactly one ListBox named
				// SdkLocations.
				ListBox sdks = form.Controls.Find ("SdkLocations", true).OfType <ListBox> ().Single ();
				sdks.SelectedItem = sdkDir;
				form.AcceptButton.PerformClick ();
				chosen = true;
			}));
		}
	}

	/// <summary>
	/// xUnit calls this once, after every test of the class has run.
	/// </summary>
	public void Dispose ()
	{
		Server.Dispose ();
	}
}

/// <summary>
/// xUnit creates one InstallerRun and hands it to every test instance, so Main runs only once for
/// the class.
/// </summary>
public class InstallerTests : IClassFixture <InstallerRun>
{
	readonly InstallerRun run;

	public InstallerTests (InstallerRun run)
	{
		this.run = run;
	}

	[Fact]
	public void InstallsTheManifestItemFromTheServer ()
	{
		Assert.Equal (0, run.ExitCode);
		Assert.Contains ("GET /Windows/Universal/InstallationManifest.xml", run.Server.Requests);
		// Single requires the .msi to have been downloaded exactly once.
		Assert.Single (run.Server.Requests, r => r == "GET /files/tool.msi");
		string args = File.ReadAllText (run.MsiexecLog);
		Assert.Contains ("/i", args);
		Assert.Contains ("tool.msi", args);
	}

	[Fact]
	public void SendsTheSessionAndStatusToTheLogServer ()
	{
		// Waits up to 50 × 100 ms for a log message, since they are sent from a background thread.
		for (int i = 0; i < 50 && !run.Server.Requests.Any (r => r.StartsWith ("POST /log/Log", StringComparison.Ordinal)); i++)
			Thread.Sleep (100);
		Assert.Contains ("POST /log/Hello", run.Server.Requests);
		Assert.Contains (run.Server.Requests, r => r.StartsWith ("POST /log/Log", StringComparison.Ordinal));
	}

	[Fact]
	public void DetectionReportsNoSuccessfulInstallation ()
	{
		// Builds the "IS":"..." JSON pair for the Successful status; no log body may contain it.
		string successful = "\"IS\":\"" + Xamarin.Web.Installer.Reporting.InstallationStatus.Successful.AsString () + "\"";
		Assert.DoesNotContain (run.Server.LogBodies, body => body.Contains (successful));
	}

	/// <summary>
	/// The events the track server received, as JSON, after waiting up to five seconds for one
	/// that matches.
	/// </summary>
	List <JObject> TrackedEvents (Func <JObject, bool> wanted)
	{
		// Skips the first five characters of a body and decodes the text up to the first '&' as
		// Base64 UTF-8 JSON; a body without '&' makes Substring throw.
		Func <string, JObject> decode = body => JObject.Parse (Encoding.UTF8.GetString (Convert.FromBase64String (body.Substring (5, body.IndexOf ('&') - 5))));
		// Returns every decoded event even when none matched within the 5 s, leaving the decision
		// to the caller's assertion.
		for (int i = 0; i < 50 && !run.Server.TrackBodies.Select (decode).Any (wanted); i++)
			Thread.Sleep (100);
		return run.Server.TrackBodies.Select (decode).ToList ();
	}

	[Fact]
	public void AnErrorSendsAnAnalyticsEventToTheTrackServer ()
	{
		// Expected to produce an installCrashed event carrying the message in failureOther.
		Log.Error ("disk full");
		Assert.Contains (TrackedEvents (e => (string) e ["properties"] ["failureOther"] == "disk full"), e => (string) e ["event"] == "installCrashed" && (string) e ["properties"] ["failureOther"] == "disk full");
	}

	[Fact]
	public void AnalyticsEventsHideTheMappedStringsAndKeepTheirValuesInJson ()
	{
		// The mapping stays in the shared static table for any later test in the same run.
		Log.AnonimizationMappings ["secret-user"] = "USER";
		Log.Error ("no access for secret-user");
		Assert.Contains (TrackedEvents (e => (string) e ["properties"] ["failureOther"] == "no access for USER"), e => (string) e ["properties"] ["failureOther"] == "no access for USER");

		// A bool, a null, a string with quotes and a backslash, and a char; each is expected back
		// as a typed JSON value, the char as a one-letter string.
		Analytics.Event ("values", new Dictionary <string, object> { { "flag", true }, { "none", null }, { "quoted", "say \"hi\" \\ bye" }, { "letter", 'x' } });
		// Single fails if the event was sent more than once.
		JObject values = TrackedEvents (e => (string) e ["event"] == "values").Single (e => (string) e ["event"] == "values");
		Assert.True ((bool) values ["properties"] ["flag"]);
		Assert.Equal (JTokenType.Null, values ["properties"] ["none"].Type);
		Assert.Equal ("say \"hi\" \\ bye", (string) values ["properties"] ["quoted"]);
		Assert.Equal ("x", (string) values ["properties"] ["letter"]);
	}

	[Fact]
	public void EventsQueuedBeforeAnalyticsIsDisabledAreNotSent ()
	{
		Analytics.Event ("queued");
		// Turned off right after queuing; the event is expected never to reach the server, and the
		// mode is restored in finally so later tests keep sending.
		Analytics.SetMode (Xamarin.Analytics.AnalyticsEnable.No);
		try {
			Assert.DoesNotContain (TrackedEvents (e => (string) e ["event"] == "queued"), e => (string) e ["event"] == "queued");
		} finally {
			Analytics.SetMode (Xamarin.Analytics.AnalyticsEnable.Yes);
		}
	}

	[Fact]
	public void CreatesAnAvdWithoutSdCardForEachSystemImageKind ()
	{
		// Folders are named <AvdName>_<kind>_X86.avd; each config.ini must turn the SD card off.
		foreach (string kind in new [] { "google_apis", "default" })
			Assert.Contains ("hw.sdCard=no", File.ReadAllText (Path.Combine (LocalServer.AvdDirectory, LocalServer.AvdName + "_" + kind + "_X86.avd", "config.ini")));
	}

	[Fact]
	public void InstallsTheAndroidSdkIntoTheManifestTargetFolder ()
	{
		// The SDK is expected in the folder ChooseSdk selected in the dialog.
		Assert.True (File.Exists (Path.Combine (run.AndroidSdkDir, "platforms", "android-19", "android.jar")));
		Assert.True (File.Exists (Path.Combine (run.AndroidSdkDir, "tools", "source.properties")));
	}
}
