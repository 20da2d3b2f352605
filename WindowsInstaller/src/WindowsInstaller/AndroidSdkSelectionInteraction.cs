/*
 * Shows a Windows Forms page where the user picks a location for the Android SDK, and writes the
 * choice back into the interaction state the page was built with. On load it lists the state's
 * available SDK instances, showing a null entry as the default location. It also keeps a map from
 * list row to instance. Changing the selection shows a description and sizes for that instance,
 * then records it as the chosen one. Picking a folder checks it through the owning software item,
 * appends it to the state's list and the map, and selects it.
 */
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Windows;
using System;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using Installer = Xamarin.Web.Installer.Installer;
using Android = Xamarin.Installer.AndroidSDK;

namespace WindowsInstaller
{
	public class AndroidSdkSelectionInteraction : UserControl
	{
		Installer.AndroidSoftwareItem.AndroidSelectSdkInteraction interaction;
		/// <summary>
		/// Maps list box row numbers to SDK instances; a null value stands for the default
		/// location. Stays null until the list is populated or a folder is picked.
		/// </summary>
		Dictionary<int, Android.AndroidSdkInstance> sdkIndex;

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ListBox SdkLocations;
		private System.Windows.Forms.Label ShortInfo;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button PickLocation;
		private System.Windows.Forms.Label InstalledSize;
		private System.Windows.Forms.Label DownloadSize;
		private System.ComponentModel.IContainer components = null;

		public AndroidSdkSelectionInteraction ()
		{
			InitializeComponent ();
		}

		public AndroidSdkSelectionInteraction (Installer.IUserInteractionState state)
			: this ()
		{
			// Any other state type leaves interaction null; Load then fills nothing, so the other
			// handlers return early.
			interaction = state as Installer.AndroidSoftwareItem.AndroidSelectSdkInteraction;
		}

		void AndroidSdkSelectionInteraction_Load (object sender, EventArgs e)
		{
			if (interaction == null) 
				return;
			PopulateLocations (interaction.AvailableSdks);
		}

		void PopulateLocations (List<Android.AndroidSdkInstance> sdks)
		{
			SdkLocations.Items.Clear ();
			if (sdks == null || sdks.Count == 0)
				return;

			sdkIndex = new Dictionary<int, Android.AndroidSdkInstance> ();
			int idx;
			foreach (Android.AndroidSdkInstance sdk in sdks) {
				// Items are appended after Clear and the list is not sorted, so Add returns the
				// next position and keys stay aligned with rows. A null entry is the default
				// location.
				idx = SdkLocations.Items.Add (sdk == null ? "Default location" : sdk.Path);
				sdkIndex [idx] = sdk;
			}

			// Setting row 0 raises SelectedIndexChanged, so the first entry is recorded as the
			// choice before the user clicks anything.
			if (sdkIndex.Count > 0) 
				SdkLocations.SelectedIndex = 0;
		}

		void SdkLocations_SelectedIndexChanged (object sender, EventArgs e)
		{
			if (sdkIndex == null) {
				Log.Debug ("No SDK index?");
				return;
			}
			int idx = SdkLocations.SelectedIndex;
			Android.AndroidSdkInstance sdk;
			// SelectedIndex is -1 when no row is selected; that key never exists, so this returns
			// without changing the labels.
			if (!sdkIndex.TryGetValue (idx, out sdk)) {
				Log.Debug ("SDK at index {0} does not exist", idx);
				return;
			}

			if (sdk == null) {
				ShortInfo.Text = "Default location used by the Android SDK installer.";
				InstalledSize.Text = "-";
				DownloadSize.Text = "-";
			} else {
				string msg;
				if (sdk.IsOfficial)
					msg = "SDK location used by the official Android SDK installer";
				else if (sdk.IsUserLocation)
					msg = "SDK location choosen by user";
				else
					msg = "Private copy of Android SDK installed by Xamarin.Android";
				ShortInfo.Text = msg;
				InstalledSize.Text = FormatSize ((long) sdk.GetUpdateSize (interaction.Installer, interaction.InstallationSet));
				DownloadSize.Text = FormatSize ((long) sdk.GetDownloadSize (interaction.Installer, interaction.InstallationSet));

			}

			// Each valid selection is committed to the state at once, so the state matches the row
			// last shown.
			SelectSdk (idx);
		}

		void SelectSdk (int idx)
		{
			Log.Debug ("Selecting Android SDK at index {0}", idx);

			Android.AndroidSdkInstance sdk;
			if (! sdkIndex.TryGetValue (idx, out sdk)) {
				Log.Debug ("No such index");
				return;
			}

			if (sdk == null) {
				Log.Debug ("SDK is null, will use default location");
				if (interaction == null)
					return;
				interaction.UseDefaultSdkLocation = true;
				interaction.Proceed = true;
				return;
			}

			if (interaction == null)
				return;
			
			Log.Debug ("SDK at {0} selected", sdk.Path);
			// Sets Proceed as well as the flags, so choosing any row lets the installer continue.
			sdk.Selected = true;

			interaction.UseDefaultSdkLocation = false;
			interaction.Proceed = true;

			// Make sure only the selected item has the flag on
			foreach (Android.AndroidSdkInstance item in interaction.AvailableSdks) {
				if (item == null || item == sdk)
					continue;
				item.Selected = false;
			}
		}

