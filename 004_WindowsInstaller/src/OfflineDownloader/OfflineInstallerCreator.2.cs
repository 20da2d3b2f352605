using Xamarin.Web.Installer;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Mono.Options;
using Xamarin.Web.Installer.Installer;
using System.Threading.Tasks;
using Xamarin.Analytics;
using WindowsInstaller;

namespace OfflineDownloader
{
	class OfflineInstallerCreator
	{
		static readonly string tempDirBase = Path.Combine (Path.GetTempPath (), "XOI");
		static readonly string workDirBase = Path.Combine (tempDirBase, "f");

		const bool NO_CACHE = true;

		public const string OFFLINE_BUILD_MODE_ARG_NAME = "offline-build";

		const string OFFLINE_INSTALLER_BASE_NAME = "Xamarin Offline Installer";

		public const string DOTNET_FX_VERSION = "4.0";
		public const string DOTNET_FX_INSTALLER_NAME = "dotNetFx40_Full_setup.exe";
		const string DOTNET_FX_INSTALLER_URL = "https://go.microsoft.com/fwlink/?linkid=182805";

		const string DEFAULT_7ZIP_URL = "https://www.7-zip.org/a/7za920.zip";
		const string DEFAULT_OUTPUT_FILE_NAME = OFFLINE_INSTALLER_BASE_NAME + ".exe";

		const string OFFLINE_CONFIG_NAME = "WindowsInstaller.exe.config";

		const string INSTALLER_SUBDIR = "installer";

		const string LAME_PADDING = "            ";
		static readonly int LAME_PADDING_LEN = LAME_PADDING.Length;

		const string AppConfigResourceName           = "OfflineApp.config";
		const string AppSettingsOfflineModeKey       = "OfflineMode";

		static readonly HashSet<string> extensionsToRemove = new HashSet<string> (StringComparer.OrdinalIgnoreCase) {
			".pdb",
			".xml",
			".mdb"
		};
		
		static Stopwatch watch;

		IOfflineBuilderWindow builderWindow;
		List<OfflineBuilderComponent> builderComponents;
		
		ulong totalSize;
		ulong totalSoFar;
		
		string workDir;
		string sevenZipURL;
		string sevenZipArchiveName;
		string sevenZipArchivePath;

		string GetSevenZipURL ()
		{
			return DEFAULT_7ZIP_URL;
		}

		public static bool IsOfflineBuildMode (string[] args)
		{
			if (args == null || args.Length == 0)
				return false;

			string argTrimmed;
			int start;

			foreach (string arg in args) {
				argTrimmed = arg.SafeTrim ();
				start = 0;
				if (argTrimmed.StartsWith ("--", StringComparison.Ordinal))
					start = 2;
				else if (argTrimmed.StartsWith ("-", StringComparison.Ordinal) || argTrimmed.StartsWith ("/", StringComparison.Ordinal))
					start = 1;
				else
					start = 0;

				// Compares only the first OFFLINE_BUILD_MODE_ARG_NAME.Length characters after the
				// prefix, so "--offline-build" matches and so do longer arguments that start with
				// it, such as "/offline-builder". A null entry depends on what SafeTrim returns.
				if (String.Compare (argTrimmed, start, OFFLINE_BUILD_MODE_ARG_NAME, 0, OFFLINE_BUILD_MODE_ARG_NAME.Length, StringComparison.OrdinalIgnoreCase) == 0)
					return true;
			}

			return false;
		}

