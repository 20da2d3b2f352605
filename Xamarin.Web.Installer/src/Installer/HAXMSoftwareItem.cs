/*
 * Decides whether the HAXM hypervisor driver needs installing or updating, and installs it from a
 * downloaded archive. NeedsUpdate finds any installed version in the Windows Installer product
 * registry, checks through WMI that the CPU and OS offer VT-x and NX, and records the host RAM
 * size. CustomArchiveInstallation then unpacks the archive into a temporary folder and runs the
 * bundled batch script twice: first as a suitability check, then as the real install. The RAM
 * recorded by NeedsUpdate sets how much memory HAXM is told to use, so NeedsUpdate must run before
 * the install.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Management;

using Xamarin.Installer.Common;

using Microsoft.Win32;
using Newtonsoft.Json.Linq;

using System.Diagnostics;

namespace Xamarin.Web.Installer.Installer {
	public class HAXMSoftwareItem : BaseSoftwareItem
	{
		/// <summary>
		/// Used both as the floor for the RAM handed to HAXM and as the fallback when the host size
		/// is unknown.
		/// </summary>
		const ulong       DefaultRAMSize              = 2UL * 1024UL * 1024UL * 1024UL; // 2GB

		/// <summary>
		/// Written only by NeedsUpdate, after the CPU checks pass. It stays 0 if those checks fail
		/// or WMI reports nothing, and InstallHAXM then falls back to DefaultRAMSize.
		/// </summary>
		ulong             host_ram_size               = 0;

		// Constants used for the install script
		const string HAXMInstallScriptName = "silent_install.bat";
		const string HAXMDocsURL = "https://software.intel.com/en-us/android/articles/installation-instructions-for-intel-hardware-accelerated-execution-manager-windows";
		const string HAXMDisplayName = "Hardware Accelerated Execution Manager";

		static readonly RegistryKey WindowsInstallerHiveKey = Registry.LocalMachine;

		// For detecting the INSTALLED VERSION
		const string WindowsInstallerProductsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
		const RegistryHive WindowsInstallerHive = RegistryHive.LocalMachine;

		public override string ShortServerName { get { return "Xamarin"; } }
		protected override string IconBaseName { get { return "haxm"; } }

		/// <summary>
		/// Mask applied to the hex-parsed ProcessorId when WMI lacks VirtualizationFirmwareEnabled;
		/// VT is reported only when every bit of the mask is set.
		/// </summary>
		const ulong VMX_BIT = 0xF00000000UL;

		public override bool NeedsUpdate ()
		{
			// Returning early because of an unsuitable CPU leaves NeedsInstall false, so no
			// install is attempted on such machines.
			NeedsInstall = false; // Assume HAXM is installed and/or uptodate

			IsInstalled = false;

			Log.Info ("Checking whether HAXM needs to be installed/updated");

			Version installedVersion;

			// Detect returns false with a null version both when HAXM is absent and when its
			// version cannot be read, so both cases lead to an install below.
			IsInstalled = Detect (out installedVersion);
			if (IsInstalled && installedVersion != null) {
				Log.Info ("Detected HAXM v{0}", installedVersion);
				InstalledVersion = installedVersion;
			}

			bool validCPU, vtSupported, nxSupported;

			if (!Supports_VTX_NX (out validCPU, out vtSupported, out nxSupported)) {
				if (!validCPU) {
					Log.Error ("HAXM requires Intel CPU");
				}
				if (!vtSupported) {
					Log.Error ("VT-X (virtualization) CPU feature required by HAXM is disabled or unavailable.");
				}
				if (!nxSupported) {
					Log.Error ("NX (DEP or data execution prevention) CPU feature required by HAXM is disabled.");
				}
					
				Log.Info ("It might be necessary to turn the VT-X (virtualization) and NX (data execution prevention) features on in your machine's BIOS");
				Log.Info ("If you are running Windows inside a virtual machine, please make sure recursive virtualization is enabled.");
				Log.Info ("If you have the Microsoft Hyper-V hypervisor enabled, please turn it off as it prevents HAXM from being installed.");

				LogMoreInfo ();

				return false;
			}

			// Read here so that InstallHAXM, which runs later, can size HAXM's memory.
			host_ram_size = GetRAMSize ();

			Version updateVersion;
			if (!Version.TryParse (Info.Version, out updateVersion)) {
				Log.Error ("Failed to parse HAXM update version from {0}, will use version 0.0.0.0 instead", Info.Version);
				updateVersion = new Version (0, 0, 0, 0);
			}

			// For example, installed 6.0.1 against update 6.0.3 gives true; installed 6.0.3
			// against 6.0.1 gives false.
			return NeedsInstall = installedVersion == null || (installedVersion != null && installedVersion < updateVersion);
		}

		protected override bool CustomArchiveInstallation(String file, bool needsAdminRights) {
			// Picks random hex-named folders under the temp path until one does not exist yet, so
			// a leftover folder is never reused.
			Random rand = new Random ();
			string tmpdir;
			do {
				tmpdir = Path.Combine (Path.GetTempPath (), String.Format ("x-haxm-{0:x}", rand.Next ()));
			} while (Directory.Exists (tmpdir));

			Directory.CreateDirectory (tmpdir);

			try {
				// Any exception from unzipping or installing propagates to the caller, so true is
				// returned only after a successful install; the folder is deleted either way.
				InstallHAXM (Utilities.Unzip (tmpdir, file, null, true));
			} finally {
				CommonUtilities.DeleteDirectoryRecursively (tmpdir, false);
			}

			return true;
		}

		// Install HAXM from previously-unpacked archive's files
		void InstallHAXM (String filesdir)
		{
			String setupPath = Path.Combine (filesdir, HAXMInstallScriptName);

			if (!File.Exists (setupPath)) {
				Log.Error ("HAXM silent install script '{0}' doesn't exist", setupPath);
				throw new InvalidOperationException ("HAXM installation script not found");
			}

			if (!IsInstallScriptValid (setupPath))
				throw new InvalidOperationException ("HAXM silent installation script is invalid");

			// Uses half the host RAM when the host has more than 2GB, otherwise 2GB, then converts
			// to MB. For example, 8GB gives 4096MB, so a custom size is used; 3GB gives 1536MB and
			// 0 or 2GB give 2048MB, neither above 2048, so HAXM keeps its default.
			ulong ram_size_in_mbytes  = (host_ram_size > 0 && host_ram_size > DefaultRAMSize ? host_ram_size / 2UL : DefaultRAMSize) / 1024/1024;
			bool custom_ram_size      = ram_size_in_mbytes > 2048;

			int exitCode;
			// The "-c" pass only checks the system; a non-zero exit aborts before anything is
			// installed.
			string stdout = RunInstallScript (filesdir, setupPath, out exitCode, "-c");
			if (exitCode != 0) {
				Log.Error ("HAXM system suitability check failed with error code {0}", exitCode);
				if (!String.IsNullOrEmpty (stdout)) {
					Log.Error ("HAXM silent install script output follows");
					Log.Error (stdout);
				}
				throw new InvalidOperationException ("HAXM system check failed");
			} else {
				if (!String.IsNullOrEmpty (stdout)) {
					Log.Debug ("HAXM check output: ");
					Log.Debug (stdout);
				}
			}

			// Places HAXM's own log beside the installer log, for example install.log becomes
			// install-haxm.txt in the same folder.
			String haxm_log_path = Path.Combine (Path.GetDirectoryName (Utilities.LogFilePath), Path.GetFileNameWithoutExtension (Utilities.LogFilePath) + "-haxm.txt");
			Log.Info ("Invoking HAXM silent installation script");
			if (custom_ram_size)
				Log.Info ("Configuring HAXM to use {0}MB of RAM when running (HAXM default is {1}MB)", ram_size_in_mbytes, 2048);
			else
				Log.Info ("Using default HAXM RAM size ({0}MB)", 2048);
			Log.Info ("HAXM installation log file (created by HAXM installer, it may NOT exist): {0}", haxm_log_path);

			List<String> args = new List<string> ();

			// "-m" is passed only when the size differs from HAXM's 2048MB default.
			if (custom_ram_size) {
				args.Add ("-m");
				args.Add (ram_size_in_mbytes.ToString ());
			}

			args.Add ("-log");
			args.Add (haxm_log_path);

			stdout = RunInstallScript (filesdir, setupPath, out exitCode, args.ToArray ());
			if (!String.IsNullOrEmpty (stdout)) {
				Log.Debug ("HAXM install output: ");
				Log.Debug (stdout);
			}
			if (exitCode != 0) {
				Log.Error ("HAXM silent installer failed with exit code {0}", exitCode);
				// The HAXM installer may not create this log, so it is dumped only if present.
				if (File.Exists (haxm_log_path)) {
					Log.Error ("HAXM installation log follows");
					Log.FileContents (LogErrorLevel.Error, haxm_log_path);
				}
				throw new InvalidOperationException ("HAXM system check failed");
			}
		}

		void LogMoreInfo ()
		{
			Log.Info ("Please refer to the HAXM documentation for more information: {0}", HAXMDocsURL);
		}

		bool IsInstallScriptValid(string scriptPath) {
			return true;
		}

		/// <summary>
		/// Returns true only when an installed product is found and its DisplayVersion parses;
		/// installedVersion is non-null only in that case.
		/// </summary>
		bool Detect (out Version installedVersion)
		{
			installedVersion = null;

			RegistryKey property;
			if (!FindHAXMProduct (HAXMDisplayName, out property) || property == null) {
				Log.Info ("HAXM installation not detected");
				return false;
			}

			String instVersion = property.GetValue ("DisplayVersion") as String;
			// FindHAXMProduct hands over an open key, which is closed here once the version is
			// read.
			property.Close ();

			if (instVersion == null) {
				Log.Error ("Unable to detect version of the installed HAXM. No DisplayVersion registry key");
				return false;
			}

			if (!Version.TryParse (instVersion, out installedVersion)) {
				// Failing to parse installed version is not fatal by any means, we'll just update HAXM
				Log.Error ("Unable to parse HAXM version '{0}' as a valid version number", instVersion);
				return false;
			}

			return true;
		}

		ulong GetRAMSize ()
		{
			// Sums Capacity over every physical memory module WMI reports; 0 means the size is
			// unknown.
			var memory = QueryWMI ("win32_PhysicalMemory", null);
			if (memory.Count == 0) {
				Log.Warning ("WMI query for Win32_PhysicalMemory object failed. Unable to determine RAM size.");
				return 0;
			}

			ulong ram_size = 0;
			foreach (ManagementObject chip in memory) {
				if (chip == null)
					continue;
				ram_size += GetRAMChipCapacity (chip);
			}

			if (ram_size == 0) {
				Log.Warning ("No valid Win32_PhysicalMemory object found. Unable to determine RAM size.");
				return 0;
			}

			return ram_size;
		}

		ulong GetRAMChipCapacity (ManagementObject chip)
		{
			if (chip == null) {
				Log.Warning ("WMI doesn't report real RAM size");
				return 0;
			}

			ulong capacity;
			// Capacity must come back as an unsigned 64-bit value for TryGetProperty to accept it;
			// any other type counts as missing and adds 0.
			if (!TryGetProperty (chip, "Capacity", out capacity)) {
				Log.Warning ("Win32_PhysicalMemory object doesn't have the 'Capacity' property. RAM size information might be inaccurate");
				return 0;
			}

			Log.Debug ("RAM chip found: {0} bytes", capacity);
			return capacity;
		}

		ManagementObjectCollection FindCPU ()
		{
			// Tries three filters in turn and returns the first non-empty result; the last query
			// is returned even when it is empty.
			var cpus = QueryWMI ("win32_processor", "ProcessorType=3"); // 3 = Central Processor
			if (cpus.Count > 0)
				return cpus;

			cpus = QueryWMI ("win32_processor", "Role='CPU'");
			if (cpus.Count > 0)
				return cpus;

			return QueryWMI ("win32_processor", "Manufacturer='GenuineIntel'");
		}

		/// <summary>
		/// The three out flags let NeedsUpdate log each missing requirement separately; the method
		/// returns true only when all three hold.
		/// </summary>
		bool Supports_VTX_NX (out bool validCPU, out bool vtSupported, out bool nxSupported)
		{
			Log.Debug ("Detecting CPU and its capabilities");

			validCPU = false;
			vtSupported = false;
			nxSupported = false;

			var cpus = FindCPU ();
			if (cpus.Count == 0) {
				Log.Error ("WMI reports no CPU (!)");
				return false;
			}

			ManagementObject cpu = null;
			// Uses the first processor whose StatusInfo is 3, the WMI value for enabled.
			foreach (ManagementObject n in cpus) {
				if (n == null)
					continue;

				var enabled = (System.UInt16)n ["StatusInfo"] == 3;
				if (enabled) {
					cpu = n;
					break;
				}
			}

			if (cpu == null) {
				Log.Error ("WMI reports no enabled CPU (!)");
				return false;
			}

			string vendor = cpu ["Manufacturer"] as String;
			validCPU = String.Compare (vendor, "GenuineIntel", StringComparison.OrdinalIgnoreCase) == 0;

			Log.Debug ("CPU Manufacturer: {0}", vendor);
			Log.Debug ("CPU Name: {0}", cpu ["Name"]);

			// varies between versions of Windows
			if (!TryGetProperty (cpu, "VirtualizationFirmwareEnabled", out vtSupported)) {
				string cpu_id;
				if (TryGetProperty (cpu, "ProcessorId", out cpu_id) && !String.IsNullOrEmpty (cpu_id)) {
					ulong cpu_id_val;
					if (ulong.TryParse (cpu_id, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out cpu_id_val)) {
						vtSupported = ((cpu_id_val & VMX_BIT) == VMX_BIT);
					}
				} else {
					vtSupported = false;
				}
			}

			var osInfo = QueryWMI ("win32_operatingsystem", null);
			if (osInfo.Count != 0) {
				// When several OS objects are returned, the last one's DEP flag wins.
				foreach (ManagementObject os in osInfo) {
					if (os == null)
						continue;
					nxSupported = (bool)os ["DataExecutionPrevention_Available"];
				}
			}

			return validCPU && vtSupported && nxSupported;
		}

		/// <summary>
		/// Returns the first product, in registry enumeration order, whose DisplayName contains
		/// namePart case-insensitively. The matching InstallProperties key is returned open and
		/// read-only, and the caller must close it.
		/// </summary>
		bool FindHAXMProduct (string namePart, out RegistryKey parentKey)
		{
			parentKey = null;

			using (RegistryKey uninstallPropsKey = WindowsInstallerHiveKey.OpenSubKey (WindowsInstallerProductsKey, false)) {
				if (uninstallPropsKey == null) {
					Log.Info ("Windows Installer products registry key '{0}' cannot be open", WindowsInstallerProductsKey);
					return false;
				}

				foreach (string prodKey in uninstallPropsKey.GetSubKeyNames ()) {
					var key = ((WindowsInstallerProductsKey + "\\") + prodKey) + "\\InstallProperties";

					string name;
					if (Utilities.GetRegistryKeyValue (key, "DisplayName", out name, WindowsInstallerHive, true) && !String.IsNullOrEmpty (name)) {
						if (name.IndexOf (namePart, StringComparison.OrdinalIgnoreCase) >= 0) {
							parentKey = WindowsInstallerHiveKey.OpenSubKey (key, writable: false);
							break;
						}
					}
				}
			}

			return parentKey != null;
		}

		/// <summary>
		/// Matches the property name case-insensitively and succeeds only when the value's runtime
		/// type is T; otherwise value is default and false is returned.
		/// </summary>
		static bool TryGetProperty<T> (ManagementObject mo, String name, out T value)
		{
			bool ret = false;
			value = default (T);
			foreach (PropertyData prop in mo.Properties) {
				if (prop == null)
					continue;
				if (String.Compare (name, prop.Name, StringComparison.OrdinalIgnoreCase) == 0) {
					if (prop.Value is T) {
						value = (T)prop.Value;
						ret = true;
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Builds a WQL statement such as "select * from win32_processor where Role='CPU'"; the
		/// where clause is appended verbatim when non-empty.
		/// </summary>
		static ManagementObjectCollection QueryWMI (String className, String where = null)
		{
			StringBuilder query = new StringBuilder ();

			query.AppendFormat ("select * from {0}", className);
			if (!String.IsNullOrEmpty (where)) {
				query.Append (" where ");
				query.Append (where);
			}

			using (var searcher = new ManagementObjectSearcher (query.ToString ()))
				return searcher.Get ();
		}

		/// <summary>
		/// Returns the script's captured output and sets exitCode; the callback only logs the final
		/// argument string before launch.
		/// </summary>
		String RunInstallScript (string workDir, string scriptPath, out int exitCode, params string[] args)
		{
			// The script takes CLI arguments, all of which are described in the documentation
			// 	https://software.intel.com/en-us/android/articles/installation-instructions-for-intel-hardware-accelerated-execution-manager-windows

			return CommonUtilities.RunCommand (
				workDir, scriptPath, out exitCode, false, si => {
					Log.Debug ("HAXM installer will be invoked with args: {0}", si.Arguments);
				}, args
			);
		}
	}
}
