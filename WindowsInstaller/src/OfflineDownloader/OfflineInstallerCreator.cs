using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Xamarin.Analytics;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer;
using Xamarin.Web.Installer.Installer;
using MonoDevelop.Core.Web;
using WindowsInstaller;

using Mono.Options;

namespace OfflineDownloader
{
	class OfflineInstallerCreator
	{
		const bool NO_CACHE = true;
		static readonly string tempDirBase = Path.Combine (Path.GetTempPath (), "XOI");
		/// <summary>
		/// Run uses this as workDir; the tree built in its offline-installer subfolder is what gets
		/// packed into the output executable.
		/// </summary>
		static readonly string workDirBase = Path.Combine (tempDirBase, "f");

		public const string OFFLINE_BUILD_MODE_ARG_NAME = "offline-build";

		const string OFFLINE_INSTALLER_BASE_NAME = "Xamarin Offline Installer";
		public const string DOTNET_FX_VERSION = "4.0";
		public const string DOTNET_FX_INSTALLER_NAME = "dotNetFx40_Full_setup.exe";
		const string DOTNET_FX_INSTALLER_URL = "https://go.microsoft.com/fwlink/?linkid=182805";
		const string DEFAULT_7ZIP_URL = "https://www.7-zip.org/a/7za920.zip";
		const string DEFAULT_OUTPUT_FILE_NAME = "Xamarin Offline Installer.exe";
		const string OFFLINE_CONFIG_NAME = "WindowsInstaller.exe.config";
		const string INSTALLER_SUBDIR = "installer";
		const string LAME_PADDING = "            ";
		static readonly int LAME_PADDING_LEN = LAME_PADDING.Length;
		const string AppConfigResourceName = "OfflineApp.config";
		const string AppSettingsOfflineModeKey = "OfflineMode";
		/// <summary>
		/// Matched case-insensitively; CopyInstaller deletes top-level files of the copied
		/// installer folder whose extension is in this set.
		/// </summary>
		static readonly HashSet <string> extensionsToRemove = new HashSet <string> (StringComparer.OrdinalIgnoreCase) {
			".pdb",
			".xml",
			".mdb",
		};

		/// <summary>
		/// DoRun creates it, Download restarts it before each transfer and DoDownload reads it to
		/// throttle progress reports to about one per second.
		/// </summary>
		static Stopwatch watch;

		IOfflineBuilderWindow builderWindow;
		List<OfflineBuilderComponent> builderComponents;
		/// <summary>
		/// Sum of the item download sizes found by DetectionComplete; the .NET installer and 7zip
		/// archive are not counted.
		/// </summary>
		ulong totalSize;
		/// <summary>
		/// Bytes received across all downloads, added to in DoDownload and compared with totalSize
		/// for the overall percentage.
		/// </summary>
		ulong totalSoFar;
		string workDir;

		string sevenZipURL;
		/// <summary>
		/// The name comes from the 7zip URL in Run; the path is set in DoRun when a downloaded file
		/// with that name is found and is read by Get7ZipExePath.
		/// </summary>
		string sevenZipArchiveName, sevenZipArchivePath;

		string GetSevenZipURL ()
		{
			return Utilities.GetSetting ("OFFLINE_7ZIP_URL", "SevenZipUrl", DEFAULT_7ZIP_URL);
		}

		/// <summary>
		/// Returns true if any argument, after trimming and skipping a leading "--", "-" or "/",
		/// begins with offline-build ignoring case; only the name's length is compared, so
		/// "/OFFLINE-BUILD" and "--offline-builder" both match while "-offline" does not.
		/// </summary>
		public static bool IsOfflineBuildMode (string[] args)
		{
			if (args == null || args.Length == 0)
				return false;

			foreach (string arg in args) {
				string cleanArg = arg.SafeTrim ();
				int dashes = 0;
				if (cleanArg.StartsWith ("--", StringComparison.Ordinal))
					dashes = 2;
				else if (cleanArg.StartsWith ("-", StringComparison.Ordinal) || cleanArg.StartsWith ("/", StringComparison.Ordinal))
					dashes = 1;
				else
					dashes = 0;

				if (String.Compare (cleanArg, dashes, OFFLINE_BUILD_MODE_ARG_NAME, 0, OFFLINE_BUILD_MODE_ARG_NAME.Length, StringComparison.OrdinalIgnoreCase) == 0)
					return true;
			}

			return false;
		}

