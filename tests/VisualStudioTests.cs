using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Runs WindowsInstaller.exe in its own application domain, with a fresh installation state,
/// while a process named devenv runs; the manifest lists one Xamarin.iOS for Visual Studio .msi.
/// </summary>
public class VisualStudioTests
{
	[Fact]
	public void TheCloseVisualStudioPageStaysUntilVisualStudioHasExited ()
	{
		string msiexecLog = InstallerRun.PutMsiexecOnPath ();
		Process vs = Process.Start (Devenv ("/bin/sleep"), "600");
		try {
			using (var server = new LocalServer ()) {
				server.Files ["/files/mtvs.msi"] = Encoding.ASCII.GetBytes ("not a real msi");
				server.Files ["/Windows/Universal/InstallationManifest.xml"] = Encoding.UTF8.GetBytes (
					"<Updates><Update><Name>Xamarin.iOS for Visual Studio</Name><GenericName>MTVS</GenericName><Version>1.0</Version>" +
					"<Url>" + server.BaseUrl + "files/mtvs.msi</Url></Update></Updates>");
				Environment.SetEnvironmentVariable ("INSTALLER_SERVER_URL", server.BaseUrl);

				string bin = AppDomain.CurrentDomain.BaseDirectory;
				AppDomain domain = AppDomain.CreateDomain ("visual-studio", null, new AppDomainSetup { ApplicationBase = bin });
				domain.SetData ("msiexec", msiexecLog);
				domain.SetData ("devenv", vs.Id);
				domain.DoCallBack (() => new Thread (PressOkUntilVisualStudioHasExited) { IsBackground = true }.Start ());
				Assert.Equal (0, domain.ExecuteAssembly (Path.Combine (bin, "WindowsInstaller.exe")));
				Assert.Equal (new [] { false, false }, (bool []) domain.GetData ("shown"));
			}
		} finally {
			Stop (vs);
		}
		Assert.Contains ("mtvs.msi", File.ReadAllText (msiexecLog));
	}

	/// <summary>
	/// A small program run as a child process, first while a devenv that started earlier runs,
	/// then started by devenv, says whether Visual Studio started it.
	/// </summary>
	[Fact]
	public void OnlyAVisualStudioThatStartedTheInstallerCountsAsRunningFromIt ()
	{
		string bin = AppDomain.CurrentDomain.BaseDirectory;
		string exe = Path.Combine (bin, "running-from-vs.exe");
		var compiled = new Microsoft.CSharp.CSharpCodeProvider ().CompileAssemblyFromSource (
			new System.CodeDom.Compiler.CompilerParameters (new [] { Path.Combine (bin, "Xamarin.Web.Installer.dll") }, exe) { GenerateExecutable = true },
			"static class P { static void Main () { System.Console.Write (Xamarin.Web.Installer.Utilities.RunningFromVS ()); } }");
		Assert.Empty (compiled.Errors);
		Process vs = Process.Start (Devenv ("/bin/sleep"), "600");
		try {
			Assert.Equal ("False", OfflineBuild.Output ("mono", "\"" + exe + "\""));
		} finally {
			Stop (vs);
		}
		Assert.Equal ("True", OfflineBuild.Output (Devenv ("/bin/sh"), "-c 'mono \"" + exe + "\"; true'"));
	}

	/// <summary>
	/// A copy of the given program named devenv, as Visual Studio's process is.
	/// </summary>
	static string Devenv (string program)
	{
		string devenv = Path.Combine (Directory.CreateDirectory (Path.Combine (Path.GetTempPath (), "vs-" + Guid.NewGuid ().ToString ("N"))).FullName, "devenv");
		File.Copy (program, devenv);
		return devenv;
	}

	/// <summary>
	/// Ends a devenv left running, so it keeps no later page open.
	/// </summary>
	static void Stop (Process vs)
	{
		if (!vs.HasExited)
			vs.Kill ();
		vs.WaitForExit ();
	}

	/// <summary>
	/// Presses OK on the page while devenv runs, then on the page shown again once devenv is
	/// stopped, and records for each showing whether msiexec had already run.
	/// </summary>
	static void PressOkUntilVisualStudioHasExited ()
	{
		var msiexecRan = new List <bool> ();
		for (Form last = null; msiexecRan.Count < 2; Thread.Sleep (200)) {
			Form form = Application.OpenForms.Cast <Form> ().FirstOrDefault (f => f.IsHandleCreated && f != last && f.Text == "Visual Studio instance detected");
			if (form == null)
				continue;
			last = form;
			msiexecRan.Add (File.Exists ((string) AppDomain.CurrentDomain.GetData ("msiexec")));
			AppDomain.CurrentDomain.SetData ("shown", msiexecRan.ToArray ());
			if (msiexecRan.Count == 2)
				Stop (Process.GetProcessById ((int) AppDomain.CurrentDomain.GetData ("devenv")));
			form.Invoke ((Action) (() => form.AcceptButton.PerformClick ()));
		}
	}
}
