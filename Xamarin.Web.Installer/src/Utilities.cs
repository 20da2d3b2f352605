/*
 * The installer's shared services: the platform configuration (UtilitiesConfiguration), folders and
 * identities, downloads, the manifest and sizes (from the server, from --manifest or from the
 * embedded copy), registry access, archives and processes, formatting, and the loggers. The
 * download server comes from the "ServerBaseUrl" app setting or the INSTALLER_SERVER_URL variable,
 * falling back to Constants.XamarinInstallerDownloadsBaseUrl.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

using Ionic.Zip;
using Microsoft.Win32;
using Xamarin.Analytics;
using Xamarin.Analytics.MixPanel;
using Xamarin.Installer.AndroidSDK;
using Xamarin.Installer.Common;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Web.Installer
{
	/// <summary>
	/// All state is static: the three fields below are each filled on first use and then kept for
	/// the life of the process, and the platform-dependent members forward to Config.
	/// </summary>
	public static class Utilities
	{
		/// <summary>
		/// Reached only through Config, which creates a WindowsUtilitiesConfiguration on first
		/// access; the folders, resource names and registered handlers come from it.
		/// </summary>
		static UtilitiesConfiguration config;
		static string installationId;
		static string machineId;

		/// <summary>
		/// When true, GetInstallerManifest reads the embedded manifest and makes no request;
		/// ForcedManifestUrl is consulted only when this is false.
		/// </summary>
		public static bool ForceManifestFromResources { get; set; }
		public static string ForcedManifestUrl { get; set; }
		public static string XamarinBaseRegistryKey => @"SOFTWARE\Xamarin";
		public static string UserAgent => "XamarinInstaller/" + GetInstallerVersionString ();
		/// <summary>
		/// Compares the assembly's configuration attribute to "Debug" exactly; when the attribute
		/// is absent the comparison is against null, giving false.
		/// </summary>
		public static bool IsDebugBuild => Assembly.GetExecutingAssembly ().GetCustomAttribute <AssemblyConfigurationAttribute> ()?.Configuration == "Debug";

		static UtilitiesConfiguration Config => config ?? (config = new WindowsUtilitiesConfiguration ());

		/// <summary>
		/// Adds TLS 1.2 with |= so protocols already enabled stay on, then creates the downloads
		/// folder and sets the fallback log path; reading DownloadsDirectory here also creates
		/// Config.
		/// </summary>
		public static void Init ()
		{
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			Directory.CreateDirectory (DownloadsDirectory);
			BaseLogger.FallbackLogFilePath = Path.Combine (BaseTempDirectory, "internal_logs", "fallback.log");
		}

		public static string ServerBaseUrl {
			get {
				string url = GetSetting ("INSTALLER_SERVER_URL", "ServerBaseUrl", Constants.XamarinInstallerDownloadsBaseUrl);
				// The result always ends in one slash so relative paths can be appended, as in
				// ServerBaseUrl + "log": a base ending in /x becomes /x/, and one already ending
				// in a slash is kept.
				return url.EndsWith ("/", StringComparison.Ordinal) ? url : url + "/";
			}
		}

		/// <summary>
		/// The environment variable when set, else the app setting, else the fallback.
		/// </summary>
		public static string GetSetting (string variable, string appSetting, string fallback)
		{
			// An empty variable counts as unset, and so does an empty app setting; with
			// INSTALLER_SERVER_URL set to "" and no ServerBaseUrl entry, the fallback is returned.
			string value = Environment.GetEnvironmentVariable (variable);
			if (String.IsNullOrEmpty (value))
				value = ConfigurationManager.AppSettings [appSetting];
			return String.IsNullOrEmpty (value) ? fallback : value;
		}

		public static OperatingSystemInfo OSInformation => Config.OSInformation;
		public static InstallationArchiveHandler ArchiveHandler => Config.ArchiveHandler;
		public static IImageResourceProvider ImageResourceProvider => Config.GetImageResourceProvider ();
		public static string LocalBasePath => Config.LocalBasePath;
		public static string FirstRunContentLocation => Config.FirstRunContentLocation;
		public static string ManifestDownloadRelativeURL => Config.ManifestDownloadRelativeURL;
		public static string BaseTempDirectory => Path.Combine (Config.TemporaryDirectory, Config.BaseTempSubdirectory);
		/// <summary>
		/// Temp folder, then Config's subfolder, then downloads; DownloadUrl and
		/// GetInstallerManifest write their files under it.
		/// </summary>
		public static string DownloadsDirectory => Path.Combine (BaseTempDirectory, "downloads");
		/// <summary>
		/// Its folder, Config.LogFilesPath, also holds the id file that ReadOrCreateId keeps.
		/// </summary>
		public static string LogFilePath => Path.Combine (Config.LogFilesPath, "installer.log");
		public static string UserName => Environment.UserName;
		public static string HomeDirectory => GetHomeDirectory ();
		public static string ActualHomeDirectory => Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
		public static string UserApplicationDataPath => Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData);
		/// <summary>
		/// The temp path's root is used only when the variable is absent, because ?? does not catch
		/// an empty value.
		/// </summary>
		public static string SystemDrive => Environment.GetEnvironmentVariable ("SystemDrive") ?? Path.GetPathRoot (Path.GetTempPath ());

		public static string GetHomeDirectory ()
		{
			return Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
		}

		/// <summary>
		/// A random id kept in the user's data folder, so one installation keeps one id.
		/// </summary>
		public static string InstallationId => installationId ?? (installationId = ReadOrCreateId ("installation-id"));
		/// <summary>
		/// SHA-1 of the machine name, a slash and the user name as 40 lowercase hex digits, so the
		/// same user on the same machine gets the same id without anything stored; Analytics.Init
		/// receives it.
		/// </summary>
		public static string MachineId => machineId ?? (machineId = Hash (Environment.MachineName + "/" + UserName));

		/// <summary>
		/// Reads the trimmed id from the file named name in Config.LogFilesPath, or else writes a
		/// new GUID as 32 hex digits without dashes. On an IOException a fresh GUID is returned
		/// unsaved, so the next run gets another id.
		/// </summary>
		static string ReadOrCreateId (string name)
		{
			string path = Path.Combine (Config.LogFilesPath, name);
			try {
				if (File.Exists (path))
					return File.ReadAllText (path).Trim ();
				Directory.CreateDirectory (Path.GetDirectoryName (path));
				string id = Guid.NewGuid ().ToString ("N");
				File.WriteAllText (path, id);
				return id;
			} catch (IOException) {
				return Guid.NewGuid ().ToString ("N");
			}
		}

		/// <summary>
		/// Same scheme as Token.Parse: UTF-8 bytes, SHA-1, then BitConverter's dashed hex with the
		/// dashes removed and lowercased.
		/// </summary>
		static string Hash (string text)
		{
			using (var sha = SHA1.Create ())
				return BitConverter.ToString (sha.ComputeHash (Encoding.UTF8.GetBytes (text))).Replace ("-", String.Empty).ToLowerInvariant ();
		}

		public static string GetInstallerVersionString ()
		{
			// The entry assembly can be null when the process was not started from a managed
			// executable, hence the fallback to this assembly; the version string also forms
			// UserAgent.
			return (Assembly.GetEntryAssembly () ?? Assembly.GetExecutingAssembly ()).GetName ().Version.ToString ();
		}

		public static void RegisterPlatformSpecificSoftwareItemHandlers (Dictionary <string, Type> handlers)
		{
			Config.RegisterSoftwareItemHandlers (handlers);
		}

		/// <summary>
		/// The return value is always true; the answer is in isValid, which is true only for an
		/// existing file of at least one byte.
		/// </summary>
		public static bool ValidateFile (string path, out bool isValid)
		{
			isValid = File.Exists (path) && new FileInfo (path).Length > 0;
			return true;
		}

		public static bool IsSpecialFile (string filePath) => Config.IsSpecialFile (filePath);
		public static void CopySpecialFile (string source, string target) => Config.CopySpecialFile (source, target);

		#region Loggers and status
		/// <summary>
		/// The log folder is created first because FileLogger is handed LogFilePath; the remote
		/// endpoint relies on the trailing slash of ServerBaseUrl, and analytics is keyed by
		/// MachineId.
		/// </summary>
		public static void CreateAndRegisterLoggers (AnalyticsEnable analytics)
		{
			Directory.CreateDirectory (Path.GetDirectoryName (LogFilePath));
			Log.RegisterLogger (new FileLogger (LogFilePath));
			Log.RegisterLogger (new RemoteLogger (ServerBaseUrl + "log", analytics));
			Analytics.Init (MixPanelConstants.Token, MachineId, analytics);
		}

		/// <summary>
		/// Status and cause travel in the context as StatusLoggerData at Info level, for loggers
		/// that pick logger data out of it; taskManagerException, null by default, becomes the
		/// context's exception.
		/// </summary>
		public static void LogStatus (InstallationStatus status, InstallationFailureCause cause = InstallationFailureCause.None, bool keepInstallInfo = false, Exception taskManagerException = null)
		{
			var context = new LoggerErrorContext { Level = LogErrorLevel.Info, Exception = taskManagerException };
			context.Add (new StatusLoggerData (status, cause));
			Log.Info (String.Format ("Installation status: {0} ({1})", status, cause), context);
		}

		public static void OpenInstallationLog ()
		{
			OpenUrlInDefaultBrowser (LogFilePath);
		}
		#endregion

		#region Network and downloads
		/// <summary>
		/// Any HTTP answer counts as reachable: a WebException carrying a Response means the server
		/// replied, even with an error status, and that response is closed before returning true.
		/// Only failures without a response, such as no connection or the 10-second timeout, give
		/// false.
		/// </summary>
		public static bool IsWebReachable ()
		{
			try {
				var request = (HttpWebRequest) WebRequest.Create (ServerBaseUrl);
				request.Method = "HEAD";
				request.Timeout = 10000;
				using (request.GetResponse ())
					return true;
			} catch (WebException ex) when (ex.Response != null) {
				ex.Response.Close ();
				return true;
			} catch (WebException) {
				return false;
			}
		}

		/// <summary>
		/// The manifest and sizes come from the server, or in offline mode from the offline store.
		/// </summary>
		static string ManifestBaseUrl => InstallationState.Instance.OfflineMode ? new Uri (InstallationState.Instance.OfflineStorePath + Path.DirectorySeparatorChar).AbsoluteUri : ServerBaseUrl;

		/// <summary>
		/// The offline installer's manifest names its packed files file://ROOT/name (see
		/// OfflineInstallerCreator.RewriteManifestUrls); they lie by name in the offline store.
		/// </summary>
		static WebRequest CreateRequest (string url)
		{
			if (url.StartsWith ("file://ROOT/", StringComparison.OrdinalIgnoreCase))
				url = new Uri (Path.Combine (InstallationState.Instance.OfflineStorePath, Uri.UnescapeDataString (Path.GetFileName (new Uri (url).AbsolutePath)))).AbsoluteUri;
			WebRequest request = WebRequest.Create (url);
			if (request is HttpWebRequest http)
				http.UserAgent = UserAgent;
			return request;
		}

		/// <summary>
		/// HEAD is sent only over HTTP, and a file request reports the file's length. A failure,
		/// logged as a warning, and an unknown length (ContentLength -1) both give 0, so callers
		/// cannot tell them apart.
		/// </summary>
		public static ulong GetDownloadSize (string url)
		{
			try {
				WebRequest request = CreateRequest (url);
				if (request is HttpWebRequest)
					request.Method = "HEAD";
				using (var response = request.GetResponse ())
					return response.ContentLength > 0 ? (ulong) response.ContentLength : 0;
			} catch (Exception ex) {
				Log.Warning ("Failed to get the size of {0}: {1}", url, ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// Fetches url and hands the response and output streams to copy. The output is
		/// outputStream when given (null is returned); otherwise the file destFileName (or the
		/// URL's file name) under DownloadsDirectory, whose path is returned. downloadToMemory
		/// buffers the whole body before the file is written.
		/// </summary>
		public static string DownloadUrl (string url, Action <long, Stream, Stream, object> copy, bool downloadToMemory, object userState = null, int timeout = 100000, Stream outputStream = null, string destFileName = null)
		{
			WebRequest request = CreateRequest (url);
			// Timeout is in milliseconds; the default of 100000 is 100 seconds.
			request.Timeout = timeout;
			using (var response = request.GetResponse ())
			using (Stream responseStream = response.GetResponseStream ()) {
				// outputStream stays the caller's: it is neither disposed nor rewound here, which
				// is why DownloadString resets its Position.
				if (outputStream != null) {
					copy (response.ContentLength, responseStream, outputStream, userState);
					return null;
				}

				// Example: a URL ending in /a/tool.zip with no destFileName saves as tool.zip in
				// DownloadsDirectory; destFileName may hold subfolders, hence the CreateDirectory
				// on the path's parent below.
				if (String.IsNullOrEmpty (destFileName))
					destFileName = Path.GetFileName (request.RequestUri.LocalPath);
				string path = Path.Combine (DownloadsDirectory, destFileName);
				Directory.CreateDirectory (Path.GetDirectoryName (path));
				// With downloadToMemory the file is written only after copy returns, so a failed
				// copy leaves no partial file, at the cost of holding the whole body in memory;
				// otherwise File.Create overwrites any existing file at once. The length passed to
				// copy is -1 when the server sends none.
				using (Stream target = downloadToMemory ? (Stream) new MemoryStream () : File.Create (path)) {
					copy (response.ContentLength, responseStream, target, userState);
					if (target is MemoryStream ms)
						File.WriteAllBytes (path, ms.ToArray ());
				}
				return path;
			}
		}

		/// <summary>
		/// Buffers the whole body and decodes it as UTF-8; request and HTTP errors reach the caller
		/// as exceptions, which GetInstallationSizes catches and GetInstallerManifest does not.
		/// </summary>
		static string DownloadString (string url)
		{
			using (var ms = new MemoryStream ()) {
				DownloadUrl (url, (length, response, output, state) => response.CopyTo (output), false, outputStream: ms);
				ms.Position = 0;
				using (var reader = new StreamReader (ms, Encoding.UTF8))
					return reader.ReadToEnd ();
			}
		}

		public static string FormatWebExceptionReason (WebException wex)
		{
			// Example: an HTTP 404 gives "404 (Not Found)" with the server's description; without
			// an HTTP response the result is the WebExceptionStatus name, such as Timeout, and a
			// null argument gives null.
			if (wex?.Response is HttpWebResponse resp)
				return String.Format ("{0} ({1})", (int) resp.StatusCode, resp.StatusDescription);
			return wex?.Status.ToString ();
		}

		public static string GetShortServerName (string url)
		{
			// Only the host of an absolute URL is kept; anything that does not parse as absolute
			// comes back unchanged.
			return Uri.TryCreate (url, UriKind.Absolute, out Uri uri) ? uri.Host : url;
		}
		#endregion

		#region Manifest, sizes and licenses
		/// <summary>
		/// The manifest's XML: from --manifest when given, else from the server or the offline
		/// store; the embedded copy when ForceManifestFromResources is set. The text is also saved
		/// to DownloadsDirectory.
		/// </summary>
		public static string GetInstallerManifest ()
		{
			// Order of precedence: ForceManifestFromResources, then ForcedManifestUrl, then the
			// manifest base plus the relative URL. Download failures propagate, and each call
			// overwrites the saved InstallationManifest.xml.
			string xml = ForceManifestFromResources ? ReadEmbeddedText (Config.ManifestResourceName)
				: DownloadString (String.IsNullOrEmpty (ForcedManifestUrl) ? ManifestBaseUrl + ManifestDownloadRelativeURL : ForcedManifestUrl);
			Directory.CreateDirectory (DownloadsDirectory);
			File.WriteAllText (Path.Combine (DownloadsDirectory, "InstallationManifest.xml"), xml);
			return xml;
		}

		public static void FallBackToEmbeddedManifest (InstallationState iis)
		{
			// When no resource assembly holds the manifest, the state is left untouched.
			string xml = ReadEmbeddedText (Config.ManifestResourceName);
			if (!String.IsNullOrEmpty (xml))
				iis.SetInstallationPath (xml, false);
		}

		public static InstallationSizes GetInstallationSizes ()
		{
			string xml;
			try {
				// Only a WebException falls back to the embedded copy; the result is null when
				// neither source gives text, which GetDrivesWithoutEnoughSpace treats as zero
				// bytes needed.
				xml = DownloadString (ManifestBaseUrl + Config.SizesDownloadRelativeURL);
			} catch (WebException ex) {
				Log.Warning ("Installation sizes not downloaded ({0}); using the embedded copy", ex.Message);
				xml = GetEmbeddedInstallationSizes (localOnly: true, fallback: false);
			}
			if (String.IsNullOrEmpty (xml))
				return null;
			var sizes = new InstallationSizes ();
			sizes.FillFromXML (xml);
			return sizes;
		}

		public static string GetEmbeddedInstallationSizes (bool localOnly, bool fallback)
		{
			return ReadEmbeddedText (Config.SizesResourceName);
		}

		public static string GetLicenseFromResources (string genericName, bool plainText)
		{
			// The resource name is the item's generic name followed by
			// Config.LicenseResourceSuffix.
			return ReadEmbeddedText (genericName + Config.LicenseResourceSuffix);
		}

		public static Stream GetManifestResourceStream (Assembly assembly, string name)
		{
			// Matches the exact name or any name ending in a dot plus it, so "Foo.xml" finds
			// "My.Namespace.Foo.xml"; when several match, the first in the assembly's list wins,
			// and when none match the result is null.
			string full = assembly.GetManifestResourceNames ().FirstOrDefault (n => n == name || n.EndsWith ("." + name, StringComparison.Ordinal));
			return full == null ? null : assembly.GetManifestResourceStream (full);
		}

		static string ReadEmbeddedText (string name)
		{
			// Assemblies are searched in Config's order with null entries skipped, and the first
			// one holding the resource supplies the text.
			foreach (Assembly asm in Config.ResourceAssemblies.Where (a => a != null)) {
				using (Stream s = GetManifestResourceStream (asm, name)) {
					if (s != null)
						using (var reader = new StreamReader (s))
							return reader.ReadToEnd ();
				}
			}
			return null;
		}

		/// <summary>
		/// Trimmed, non-empty entries of a comma-separated text; null for empty text.
		/// </summary>
		public static IList <string> ReadCommaSeparatedList (string text, bool readOnly)
		{
			// Example: " a, ,b ," gives [a, b]. Null or whitespace-only text gives null, while
			// text made only of commas gives an empty list.
			if (String.IsNullOrWhiteSpace (text))
				return null;
			List <string> list = text.Split (',').Select (s => s.Trim ()).Where (s => s.Length > 0).ToList ();
			return readOnly ? (IList <string>) new ReadOnlyCollection <string> (list) : list;
		}

		public static string ParseDirectoryWithSpecialFolderPlaceholders (string path) => AndroidUtilities.ParseDirectoryWithSpecialFolderPlaceholders (path);
		#endregion

		#region Registry
		/// <summary>
		/// RegistryView.Default follows the process, so a 32-bit process sees the 32-bit view of
		/// the hive.
		/// </summary>
		static RegistryKey OpenBase (RegistryHive hive) => RegistryKey.OpenBaseKey (hive, RegistryView.Default);

		public static RegistryKey GetRegistryKey (string subKeyPath, RegistryHive hive, bool writable)
		{
			return OpenBase (hive).OpenSubKey (subKeyPath, writable);
		}

		public static string GetRegistryKeyValue (string subKeyPath, string keyName, bool check64Node)
		{
			// Reads under HKEY_LOCAL_MACHINE through the generic overload; null when the key or
			// the value is missing.
			return GetRegistryKeyValue (subKeyPath, keyName, out string value) ? value : null;
		}

		public static string GetDefaultRegistryKeyValue (string subKeyPath, bool check64Node)
		{
			return GetRegistryKeyValue (subKeyPath, String.Empty, check64Node);
		}

		/// <summary>
		/// Returns false, with value left at default(T), when the key or the value is missing. A
		/// present value goes through Convert.ChangeType, so a DWORD can be read as int or as
		/// string, and a value that cannot be converted throws.
		/// </summary>
		public static bool GetRegistryKeyValue <T> (string subKeyPath, string keyName, out T value, RegistryHive hive = RegistryHive.LocalMachine, bool logValueNotFound = false)
		{
			value = default (T);
			using (RegistryKey key = GetRegistryKey (subKeyPath, hive, false)) {
				object raw = key?.GetValue (keyName);
				if (raw == null) {
					if (logValueNotFound)
						Log.Debug ("Registry value {0}\\{1} not found", subKeyPath, keyName);
					return false;
				}
				value = (T) Convert.ChangeType (raw, typeof (T));
				return true;
			}
		}

		/// <summary>
		/// Per-user values live under HKEY_CURRENT_USER of the user running the installer.
		/// </summary>
		public static bool GetRegistryKeyValue <T> (string userName, string subKeyPath, string keyName, out T value, bool logValueNotFound)
		{
			return GetRegistryKeyValue (subKeyPath, keyName, out value, RegistryHive.CurrentUser, logValueNotFound);
		}

		public static void SetRegistryKeyValue (string userName, string subKeyPath, string keyName, object value, RegistryValueKind kind)
		{
			// CreateSubKey opens the key, or creates it together with any missing parents, under
			// the current user's hive.
			using (RegistryKey key = OpenBase (RegistryHive.CurrentUser).CreateSubKey (subKeyPath))
				key.SetValue (keyName, value, kind);
		}
		#endregion

		#region Files, archives and processes
		public static bool DeleteDirectoryRecursively (string path, bool quietErrors = true) => CommonUtilities.DeleteDirectoryRecursively (path, quietErrors);
		public static string GetShortPath (string path) => CommonUtilities.GetShortPath (path);

		public static string RunCommand (string command, out int exitCode, params string [] args) => CommonUtilities.RunCommand (command, out exitCode, args);

		public static void SetFileSystemEntryOwner (string path, string userName)
		{
			// Entries are created by the installing user, who already owns them.
		}

		/// <summary>
		/// Unpacks into a new folder under baseDirectory and returns it; deleteArchive removes the
		/// archive afterwards.
		/// </summary>
		public static string Unzip (string baseDirectory, string archivePath, string fileOwnerName = null, bool deleteArchive = false)
		{
			// Each call unpacks into a new folder named after the archive plus a dash and the
			// first 8 hex digits of a new GUID, so repeated unpacks of one archive land in
			// separate folders; inside, existing files are overwritten.
			string target = Path.Combine (baseDirectory, Path.GetFileNameWithoutExtension (archivePath) + "-" + Guid.NewGuid ().ToString ("N").Substring (0, 8));
			Directory.CreateDirectory (target);
			using (var zip = ZipFile.Read (archivePath))
				zip.ExtractAll (target, ExtractExistingFileAction.OverwriteSilently);
			if (!String.IsNullOrEmpty (fileOwnerName))
				SetFileSystemEntryOwner (target, fileOwnerName);
			// An exception from ExtractAll skips this, so the archive stays when unpacking fails.
			if (deleteArchive)
				File.Delete (archivePath);
			return target;
		}

		public static void MoveDirectory (string source, string destination, bool overwrite, bool recursive, bool deleteSource, HashSet <string> ignoreDirectories) => CommonUtilities.MoveDirectory (source, destination, overwrite, recursive, deleteSource, ignoreDirectories);

		public static bool InstallMSI (string file, bool needsPrivileges, Action <ProcessStartInfo, string, bool> processCommandArguments)
		{
			// /qn runs without any UI and /norestart stops msiexec from rebooting; the runas verb
			// asks Windows for elevation and needs UseShellExecute to be true.
			var psi = new ProcessStartInfo ("msiexec", String.Format ("/i \"{0}\" /qn /norestart", file)) { UseShellExecute = needsPrivileges };
			if (needsPrivileges)
				psi.Verb = "runas";
			// The callback may change the prepared start info before the process starts; only exit
			// code 0 counts as success.
			processCommandArguments?.Invoke (psi, file, needsPrivileges);
			using (Process p = Process.Start (psi)) {
				p.WaitForExit ();
				return p.ExitCode == 0;
			}
		}

		public static Process GetProcess (string name, string path = null)
		{
			// With no path this is the first process of that name; with a path, the first whose
			// main module file matches it, ignoring case. A process whose module cannot be read
			// compares as null and never matches a path.
			return Process.GetProcessesByName (name).FirstOrDefault (p => path == null || String.Equals (SafeMainModule (p), path, StringComparison.OrdinalIgnoreCase));
		}

		static string SafeMainModule (Process p)
		{
			try {
				return p.MainModule?.FileName;
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// True when Visual Studio started the installer, that is, its parent process is devenv.
		/// </summary>
		public static bool RunningFromVS ()
		{
			// Any failure, such as the parent having exited so that its id no longer resolves,
			// gives false.
			try {
				using (Process parent = Process.GetProcessById (ParentProcessId ()))
					return String.Equals (parent.ProcessName, "devenv", StringComparison.OrdinalIgnoreCase);
			} catch (Exception) {
				return false;
			}
		}

		static int ParentProcessId ()
		{
			// Off Windows the parent's id follows "pid (name) state" in /proc/self/stat.
			if (Environment.OSVersion.Platform == PlatformID.Unix) {
				string stat = File.ReadAllText ("/proc/self/stat");
				// LastIndexOf(')') gets past a name holding spaces or parentheses: "123 (my app) S
				// 45 ..." leaves "S 45 ...", whose second field, 45, is the parent's id.
				return Int32.Parse (stat.Substring (stat.LastIndexOf (')') + 2).Split (' ') [1]);
			}
			// On Windows, information class 0 fills the struct below, and its
			// InheritedFromUniqueProcessId field holds the parent's id.
			var info = new ProcessBasicInformation ();
			using (Process current = Process.GetCurrentProcess ())
				NtQueryInformationProcess (current.Handle, 0, ref info, Marshal.SizeOf (info), out int length);
			return info.InheritedFromUniqueProcessId.ToInt32 ();
		}

		/// <summary>
		/// Six IntPtr fields in sequential order, so Marshal.SizeOf gives 24 bytes in a 32-bit
		/// process and 48 in a 64-bit one.
		/// </summary>
		[StructLayout (LayoutKind.Sequential)]
		struct ProcessBasicInformation
		{
			public IntPtr ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
		}

		[DllImport ("ntdll.dll")]
		static extern int NtQueryInformationProcess (IntPtr process, int informationClass, ref ProcessBasicInformation information, int length, out int returnLength);

		public static void OpenUrlInDefaultBrowser (string url)
		{
			try {
				// Shell execution opens the target with its associated program, which is how
				// OpenInstallationLog can pass a file path; failures are logged, not thrown.
				Process.Start (new ProcessStartInfo (url) { UseShellExecute = true });
			} catch (Exception ex) {
				Log.Warning ("Failed to open {0}: {1}", url, ex.Message);
			}
		}

		public static void RestartSystem (int delaySeconds)
		{
			// /r restarts and /t sets the delay in seconds; the shutdown process is started but
			// not waited for.
			Process.Start ("shutdown", String.Format ("/r /t {0}", delaySeconds));
		}

		public static string GetDriveForPath (string path)
		{
			// Relative paths are resolved against the current directory first; for example,
			// C:\temp\x gives C:\, and null or empty input gives null.
			return String.IsNullOrEmpty (path) ? null : Path.GetPathRoot (Path.GetFullPath (path));
		}

		/// <summary>
		/// Null when the downloads drive has room for the total the sizes file gives, else that
		/// drive.
		/// </summary>
		public static List <string> GetDrivesWithoutEnoughSpace ()
		{
			// Only the downloads drive is checked, and its free space must strictly exceed the
			// need: 10 GB free against 10 GB needed still reports the drive. With no sizes the
			// need is 0, so only a full drive is reported.
			string drive = GetDriveForPath (DownloadsDirectory);
			long needed = InstallationState.Instance.InstallationSizes?.TotalDiskSize ?? 0;
			return new DriveInfo (drive).AvailableFreeSpace > needed ? null : new List <string> { drive };
		}
		#endregion

		#region Formatting
		public static double CalculatePercent (double part, double total)
		{
			// Example: 256 of 1024 gives 25. A zero or negative total gives 0 instead of dividing,
			// and a part above the total gives more than 100.
			return total <= 0 ? 0 : part * 100.0 / total;
		}

		public static void FormatAmount (ulong bytes, out decimal amount, out string units)
		{
			string [] names = { "B", "KB", "MB", "GB", "TB" };
			amount = bytes;
			int i = 0;
			// Divides by 1024 while the amount is at least 1024 and a larger unit remains: 1536
			// gives 1.5 KB, 5368709120 gives 5 GB, and 1024 TB or more stays in TB. The amount is
			// not rounded.
			while (amount >= 1024 && i < names.Length - 1) {
				amount /= 1024;
				i++;
			}
			units = names [i];
		}

		public static void FormatSpeed (ulong bytesPerSecond, out decimal speed, out string units)
		{
			FormatAmount (bytesPerSecond, out speed, out units);
			// Same scaling with "/s" appended; for example, 2097152 gives 2 MB/s.
			units += "/s";
		}
		#endregion
	}
}
