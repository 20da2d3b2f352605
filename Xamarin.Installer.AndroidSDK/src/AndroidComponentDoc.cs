/*
 * Installs the Android documentation package into a fixed folder under the SDK root, checks
 * whether an installed copy is current, and writes its source.properties. Init copies the code
 * name and API level from the doc descriptor. Detect compares the API level, and then the
 * revision, with what the installed source.properties records. Install unpacks the archive and
 * rewrites that file only on success.
 */
using System;

using Kajabity.Tools.Java;

using Xamarin.Installer.Common;
using AndroidTools = Xamarin.AndroidTools;

using AS = Xamarin.Installer.AndroidSDK.Properties.Resources;

namespace Xamarin.Installer.AndroidSDK
{
    internal class AndroidComponentDoc : AndroidComponentBase
    {
        public override string Name => DOCS_COMPONENT_NAME;
        public override bool IgnoreFailure => true;
        public string CodeName { get; private set; }
        public uint ApiLevel { get; private set; }

        internal AndroidComponentDoc (AndroidSDKInstaller installer)
            : base (installer)
        {
        }

        internal override void Init (AndroidComponentDescriptorBase descriptor, Uri repositoryUrl)
        {
            base.Init (descriptor, repositoryUrl);

            // Init must receive the doc descriptor; any other type throws after the base state has
            // already been set.
            if (!(descriptor is AndroidDocDescriptor desc))
                throw new InvalidOperationException ("Unexpected descriptor type");
            CodeName = desc.CodeName;
            ApiLevel = desc.ApiLevel;
        }

        /// <summary>
        /// Any failure, whether DoInstall returning false or an exception, ends in one
        /// InvalidOperationException, which carries the caught exception as inner exception when
        /// there was one.
        /// </summary>
        internal override void Install (string archivePath, string androidSdkRoot)
        {
            Logger.Info ("Installing Android Documentation component");
            bool haveFailure = false;
            Exception exception = null;
            try {
                if (!DoInstall (archivePath, androidSdkRoot, DOCS_COMPONENT_NAME)) {
                    Logger.Error ("Android Documentation component failed to install.");
                    haveFailure = true;
                } else {
                    UpdateSourceProperties (androidSdkRoot);
                }
            } catch (Exception ex) {
                Logger.Exception ("Failed to install Android SDK Tools component. Exception was thrown.", ex);
                exception = ex;
                haveFailure = true;
            }

            if (haveFailure)
                throw new InvalidOperationException (AS.ComponentInstallationFailed, exception);
        }

        /// <summary>
        /// With no SDK root or no readable package revision, returns true without marking the
        /// component present. An installed API level above the descriptor's counts as current, and
        /// one below it, for example installed 23 against 24, is outdated. At the same level the
        /// result depends on whether the descriptor's Revision parses to a higher version than the
        /// installed one.
        /// </summary>
        protected override bool Detect (string androidSdkRoot)
        {
            if (String.IsNullOrEmpty (androidSdkRoot))
                return true;

            JavaProperties props = AndroidUtilities.ReadAndroidProperties (
                System.IO.Path.Combine (
                    androidSdkRoot,
                    DOCS_COMPONENT_NAME,
                    "source.properties"
                )
            );
            if (!props.GetPkgRevision (out string versString, out Version v, Name))
                return true;

            Present = true;
            if (!props.GetProperty ("AndroidVersion.ApiLevel", out uint apiLevel))
                apiLevel = 0;

            if (apiLevel > ApiLevel)
                return SetNeedsUpdateForDetect (false);

            return SetNeedsUpdateForDetect (apiLevel < ApiLevel || AndroidExtensions.TryParseAsAndroidVersion (Revision, true) > v);
        }

        /// <summary>
        /// Writes the description, platform, API level and revision, which Detect reads back, plus
        /// the URLs and license through the shared helpers.
        /// </summary>
        protected override void UpdateSourceProperties (string androidSdkRoot)
        {
            JavaProperties props = new JavaProperties ();

            props.SetProperty ("Pkg.Desc", Description);
            props.SetProperty ("Archive.Os", OS.ToUpperInvariant ());
            props.SetProperty ("AndroidVersion.ApiLevel", ApiLevel.ToString ());
            props.SetProperty ("Pkg.Revision", Revision.ToString ());
            props.SetProperty ("Archive.Arch", Arch.ToUpperInvariant ());

            SaveUrlInProperties (props, DescriptionUrl, "Pkg.DescUrl");
            SaveUrlInProperties (props, RepositoryUrl, "Pkg.SourceUrl");
            SaveLicenseInProperties (props);

            SaveProperties (props, androidSdkRoot, DOCS_COMPONENT_NAME);
        }
    }
}
