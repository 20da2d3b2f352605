/*
 * Builds an offline installer once per test class and checks it. The fixture fills a local server
 * with an .msi, an Android repository, a .NET setup file and a 7-Zip archive, and points the
 * builder at them through environment variables. It then runs the builder and disposes the server.
 * Finally it cuts the archive out of the output, lists it and extracts it under Dir. One test
 * checks the requests and the packed contents; the other runs the extracted installer, which can
 * only use its packed files because the server is already closed.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Runs WindowsInstaller.exe --offline-build in its own application domain, so it is the entry
/// assembly, against a local server with an .msi item and an Android SDK item, writing to an
/// output path relative to the folder it starts in; the builder window's Start and Close buttons
/// are pressed as a user would. The server is gone afterwards.
/// </summary>
public sealed class OfflineBuild
{
	/// <summary>
	/// Each fixture gets its own temporary folder, so the output, the 7za wrapper and the extracted
	/// tree never collide between runs.
	/// </summary>
	public readonly string Dir = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "offline-" + Guid.NewGuid ().ToString ("N"))).FullName;
	/// <summary>
	/// Only the path is chosen here; the packed installer later creates the SDK under it.
	/// </summary>
	public readonly string AndroidSdkDir = Path.Combine (Path.GetTempPath (), "android-" + Guid.NewGuid ().ToString ("N"));
	public readonly string Packed, List;
	internal readonly string [] Requests;

	public OfflineBuild ()
	{
		string output = Path.Combine (Dir, "Offline.exe");
		// The server is disposed at the end of this block, so the request log must be copied out
		// before that.
		using (var server = new LocalServer ()) {
			string b = server.BaseUrl;
			server.Files ["/files/offline-tool.msi"] = Encoding.ASCII.GetBytes ("not a real msi");
			server.Files ["/offline/InstallationManifest.xml"] = Encoding.UTF8.GetBytes ("<Updates><Update><Name>Offline Tool</Name><GenericName>SAMPLE</GenericName>" +
				"<Version>1.0</Version><Url>" + b + "files/offline-tool.msi</Url></Update>" + server.AddAndroidRepository (AndroidSdkDir) + "</Updates>");
			server.Files ["/dotnet/dotNetFx40_Full_setup.exe"] = Encoding.ASCII.GetBytes ("setup");
			// Writes the compiled 7za.exe into Dir as a side effect.
			server.Files ["/7zip/7za920.zip"] = SevenZipArchive (Dir);
			Environment.SetEnvironmentVariable ("INSTALLER_SERVER_URL", b);
			Environment.SetEnvironmentVariable ("OFFLINE_7ZIP_URL", b + "7zip/7za920.zip");
			Environment.SetEnvironmentVariable ("OFFLINE_DOTNET_FX_URL", b + "dotnet/dotNetFx40_Full_setup.exe");

			string bin = AppDomain.CurrentDomain.BaseDirectory;
			AppDomain domain = AppDomain.CreateDomain ("offline-build", null, new AppDomainSetup { ApplicationBase = bin });
			// Application.OpenForms is static and so separate in each domain; the button-pressing
			// thread must therefore be started inside the new domain, before the builder runs
			// there.
			domain.DoCallBack (PressStartThenClose);
			string cwd = Environment.CurrentDirectory;
			// The --output argument is a bare file name, so the builder resolves it against this
			// folder; the finally restores the test process's folder even if the run throws.
			Environment.CurrentDirectory = Dir;
			try {
				domain.ExecuteAssembly (Path.Combine (bin, "WindowsInstaller.exe"), new [] { "--offline-build", "--output=" + Path.GetFileName (output), "--manifest=" + b + "offline/InstallationManifest.xml" });
			} finally {
				Environment.CurrentDirectory = cwd;
			}
			// Copied while the server is still open.
			Requests = server.Requests.ToArray ();
		}

		byte[] packed = File.ReadAllBytes (output);
		// Code page 28591 maps each byte to one char, so a char index in Packed equals the byte
		// offset in packed.
		Packed = Encoding.GetEncoding (28591).GetString (packed);
		// The archive is appended after the self-extractor text; its signature marks where the
		// bytes for 7za start.
		int start = Packed.IndexOf ("7z\xBC\xAF\x27\x1C", StringComparison.Ordinal);
		string archive = Path.Combine (Dir, "packed.7z");
		File.WriteAllBytes (archive, packed.Skip (start).ToArray ());
		List = Output ("7za", "l \"" + archive + "\"");
		// The second test runs the installer from this extracted tree.
		Output ("7za", "x -o\"" + Path.Combine (Dir, "extracted") + "\" \"" + archive + "\"");
	}

	/// <summary>
	/// What the program writes to its standard output.
	/// </summary>
	internal static string Output (string file, string args)
	{
		// ReadToEnd returns once the child closes its output, which in practice means it has
		// finished.
		return Process.Start (new ProcessStartInfo (file, args) { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd ();
	}

	/// <summary>
	/// The archive the builder fetches for 7-Zip: its 7za.exe is a small managed program handing
	/// its arguments to this machine's 7za.
	/// </summary>
	static byte[] SevenZipArchive (string dir)
	{
		string exe = Path.Combine (dir, "7za.exe");
		// The wrapper quotes each argument and forwards it to the 7za on PATH, returning that
		// program's exit code.
		CompilerResults result = new Microsoft.CSharp.CSharpCodeProvider ().CompileAssemblyFromSource (
			new CompilerParameters (new [] { "System.dll" }, exe) { GenerateExecutable = true },
			"static class P { static int Main (string[] a) { string s = \"\"; foreach (string x in a) s += \" \\\"\" + x + \"\\\"\";" +
			" var p = System.Diagnostics.Process.Start (new System.Diagnostics.ProcessStartInfo (\"7za\", s) { UseShellExecute = false });" +
			" p.WaitForExit (); return p.ExitCode; } }");
		// A compile error fails the fixture, and with it both tests.
		Assert.Empty (result.Errors);
		return LocalServer.Zip (("7za.exe", File.ReadAllBytes (exe)));
	}

	static void PressStartThenClose ()
	{
		new Thread (() => {
			// Polls every 200 ms until a Close button has been pressed.
			for (bool closed = false; !closed; Thread.Sleep (200)) {
				Form form = Application.OpenForms.Cast <Form> ().FirstOrDefault (f => f.IsHandleCreated);
				// Invoke runs synchronously on the form's UI thread, so closed is set before the
				// loop checks it again.
				form?.Invoke ((Action) (() => {
					foreach (Button button in form.Controls.OfType <FlowLayoutPanel> ().SelectMany (p => p.Controls.OfType <Button> ())) {
						// Start is pressed again on any poll where it is still enabled.
						if (button.Text == "Start" && button.Enabled)
							button.PerformClick ();
						else if (button.Text == "Close") {
							button.PerformClick ();
							closed = true;
						}
					}
				}));
			}
		}) { IsBackground = true }.Start ();
	}
}

/// <summary>
/// xUnit builds one OfflineBuild and shares it between both tests, so the build runs once.
/// </summary>
public class OfflineBuildTests : IClassFixture <OfflineBuild>
{
	readonly OfflineBuild build;

	public OfflineBuildTests (OfflineBuild build)
	{
		this.build = build;
	}

	[Fact]
	public void OfflineBuildPacksTheDownloadsIntoTheOutputFile ()
	{
		Assert.Contains ("GET /android/android-19_r04.zip", build.Requests);
		Assert.StartsWith ("Stand-in for the 7-Zip self-extractor", build.Packed);
		Assert.Contains ("RunProgram=\"installer\\WindowsInstaller.exe\"", build.Packed);
		Assert.Contains ("dotNetFx40_Full_setup.exe", build.List);
		// Path.Combine gives the platform separator that 7za prints in its listing.
		Assert.Contains (Path.Combine ("files", "android-19_r04.zip"), build.List);
		Assert.Contains (Path.Combine ("files", "sdk.zip"), build.List);
		Assert.Contains (Path.Combine ("files", "addons_list-2.xml"), build.List);
		Assert.Contains (Path.Combine ("installer", "WindowsInstaller.exe.config"), build.List);
	}

	/// <summary>
	/// The packed installer, started from the extracted tree with its own config, installs from
	/// the packed files with no server.
	/// </summary>
	[Fact]
	public void ThePackedInstallerInstallsFromItsFilesWithNoServer ()
	{
		string msiexecLog = InstallerRun.PutMsiexecOnPath ();
		string installer = Path.Combine (build.Dir, "extracted", "installer");
		AppDomain domain = AppDomain.CreateDomain ("offline-install", null, new AppDomainSetup {
			ApplicationBase = installer, ConfigurationFile = Path.Combine (installer, "WindowsInstaller.exe.config") });
		domain.SetData ("sdk", build.AndroidSdkDir);
		// The SDK folder is read through GetData rather than captured, so the delegate holds no
		// closure object that would have to cross domains.
		domain.DoCallBack (() => new Thread (() => InstallerRun.ChooseSdk ((string) AppDomain.CurrentDomain.GetData ("sdk"))) { IsBackground = true }.Start ());
		Assert.Equal (0, domain.ExecuteAssembly (Path.Combine (installer, "WindowsInstaller.exe")));
		Assert.Contains ("offline-tool.msi", File.ReadAllText (msiexecLog));
		// The platform zip stores android.jar under android-4.4/, so this path shows that the
		// installer unpacked it into platforms/android-19.
		Assert.True (File.Exists (Path.Combine (build.AndroidSdkDir, "platforms", "android-19", "android.jar")));
	}
}