		/// <summary>
		/// Sets up and shows the builder window, then blocks in the message loop until the form
		/// closes; the returned 0 does not depend on whether a build succeeded.
		/// </summary>
		public int Run (string[] args)
		{
			workDir = workDirBase;
			string outputPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.DesktopDirectory), DEFAULT_OUTPUT_FILE_NAME);
			string targetDir = Path.GetFullPath (Path.Combine (workDir, "offline-installer"));
			bool showHelp = false;

			var p = new OptionSet {
				{ "output|o=",
					String.Format ("Output file ({0})", outputPath),
					v => {
						outputPath = v.SafeTrim ();
					}
				},
				{ "help|h|?",
					"Show help",
					v => showHelp = true
				},
				{ "manifest=",
					"Specify manifest URL to use",
					v => Utilities.ForcedManifestUrl = v
				},
				{ "force-from-resources",
					"Force using manifest from resources",
					v => Utilities.ForceManifestFromResources = true
				},
			};

			// Parse errors are ignored; values set by options parsed before the error stay in
			// effect and the rest keep their defaults.
			try {
				p.Parse (args);
			} catch (OptionException) {
			}

			if (showHelp) {
				p.WriteOptionDescriptions (Console.Out);
				return 0;
			}

			// Reachable only when --output was given a blank value, since the default is always a
			// desktop path.
			if (String.IsNullOrEmpty (outputPath))
				throw new InvalidOperationException ("Output directory must be specified (--output)");

			Utilities.Init ();
			WebService.Initialize ();
			InstallationState iis = InstallationState.Instance;
			iis.OfflineBuildMode = true;

			sevenZipURL = GetSevenZipURL ();
			var url = new Uri (sevenZipURL, UriKind.Absolute);
			// Only the file name of the URL path is kept, e.g. a path ending /a/7za920.zip gives
			// 7za920.zip; DoRun matches downloads against it and DetectionComplete uses it as the
			// target file name.
			sevenZipArchiveName = Path.GetFileName (url.LocalPath);

			builderWindow = new OfflineBuilderMode ();
			builderWindow.OutputPath = outputPath;
			builderWindow.DefaultOutputPath = outputPath;
			// Cancels the shared token when possible and exits the message loop in any case, which
			// returns control to Run so ShutDown runs.
			builderWindow.Cancel += (object sender, EventArgs e) => {
				if (InstallationState.Instance.CancellationToken.CanBeCanceled)
					InstallationState.Instance.CancellationTokenSource.Cancel ();

				ExitApplication ();
			};

			Log.Debug ("Work directory: {0}", targetDir);
			Log.Debug ("Output file: {0}", outputPath);
			// An earlier run's tree is removed because the File.Copy calls in DoRun do not
			// overwrite and would throw on existing files.
			if (Directory.Exists (targetDir)) {
				Log.Info ("Cleaning work directory {0}", targetDir);
				Utilities.DeleteDirectoryRecursively (targetDir, false);
			}

			// WaitForDetection later waits on this manager's initial task, so it is started before
			// the detection chain.
			var tm = TasksManager.Instance;
			tm.Start ();
			Utilities.CreateAndRegisterLoggers (AnalyticsEnable.No);

			// DoRun runs as a task tied to the shared cancellation token; the window flashes when
			// it ends either way, and a fault is logged and shown by the continuation.
			builderWindow.Start += (object sender, EventArgs e) => Task.Factory.StartNew (() => {
				try {
					DoRun (targetDir, tm);
				} finally {
					builderWindow.FlashWindow ();
				}
			}, iis.CancellationToken, TaskCreationOptions.PreferFairness, TaskScheduler.Current)
			.ContinueWith (t => {
				if (t.IsFaulted)
					LogTaskFailure (t, "Build run failed", "See log file for details.");

				builderWindow.FlashWindow ();
			}, iis.CancellationToken, TaskContinuationOptions.PreferFairness, TaskScheduler.Current);

			var form = builderWindow as Form;
			form.Show ();
			builderWindow.SetUIMode (OfflineBuilderUIMode.Detecting);

