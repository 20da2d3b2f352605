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
/// assembly, against a local server with an Android SDK item; the builder window's Start and Close
/// buttons are pressed as a user would.
/// </summary>
public class OfflineBuildTests
{
	[Fact]
	public void OfflineBuildPacksTheDownloadsIntoTheOutputFile ()
	{
		string dir = Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "offline-" + Guid.NewGuid ().ToString ("N"))).FullName;
		string output = Path.Combine (dir, "Offline.exe");
		using (var server = new LocalServer ()) {
			string b = server.BaseUrl;
			server.Files ["/offline/InstallationManifest.xml"] = Encoding.UTF8.GetBytes ("<Updates>" + server.AddAndroidRepository () + "</Updates>");
			server.Files ["/dotnet/dotNetFx40_Full_setup.exe"] = Encoding.ASCII.GetBytes ("setup");
			server.Files ["/7zip/7za920.zip"] = SevenZipArchive (dir);
			Environment.SetEnvironmentVariable ("INSTALLER_SERVER_URL", b);
			Environment.SetEnvironmentVariable ("OFFLINE_7ZIP_URL", b + "7zip/7za920.zip");
			Environment.SetEnvironmentVariable ("OFFLINE_DOTNET_FX_URL", b + "dotnet/dotNetFx40_Full_setup.exe");

			string bin = AppDomain.CurrentDomain.BaseDirectory;
			AppDomain domain = AppDomain.CreateDomain ("offline-build", null, new AppDomainSetup { ApplicationBase = bin });
			domain.DoCallBack (PressStartThenClose);
			domain.ExecuteAssembly (Path.Combine (bin, "WindowsInstaller.exe"), new [] { "--offline-build", "--output=" + output, "--manifest=" + b + "offline/InstallationManifest.xml" });
			Assert.Contains ("GET /android/android-19_r04.zip", server.Requests);
		}

		byte[] packed = File.ReadAllBytes (output);
		string text = Encoding.GetEncoding (28591).GetString (packed);
		Assert.StartsWith ("Stand-in for the 7-Zip self-extractor", text);
		Assert.Contains ("RunProgram=\"installer\\WindowsInstaller.exe\"", text);
		int start = text.IndexOf ("7z\xBC\xAF\x27\x1C", StringComparison.Ordinal);
		string archive = Path.Combine (dir, "packed.7z");
		File.WriteAllBytes (archive, packed.Skip (start).ToArray ());
		string list = Process.Start (new ProcessStartInfo ("7za", "l \"" + archive + "\"") { UseShellExecute = false, RedirectStandardOutput = true }).StandardOutput.ReadToEnd ();
		Assert.Contains ("dotNetFx40_Full_setup.exe", list);
		Assert.Contains (Path.Combine ("files", "android-19_r04.zip"), list);
		Assert.Contains (Path.Combine ("files", "sdk.zip"), list);
		Assert.Contains (Path.Combine ("files", "addons_list-2.xml"), list);
		Assert.Contains (Path.Combine ("installer", "WindowsInstaller.exe.config"), list);
	}

	/// <summary>
	/// The archive the builder fetches for 7-Zip: its 7za.exe is a small managed program handing
	/// its arguments to this machine's 7za.
	/// </summary>
	static byte[] SevenZipArchive (string dir)
	{
		string exe = Path.Combine (dir, "7za.exe");
		CompilerResults result = new Microsoft.CSharp.CSharpCodeProvider ().CompileAssemblyFromSource (
			new CompilerParameters (new [] { "System.dll" }, exe) { GenerateExecutable = true },
			"static class P { static int Main (string[] a) { string s = \"\"; foreach (string x in a) s += \" \\\"\" + x + \"\\\"\";" +
			" var p = System.Diagnostics.Process.Start (new System.Diagnostics.ProcessStartInfo (\"7za\", s) { UseShellExecute = false });" +
			" p.WaitForExit (); return p.ExitCode; } }");
		Assert.Empty (result.Errors);
		return LocalServer.Zip (("7za.exe", File.ReadAllBytes (exe)));
	}

	static void PressStartThenClose ()
	{
		new Thread (() => {
			for (bool closed = false; !closed; Thread.Sleep (200)) {
				Form form = Application.OpenForms.Cast <Form> ().FirstOrDefault (f => f.IsHandleCreated);
				form?.Invoke ((Action) (() => {
					foreach (Button button in form.Controls.OfType <FlowLayoutPanel> ().SelectMany (p => p.Controls.OfType <Button> ())) {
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