		public int Run (string[] args)
		{
			workDir = workDirBase;
			string outputPath = Path.Combine (System.Environment.GetFolderPath (System.Environment.SpecialFolder.DesktopDirectory), DEFAULT_OUTPUT_FILE_NAME);
			string targetDir = Path.GetFullPath (Path.Combine (workDir, "offline-installer"));
			bool showHelp = false;

			var p = new OptionSet {
				{ "output|o=", String.Format ("Output file ({0})", outputPath), v => outputPath = v.SafeTrim () },
				{ "help|h|?", "Show help", v => showHelp = true },
				{ "manifest=", "Specify manifest URL to use", v => Utilities.ForcedManifestUrl = v },
				{ "force-from-resources", "Force using manifest from resources", v => Utilities.ForceManifestFromResources = true },
			};
		 
			try {
				// Unknown or malformed options are ignored, and the defaults stay in place.
				p.Parse (args);
			} catch (OptionException) {}

			if (showHelp) {
				p.WriteOptionDescriptions (Console.Out);
				return 0;
			}
		
			if (String.IsNullOrEmpty (outputPath))
				throw new InvalidOperationException ("Output directory must be specified (--output)");

			Utilities.Init ();		  
			MonoDevelop.Core.Web.WebService.Initialize ();
			InstallationState iis = InstallationState.Instance;
			iis.OfflineBuildMode = true;
			sevenZipURL = GetSevenZipURL ();
			
			var uri = new Uri (sevenZipURL, UriKind.Absolute);
			sevenZipArchiveName = Path.GetFileName (uri.LocalPath);
		
			builderWindow = new OfflineBuilderMode ();
			builderWindow.OutputPath = outputPath;
			builderWindow.DefaultOutputPath = outputPath;
			// The token is cancelled first so the pending tasks and continuations stop before the
			// message loop ends.
			builderWindow.Cancel += delegate {
				if (InstallationState.Instance.CancellationToken.CanBeCanceled)
					InstallationState.Instance.CancellationTokenSource.Cancel ();
				ExitApplication ();
			};
			Log.Debug ("Work directory: {0}", targetDir);
			Log.Debug ("Output file: {0}", outputPath);
				
			// The staged tree is removed first so File.Copy calls, which do not overwrite, do not
			// fail on files from an earlier run.
			if (Directory.Exists (targetDir)) {
                Log.Info ("Cleaning work directory {0}", targetDir);
				Utilities.DeleteDirectoryRecursively (targetDir, quietErrors: false);
            }

			TasksManager tm = TasksManager.Instance;
			tm.Start ();
			Utilities.CreateAndRegisterLoggers (AnalyticsEnable.AnalyzeOnBackgroundThreadNoDelay);

			builderWindow.Start += (object sender, EventArgs e) => {
				Task.Factory.StartNew (() => {
					// The window flashes whether the build succeeds or throws.
					try {
						DoRun (targetDir, tm);
					} finally {
						builderWindow.FlashWindow ();
					}
				}, iis.CancellationToken, TaskCreationOptions.PreferFairness, TaskScheduler.Current)
				.ContinueWith ((Task t) => {
					if (t.IsFaulted)
						LogTaskFailure (t, "Build run failed", "See log file for details.");

					builderWindow.FlashWindow ();
				}, iis.CancellationToken, TaskContinuationOptions.PreferFairness, TaskScheduler.Current);
			};

			var form = (Form) builderWindow;
			form.Show ();
			builderWindow.SetUIMode (OfflineBuilderUIMode.Detecting);

			Task.Factory.StartNew (() => {
				Step ("Waiting for detection...");
				WaitForDetection (iis, tm);
			}, iis.CancellationToken, TaskCreationOptions.PreferFairness, TaskScheduler.Current)
			.ContinueWith ((Task t) => {
				if (t.IsFaulted) {
					LogTaskFailure (t, "Detection failed", "See log file for details.");
				} else
					DetectionComplete (iis);
			}, iis.CancellationToken, TaskContinuationOptions.PreferFairness, TaskScheduler.Current)
			.ContinueWith ((Task t) => {
				if (t.IsFaulted)
					LogTaskFailure (t, "Detection failed", "See log file for details.");
			}, iis.CancellationToken, TaskContinuationOptions.PreferFairness, TaskScheduler.Current);

			Application.Run (form);
			ShutDown ();
			return 0;
		}