			// The first continuation runs DetectionComplete only when waiting did not fault; the
			// second reports an exception thrown by DetectionComplete or by that first
			// continuation itself.
			Task.Factory.StartNew (() => {
				Step ("Waiting for detection...");
				WaitForDetection (iis, tm);
			}, iis.CancellationToken, TaskCreationOptions.PreferFairness, TaskScheduler.Current).
				ContinueWith (t => {
					if (t.IsFaulted) {
						LogTaskFailure (t, "Detection failed", "See log file for details.");
					} else
						DetectionComplete (iis);
				}, iis.CancellationToken, TaskContinuationOptions.PreferFairness, TaskScheduler.Current).
				ContinueWith (t => {
					if (t.IsFaulted)
						LogTaskFailure (t, "Detection failed", "See log file for details.");
				}, iis.CancellationToken, TaskContinuationOptions.PreferFairness, TaskScheduler.Current);

			// Blocks until the form closes or ExitApplication is called; ShutDown then
			// stops the task manager, the log writers and analytics.
			Application.Run (form);
			ShutDown ();
			return 0;
		}

		/// <summary>
		/// Logs the task's exception when it has one, otherwise just the message, then puts the
		/// window into WaitingToQuit, shows the error and opens the installation log.
		/// </summary>
		void LogTaskFailure (Task t, string title, string message, params object[] args)
		{
			if (t.Exception != null)
				Xamarin.Web.Installer.Log.Exception (message, t.Exception, args);
			else
				Xamarin.Web.Installer.Log.Error (message, args);

			builderWindow.SetUIMode (OfflineBuilderUIMode.WaitingToQuit);
			builderWindow.FlashWindow ();
			builderWindow.ShowError (title, message, args);
			Utilities.OpenInstallationLog ();
		}

		void ExitApplication ()
		{
			Application.Exit ();
		}

		void ShutDown ()
		{
			TasksManager.Instance.Stop ();
			Log.QuitWriters ();

			Analytics.Stop ();
		}

		/// <summary>
		/// Fetches through Utilities.DownloadUrl with DoDownload as the copy callback and records
		/// the returned local path so DoRun can place the file afterwards.
		/// </summary>
		void Download (string name, string url, List <string> downloaded, string targetFileName = null)
		{
			Log.Debug ("Downloading {0}", name);
			watch.Restart ();
			string path = Utilities.DownloadUrl (url, DoDownload, true, null, 60000, destFileName: targetFileName);
			downloaded.Add (path);
		}

		/// <summary>
		/// Runs on the background task after Start; it relies on DetectionComplete having filled
		/// builderComponents and on the manifests already being in the downloads directory.
		/// </summary>
		void DoRun (string targetDir, TasksManager tm)
		{
			watch = new Stopwatch ();
			var downloaded = new List <string> ();
			builderWindow.SetUIMode (OfflineBuilderUIMode.Offlining);

			string offlineStore = Path.Combine (targetDir, Constants.DefaultOfflineStorePath);
			Directory.CreateDirectory (offlineStore);

			// A forced manifest with another file name is looked for in the downloads directory
			// under that name and copied to InstallationManifest.xml, the fixed name the rest of
			// DoRun reads; a failed delete of the original is ignored because the copy already
			// exists.
			if (!String.IsNullOrEmpty (Utilities.ForcedManifestUrl)) {
				string forcedManifestFile = Path.GetFileName (Utilities.ForcedManifestUrl);
				if (String.Compare (forcedManifestFile, "InstallationManifest.xml", StringComparison.OrdinalIgnoreCase) != 0) {
					string source = Path.Combine (Utilities.DownloadsDirectory, forcedManifestFile);
					if (File.Exists (source)) {
						// Copy the manifest to the downloads directory
						File.Copy (source, Path.Combine (Utilities.DownloadsDirectory, "InstallationManifest.xml"), true);
						try {
							File.Delete (source);
						} catch {
							// ignore
						}
					}
				}
			}

			// Downloads run in list order; null entries, entries without a URL and entries already
			// marked Done are skipped.
			foreach (OfflineBuilderComponent c in builderComponents) {
				if (c == null || c.Done || String.IsNullOrEmpty (c.Url))
					continue;

				builderWindow.DownloadStarting (c);
				Download (c.Name, c.Url, downloaded, c.TargetFileName);
				c.Done = true;
				builderWindow.DownloadDone (c);
			}

			string manifestFile = Path.Combine (Utilities.DownloadsDirectory, "InstallationManifest.xml");

			// The repository manifest's name comes from RepositoryUrl in the main manifest; the
			// file must already be in the downloads directory or File.Copy throws.
			string googleRepoFile = GetGoogleRepositoryFileName (manifestFile);
			Step ("Copying Google repository manifest ({0})", googleRepoFile);
			File.Copy (Path.Combine (Utilities.DownloadsDirectory, googleRepoFile), Path.Combine (offlineStore, googleRepoFile));

			Step ("Copying downloaded files to installer directory");
			string copyTo;
			// Downloads go to three places: the 7zip archive is only remembered for packing, the
			// .NET installer goes to the tree root beside the installer folder, and all others go
			// flat into the offline store by file name.
			foreach (string source in downloaded) {
				string fileName = Path.GetFileName (source);
				if (String.Compare (fileName, sevenZipArchiveName, StringComparison.OrdinalIgnoreCase) == 0) {
					// We will handle this one separately
					sevenZipArchivePath = source;
					continue;
				}

				if (String.Compare (fileName, DOTNET_FX_INSTALLER_NAME, StringComparison.OrdinalIgnoreCase) == 0)
					copyTo = Path.Combine (targetDir, fileName);
				else
					copyTo = Path.Combine (offlineStore, fileName);
				File.Copy (source, copyTo);
			}

			// The manifest keeps the relative path of its download URL with '/' turned into the
			// separator, e.g. a/b/m.xml becomes offlineStore\a\b\m.xml.
			copyTo = Path.Combine (offlineStore, Utilities.ManifestDownloadRelativeURL.Replace ('/', Path.DirectorySeparatorChar));

			Directory.CreateDirectory (Path.GetDirectoryName (copyTo));
			Step ("Creating manifests in {0}", copyTo);

			File.Copy (manifestFile, copyTo);
			// Only the copy is rewritten; the manifest in the downloads directory keeps its remote
			// URLs.
			RewriteManifestUrls (copyTo);

			string sizesFile = Path.Combine (Utilities.DownloadsDirectory, "InstallationSizes.xml");
			// The sizes file sits beside the copied manifest; without a downloaded one the locally
			// embedded text is written, and nothing is written when that text is empty.
			copyTo = Path.Combine (Path.GetDirectoryName (copyTo), "InstallationSizes.xml");
			if (File.Exists (sizesFile))
				File.Copy (sizesFile, copyTo);
			else {
				string embeddedSizes = Utilities.GetEmbeddedInstallationSizes (localOnly: true, fallback: false).SafeTrim ();
				if (!String.IsNullOrEmpty (embeddedSizes))
					File.WriteAllText (copyTo, embeddedSizes);
			}

			var addonsFile = Path.Combine (Utilities.DownloadsDirectory, "addons_list-2.xml");
			copyTo = Path.Combine (offlineStore, "addons_list-2.xml");
			File.Copy (addonsFile, copyTo);

			// additional manifests for individual addon packages
			downloaded.Clear ();
			// Gathers files each downloadable item fetched without installing; only the .xml ones
			// among them are copied below.
			foreach (KeyValuePair <UpdateInfo, ISoftwareItem> kvp in InstallationState.Instance.SoftwareItems) {
				ISoftwareItem item = kvp.Value;
				if (!item.SupportsDownloads || item.NoInstallDownloadedPaths == null || item.NoInstallDownloadedPaths.Count == 0)
					continue;

				downloaded.AddRange (item.NoInstallDownloadedPaths);
			}

			// Strips the downloads directory and its separator, e.g. C:\d with C:\d\x\y.xml gives
			// x\y.xml, recreated under the offline store.
			int length = Utilities.DownloadsDirectory.Length + 1;
			foreach (string manifest in downloaded.Where (p => !String.IsNullOrEmpty (p) && p.EndsWith (".xml", StringComparison.OrdinalIgnoreCase))) {
				string fileName = Path.GetFileName (manifest);
				// Skips the four manifests already placed above: the main manifest, the sizes
				// file, the addons list and the repository manifest.
				if (!(String.Compare (fileName, "InstallationManifest.xml", StringComparison.OrdinalIgnoreCase) != 0 &&
				     String.Compare (fileName, "InstallationSizes.xml", StringComparison.OrdinalIgnoreCase) != 0 &&
				     String.Compare (fileName, "addons_list-2.xml", StringComparison.OrdinalIgnoreCase) != 0) ||
				       String.Compare (fileName, googleRepoFile, StringComparison.OrdinalIgnoreCase) == 0) {
					continue;
				}

				fileName = manifest.Substring (length);
				copyTo = Path.Combine (offlineStore, fileName);
				string dir = Path.GetDirectoryName (copyTo);
				if (!Directory.Exists (dir))
					Directory.CreateDirectory (dir);
				Log.Debug ("Copying manifest file from {0} to {1}", manifest, copyTo);
				File.Copy (manifest, copyTo);
			}

			builderWindow.SetUIMode (OfflineBuilderUIMode.Building);
			Step ("Copying installer assets");

			string installerPath = Path.Combine (targetDir, INSTALLER_SUBDIR);
			// Excluding the installer and work directories keeps the copy from taking in its own
			// destination when they lie inside the program directory.
			CopyInstaller (installerPath, offlineStore, new HashSet <string> { Path.GetFullPath (installerPath), Path.GetFullPath (targetDir) });
			if (BuildOfflineInstaller (targetDir))
				builderWindow.SetProgressMessage ("Offline installer created successfully.");
			else {
				builderWindow.SetProgressMessage ("Build failed. See the log file for details.");
				Utilities.OpenInstallationLog ();
			}
			builderWindow.SetUIMode (OfflineBuilderUIMode.WaitingToQuit);
		}

		void RewriteOfflineConfig (string offlineStore)
		{
			// Goes up one level from the offline store and into the installer subfolder; with the
			// store directly under targetDir this is the folder CopyInstaller filled.
			string outputFile = Path.Combine (offlineStore, "..", INSTALLER_SUBDIR, OFFLINE_CONFIG_NAME);
			Step ("Creating offline installer configuration file in {0}", outputFile);

			SaveOfflineAppConfig (AppConfigResourceName, outputFile);
		}

		void CopyInstaller (string destinationPath, string offlineStore, HashSet <string> ignoreDirectories)
		{
			// The entry assembly's folder holds this running tool, so the packed installer is this
			// same program, switched to offline mode by the config written afterwards.
			string copyFrom = Path.GetDirectoryName (System.Reflection.Assembly.GetEntryAssembly ().Location);
			Utilities.MoveDirectory (copyFrom, destinationPath, false, true, false, ignoreDirectories);
			foreach (string file in Directory.EnumerateFiles (destinationPath)) {
				// Only top-level files whose extension is in extensionsToRemove are deleted.
				if (!extensionsToRemove.Contains (Path.GetExtension (file)) || file.EndsWith (".vshost.exe") || file.EndsWith (".vshost.exe.manifest"))
					continue;

				File.Delete (file);
			}
			RewriteOfflineConfig (offlineStore);
		}

		/// <summary>
		/// Unpacks the downloaded 7zip archive into a fresh temp folder, deleting the archive, and
		/// returns the 7za.exe path inside it; sevenZipArchivePath must already be set by DoRun.
		/// </summary>
		string Get7ZipExePath ()
		{
			string unpackDir = Path.Combine (Path.GetTempPath (), "xoi", "7z");
			if (Directory.Exists (unpackDir))
				Utilities.DeleteDirectoryRecursively (unpackDir, false);

			string exeDir = Utilities.Unzip (unpackDir, sevenZipArchivePath, deleteArchive: true);
			return Path.Combine (exeDir, "7za.exe");
		}

		/// <summary>
		/// Packs sourcePath into a .7z beside the output file, e.g. D:\out\Foo.exe gives
		/// D:\out\Foo.7z, then writes the exe and deletes the .7z. Any exception is logged and
		/// yields false; the working directory is restored either way.
		/// </summary>
		bool BuildOfflineInstaller (string sourcePath)
		{
			string oldcwd = Environment.CurrentDirectory;
			try {
				Assembly thisAsm = Assembly.GetEntryAssembly ();
				string outputFile = builderWindow.OutputPath.SafeTrim ();

				if (String.IsNullOrEmpty (outputFile))
					outputFile = builderWindow.DefaultOutputPath;
				string fileName = Path.GetFileName (outputFile);
				if (String.IsNullOrEmpty (fileName.SafeTrim ()))
					fileName = DEFAULT_OUTPUT_FILE_NAME;
				string outputFilePrefix = Path.GetFileNameWithoutExtension (fileName);

				// A relative output path is taken from the folder the builder started in, before
				// the working directory moves below.
				outputFile = Path.GetDirectoryName (Path.GetFullPath (outputFile));
				// 7za is given "." as the source, so the archive holds the tree's contents
				// relative to sourcePath.
				Environment.CurrentDirectory = sourcePath;

				int retval;
				string archiveFile = Path.Combine (outputFile, outputFilePrefix + ".7z");
				string sfxFile = Path.Combine (outputFile, fileName);

				if (File.Exists (archiveFile))
					File.Delete (archiveFile);
				Step ("Creating 7zip archive, it will take a while");
				// Standard 7-Zip switches: add with yes-to-all, 7z format, LZMA2 at level 9 with
				// 273 fast bytes, a 128 MB dictionary and solid mode. When archiveFile is rooted,
				// Path.Combine returns it unchanged.
				string result = CommonUtilities.RunCommand (Get7ZipExePath (), out retval, "a", "-y", "-t7z", "-m0=lzma2",
					 		"-mx=9", "-mfb=273", "-md=128m", "-ms=on", Path.Combine ("..", archiveFile), ".");
				Log.Debug (result);

				if (File.Exists (sfxFile))
					File.Delete (sfxFile);
				// The stub must come first, then its config text, then the archive bytes, for the
				// result to run as a self-extracting executable.
				using (FileStream sfx = File.Open (sfxFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) {
					using (Stream s = Utilities.GetManifestResourceStream (thisAsm, "7zsd_LZMA2.sfx")) {
						AppendToStream (sfx, s);
					}
					using (Stream s = Utilities.GetManifestResourceStream (thisAsm, "sfx-config.txt")) {
						AppendToStream (sfx, s);
					}
					using (FileStream fs = File.OpenRead (archiveFile)) {
						AppendToStream (sfx, fs);
					}
					sfx.Flush ();
				}

				File.Delete (archiveFile);
			} catch (Exception ex) {
				Log.Exception ("Offline build failed with exception", ex);
				return false;
			} finally {
				Environment.CurrentDirectory = oldcwd;
			}
			return true;
		}

		/// <summary>
		/// Copies source from its start onto the end of target in 65535-byte chunks until Read
		/// returns 0; a stream that cannot seek is used from its current position.
		/// </summary>
		void AppendToStream (Stream target, Stream source)
		{
			if (target.CanSeek)
				target.Seek (0, SeekOrigin.End);
			if (source.CanSeek)
				source.Seek (0, SeekOrigin.Begin);

			byte[] buffer = new byte [64 * 1024 - 1];
			int count;

			while ((count = source.Read (buffer, 0, buffer.Length)) > 0) {
				target.Write (buffer, 0, count);
			}
		}

		/// <summary>
		/// Sends the same format and arguments to the debug log and to the window's progress line.
		/// </summary>
		void Step (string format, params object[] args)
		{
			Log.Debug (format, args);
			builderWindow.SetProgressMessage (format, args);
		}

		/// <summary>
		/// Loads the embedded config, makes sure /configuration/appSettings holds an add element
		/// with key OfflineMode and value true, and writes it to outputFile; e.g. value="false"
		/// becomes "true" and a missing appSettings element is created. Throws when there is no
		/// configuration root.
		/// </summary>
		static void SaveOfflineAppConfig (string resourceName, string outputFile)
		{
			string dir = Path.GetDirectoryName (outputFile);
			if (!Directory.Exists (dir))
				Directory.CreateDirectory (dir);

			var x = new XmlDocument ();
			x.Load (typeof (OfflineInstallerCreator).Assembly.GetManifestResourceStream (resourceName));

			XmlNode conf = x.SelectSingleNode ("/configuration");
			if (conf == null)
				throw new InvalidOperationException (String.Format ("Cannot find configuration node in the {0} resource file", resourceName));

			XmlNode appSettings = conf.SelectSingleNode ("./appSettings");
			if (appSettings == null) {
				appSettings = x.CreateElement ("appSettings");
				conf.AppendChild (appSettings);
			}

			XmlNode offlineMode = appSettings.SelectSingleNode (String.Format ("./add[@key='{0}']", AppSettingsOfflineModeKey));
			XmlAttribute a;
			if (offlineMode == null) {
				offlineMode = x.CreateElement ("add");
				appSettings.AppendChild (offlineMode);

				a = x.CreateAttribute ("key");
				a.Value = AppSettingsOfflineModeKey;
				offlineMode.Attributes.Append (a);
			}

			if (offlineMode.Attributes ["value"] == null) {
				a = x.CreateAttribute ("value");
				a.Value = "true";
				offlineMode.Attributes.Append (a);
			} else
				offlineMode.Attributes ["value"].Value = "true";

			using (XmlWriter xout = XmlWriter.Create (outputFile, GetNiceXmlWriterSettings ())) {
				x.Save (xout);
			}
		}

		static string GetGoogleRepositoryFileName (string manifestPath)
		{
			var x = new XmlDocument ();
			x.XmlResolver = null;
			x.Load (manifestPath);
			XmlNode node = x.SelectSingleNode ("//RepositoryUrl");
			string url = node.InnerText.Trim ();
			if (String.IsNullOrEmpty (url))
				throw new InvalidOperationException ("No Google repository URL found in the manifest");

			return Path.GetFileName (new Uri (url).LocalPath);
		}

		static void RewriteManifestUrls (string manifestFilePath)
		{
			var x = new XmlDocument ();
			x.XmlResolver = null;
			x.Load (manifestFilePath);
			XmlNodeList nodes = x.SelectNodes ("//Url | //RepositoryUrl");

			foreach (XmlNode node in nodes) {
				var url = new Uri (node.InnerText.Trim ());
				node.InnerText = "file://ROOT/" + Path.GetFileName (url.LocalPath);
			}

			using (XmlWriter xout = XmlWriter.Create (manifestFilePath, GetNiceXmlWriterSettings ())) {
				x.Save (xout);
			}
		}

		/// <summary>
		/// UTF-8 with tab indentation; CloseOutput closes the underlying stream when the writer is
		/// disposed.
		/// </summary>
		static XmlWriterSettings GetNiceXmlWriterSettings ()
		{
			return new XmlWriterSettings {
				Encoding = Encoding.UTF8,
				Indent = true,
				IndentChars = "\t",
				CloseOutput = true,
			};
		}

		/// <summary>
		/// Copies responseStream to outputStream in 16 KB reads and reports progress to the window;
		/// when either stream is null it makes one report treating the whole file as done and
		/// returns.
		/// </summary>
		void DoDownload (long totalBytes, Stream responseStream, Stream outputStream, object state)
		{
			if (totalBytes < 0)
				totalBytes = 0;
			var buffer = new byte [16 * 1024];
			int len = buffer.Length;
			int nread = 0;
			long received;
			// One percent of the file: for 5,000,000 bytes this is 50,000, so a report also needs
			// that many bytes since the last one.
			long intervalSize = totalBytes / 100L;
			long downloaded = 0;
			long lastDownloaded = 0;
			decimal speed = 0;
			ulong remaining = 0;
			bool nullStreams = responseStream == null || outputStream == null;
			bool firstCycle = true;

			decimal amount;
			string units;

			Utilities.FormatAmount ((ulong)totalBytes, out amount, out units);

			received = 0;
			int counter = 0;

#pragma warning disable 0162
			while (true) {
				if (!nullStreams) {
					nread = responseStream.Read (buffer, 0, len);
					if (nread <= 0) {
						break;
					}

					received += nread;
					downloaded += nread;
					totalSoFar += (ulong)nread;
					outputStream.Write (buffer, 0, nread);
				} else
					downloaded = totalBytes;

				// After the first pass, reading continues without reports until the stopwatch
				// passes one second.
				if (!firstCycle && (watch.ElapsedMilliseconds < 1000))
					continue;

				if (firstCycle)
					firstCycle = false;

				long since = downloaded - lastDownloaded;
				lastDownloaded = downloaded;
				// since is the byte count since the last check; e.g. 100,000,000 bytes still to come
				// and since 2,000,000 give 50, shown as seconds.
				remaining = since > 0 && totalSize > totalSoFar ? (totalSize - totalSoFar) / (ulong)since : 0;
				// received resets only when a report is sent, so smaller gaps add up until they
				// reach intervalSize.
				if (nullStreams || received >= intervalSize) {
					double percentDownloaded = Utilities.CalculatePercent (downloaded, totalBytes);
					double totalPercentDownloaded = Utilities.CalculatePercent (totalSoFar, totalSize);

					counter++;

					Utilities.FormatSpeed ((ulong)since, out speed, out units);

					builderWindow.SetDownloadProgress (downloaded, totalBytes, percentDownloaded, totalPercentDownloaded, speed, units, TimeSpan.FromSeconds (remaining));

					received = 0;
				}

				// Restarted after every check, reported or not, so the next check waits another
				// second.
				watch.Restart ();
				if (nullStreams)
					break;
			}

#pragma warning restore 0162
		}

		/// <summary>
		/// Blocks the detection task until the task manager's initial task completes; nothing is
		/// waited on when it is null or already done.
		/// </summary>
		void WaitForDetection (InstallationState iis, TasksManager tm)
		{
			Step ("Waiting for manifests to finish downloading");
			Task t;

			t = tm.InitialTask;
			if (t != null && !t.IsCompleted)
				tm.WaitForTask (t, "Initial");
		}

		/// <summary>
		/// Builds the component list in a fixed order, the .NET installer, the 7zip archive, then
		/// each URL of every item that supports downloads, fetching each size from its URL. It then
		/// hands the list and totalSize to the window, which enables the build.
		/// </summary>
		void DetectionComplete (InstallationState iis)
		{
			builderComponents = new List <OfflineBuilderComponent> ();
			Step ("Determining download size");
			totalSize = 0;
			string dotNetFxUrl = Utilities.GetSetting ("OFFLINE_DOTNET_FX_URL", "DotNetFxInstallerUrl", DOTNET_FX_INSTALLER_URL);
			ulong size = Utilities.GetDownloadSize (dotNetFxUrl);

			builderComponents.Add (new OfflineBuilderComponent {
				Name = String.Format (".NET {0} FX", DOTNET_FX_VERSION),
				Url = dotNetFxUrl,
				Size = size,
				TargetFileName = DOTNET_FX_INSTALLER_NAME
			});

			// Discard the overall size, where the 7zip is 2MB or so longer than it should thanks to redirects
			size = Utilities.GetDownloadSize (sevenZipURL);
			builderComponents.Add (new OfflineBuilderComponent {
				Name = String.Format ("7zip archiver"),
				Url = sevenZipURL,
				Size = size,
				TargetFileName = sevenZipArchiveName
			});

			foreach (KeyValuePair <UpdateInfo, ISoftwareItem> kvp in InstallationState.Instance.SoftwareItems) {
				ISoftwareItem item = kvp.Value;

				if (!item.SupportsDownloads)
					continue;

				// Items with several URLs get the last path segment appended, e.g. Foo
				// (part2.zip); a single URL keeps just the item name.
				bool multiple = item.AllDownloadURLs.Count > 1;
				foreach (string url in item.AllDownloadURLs) {
					size = Utilities.GetDownloadSize (url);
					totalSize += size;

					builderComponents.Add (new OfflineBuilderComponent {
						Name = multiple ? String.Format ("{0} ({1})", item.Name, url.Substring (url.LastIndexOf ('/') + 1)) : item.Name,
						Url = url,
						Size = size
					});
				}
			}

			builderWindow.Components = builderComponents;

			decimal amount;
			string units;

			Utilities.FormatAmount (totalSize, out amount, out units);
			Step ("Total size: {0:F2} {1}", amount, units);
			builderWindow.BackendReady (totalSize);
		}
	}
}
