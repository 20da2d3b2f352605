/*
 * The offline builder window: the output file, the list of components with their download state,
 * progress, and Start / Cancel. OfflineInstallerCreator drives it through IOfflineBuilderWindow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xamarin.Web.Installer;

namespace OfflineDownloader
{
	/// <summary>
	/// SetUIMode only tests for Ready, which unlocks the output box and Start, and for
	/// WaitingToQuit, which renames Cancel to Close. Every mode's name is also written to the
	/// message label.
	/// </summary>
	enum OfflineBuilderUIMode
	{
		Detecting,
		Ready,
		Offlining,
		Building,
		WaitingToQuit
	}

	/// <summary>
	/// The window's implementation sends each UI change through OnUI, so once the form's handle
	/// exists these members may be called from threads other than the UI one.
	/// </summary>
	interface IOfflineBuilderWindow
	{
		event EventHandler Start;
		event EventHandler Cancel;
		string OutputPath { get; set; }
		string DefaultOutputPath { get; set; }
		List <OfflineBuilderComponent> Components { get; set; }
		void SetUIMode (OfflineBuilderUIMode mode);
		void FlashWindow ();
		void ShowError (string title, string message, params object[] args);
		void SetProgressMessage (string format, params object[] args);
		void DownloadStarting (OfflineBuilderComponent component);
		void DownloadDone (OfflineBuilderComponent component);
		void SetDownloadProgress (long downloaded, long totalBytes, double percentDownloaded, double totalPercentDownloaded, decimal speed, string units, TimeSpan remaining);
		void BackendReady (ulong totalSize);
	}

	class OfflineBuilderMode : Form, IOfflineBuilderWindow
	{
		readonly TextBox output = new TextBox { Dock = DockStyle.Top };
		readonly ListBox components = new ListBox { Dock = DockStyle.Fill };
		readonly Label message = new Label { Dock = DockStyle.Bottom, Height = 40 };
		readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Bottom, Maximum = 100 };
		/// <summary>
		/// Start begins disabled. Only SetUIMode(Ready) enables it, and BackendReady calls that.
		/// </summary>
		readonly Button start = new Button { Text = "Start", Enabled = false };
		readonly Button cancel = new Button { Text = "Cancel" };
		/// <summary>
		/// The list last assigned to Components. The ListBox holds formatted strings built from it,
		/// not the objects themselves.
		/// </summary>
		List <OfflineBuilderComponent> componentList;

		public event EventHandler Start;
		public event EventHandler Cancel;

		public OfflineBuilderMode ()
		{
			Text = "Offline installer builder";
			ClientSize = new Size (560, 400);
			// The panel flows right to left, so cancel, added first, sits at the right edge and
			// start sits to its left.
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
			buttons.Controls.Add (cancel);
			buttons.Controls.Add (start);
			// WinForms docks controls from the end of the collection back, so components, added
			// first with Fill, gets the space that the top, bottom and button strips leave.
			Controls.Add (components);
			Controls.Add (output);
			Controls.Add (progress);
			Controls.Add (message);
			Controls.Add (buttons);
			start.Click += (s, e) => {
				// Start is disabled before the event is raised, so a second click cannot raise
				// Start again until a return to Ready re-enables it.
				start.Enabled = false;
				Start?.Invoke (this, EventArgs.Empty);
			};
			// Cancel is raised on every click in every mode, including when the button reads
			// Close.
			cancel.Click += (s, e) => Cancel?.Invoke (this, EventArgs.Empty);
		}

		public string OutputPath {
			get { return output.Text; }
			set { output.Text = value; }
		}

		/// <summary>
		/// This value is only stored. Nothing in the window displays it.
		/// </summary>
		public string DefaultOutputPath { get; set; }

		public List <OfflineBuilderComponent> Components {
			get { return componentList; }
			set {
				componentList = value;
				// Assigning the list rebuilds the ListBox at once. Changes made later to the same
				// list show only after DownloadDone or another assignment.
				OnUI (RefreshComponents);
			}
		}

		void OnUI (Action action)
		{
			// From another thread, BeginInvoke queues the action and returns without waiting. On
			// the UI thread, or before the handle exists, the action runs at once on the caller's
			// thread.
			if (IsHandleCreated && InvokeRequired)
				BeginInvoke (action);
			else
				action ();
		}

		void RefreshComponents ()
		{
			// Clearing first means each call rebuilds the whole list, and a null list leaves the
			// box empty.
			components.Items.Clear ();
			if (componentList == null)
				return;
			foreach (OfflineBuilderComponent c in componentList)
				components.Items.Add (String.Format ("{0}{1}", c.Name, c.Done ? " (done)" : String.Empty));
		}

		public void SetUIMode (OfflineBuilderUIMode mode)
		{
			OnUI (() => {
				output.ReadOnly = mode != OfflineBuilderUIMode.Ready;
				start.Enabled = mode == OfflineBuilderUIMode.Ready;
				cancel.Text = mode == OfflineBuilderUIMode.WaitingToQuit ? "Close" : "Cancel";
				message.Text = mode.ToString ();
			});
		}

		public void FlashWindow ()
		{
			OnUI (Activate);
		}

		public void ShowError (string title, string format, params object[] args)
		{
			// With no args, the text is used as given, so braces in a plain message are not parsed
			// as format items.
			OnUI (() => message.Text = title + ": " + (args == null || args.Length == 0 ? format : String.Format (format, args)));
		}

		public void SetProgressMessage (string format, params object[] args)
		{
			OnUI (() => message.Text = args == null || args.Length == 0 ? format : String.Format (format, args));
		}

		public void DownloadStarting (OfflineBuilderComponent component)
		{
			SetProgressMessage ("Downloading {0}", component.Name);
		}

		public void DownloadDone (OfflineBuilderComponent component)
		{
			// The whole list is rebuilt, so every component whose Done is now true gains its
			// "(done)" suffix.
			OnUI (RefreshComponents);
		}

		public void SetDownloadProgress (long downloaded, long totalBytes, double percentDownloaded, double totalPercentDownloaded, decimal speed, string units, TimeSpan remaining)
		{
			// Only the overall percentage is used. It is clamped to 0–100 and then truncated, so
			// 42.9 shows as 42, 104 as 100 and -3 as 0.
			OnUI (() => progress.Value = (int) Math.Max (0, Math.Min (100, totalPercentDownloaded)));
		}

		public void BackendReady (ulong totalSize)
		{
			Utilities.FormatAmount (totalSize, out decimal amount, out string units);
			// The format shows at most one decimal, so an amount of 3 prints as 3 and 2.5 as 2.5.
			SetProgressMessage ("Ready: {0:0.#} {1} to download", amount, units);
			SetUIMode (OfflineBuilderUIMode.Ready);
		}
	}
}