		void LogTaskFailure (Task t, string title, string message, params object[] args)
		{
			if (t.Exception != null)
				Log.Exception (message, t.Exception, args);
			else
				Log.Error (message, args);

			builderWindow.SetUIMode (OfflineBuilderUIMode.Done);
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
		
		void Download (string name, string url, List <string> downloaded, string targetFileName = null)
		{
			Log.Debug ("Downloading {0}", name);
			watch.Restart ();
			string file = Utilities.DownloadUrl (
				url, 
				DoDownload,
				timeoutMilliseconds: 60 * 1000,
				targetFileName: targetFileName
			);
			downloaded.Add (file);
		}

		void DoRun (string targetDir, TasksManager tm)
		{
			watch = new Stopwatch ();
			var downloaded = new List <string> ();
			builderWindow.SetUIMode (OfflineBuilderUIMode.Downloading);
			string offlineStore = Path.Combine (targetDir, Constants.DefaultOfflineStorePath);
			Directory.CreateDirectory (offlineStore);

			if (!String.IsNullOrEmpty (Utilities.ForcedManifestUrl)) {
				string manifestFileName = Path.GetFileName (Utilities.ForcedManifestUrl);
				// The downloaded file is copied over InstallationManifest.xml, overwriting it, and
				// the original is removed. A failure to delete is ignored because the copy is what
				// the later steps read.
				if (String.Compare (manifestFileName, "InstallationManifest.xml", StringComparison.OrdinalIgnoreCase) != 0) {
					// The file downloaded isn't named correctly - all code expects to see the
					// manifest file to be named "InstallationManifest.xml", so we need to rename it,
					// as the user has overriden the manifest URL.
					string overridenManifestPath = Path.Combine (Utilities.DownloadsDirectory, manifestFileName);
					if (File.Exists (overridenManifestPath)) {
						File.Copy (
							overridenManifestPath,
							Path.Combine (Utilities.DownloadsDirectory, "InstallationManifest.xml"),
							true
						);

						try {
							File.Delete (overridenManifestPath);
						} catch {}
					}
				}
			}
			
			foreach (OfflineBuilderComponent component in builderComponents) {
				// Components that are already Done are skipped, so a second Start does not
				// download them again. Components with no URL are skipped as well.
				if (component == null || component.Done || String.IsNullOrEmpty (component.Url))
					continue;
				builderWindow.DownloadStarting (component);
				Download (component.Name, component.Url, downloaded, component.TargetFileName);
				component.Done = true;
				builderWindow.DownloadDone (component);
			}
			
			string manifestPath = Path.Combine (Utilities.DownloadsDirectory, "InstallationManifest.xml");
			// This needs the downloaded InstallationManifest.xml with a RepositoryUrl element, or
			// the call throws, which fails the run.
			string gRepoFile = GetGoogleRepositoryFileName (manifestPath);
			const string gRepoFileFmt = "Copying Google repository manifest ({0})";
			string fileName, path, text;
			ISoftwareItem si;
			int prefixLength;

			Step (gRepoFileFmt, gRepoFile);
			File.Copy (Path.Combine (Utilities.DownloadsDirectory, gRepoFile), Path.Combine (offlineStore, gRepoFile));

			// Copy all downloaded files to installer directory
			Step ("Copying downloaded files to installer directory");
			foreach (string p in downloaded) {
				fileName = Path.GetFileName (p);
				// The 7-Zip archive is only needed here to build the SFX. It is remembered and
				// kept out of the payload so the installer does not ship it.
				if (String.Compare (fileName, sevenZipArchiveName, StringComparison.OrdinalIgnoreCase) == 0) {
					// We need this one to create the 7zip sfx archive + this way nothing
					// gets copied over when the installer is run
					sevenZipArchivePath = p;
					continue;
				}

				// The .NET installer goes in the payload root, next to the installer directory.
				// Every other download goes into the offline store.
				if (String.Compare (fileName, DOTNET_FX_INSTALLER_NAME, StringComparison.OrdinalIgnoreCase) == 0)
					path = Path.Combine (targetDir, fileName);
				else
					path = Path.Combine (offlineStore, fileName);

				File.Copy (p, path);
			}

			path = Path.Combine (offlineStore, Utilities.ManifestDownloadRelativeURL.Replace ('/', Path.DirectorySeparatorChar));
			Directory.CreateDirectory (Path.GetDirectoryName (path));

			const string manifestFmt = "Creating manifests in {0}";
			Step (manifestFmt, path);
			File.Copy (manifestPath, path);
			RewriteManifestUrls (path);

			manifestPath = Path.Combine (Utilities.DownloadsDirectory, "InstallationSizes.xml");
			path = Path.Combine (Path.GetDirectoryName (path), "InstallationSizes.xml");
			if (File.Exists (manifestPath))
				File.Copy (manifestPath, path);
			else {
				text = Utilities.GetEmbeddedInstallationSizes (forceFromResource: true).SafeTrim ();
				if (!String.IsNullOrEmpty (text))
					File.WriteAllText (path, text);
			}
			
			manifestPath = Path.Combine (Utilities.DownloadsDirectory, "addons_list-2.xml");
			path = Path.Combine (offlineStore, "addons_list-2.xml");
			File.Copy (manifestPath, path);
			
			// The list is reused for the manifest files that items downloaded without installing.
			// Only the .xml entries are copied below.
			downloaded.Clear ();
			foreach (var kvp in InstallationState.Instance.SoftwareItems) {
				si = kvp.Value;
				if (!si.SupportsDownloads || si.NoInstallDownloadedPaths == null || si.NoInstallDownloadedPaths.Count == 0)
					continue;
				downloaded.AddRange (si.NoInstallDownloadedPaths);
			}

			// The + 1 skips the directory separator after DownloadsDirectory, so for "C:\dl"
			// (length 5) the prefix length is 6.
			prefixLength = Utilities.DownloadsDirectory.Length + 1;
			foreach (string p in downloaded.Where (p => !String.IsNullOrEmpty (p) && p.EndsWith (".xml", StringComparison.OrdinalIgnoreCase))) {
				fileName = Path.GetFileName (p);
				// These manifests were already copied or rewritten above, and copying them again
				// would make File.Copy throw on an existing target.
				if (String.Compare (fileName, "InstallationManifest.xml", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare (fileName, "InstallationSizes.xml", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare (fileName, "addons_list-2.xml", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare (fileName, gRepoFile, StringComparison.OrdinalIgnoreCase) == 0)
					continue;

				// The part of the path after DownloadsDirectory and its separator, such as
				// "sub\x.xml", is kept so the manifest keeps the same relative layout under the
				// offline store. This only holds when p lies under DownloadsDirectory.
				fileName = p.Substring (prefixLength);
				path = Path.Combine (offlineStore, fileName);
				text = Path.GetDirectoryName (path);
				if (!Directory.Exists (text))
					Directory.CreateDirectory (text);

				Log.Debug ("Copying manifest file from {0} to {1}", p, path);
				File.Copy (p, path);
			}
			
			builderWindow.SetUIMode (OfflineBuilderUIMode.Building);
			Step ("Copying installer assets");
			string copyTarget = Path.Combine (targetDir, INSTALLER_SUBDIR);
			// The work and installer directories are excluded so copying the directory of the
			// running executable does not pull in the payload being built inside it.
			CopyInstaller (copyTarget, offlineStore, new HashSet<string> (new [] { Path.GetFullPath (copyTarget), Path.GetFullPath (targetDir) }));
			if (BuildOfflineInstaller (targetDir))
				builderWindow.SetProgressMessage ("Offline installer created successfully.");
			else {
				builderWindow.SetProgressMessage ("Build failed. See the log file for details.");
				Utilities.OpenInstallationLog ();
			}
			
			builderWindow.SetUIMode (OfflineBuilderUIMode.Done);
		}

		void RewriteOfflineConfig (string offlineStore)
		{
			// The offline store's parent directory holds the installer subdirectory that
			// CopyInstaller just filled, so the config sits next to the copied executable.
			string configFile = Path.Combine (offlineStore, "..", INSTALLER_SUBDIR, OFFLINE_CONFIG_NAME);
			Step ("Creating offline installer configuration file in {0}", configFile);
			SaveOfflineAppConfig (AppConfigResourceName, configFile);
		}

		static void SaveOfflineAppConfig (string resourceName, string outputFile)
		{
			string directory = Path.GetDirectoryName (outputFile);
			if (!Directory.Exists (directory))
				Directory.CreateDirectory (directory);

			XmlDocument doc = new XmlDocument ();
			doc.Load (typeof (OfflineInstallerCreator).Assembly.GetManifestResourceStream (resourceName));
			XmlNode appSection;
			XmlNode appsSettings = doc.SelectSingleNode ("/configuration");
			if (appsSettings == null)
				throw new InvalidOperationException (String.Format ("Cannot find configuration node in the {0} resource file", resourceName));

			appSection = appsSettings.SelectSingleNode ("./appSettings");
			if (appSection == null) {
				appSection = doc.CreateElement ("appSettings");
				appsSettings.AppendChild (appSection);
			}
			
			// An existing OfflineMode entry is reused and its value forced to "true", so the key
			// never appears twice.
			XmlNode addOfflineMode = appSection.SelectSingleNode (String.Format ("./add[@key='{0}']", AppSettingsOfflineModeKey));

			if (addOfflineMode == null) {
				addOfflineMode = doc.CreateElement ("add");
				appSection.AppendChild (addOfflineMode);

				XmlAttribute keyAttr = doc.CreateAttribute ("key");
				keyAttr.Value = AppSettingsOfflineModeKey;
				addOfflineMode.Attributes.Append (keyAttr);
			}
			if (addOfflineMode.Attributes ["value"] == null) {
				XmlAttribute valueAttr = doc.CreateAttribute ("value");
				valueAttr.Value = "true";
				addOfflineMode.Attributes.Append (valueAttr);
			} else {
				addOfflineMode.Attributes ["value"].Value = "true";
			}

			using (var writer = XmlWriter.Create (outputFile, GetNiceXmlWriterSettings ())) {
				doc.Save (writer);
			}
		}

		static string GetGoogleRepositoryFileName (string manifestPath)
		{
			XmlDocument doc = new XmlDocument ();
			// With no resolver, loading the manifest does not fetch external DTDs or entities.
			doc.XmlResolver = null;
			doc.Load (manifestPath);
			
			XmlNode node = doc.SelectSingleNode ("//RepositoryUrl");
			string url = node.InnerText.Trim ();
			if (String.IsNullOrEmpty (url))
				throw new InvalidOperationException ("No Google repository URL found in the manifest");
			return Path.GetFileName (new Uri (url).LocalPath);
		}

		static void RewriteManifestUrls (string manifestFilePath)
		{
			XmlDocument doc = new XmlDocument ();
			doc.XmlResolver = null;
			doc.Load (manifestFilePath);

			XmlNodeList nodes = doc.SelectNodes ("//Url | //RepositoryUrl");
			Uri uri;
			foreach (XmlNode node in nodes) {
				uri = new Uri (node.InnerText.Trim ());
				node.InnerText = "file://ROOT/" + Path.GetFileName (uri.LocalPath);
			}

			using (var writer = XmlWriter.Create (manifestFilePath, GetNiceXmlWriterSettings ()))
				doc.Save (writer);
		}

		static XmlWriterSettings GetNiceXmlWriterSettings()
		{
			var settings = new XmlWriterSettings();
			settings.Encoding = Encoding.UTF8;
			settings.Indent = true;
			settings.IndentChars = "\t";
			settings.CloseOutput = true;

			return settings;
		}
		
		void DoDownload (long totalBytes, Stream responseStream, Stream outputStream, object state)
		{
			if (totalBytes < 0)
				totalBytes = 0;
			
			byte [] buffer = new byte [16 * 1024];
			int nread, bufferLength = buffer.Length;
			int num = 0;
			// stepSize is 1% of the file, and progress is reported at most once a second after
			// that much has been read. When totalBytes is 0 the step size is 0, so every tick
			// reports.
			long stepSize = totalBytes / 100;
			long stepProgress = 0, bytesDownloadedInSecond = 0, downloaded = 0;
			long diff;
			ulong bytesPerSecond;
			int step = 0;
			decimal speed;
			string speedUnit;
			// When either stream is null, the loop runs once, reports full progress and returns
			// without reading.
			bool quitting = responseStream == null || outputStream == null;
			bool first = true;

			Utilities.FormatAmount ((ulong) totalBytes, out speed, out speedUnit);
			while (true) {
				if (!quitting) {
					nread = responseStream.Read (buffer, 0, bufferLength);
					if (nread <= 0) {
						break;
					}
				
					stepProgress += nread;
					downloaded += nread;
					// totalSoFar builds up across all downloads and feeds the overall percentage
					// against totalSize.
					totalSoFar += (ulong) nread;
					outputStream.Write (buffer, 0, nread);
				} else
					downloaded = totalBytes;
				
				// The first pass always reports. After that it reports only once at least a second
				// has passed since watch was last restarted. watch is shared through Download,
				// which restarts it for each file.
				if (!first && watch.ElapsedMilliseconds < 1000)
					continue;

				if (first)
					first = false;
				diff = downloaded - bytesDownloadedInSecond;
				bytesDownloadedInSecond = downloaded;
				bytesPerSecond = diff > 0 ? totalSize / (ulong) diff : 0;
				if (quitting || stepProgress >= stepSize) {
					double currentPercentage = Utilities.CalculatePercent ((double) downloaded, (double) totalBytes);
					double overallPercentage = Utilities.CalculatePercent ((double) totalSoFar, (double) totalSize);
					step++;
					Utilities.FormatSpeed ((ulong) diff, ref speed, ref speedUnit);
					builderWindow.SetDownloadProgress (downloaded, totalBytes, currentPercentage, overallPercentage, speed, speedUnit, TimeSpan.FromSeconds (bytesPerSecond));
					stepProgress = 0;
				}

				watch.Restart ();
				if (quitting)
					return;				
			}
		}
		
		void WaitForDetection (InstallationState iis, TasksManager tm)
		{
			Step ("Waiting for manifests to finish downloading");
			var initialTask = tm.InitialTask;
			if (initialTask != null && !initialTask.IsCompleted)
				tm.WaitForTask (initialTask, "Initial");
		}
		
		void DetectionComplete (InstallationState iis)
		{
			builderComponents = new List <OfflineBuilderComponent> ();
			Step ("Determining download size");
			totalSize = 0;
			ulong size = Utilities.GetDownloadSize (DOTNET_FX_INSTALLER_URL);
			builderComponents.Add (
				new OfflineBuilderComponent {
					Name = String.Format (".NET {0} FX", DOTNET_FX_VERSION),
					Url = DOTNET_FX_INSTALLER_URL,
					Size = size,
					TargetFileName = DOTNET_FX_INSTALLER_NAME,
				}
			);

			size = Utilities.GetDownloadSize (sevenZipURL);
			builderComponents.Add (
				new OfflineBuilderComponent {
					Name = String.Format ("7zip archiver"),
					Url = sevenZipURL,
					Size = size,
					TargetFileName = sevenZipArchiveName,
				}
			);

			ISoftwareItem si;
			bool moreThanOneUrl;

			foreach (var kvp in InstallationState.Instance.SoftwareItems) {
				si = kvp.Value;
				if (!si.SupportsDownloads)
					continue;
				// When an item has several URLs, each component name gets the last URL segment so
				// the entries can be told apart.
				moreThanOneUrl = si.AllDownloadURLs.Count > 1;
				foreach (string url in si.AllDownloadURLs) {
					size = Utilities.GetDownloadSize (url);
					// Only product packages are added to totalSize. The .NET and 7-Zip downloads
					// are left out, so the overall percentage can go above 100 once their bytes
					// are counted in totalSoFar.
					totalSize += size;
					builderComponents.Add (
						new OfflineBuilderComponent {
							Name = moreThanOneUrl ? String.Format ("{0} ({1})", si.Name, url.Substring (url.LastIndexOf ('/') + 1)) : si.Name,
							Url = url,
							Size = size
						}
					);
				}
			}
			
			builderWindow.Components = builderComponents;
			decimal sizeDisplay;
			string sizeUnit;

			Utilities.FormatAmount (totalSize, out sizeDisplay, out sizeUnit);
			Step ("Total size: {0:F2} {1}", sizeDisplay, sizeUnit);
			
			builderWindow.BackendReady (totalSize);
		}

		void CopyInstaller (string destinationPath, string offlineStore, HashSet <string> ignoreDirectories)
		{
			string sourcePath = Path.GetDirectoryName (Assembly.GetEntryAssembly ().Location);

			// Copy all files, then remove *.pdb, *.xml & *.mdb.
			Utilities.MoveDirectory (
				sourcePath,
				destinationPath,
				preserveOriginals: false,
				overwriteTarget: true,
				quietErrors: false,
				ignoreDirectories: ignoreDirectories
			);
			foreach (string file in Directory.EnumerateFiles (destinationPath)) {
				// Debug symbols and XML docs are removed, but vshost files are skipped here and
				// stay in the payload.
				if (!extensionsToRemove.Contains (Path.GetExtension (file)) || file.EndsWith (".vshost.exe") || file.EndsWith (".vshost.exe.manifest"))
					continue;
				File.Delete (file);
			}
			RewriteOfflineConfig (offlineStore);
		}

		string Get7ZipExePath ()
		{
			// The 7-Zip tools are unpacked fresh each time into their own temp folder. flatten
			// puts 7za.exe directly in the unpack directory.
			string workDir = Path.Combine (Path.GetTempPath (), "xoi", "7z");
			if (Directory.Exists (workDir))
				Utilities.DeleteDirectoryRecursively (workDir, quietErrors: false);
			string unpackDir = Utilities.Unzip (workDir, sevenZipArchivePath, null, flatten: true);
			return Path.Combine (unpackDir, "7za.exe");
		}

		bool BuildOfflineInstaller (string sourcePath)
		{
			string previousCurrentDir = Environment.CurrentDirectory;
			
			try {
				var assembly = Assembly.GetEntryAssembly ();
				string outputPath = builderWindow.OutputPath.SafeTrim ();
				// An empty output path falls back to the default. An output that is only a
				// directory falls back to the default file name.
				if (String.IsNullOrEmpty (outputPath))
					outputPath = builderWindow.DefaultOutputPath;
				string outputFileName = Path.GetFileName (outputPath);
				if (String.IsNullOrEmpty (outputFileName.SafeTrim ()))
					outputFileName = DEFAULT_OUTPUT_FILE_NAME;
				string outputFileNameNoExt = Path.GetFileNameWithoutExtension (outputFileName);
				outputPath = Path.GetDirectoryName (outputPath);
				
				Environment.CurrentDirectory = sourcePath;
				string offlineArchivePath = Path.Combine (outputPath, outputFileNameNoExt + ".7z");
				if (File.Exists (offlineArchivePath))
					File.Delete (offlineArchivePath);

				Step ("Creating 7zip archive, it will take a while");
				int ret;
				
				string result = Utilities.RunCommand (Get7ZipExePath (), out ret, 
						"a", "-y", "-t7z", "-m0=lzma2", "-mx=9", "-mfb=273", "-md=128m", "-ms=on", Path.Combine ("..", offlineArchivePath), ".");
				Log.Debug (result);

				string outputExePath = Path.Combine (outputPath, outputFileName);
				if (File.Exists (outputExePath))
					File.Delete (outputExePath);

				// The executable is the SFX stub, then the SFX config text, then the 7z archive,
				// in that order. The extractor expects the config and the archive to follow the
				// stub, so the order must not change.
				using (var inFile = File.Open (outputExePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) {
					using (var sfxModule = Utilities.GetManifestResourceStream (assembly, "7zsd_LZMA2.sfx"))		
						AppendToStream (inFile, sfxModule);
					using (Stream sfxConfig = Utilities.GetManifestResourceStream (assembly, "sfx-config.txt"))		
						AppendToStream (inFile, sfxConfig);
					using (Stream archive = File.OpenRead (offlineArchivePath))
						AppendToStream (inFile, archive);
					inFile.Flush ();
				}
				File.Delete (offlineArchivePath);				
			} catch (Exception ex) {
				Log.Exception ("Offline build failed with exception", ex);
				return false;
			} finally {
				// The process-wide current directory is always restored, even after a failed 7-Zip
				// run or a failed copy.
				Environment.CurrentDirectory = previousCurrentDir;
			}

			return true;
		}

		void AppendToStream (Stream target, Stream source)
		{
			// Data is always appended at the end of the target, and the source is read from its
			// start if it can seek.
			if (target.CanSeek)
				target.Seek (0, SeekOrigin.End);
			if (source.CanSeek)
				source.Seek (0, SeekOrigin.Begin);

			byte[] buffer = new byte [65535];
			int read;
			while ((read = source.Read (buffer, 0, buffer.Length)) > 0) {
				target.Write (buffer, 0, read);
			}
		}

		void Step (string format, params object[] args)
		{
			Log.Debug (format, args);
			builderWindow.SetProgressMessage (format, args);
		}
	}
}
