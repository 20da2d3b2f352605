/*
 * Checks two entry points of the installer: the offline-build help reached through the assembly's
 * Main, and which interaction page is picked for each state id.
 */
using System;
using System.IO;
using WindowsInstaller;
using Xunit;
using Installer = Xamarin.Web.Installer.Installer;

public class StartTests
{
	[Fact]
	public void OfflineBuildModeStartsTheBuilderOptions ()
	{
		var output = new StringWriter ();
		TextWriter saved = Console.Out;
		Console.SetOut (output);
		try {
			// Console output is redirected so the help text can be searched; the finally restores
			// it even if Main throws.
			object code = typeof (Handlers).Assembly.EntryPoint.Invoke (null, new object [] { new [] { "/offline-build", "--help" } });
			Assert.Equal (0, code);
		} finally {
			Console.SetOut (saved);
		}
		Assert.Contains ("--manifest", output.ToString ());
	}

	[Fact]
	public void InteractionPagesFollowTheStateId ()
	{
		var killVs = new Xamarin.Web.Installer.Installer.XamarinVSSoftwareItem.KillVisualStudioInteraction { InteractionId = 2 };
		Assert.IsType <Xamarin.Web.Installer.Windows.KillVSInteraction> (Handlers.GetInteractionUI (killVs).Control);
		// Id 2 gives the kill page; id 3 gives no page.
		killVs.InteractionId = 3;
		Assert.Null (Handlers.GetInteractionUI (killVs));
		Assert.Null (Handlers.GetInteractionUI (null));
	}
}
