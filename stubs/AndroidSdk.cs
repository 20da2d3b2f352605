/*
 * Stand-in for Xamarin.AndroidTools (not served by any registry here): finds the Android SDK and
 * NDK folders from the preferred paths it stores and from the ANDROID_HOME / ANDROID_SDK_ROOT /
 * ANDROID_NDK_PATH variables, and keeps only folders that exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Xamarin.AndroidTools
{
	public static class AndroidSdk
	{
		static string SettingsFile => Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), "AndroidTools", "paths.txt");

		public static string [] AllAndroidSdkPaths => Existing (Read ("sdk"), Environment.GetEnvironmentVariable ("ANDROID_HOME"), Environment.GetEnvironmentVariable ("ANDROID_SDK_ROOT"));
		public static string [] AllAndroidNdkPaths => Existing (Read ("ndk"), Environment.GetEnvironmentVariable ("ANDROID_NDK_PATH"));
		public static string AndroidSdkPath => AllAndroidSdkPaths.FirstOrDefault ();

		public static void SetPreferredAndroidSdkPath (string path) => Write ("sdk", path);
		public static void SetPreferredAndroidNdkPath (string path) => Write ("ndk", path);

		static string [] Existing (params string [] paths)
		{
			return paths.Where (p => !String.IsNullOrEmpty (p) && Directory.Exists (p)).Select (Path.GetFullPath).Distinct ().ToArray ();
		}

		static Dictionary <string, string> Load ()
		{
			if (!File.Exists (SettingsFile))
				return new Dictionary <string, string> ();
			return File.ReadAllLines (SettingsFile).Select (l => l.Split (new [] { '=' }, 2)).Where (p => p.Length == 2).ToDictionary (p => p [0], p => p [1]);
		}

		static string Read (string kind)
		{
			Load ().TryGetValue (kind, out string path);
			return path;
		}

		static void Write (string kind, string path)
		{
			var settings = Load ();
			settings [kind] = path;
			Directory.CreateDirectory (Path.GetDirectoryName (SettingsFile));
			File.WriteAllLines (SettingsFile, settings.Select (kv => kv.Key + "=" + kv.Value));
		}
	}
}