		/// <summary>
		/// Turns a byte count into display text. For example, 0 shows "up to date" and -1 shows
		/// "unknown". Any positive amount is split by Utilities.FormatAmount into a number and a
		/// unit.
		/// </summary>
		string FormatSize (long amount)
		{
			if (amount == 0)
				return "up to date";
			if (amount < 0)
				return "unknown";
			decimal size;
			string suffix;
			Utilities.FormatAmount ((ulong)amount, out size, out suffix);
			return String.Format ("{0} {1}", size, suffix);
		}

		void PickLocation_Click (object sender, EventArgs e)
		{
			if (interaction == null)
				return;

			string location;
			using (var fd = new FolderBrowserDialog ()) {
				fd.ShowNewFolderButton = true;
				fd.Description = "Please select Android SDK destination directory";
				fd.RootFolder = Environment.SpecialFolder.MyComputer;
				DialogResult result = fd.ShowDialog ();
				if (result != DialogResult.OK)
					return;

				location = fd.SelectedPath;
			}
			var sdkItem = interaction.Owner as Installer.AndroidSoftwareItem;
			// Checks only the chosen folder through the owning software item; a null or empty
			// result adds nothing.
			List<Android.AndroidSdkInstance> sdks = sdkItem.CheckSdkLocations (new List<string> { location }, false, null);
			if (sdks == null || sdks.Count == 0) {
				return;
			}

			Android.AndroidSdkInstance sdk = sdks.FirstOrDefault ();
			if (sdk == null)
				return;
			// Makes the description for this entry read as chosen by the user.
			sdk.IsUserLocation = true;

			interaction.AvailableSdks.Add (sdk);
			if (sdkIndex == null)
				sdkIndex = new Dictionary<int, Android.AndroidSdkInstance> ();
			// The new row is appended at the end, so the index returned here is the key for the
			// map.
			int idx = SdkLocations.Items.Add (location);
			sdkIndex [idx] = sdk;
			// Setting SelectedIndex raises SelectedIndexChanged when the index changes, which
			// refreshes the labels and also calls SelectSdk. The explicit call below then repeats
			// the selection.
			SdkLocations.SelectedIndex = idx;
			SelectSdk (idx);
		}

		protected override void Dispose (bool disposing)
		{
			// Components are released only when called from Dispose, not from a finalizer.
			if (disposing && (components != null)) {
				components.Dispose ();
			}
			base.Dispose (disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.SdkLocations = new System.Windows.Forms.ListBox();
			this.ShortInfo = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.PickLocation = new System.Windows.Forms.Button();
			this.InstalledSize = new System.Windows.Forms.Label();
			this.DownloadSize = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(0, 13);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(160, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Detected Android SDK locations";
			// 
			// SdkLocations
			// 
			this.SdkLocations.FormattingEnabled = true;
			this.SdkLocations.Location = new System.Drawing.Point(0, 32);
			this.SdkLocations.Name = "SdkLocations";
			this.SdkLocations.Size = new System.Drawing.Size(504, 95);
			this.SdkLocations.TabIndex = 2;
			this.SdkLocations.SelectedIndexChanged += new System.EventHandler(this.SdkLocations_SelectedIndexChanged);
			// 
			// ShortInfo
			// 
			this.ShortInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.ShortInfo.AutoSize = true;
			this.ShortInfo.Location = new System.Drawing.Point(0, 130);
			this.ShortInfo.Name = "ShortInfo";
			this.ShortInfo.Size = new System.Drawing.Size(261, 13);
			this.ShortInfo.TabIndex = 3;
			this.ShortInfo.Text = "Select an entry above to see more information about it";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(0, 155);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(106, 13);
			this.label2.TabIndex = 4;
			this.label2.Text = "Size after installation:";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(0, 168);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(79, 13);
			this.label3.TabIndex = 5;
			this.label3.Text = "Download size:";
			// 
			// PickLocation
			// 
			this.PickLocation.AutoSize = true;
			this.PickLocation.Location = new System.Drawing.Point(388, 3);
			this.PickLocation.Name = "PickLocation";
			this.PickLocation.Size = new System.Drawing.Size(116, 23);
			this.PickLocation.TabIndex = 6;
			this.PickLocation.Text = "Choose new location";
			this.PickLocation.UseVisualStyleBackColor = true;
			this.PickLocation.Click += new System.EventHandler(this.PickLocation_Click);
			// 
			// InstalledSize
			// 
			this.InstalledSize.AutoSize = true;
			this.InstalledSize.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.InstalledSize.Location = new System.Drawing.Point(99, 155);
			this.InstalledSize.Name = "InstalledSize";
			this.InstalledSize.Size = new System.Drawing.Size(41, 13);
			this.InstalledSize.TabIndex = 7;
			this.InstalledSize.Text = "label4";
			// 
			// DownloadSize
			// 
			this.DownloadSize.AutoSize = true;
			this.DownloadSize.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.DownloadSize.Location = new System.Drawing.Point(78, 168);
			this.DownloadSize.Name = "DownloadSize";
			this.DownloadSize.Size = new System.Drawing.Size(41, 13);
			this.DownloadSize.TabIndex = 8;
			this.DownloadSize.Text = "label5";
			// 
			// AndroidSdkSelectionInteraction
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.DownloadSize);
			this.Controls.Add(this.InstalledSize);
			this.Controls.Add(this.PickLocation);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.ShortInfo);
			this.Controls.Add(this.SdkLocations);
			this.Controls.Add(this.label1);
			this.Name = "AndroidSdkSelectionInteraction";
			this.Size = new System.Drawing.Size(504, 256);
			this.Load += new System.EventHandler(this.AndroidSdkSelectionInteraction_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}
}
