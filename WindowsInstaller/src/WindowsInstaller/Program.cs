/*
 * WindowsInstaller.exe's start. With --offline-build it runs the offline installer builder;
 * otherwise it loads the manifest, detects every software item, shows each pending interaction
 * through Handlers.GetInteractionUI, then downloads and installs what is needed.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using OfflineDownloader;
using Xamarin.Analytics;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;

namespace WindowsInstaller
{
	static class Program
	{
		[STAThread]
		static int Main (string[] args)
		{
			Application.EnableVisualStyles ();
			if (OfflineInstallerCreator.IsOfflineBuildMode (args))
				return new OfflineInstallerCreator ().Run (args);

			Utilities.Init ();
			Utilities.CreateAndRegisterLoggers (AnalyticsEnable.Yes);
			try {
				return RunInstaller () ? 0 : 1;
			} catch (InstallException ex) {
				Log.Exception ("Installation stopped", ex);
				return 1;
			} finally {
				TasksManager.Instance.Stop ();
				Log.QuitWriters ();
			}
		}

		static bool RunInstaller ()
		{
			TasksManager tm = TasksManager.Instance;
			InstallationState iis = InstallationState.Instance;
			tm.Start ();
			if (!tm.WaitForTask (tm.InitialTask, "Detection"))
				return false;

			var items = iis.SoftwareItems.Values.OfType <BaseSoftwareItem> ().ToList ();
			foreach (IUserInteractionState state in iis.UserInteractions.ToList ()) {
				// OK shows the page again while its interaction is not completed, such as while
				// Visual Studio still runs.
				if (state.IsVisible ()) {
					do {
						if (!ShowInteraction (state))
							return false;
					} while (!state.IsCompleted ());
				}
				(state.Owner as BaseSoftwareItem)?.UserInteractionComplete (state);
				if (state.AbortInstallation)
					return false;
			}

			// Detection queued the items it met before an interaction was pending; the rest are
			// queued once the interactions are answered.
			items.Where (i => i.NeedsInstall && i.DownloadItem == null).ToList ().ForEach (i => i.EnqueueDownloads ());
			if (!tm.StartDownloads ())
				return false;

			bool ok = true;
			foreach (BaseSoftwareItem si in items.Where (i => i.NeedsInstall)) {
				Handlers.PostInstallationTasksSetUp (si);
				try {
					ok &= si.Install (1);
				} catch (InstallException ex) {
					Log.Exception ("Installation of {0} failed", ex, si.Name);
					ok = false;
				} finally {
					Handlers.PostInstallationTasksCleanUp (si);
				}
			}
			return ok;
		}

		/// <summary>
		/// The interaction's page in a dialog; OK lets the item read the state, Cancel stops.
		/// </summary>
		static bool ShowInteraction (IUserInteractionState state)
		{
			InteractionUI ui = Handlers.GetInteractionUI (state);
			if (!(ui?.Control is Control page))
				return true;

			using (var form = new Form { Text = ui.Title, ClientSize = new System.Drawing.Size (page.Width, page.Height + 70) }) {
				var subtitle = new Label { Text = ui.Subtitle, Dock = DockStyle.Top };
				var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
				var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
				var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
				buttons.Controls.AddRange (new Control [] { cancel, ok });
				page.Dock = DockStyle.Fill;
				form.Controls.AddRange (new Control [] { page, subtitle, buttons });
				form.AcceptButton = ok;
				form.CancelButton = cancel;
				return form.ShowDialog () == DialogResult.OK;
			}
		}
	}
}
