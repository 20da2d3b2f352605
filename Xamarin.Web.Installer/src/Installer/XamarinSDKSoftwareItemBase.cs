/*
 * Decides whether an SDK and its editor add-ins must be installed or updated, and prepares the
 * installer command line for it. NeedsUpdate presets NeedsInstall to true and runs Detect, which
 * reads the installed version from the registry, checks each present editor edition's add-in
 * folder and the build files, and records SdkMissing, VsAddinMissing and the MissingVsAddins set.
 * GetAdditionalInfo and AddVsAddinMissingNote turn those flags into user-facing titles and notes.
 * PrepareInstallation then maps the missing editions to installer features and hooks them into the
 * archive handler's process arguments. Detect must therefore run before the reporting and
 * preparation methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;
using InstallerResources = Xamarin.Web.Installer.Resources.Xamarin_Web_Installer_Installer_XamarinSDKSoftwareItemBase;

namespace Xamarin.Web.Installer.Installer
{
    public abstract class XamarinSDKSoftwareItemBase : BaseSoftwareItem
    {
        private const string CODE_POINT = "XamarinSDK";

        private HashSet<int> missingVsAddins;

        protected abstract string ExtensionName { get; }

        protected abstract string[] ExtensionFiles { get; }

        protected abstract string[] MSBuildFiles { get; }

        protected abstract string RegistryRootKeyName { get; }

        protected abstract string ExtensionVSRoot { get; }

        protected abstract string MSBuildProductRootDirName { get; }

        protected abstract string GetVSFeatureName(int vsEditionTag);

        /// <summary>
        /// Only NeedsInstall is read after Detect, not its return value. The early false returns
        /// inside Detect leave NeedsInstall at the true preset here, so a failed detection still
        /// asks for installation.
        /// </summary>
        public override bool NeedsUpdate()
        {
            Log.Info("Checking whether {0} SDK needs installation/updating", ExtensionName);
            NeedsInstall = true;
            Detect();
            if (NeedsInstall)
            {
                CheckIfVsIsRunning();
                Log.Info("{0} SDK {1} requires installation.", ExtensionName, Info.Version);
            }
            return NeedsInstall;
        }

        protected virtual string InstalledVersionRegistryKeyName
        {
            get { return "InstalledVersion"; }
        }

        protected virtual RegistryHive InstalledVersionRegistryHive
        {
            get { return RegistryHive.LocalMachine; }
        }

        /// <summary>
        /// Created on first access. Entries are editor edition tags or literal edition numbers.
        /// This class only adds to the set, so entries from an earlier Detect call are kept.
        /// </summary>
        protected HashSet<int> MissingVsAddins
        {
            get
            {
                if (missingVsAddins == null)
                    missingVsAddins = new HashSet<int>();
                return missingVsAddins;
            }
        }

        protected bool VsAddinMissing { get; set; }

        protected bool CorrectVisualStudioInstalled { get; set; }

        protected bool SdkMissing { get; set; }

        /// <summary>
        /// Adds the close-editor interaction only when a "devenv" process is found. The interaction
        /// later re-checks the process list itself.
        /// </summary>
        protected void CheckIfVsIsRunning()
        {
            if (Utilities.GetProcess("devenv", null) == null)
                return;

            var interaction = new KillVisualStudioInteraction
            {
                Proceed = false,
                InteractionId = 2,
                AttemptNumber = 1,
                Owner = this
            };
            AddUserInteraction(interaction);
        }

        /// <summary>
        /// True when at least one of the two supported editions is present; other editions do not
        /// count.
        /// </summary>
        protected void CheckVisualStudioPresent()
        {
            CorrectVisualStudioInstalled = false;
            if (VisualStudioDetector.VS2012.IsPresent || VisualStudioDetector.VS2013.IsPresent)
                CorrectVisualStudioInstalled = true;
        }

        protected void FlagAddInMissing(int version)
        {
            Log.Info("{0} add-in for VisualStudio {1} is missing", ExtensionName, version);
            MissingVsAddins.Add(version);
            VsAddinMissing = true;
        }

        /// <summary>
        /// Returns without flagging when the edition, its extensions folder or the trimmed name is
        /// empty. An empty version, a missing folder or any missing file flags the edition. For
        /// example, ExtensionsDir "C:\E", name "Foo" and version "1.0" look under "C:\E", a fixed
        /// folder, "Foo" and "1.0". The loop stops at the first missing file.
        /// </summary>
        protected void CheckAddInPresent(VisualStudioEdition vsEdition, string extensionName, string extensionVersion, IEnumerable<string> extensionFiles)
        {
            extensionName = (extensionName ?? string.Empty).Trim();
            if (vsEdition == null || string.IsNullOrEmpty(vsEdition.ExtensionsDir) || string.IsNullOrEmpty(extensionName))
                return;

            extensionVersion = (extensionVersion ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(extensionVersion))
            {
                string extensionDir = Path.Combine(vsEdition.ExtensionsDir, "Xamarin", extensionName, extensionVersion);
                if (Directory.Exists(extensionDir))
                {
                    bool allFilesPresent = true;
                    foreach (string file in extensionFiles)
                    {
                        if (!File.Exists(Path.Combine(extensionDir, file)))
                        {
                            allFilesPresent = false;
                            break;
                        }
                    }
                    if (allFilesPresent)
                        return;
                }
            }

            FlagAddInMissing(vsEdition.Tag);
        }

        /// <summary>
        /// When several issues were found, the generic titles overwrite the caller's titles through
        /// the ref parameters. The returned text is the builder's content unchanged.
        /// </summary>
        protected virtual string AdditionalInfoRenderDetail(StringBuilder sb, bool manyIssues, ref string linkTitle, ref string title)
        {
            if (manyIssues)
            {
                linkTitle = "Some issues detected";
                title = "Several issues with the current installation detected.";
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each issue fills linkTitle and title only if an earlier issue has not already set them.
        /// A second issue competing for either one sets manyIssues, which is the return value.
        /// After Detect flags an add-in it also sets SdkMissing, so missing add-ins together with a
        /// correct editor yield true.
        /// </summary>
        protected virtual bool GetAdditionalInfo(StringBuilder sb)
        {
            bool manyIssues = false;
            string linkTitle = null;
            string title = null;

            if (CorrectVisualStudioInstalled && VsAddinMissing)
            {
                // The plural wording depends on how many distinct editions are in the set. For
                // example, two entries give "VS Extensions Missing".
                bool plural = MissingVsAddins.Count > 1;
                linkTitle = string.Format("VS Extension{0} Missing", plural ? "s" : string.Empty);
                title = string.Format("{0} Visual Studio Extension{1} missing", ExtensionName, plural ? "s are" : " is");
                AddVsAddinMissingNote(sb, VisualStudioDetector.VS2012);
                AddVsAddinMissingNote(sb, VisualStudioDetector.VS2013);
            }

            if (!CorrectVisualStudioInstalled)
            {
                if (title == null)
                    title = InstallerResources.VS_NotInstalled_Title;
                else
                    manyIssues = true;

                sb.AppendLine(InstallerResources.VS_NotInstalled_Text);

                if (linkTitle == null)
                    linkTitle = InstallerResources.VS_NotInstalled_LinkTitle;
                else
                    manyIssues = true;
            }

            if (SdkMissing)
            {
                if (linkTitle == null)
                    linkTitle = "SDK missing";
                else
                    manyIssues = true;

                if (title == null)
                    title = ExtensionName + " SDK is missing";
                else
                    manyIssues = true;

                sb.AppendFormat("{0} SDK is not installed.", ExtensionName);
                sb.AppendLine();
            }

            return manyIssues;
        }

        /// <summary>
        /// Writes one line only for an edition that is present and whose tag is in MissingVsAddins.
        /// </summary>
        protected void AddVsAddinMissingNote(StringBuilder sb, VisualStudioEdition edition)
        {
            if (edition == null || !edition.IsPresent)
                return;

            if (MissingVsAddins.Contains(edition.Tag))
            {
                sb.AppendFormat("Visual Studio {0} has been detected but its {1} extension is missing.", edition.Version, ExtensionName);
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Each path first resets VsAddinMissing and recomputes CorrectVisualStudioInstalled. If
        /// the new version does not parse or no installed version is read, control falls through to
        /// the final block, which marks everything missing.
        /// </summary>
        protected virtual bool Detect()
        {
            CheckVisualStudioPresent();
            VsAddinMissing = false;

            string msbuildDir;
            string buildFile;
            string installedVersionString;
            Version newVersion = null;

            if (!Version.TryParse(Info.Version, out newVersion))
            {
                Log.Error("Failed to parse new {0} SDK version from '{1}'", ExtensionName, Info.Version);
            }
            else
            {
                Version installedVersion;
                if (!GetExtensionVersion(out installedVersionString, out installedVersion))
                {
                    IsInstalled = false;
                }
                else
                {
                    if (CorrectVisualStudioInstalled)
                    {
                        // Re-reads the version value from the local machine hive, whatever
                        // InstalledVersionRegistryHive returns. A failed read flags every present
                        // edition as missing without checking its files.
                        if (Utilities.GetRegistryKeyValue<string>(RegistryRootKeyName, InstalledVersionRegistryKeyName, out installedVersionString, RegistryHive.LocalMachine, true))
                        {
                            string extensionVersion = (string)Info.Version;
                            if (VisualStudioDetector.VS2012.IsPresent)
                                CheckAddInPresent(VisualStudioDetector.VS2012, ExtensionVSRoot, extensionVersion, ExtensionFiles);
                            if (VisualStudioDetector.VS2013.IsPresent)
                                CheckAddInPresent(VisualStudioDetector.VS2013, ExtensionVSRoot, extensionVersion, ExtensionFiles);
                        }
                        else
                        {
                            if (VisualStudioDetector.VS2012.IsPresent)
                                FlagAddInMissing(VisualStudioDetector.VS_2012_TAG);
                            if (VisualStudioDetector.VS2013.IsPresent)
                                FlagAddInMissing(VisualStudioDetector.VS_2013_TAG);
                        }
                    }

                    // The build files are checked only when no add-in is missing. Otherwise the
                    // SDK is treated as missing as well.
                    if (!VsAddinMissing)
                    {
                        // The 32-bit program files folder is tried first and the native one
                        // second. If neither holds the product folder, detection stops with false.
                        msbuildDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "MSBuild", "Xamarin", MSBuildProductRootDirName);
                        if (string.IsNullOrEmpty(msbuildDir) || !Directory.Exists(msbuildDir))
                        {
                            msbuildDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MSBuild", "Xamarin", MSBuildProductRootDirName);
                            if (string.IsNullOrEmpty(msbuildDir) || !Directory.Exists(msbuildDir))
                            {
                                Log.Info("{0} build files not found.", ExtensionName);
                                SdkMissing = true;
                                return false;
                            }
                        }

                        bool filesMissing = false;
                        // Every file is checked, not only the first, so each missing file is
                        // logged before the method returns false.
                        foreach (string file in MSBuildFiles)
                        {
                            buildFile = Path.Combine(msbuildDir, file);
                            if (!File.Exists(buildFile))
                            {
                                Log.Info("{0} build tools not found ('{1}' is missing)", ExtensionName, buildFile);
                                filesMissing = true;
                            }
                        }
                        if (filesMissing)
                        {
                            SdkMissing = true;
                            return false;
                        }

                        SdkMissing = false;
                    }
                    else
                    {
                        SdkMissing = true;
                    }

                    if (string.IsNullOrEmpty(installedVersionString))
                    {
                        IsInstalled = false;
                        NeedsInstall = true;
                    }
                    else
                    {
                        // installedVersion is normally already parsed by GetExtensionVersion, so
                        // it is parsed here only if it is still null.
                        if (installedVersion == null && !Version.TryParse(installedVersionString, out installedVersion))
                        {
                            Log.Error("Failed to parse previous {0} SDK version from '{1}'", ExtensionName, installedVersionString);
                            return false;
                        }
                        InstalledVersion = installedVersion;
                        IsInstalled = true;
                        // A newer package or any missing part forces installation. For example, a
                        // new version of 1.2.0 against an installed 1.1.5 gives true even when
                        // nothing is missing.
                        NeedsInstall = newVersion > installedVersion || SdkMissing || VsAddinMissing;
                    }
                    return NeedsInstall;
                }
            }

            // Reached when the new or the installed version is unusable. The SDK and every edition
            // number are flagged so that a full install is requested.
            NeedsInstall = true;
            SdkMissing = true;
            FlagAddInMissing(VisualStudioDetector.VS_2010_TAG);
            FlagAddInMissing(VisualStudioDetector.VS_2012_TAG);
            FlagAddInMissing(VisualStudioDetector.VS_2013_TAG);
            return false;
        }

        /// <summary>
        /// Returns false when the value is absent or empty, leaving version null. It also returns
        /// false when the value does not parse; extensionVersion still holds the raw text, and
        /// TryParse leaves version null.
        /// </summary>
        protected virtual bool GetExtensionVersion(out string extensionVersion, out Version version)
        {
            if (!Utilities.GetRegistryKeyValue<string>(RegistryRootKeyName, InstalledVersionRegistryKeyName, out extensionVersion, InstalledVersionRegistryHive, true) || string.IsNullOrEmpty(extensionVersion))
            {
                version = null;
                return false;
            }

            if (!Version.TryParse(extensionVersion, out version))
                return false;

            return true;
        }

        /// <summary>
        /// Adds the add-in feature and a shell feature for each supported edition whose tag is in
        /// the missing set. Call this after Detect.
        /// </summary>
        protected void PrepareInstallation(List<string> features)
        {
            if (VsAddinMissing)
            {
                if (MissingVsAddins.Contains(VisualStudioDetector.VS2012.Tag))
                {
                    features.Add(GetVSFeatureName(VisualStudioDetector.VS2012.Tag));
                    features.Add("Shell_VS2012");
                }
                if (MissingVsAddins.Contains(VisualStudioDetector.VS2013.Tag))
                {
                    features.Add(GetVSFeatureName(VisualStudioDetector.VS2013.Tag));
                    features.Add("Shell_VS2013");
                }
            }

            // Assigning the handler replaces any earlier one. The closure keeps a reference to the
            // features list, so items added to it before the handler runs are included. For
            // example, ["A", " ", " B "] appends " ADDLOCAL=A,B" to the arguments.
            Utilities.ArchiveHandler.ProcessCommandArguments = (ProcessStartInfo pi, string file, bool needsPrivileges) =>
            {
                if (features != null && features.Count > 0)
                {
                    var featureList = new StringBuilder();
                    foreach (string feature in features)
                    {
                        if (string.IsNullOrEmpty(feature))
                            continue;
                        string trimmed = feature.Trim();
                        if (string.IsNullOrEmpty(trimmed))
                            continue;
                        if (featureList.Length > 0)
                            featureList.Append(',');
                        featureList.Append(trimmed);
                    }

                    // Blank or whitespace-only entries are skipped, so a list holding only such
                    // entries leaves the arguments unchanged.
                    if (featureList.Length > 0)
                    {
                        pi.Arguments = pi.Arguments + " ADDLOCAL=" + featureList.ToString();
                        pi.UseShellExecute = false;
                    }
                }
            };
        }

        protected XamarinSDKSoftwareItemBase()
        {
        }

        /// <summary>
        /// Reports as completed when the installer runs from the editor or no "devenv" process
        /// remains, letting the installation continue.
        /// </summary>
        internal class KillVisualStudioInteraction : IUserInteractionState
        {
            public event EventHandler BusyStart;

            public event EventHandler BusyStop;

            public bool Proceed { get; set; }

            public int InteractionId { get; internal set; }

            public int AttemptNumber { get; internal set; }

            public bool AbortInstallation { get; set; }

            public ISoftwareItem Owner { get; internal set; }

            /// <summary>
            /// Each call that still finds the editor running increments AttemptNumber.
            /// </summary>
            public bool IsCompleted()
            {
                if (Utilities.RunningFromVS())
                    return true;

                if (Utilities.GetProcess("devenv", null) == null)
                    return true;

                AttemptNumber++;
                return false;
            }

            /// <summary>
            /// Computed through IsCompleted, so every visibility check also counts an attempt while
            /// the editor is open.
            /// </summary>
            public bool IsVisible()
            {
                return !IsCompleted();
            }

            public void BeginBusy()
            {
            }

            public void EndBusy()
            {
            }
        }
    }
}
