/*
 * Installs the Android native development kit into a configured directory outside the SDK and
 * decides whether an installed copy is current. The target directory comes from installer data at
 * construction; without one, install and detection do nothing. Init takes the release number and
 * tag from the NDK descriptor and derives the release string and numeric version used for
 * comparisons. DoInstall unpacks a zip, a tar.bz2 or a self-extracting executable and records the
 * resulting folder as the preferred NDK path. Detect searches known NDK folders and the target
 * directory, judging each by RELEASE.TXT or, failing that, source.properties.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

using Kajabity.Tools.Java;
using Mono.Unix;
using Mono.Unix.Native;
using Xamarin.Installer.Common;

using AndroidTools = Xamarin.AndroidTools;
using AS = Xamarin.Installer.AndroidSDK.Properties.Resources;

namespace Xamarin.Installer.AndroidSDK
{
    internal class AndroidComponentNDK : AndroidComponentBase
    {
        public string Version { get; private set; }
        public string VersionTag { get; private set; }

        /// <summary>
        /// Parses old release strings: the digits after an 'r' become ver, and any following
        /// letters, digits or underscores become tag, so "r10e" gives 10 and "e". The pattern is
        /// unanchored, so text after the release is ignored.
        /// </summary>
        static readonly Regex releaseRegex = new Regex ("r(?<ver>\\d+)(?<tag>\\w*)", RegexOptions.Compiled);

        /// <summary>
        /// Release string in RELEASE.TXT form, such as "r10e", set by Init for the exact-match
        /// check.
        /// </summary>
        string myRelease;
        /// <summary>
        /// Numeric part of Version, or 0 when Version is not an integer.
        /// </summary>
        long versionNumber;

        public string? TargetDir { get; private set; }

        public override string Name => String.Format (NDK_NAME_FORMAT, Version, VersionTag);
        bool HaveTargetDir => !String.IsNullOrEmpty (TargetDir);
        public override string OS => AndroidUtilities.GetPlatformOS ();

        internal AndroidComponentNDK (AndroidSDKInstaller installer)
            : base (installer)
        {
            // Missing or blank component data leaves TargetDir null, which turns Install,
            // DoInstall and Detect into no-ops.
            if (!installer.GetComponentData (GetType (), out string? targetDir))
                return;

            targetDir = targetDir.SafeTrim ();
            if (String.IsNullOrEmpty (targetDir))
                return;

            TargetDir = AndroidUtilities.ParseDirectoryWithSpecialFolderPlaceholders (targetDir);
        }

        internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
        {
            base.Init (descriptor, repositoryUrl);

            if (!(descriptor is AndroidNDKDescriptor desc))
                throw new InvalidOperationException ("Unexpected descriptor type");

            Version = desc.Release;
            VersionTag = desc.ReleaseTag;
            // Version "10" with tag "e" gives myRelease "r10e" and versionNumber 10.
            myRelease = String.Format ("r{0}{1}", Version, VersionTag);

            Description = String.Format ("Android NDK r{0}{1}", Version, VersionTag);
            if (!Int64.TryParse (Version, out versionNumber))
                versionNumber = 0;
        }

        /// <summary>
        /// Unpacks into TargetDir, not into the SDK root; androidSdkRoot is only handed to
        /// UpdateSourceProperties, which writes nothing for the NDK.
        /// </summary>
        internal override void Install (string archivePath, string? androidSdkRoot)
        {
            if (!HaveTargetDir)
                return;

            Logger.Info ("Installing Android NDK r{0}{1}", Version, VersionTag);
            bool haveFailure = false;
            Exception? exception = null;
            try {
                if (!DoInstall (archivePath, TargetDir)) {
                    Logger.Error ("Android NDK r{0}{1} failed to install.", Version, VersionTag);
                    haveFailure = true;
                } else {
                    UpdateSourceProperties (androidSdkRoot);
                }
            } catch (Exception ex) {
                Logger.Exception ("Failed to install Android NDK r{0}{1}. Exception was thrown.", ex, Version, VersionTag);
                haveFailure = true;
                exception = ex;
            }

            if (haveFailure)
                throw new InvalidOperationException (AS.ComponentInstallationFailed, exception);
        }

        void EnsureNDKTargetDirExists ()
        {
            if (HaveTargetDir && !Directory.Exists (TargetDir))
                Directory.CreateDirectory (TargetDir);
        }

        static void MakeFileExecutable (string binaryPath)
        {
            if (AndroidSDKContext.Instance.Platform == AndroidSDKPlatform.Windows || !File.Exists (binaryPath))
                return;

            SetFileAttributes (binaryPath, 0x1ED);
        }

        /// <summary>
        /// A value of -1 leaves the file untouched and 0 applies a fixed default mode; any other
        /// value is used as given, with the owner read bit added. A failing chmod throws with the
        /// system error text. Nothing is done on Windows.
        /// </summary>
        static void SetFileAttributes (string filePath, int attributes)
        {
            if (AndroidSDKContext.Instance.Platform == AndroidSDKPlatform.Windows || !File.Exists (filePath) || attributes == -1)
                return;

            var unixAttrs = (FilePermissions)attributes;
            if (attributes == 0) {
                unixAttrs = (FilePermissions)0x1A4;
            } else {
                if ((unixAttrs & FilePermissions.S_IRUSR) == 0)
                    unixAttrs |= FilePermissions.S_IRUSR; // owner read is a must
            }

            if (Syscall.chmod (filePath, unixAttrs) == -1)
                throw new InvalidOperationException ($"Failed to set file attributes for '{filePath}'. {Stdlib.strerror (Stdlib.GetLastError ())}");
        }

        /// <summary>
        /// Assumes the archive unpacks to a folder named android-ndk-r{Version}{VersionTag}, for
        /// example android-ndk-r10e.
        /// </summary>
        string BuildDestinationDirectory ()
        {
            if (!HaveTargetDir)
                throw new InvalidOperationException ("Internal error");

            return Path.Combine (TargetDir, String.Format ("android-ndk-r{0}{1}", Version, VersionTag));
        }

        void LogCommandOutput (string commandName, int exitCode, string? output)
        {
            Logger.Error ("Failed to unpack NDK archive ({0} exit code: {1}).", commandName, exitCode);
            if (!String.IsNullOrEmpty (output)) {
                Logger.Error ("{0} command output follows.", commandName);
                Logger.Error (output);
            }
        }

        /// <summary>
        /// Chooses the unpacker by extension. Zip archives go through the shared installer, and
        /// tar.bz2 archives are extracted by tar against TargetDir. The .exe and .bin files are
        /// self-extracting: they are made executable, then run with output directed to TargetDir.
        /// Any other extension throws, and every exception marks the operation failed before
        /// propagating.
        /// </summary>
        protected override bool DoInstall (string archivePath, string? targetBasePath, params string[] targetPaths)
        {
            if (!HaveTargetDir)
                return true; // Skip

            bool success;
            string? destDir = null;
            try {
                if (archivePath.EndsWith (".zip", StringComparison.OrdinalIgnoreCase)) {
                    success = AndroidUtilities.InstallArchive (out destDir, Name, archivePath, false, true, targetBasePath, targetPaths);
                } else if (archivePath.EndsWith (".tar.bz2", StringComparison.OrdinalIgnoreCase)) {
                    EnsureNDKTargetDirExists ();

                    int rv;
                    string output = CommonUtilities.RunCommand (TargetDir, "/usr/bin/tar", out rv, "-xjf", archivePath);
                    success = rv == 0;
                    if (!success) {
                        LogCommandOutput ("tar", rv, output);
                    } else {
                        destDir = BuildDestinationDirectory ();
                    }
                } else if (archivePath.EndsWith (".exe", StringComparison.OrdinalIgnoreCase) || archivePath.EndsWith (".bin", StringComparison.OrdinalIgnoreCase)) {
                    EnsureNDKTargetDirExists ();
                    MakeFileExecutable (archivePath);

                    int rv;
                    string output = CommonUtilities.RunCommand (archivePath, out rv, "x", "-y", $"-o{TargetDir}");
                    success = rv == 0;
                    if (!success) {
                        LogCommandOutput (Path.GetFileName (archivePath), rv, output);
                    } else {
                        destDir = BuildDestinationDirectory ();
                    }
                } else {
                    throw new InvalidOperationException ("Unknown NDK archive format.");
                }
            } catch (Exception) {
                Logger.SetOperationStatus (OperationStatus.Failed);
                throw;
            }

            // Only an existing destination folder is recorded: on Windows as the machine-wide
            // ANDROID_NDK_PATH, and on every platform as the preferred NDK path.
            if (!success) {
                Logger.SetOperationStatus (OperationStatus.Failed);
            } else if (!String.IsNullOrEmpty (destDir) && Directory.Exists (destDir)) {
                if (AndroidSDKContext.Instance.Platform == AndroidSDKPlatform.Windows)
                    Environment.SetEnvironmentVariable ("ANDROID_NDK_PATH", destDir, EnvironmentVariableTarget.Machine);
                AndroidTools.AndroidSdk.SetPreferredAndroidNdkPath (destDir);
            }

            return success;
        }

        /// <summary>
        /// Returns false without a target directory. When a current NDK is found, the result comes
        /// from SetNeedsUpdateForDetect(false); when none is found, the result is true.
        /// </summary>
        protected override bool Detect (string? androidSdkRoot)
        {
            if (!HaveTargetDir)
                return false;

            string defaultNdkPath = TargetDir;
            string expectedNdk = Path.Combine (defaultNdkPath, $"android-ndk-r{Version}{VersionTag}");

            // check installed NDKs, even outside our prefix
            var ndkPaths = new System.Collections.Generic.List<string> ();
            if (AndroidTools.AndroidSdk.AllAndroidNdkPaths != null && AndroidTools.AndroidSdk.AllAndroidNdkPaths.Length > 0)
                ndkPaths.AddRange (AndroidTools.AndroidSdk.AllAndroidNdkPaths);

            // The expected folder under TargetDir is always checked, even when the SDK tools do
            // not list it.
            if (!ndkPaths.Contains (expectedNdk))
                ndkPaths.Add (expectedNdk);

            // The archive size is refreshed before any early return; a failed size request leaves
            // it at 0.
            if (!String.IsNullOrEmpty (ArchiveUrl)) {
                ulong archiveSize = 0;
                try {
                    archiveSize = CommonUtilities.Helpers.GetUrlContentLength (new Uri (ArchiveUrl));
                } catch (Exception ex) {
                    Logger.Warning ("Failed to determine size of the Android NDK component, 0 will be used instead. {0}", ex.Message);
                }
                ArchiveSize = archiveSize;
            }

            foreach (string ndkPath in ndkPaths) {
                if (String.IsNullOrWhiteSpace (ndkPath) || !Directory.Exists (ndkPath) || !IsSameOrNewer (ndkPath))
                    continue;
                Present = true;
                Logger.Debug ("NDK found in '{0}', no update necessary", ndkPath);
                return SetNeedsUpdateForDetect (false);
            }

            bool ret = true;

            // A missing TargetDir leaves nothing to scan, and the component is not marked present.
            if (!Directory.Exists (defaultNdkPath))
                return ret;

            // Present is set as soon as TargetDir exists, even if none of its android-ndk-*
            // folders is current, in which case true is returned.
            Present = true;
            foreach (string ndk in Directory.EnumerateDirectories (defaultNdkPath, "android-ndk-*", SearchOption.TopDirectoryOnly)) {
                if (IsSameOrNewer (ndk)) {
                    ret = SetNeedsUpdateForDetect (false);
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// RELEASE.TXT takes precedence over source.properties, and a folder with neither counts as
        /// not current.
        /// </summary>
        bool IsSameOrNewer (string path)
        {
            if (String.IsNullOrEmpty (path))
                return false;

            // Android NDK r11 no longer has a RELEASE.TXT file use source.properties instead
            var versionMetadataFile = Path.Combine (path, "RELEASE.TXT");
            if (File.Exists (versionMetadataFile)) {
                return CheckVersionBeforeRelease11 (versionMetadataFile);
            }

            versionMetadataFile = Path.Combine (path, "source.properties");
            if (!File.Exists (versionMetadataFile)) {
                return false;
            }

            return CheckVersionAfterRelease11 (versionMetadataFile);
        }

        /// <summary>
        /// Both the installed Pkg.Revision and the own Version are parsed as Android versions; any
        /// read or parse failure counts as not current.
        /// </summary>
        bool CheckVersionAfterRelease11 (string sourcePropertiesFile)
        {
            var props = AndroidUtilities.ReadAndroidProperties (sourcePropertiesFile);
            if (props.Count == 0)
                return false;

            if (!props.GetProperty ("Pkg.Revision", out string installedRev))
                return false;

            installedRev = installedRev?.Trim ();
            if (String.IsNullOrEmpty (installedRev))
                return false;

            Version installedRevVer = installedRev.TryParseAsAndroidVersion (alwaysTwoDigits: false);
            Version updateRevVer = Version.TryParseAsAndroidVersion (alwaysTwoDigits: false);
            if (installedRevVer == null || updateRevVer == null)
                return false;

            return installedRevVer >= updateRevVer;
        }

        /// <summary>
        /// An exact text match wins. Otherwise the numbers are compared, and the tags are compared
        /// ignoring case only when the numbers are equal and both tags are non-empty. Against
        /// myRelease "r10e": "r10f" passes, "r10c" fails, "r9d" fails on 9 &lt; 10, "r11" passes on
        /// 11 &gt; 10, and "r10" passes because its tag is empty.
        /// </summary>
        bool CheckVersionBeforeRelease11 (string releaseFile)
        {
            string installedRelease = File.ReadAllText (releaseFile);
            if (String.IsNullOrWhiteSpace (installedRelease))
                return false;

            installedRelease = installedRelease.Trim ();
            if (String.Compare (installedRelease, myRelease, StringComparison.Ordinal) == 0)
                return true; // Exact match

            Match m = releaseRegex.Match (installedRelease);
            if (!m.Success)
                return false;

            string ver = m.Groups ["ver"].Value;
            string tag = m.Groups ["tag"].Value;

            long ver_n;
            if (!Int64.TryParse (ver, out ver_n) || ver_n < versionNumber)
                return false;

            if (ver_n > versionNumber || String.IsNullOrEmpty (tag) || String.IsNullOrEmpty (VersionTag))
                return true; /* When version is embedded in the build name (360) */

            return String.Compare (tag, VersionTag, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        protected override void UpdateSourceProperties (string? targetBasePath)
        {
            // We don't need a source.properties for the NDK - it contains a RELEASE.TXT (1.x version) or source.properties (r11+) which we use
            // for detection (see Detect above).
        }
    }
}
