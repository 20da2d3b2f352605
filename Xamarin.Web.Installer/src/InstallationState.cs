/*
 * Holds the installer's shared state in a single instance, created lazily under a lock on the
 * first read of Instance. The constructor reads offline-store settings from the application
 * config, starts the duration stopwatch and subscribes to ErrorService, so that posted error
 * contexts are stored and re-raised through ErrorPosted. SetInstallationPath writes manifest XML
 * to a temp file and drops the cached lists. The next read of UpdateList or SoftwareItems then
 * runs EnsureLists, which parses the manifest, builds a software item for each Update element
 * through the handler table, removes the items other updates disable, and reads the
 * manual-instruction styling and the welcome URL.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Configuration;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Xamarin.Web.Installer.Installer;
using Xamarin.Web.Installer.Reporting;
using Xamarin.Web.Installer.Resources;

namespace Xamarin.Web.Installer
{
    public sealed class InstallationState
    {
        static InstallationState instance;
        static object instanceCreationLock = new object ();

        List <UpdateInfo> updateList;
        List <IUserInteractionState> userInteractions;
        /// <summary>
        /// Handler table from a manifest GenericName to the ISoftwareItem type to instantiate;
        /// lookups ignore case, so "haxm" and "HAXM" pick the same type.
        /// </summary>
        Dictionary <string, Type> softwareItemHandlers;
        /// <summary>
        /// Software items to process, keyed by their UpdateInfo; unlike updateList, it leaves out
        /// updates that another update disables.
        /// </summary>
        Dictionary <UpdateInfo, ISoftwareItem> softwareItems;
        /// <summary>
        /// Holds the first software item seen for each GenericName, compared ordinally;
        /// GetSoftwareItemByGenericName searches it, and disabled names are removed from it.
        /// </summary>
        Dictionary <string, ISoftwareItem> softwareItemMap;
        Dictionary <string, ulong> downloadSizes;
        Dictionary <string, ISoftwareItem> urlOwnerMap;
        /// <summary>
        /// Items whose licences must be shown; AddLicenseItem and RemoveLicenseItem change it under
        /// licenseItemsLock, and it stays null until the first item is added.
        /// </summary>
        List <ISoftwareItem> licenseItems;
        object licenseItemsLock = new object ();
        /// <summary>
        /// Error contexts stored by ErrorService_ErrorPosted; SynchronizedCollection lets the
        /// handler add from any thread without extra locking.
        /// </summary>
        SynchronizedCollection <ErrorContext> postedErrors;
        Stopwatch duration;
        Dictionary <string, long> requiredDiskSpace;

        /// <summary>
        /// Holds InvalidStatus only until the constructor assigns InProgress through the Status
        /// setter.
        /// </summary>
        InstallationStatus installationStatus = InstallationStatus.InvalidStatus;

        public event EventHandler<ErrorServiceErrorPostedEventArgs> ErrorPosted;

        /// <summary>
        /// Double-checked creation: the check inside the lock stops a second thread that also saw
        /// null from building another instance and subscribing to ErrorService again.
        /// </summary>
        public static InstallationState Instance {
            get {
                if (instance == null) {
                    lock (instanceCreationLock) {
                        if (instance == null) {
                            instance = new InstallationState ();
                        }
                    }
                }

                return instance;
            }
        }

        public CancellationTokenSource CancellationTokenSource { get; private set; }
        public CancellationToken CancellationToken { get; private set; }
        public ErrorContext ErrorContext { get; set; }
        public string MonoDevelopPath { get; set; }
        public bool ItemsLoaded { get; private set; }
        public string InstallationListPath { get; private set; }
        public bool Failure { get; set; }
        public bool AllStepsCompleted { get; set; }
        public bool IgnoreDiskSpace { get; set; }
        public bool OfflineMode { get; private set; }
        public string OfflineStorePath { get; private set; }
        public bool OfflineBuildMode { get; set; }
        public string ManualInstructionsCSS { get; private set; }
        public XmlNode ManualInstructionsIntro { get; private set; }

        public bool XCodeIsMissing {
            get;
            set;
        }

        public Dictionary <string,long> RequiredDiskSpace {
            get {
                return requiredDiskSpace;
            }
        }

        /// <summary>
        /// True when at least one non-null interaction reports IsVisible; a null or empty list
        /// gives false without touching any entries.
        /// </summary>
        public bool UserInteractionNeeded {
            get {
                if (userInteractions == null || userInteractions.Count == 0)
                    return false;

                return userInteractions.Any (i => i != null && i.IsVisible ());
            }
        }

        public List<IUserInteractionState> UserInteractions {
            get {
                if (userInteractions == null)
                    userInteractions = new List<IUserInteractionState> ();
                return userInteractions;
            }
        }

        public InstallationStatus Status {
            get {
                return installationStatus;
            }
            // Failed, AbortedByUser and UnhandledException also set Failure. No status clears it,
            // so a later assignment such as InProgress leaves Failure true.
            set {
                switch (value) {
                    case InstallationStatus.Failed:
                    case InstallationStatus.AbortedByUser:
                    case InstallationStatus.UnhandledException:
                        Failure = true;
                        break;
                }
                installationStatus = value;
            }
        }
        public InstallationFailureCause FailureCause { get; set; }
        public bool DownloadFailure { get; set; }
        public List <string> SummaryLines { get; private set; }
        public AggregateException DetectionException { get; set; }
        public bool DetectionComplete { get; set; }

        uint? numberOfInstallations;
        /// <summary>
        /// Counts the software items whose NeedsInstall is true once, then returns the cached
        /// value. While softwareItems is null or empty, nothing is cached and 0 is returned, so a
        /// read after loading counts again. The getter reads the field directly and so never starts
        /// manifest parsing. The setter overrides the cached count.
        /// </summary>
        public uint NumberOfInstallations {
            get {
                if (!numberOfInstallations.HasValue) {
                    numberOfInstallations = CalculateNumberOfInstallations ();
                    if (!numberOfInstallations.HasValue)
                        return 0;
                }

                return numberOfInstallations.Value;
            }

            set {
                numberOfInstallations = value;
            }
        }

        /// <summary>
        /// Created on first access with ordinal keys, so keys that differ only in case are separate
        /// entries.
        /// </summary>
        public Dictionary <string, ulong> DownloadSizes {
            get {
                if (downloadSizes == null)
                    downloadSizes = new Dictionary <string, ulong> (StringComparer.Ordinal);
                return downloadSizes;
            }
        }

        public Dictionary <string, ISoftwareItem> UrlOwnerMap {
            get {
                if (urlOwnerMap == null)
                    urlOwnerMap = new Dictionary <string, ISoftwareItem> (StringComparer.Ordinal);
                return urlOwnerMap;
            }
        }

        /// <summary>
        /// Null until AddLicenseItem has stored an item.
        /// </summary>
        public List<ISoftwareItem> LicenseItems {
            get { return licenseItems; }
        }

        public bool HaveItemsWithLicenses {
            get {
                return licenseItems != null && licenseItems.Count > 0;
            }
        }

        /// <summary>
        /// Reading this or SoftwareItems parses the manifest on first use and throws
        /// InstallException when no manifest file can be found. UpdateList keeps the disabled
        /// updates that SoftwareItems drops.
        /// </summary>
        public List <UpdateInfo> UpdateList {
            get {
                EnsureLists ();
                return updateList;
            }
        }

        public Dictionary <UpdateInfo, ISoftwareItem> SoftwareItems {
            get {
                EnsureLists ();
                return softwareItems;
            }
        }

        /// <summary>
        /// Read-only IList over the stored errors, so callers can only remove errors through
        /// ClearPostedErrors.
        /// </summary>
        public IList <ErrorContext> PostedErrors {
            get {
                if (postedErrors == null)
                    return null;
                return postedErrors.AsReadOnly ();
            }
        }

        public InstallationSizes InstallationSizes { get; internal set; }

        /// <summary>
        /// Seconds since the constructor started the stopwatch, that is, since the first read of
        /// Instance.
        /// </summary>
        public double Duration {
            get {
                return duration.Elapsed.TotalSeconds;
            }
        }

        public string AbortedPageName { get; set; }

        InstallationState ()
        {
            // Built-in handlers; their keys are matched against a manifest's GenericName without
            // regard to case.
            softwareItemHandlers = new Dictionary <string, Type> (StringComparer.OrdinalIgnoreCase) {
                { "ASDK", typeof (AndroidSoftwareItem) },
                { "XAndroid", typeof (MonoAndroidSdkSoftwareItem) },
                { "MonoDevelop", typeof (MonoDevelopSoftwareItem) },
                { "XAP", typeof (GenericSoftwareItem) },
                { "FRC", typeof (FirstRunContentSoftwareItem) },
                { "HAXM", typeof (HAXMSoftwareItem) }
            };

            // Platform-specific handlers go into the same table after the built-in ones are in
            // place.
            Utilities.RegisterPlatformSpecificSoftwareItemHandlers (softwareItemHandlers);

            requiredDiskSpace = new Dictionary <string,long> (StringComparer.OrdinalIgnoreCase);
            // Goes through the Status setter; InProgress does not set Failure.
            Status = InstallationStatus.InProgress;
            FailureCause = InstallationFailureCause.Other;

            CancellationTokenSource = new CancellationTokenSource ();
            CancellationToken = CancellationTokenSource.Token;
            postedErrors = new SynchronizedCollection <ErrorContext> ();

            duration = new Stopwatch ();
            duration.Start ();

            // OfflineMode is on only when the trimmed setting parses as boolean true, such as
            // "True" or " true "; a missing, empty or unparsable value leaves it off.
            string value = (ConfigurationManager.AppSettings ["OfflineMode"] ?? string.Empty).Trim ();
            if (string.IsNullOrEmpty (value)) {
                OfflineMode = false;
            } else {
                bool b;
                OfflineMode = Boolean.TryParse (value, out b) && b;
            }
            if (OfflineMode) {
                value = (ConfigurationManager.AppSettings ["OfflineStorePath"] ?? string.Empty).Trim ();
                if (string.IsNullOrEmpty (value)) {
                    // With no configured path, the default relative store path is resolved against
                    // the parent of the folder that holds the installer assembly and made
                    // absolute.
                    value = Constants.DefaultOfflineStorePath;
                    // If store is in the relative path, try to find it in the parent directory of installer.
                    value = Path.GetFullPath (Path.Combine (Path.Combine (Path.GetDirectoryName (GetType ().Assembly.Location), ".."), value));
                }
                if (value.StartsWith ("file://", StringComparison.OrdinalIgnoreCase)) {
                    var uri = new Uri (value);
                    value = uri.LocalPath;
                }
                OfflineStorePath = value;
                Log.Debug ("Offline store path is {0}", OfflineStorePath);
            } else {
                // Outside offline mode the path is empty, not null.
                OfflineStorePath = string.Empty;
            }

            // From here on, errors posted to ErrorService reach this instance through
            // ErrorService_ErrorPosted.
            ErrorService.Instance.ErrorPosted += ErrorService_ErrorPosted;
        }

        /// <summary>
        /// Stores the context first and forwards the event only after that; a null context is
        /// ignored, and if storing throws, the event is not forwarded. Exceptions from ErrorPosted
        /// subscribers are logged and not passed back to ErrorService.
        /// </summary>
        void ErrorService_ErrorPosted (object sender, ErrorServiceErrorPostedEventArgs e)
        {
            if (e.Context == null)
                return;

            try {
                postedErrors.Add (e.Context);
            } catch (Exception ex) {
                Log.Exception ("Failed to store error in collection.", ex);
                return;
            }

            if (ErrorPosted == null)
                return;
            try {
                ErrorPosted (this, e);
            } catch (Exception ex) {
                Log.Exception ("Posted error handler failed.", ex);
            }
        }

        /// <summary>
        /// Returns null before the manifest is loaded, for blank names and for names missing from
        /// softwareItemMap. The name is trimmed and then matched case-sensitively, unlike in the
        /// handler table.
        /// </summary>
        public ISoftwareItem GetSoftwareItemByGenericName (string name)
        {
            if (softwareItemMap == null || softwareItemMap.Count == 0)
                return null;

            string n = (name ?? string.Empty).Trim ();
            if (string.IsNullOrEmpty (n))
                return null;

            ISoftwareItem si;
            if (!softwareItemMap.TryGetValue (n, out si))
                return null;

            return si;
        }

        public void ClearPostedErrors ()
        {
            if (postedErrors == null || postedErrors.Count == 0)
                return;

            postedErrors.Clear ();
        }

        /// <summary>
        /// Opens the welcome URL read by EnsureLists; that URL is null before the manifest is
        /// parsed, or when the manifest's URL is missing or malformed.
        /// </summary>
        public void OpenWelcomePage ()
        {
            Utilities.OpenUrlInDefaultBrowser (welcomeUrl);
        }

        /// <summary>
        /// Ignores null items, and ignores items with a blank licence after logging a warning.
        /// Adding the same item twice keeps one entry, as judged by Contains.
        /// </summary>
        public void AddLicenseItem (ISoftwareItem si)
        {
            if (si == null)
                return;

            if (string.IsNullOrEmpty ((si.License ?? string.Empty).Trim ())) {
                Log.Warning ("Software item {0} wants to show license but it has none", si);
                return;
            }

            // The list is created inside the lock, so two first adds from different threads cannot
            // each create their own list.
            lock (licenseItemsLock) {
                if (licenseItems == null)
                    licenseItems = new List<ISoftwareItem> ();
                if (!licenseItems.Contains (si))
                    licenseItems.Add (si);
            }
        }

        /// <summary>
        /// Does nothing for a null item or when no licence item has been added yet.
        /// </summary>
        public void RemoveLicenseItem (ISoftwareItem si)
        {
            if (si == null)
                return;

            lock (licenseItemsLock) {
                if (licenseItems == null || licenseItems.Count == 0)
                    return;
                licenseItems.Remove (si);
            }
        }

        /// <summary>
        /// Once items are loaded, a call without force is ignored. Missing text throws
        /// InstallException unless force is set; with force set, the call returns with no change.
        /// Otherwise the XML is written to a fresh temp file, InstallationListPath points there,
        /// and the cached lists are dropped so that the next UpdateList or SoftwareItems read
        /// parses again.
        /// </summary>
        public void SetInstallationPath (string xmlText, bool force = false)
        {
            if (!force && ItemsLoaded)
                return;

            if (String.IsNullOrEmpty (xmlText)) {
                if (!force)
                    throw new InstallException (Xamarin_Web_Installer_Installer_InstallationState.CannotContinueWithoutManifest);
                return;
            }

            // GetTempFileName creates an empty file with a unique name, which the FileStream below
            // then overwrites.
            string tempFile = Path.GetTempFileName ();

            FileStream fs = null;
            try {
                fs = new FileStream (tempFile, FileMode.Create, FileAccess.Write, FileShare.None);
            } catch (Exception ex) {
                throw new InstallException (Xamarin_Web_Installer_Installer_InstallationState.CannotWriteManifestToFile, ex);
            }

            try {
                // Disposing the writer also closes fs; the path is recorded only after the whole
                // text has been written as UTF-8.
                using (var sw = new StreamWriter (fs, Encoding.UTF8)) {
                    sw.Write (xmlText);
                    sw.Flush ();
                }
                InstallationListPath = tempFile;
            } catch (Exception ex) {
                throw new InstallException (Xamarin_Web_Installer_Installer_InstallationState.CannotWriteManifestToFile, ex);
            }

            // Force the lists to be recreated
            if (updateList != null) {
                // softwareItemMap and ItemsLoaded keep their old values until EnsureLists runs on
                // the next list read.
                updateList.Clear ();
                updateList = null;
            }
            if (softwareItems != null) {
                softwareItems.Clear ();
                softwareItems = null;
            }
        }

        /// <summary>
        /// Null rather than zero means no items are loaded yet, which tells NumberOfInstallations
        /// not to cache. Example: three loaded items, two of which need installing, give 2.
        /// </summary>
        uint? CalculateNumberOfInstallations ()
        {
            if (softwareItems == null || softwareItems.Count == 0)
                return null;

            return (uint)softwareItems.Count (item => {
                ISoftwareItem si = item.Value;
                return si != null && si.NeedsInstall;
            });
        }

        /// <summary>
        /// Runs only while updateList is null, so once a parse has assigned it, every later call
        /// returns at once.
        /// </summary>
        void EnsureLists ()
        {
            if (updateList != null)
                return;

            // ItemsLoaded stays false if anything below throws, such as InstallException for a
            // missing manifest or an XmlException from a malformed one.
            ItemsLoaded = false;
            Log.Info ("Determining list of software items to install.");
            string xmlPath = (InstallationListPath ?? string.Empty).Trim ();
            bool hasPath = !string.IsNullOrEmpty (xmlPath);

            // When the recorded path is missing, the embedded manifest is tried; exceptions from
            // that attempt are swallowed, and success is judged only by whether a file now exists
            // at the recorded path. With no path at all there is no fallback and InstallException
            // is thrown.
            if (!hasPath || !File.Exists (xmlPath)) {
                bool fallbackSuccess = false;
                if (hasPath) {
                    try {
                        Log.Info ("Manifest file not found. Retrieving the embedded copy.");
                        Utilities.FallBackToEmbeddedManifest (this);
                        fallbackSuccess = File.Exists (xmlPath);
                    } catch {
                    }
                }

                if (!fallbackSuccess) {
                    // We didn't fall back, so there is no manifest, and without it the installation cannot go on
                    throw new InstallException (Xamarin_Web_Installer_Installer_InstallationState.NoManifestFile);
                }
            }

            // Updates, items and the name map are built in temporaries and assigned to the fields
            // only after disabling is done, so the fields never expose an unfiltered map and a
            // failed parse leaves the lists to be parsed again on the next read.
            var tmpItems = new Dictionary <UpdateInfo, ISoftwareItem> ();
            var tmpItemMap = new Dictionary <string, ISoftwareItem> (StringComparer.Ordinal);
            var tmpUpdateList = new List <UpdateInfo> ();
            var doc = new XmlDocument ();
            // No external DTDs or entities are fetched while the manifest loads.
            doc.XmlResolver = null;
            doc.Load (xmlPath);

            // Only direct Update children of the root element are read; non-element nodes are
            // skipped by the check below.
            XmlNodeList nl = doc.DocumentElement.SelectNodes ("Update");
            Log.Debug ("Processing update nodes from the manifest.");
            // Ids run 1, 2, 3 in document order and count only the Update elements processed.
            uint updateId = 1;
            foreach (XmlNode node in nl) {
                var element = node as XmlElement;
                if (element == null)
                    continue;

                var update = new UpdateInfo (element, updateId++);
                tmpUpdateList.Add (update);
                var item = GetSoftwareItem (update);
                tmpItems [update] = item;
                // When two updates share a GenericName, the name map keeps the first one while
                // SoftwareItems holds both.
                if (!tmpItemMap.ContainsKey (item.GenericName))
                    tmpItemMap [item.GenericName] = item;
            }

            // Collects every name listed in any update's DisablesSoftwareItems, duplicates
            // included.
            var disableItems = new List <string> ();
            foreach (KeyValuePair<UpdateInfo, ISoftwareItem> pair in tmpItems) {
                if (pair.Key.DisablesSoftwareItems == null || pair.Key.DisablesSoftwareItems.Count == 0)
                    continue;
                disableItems.AddRange (pair.Key.DisablesSoftwareItems);
            }

            foreach (string id in disableItems) {
                // Only the first update whose GenericName matches exactly is removed. Example: if
                // one update lists "HAXM", the first HAXM update leaves SoftwareItems and the name
                // map but stays in updateList. A name with no match is skipped.
                UpdateInfo disableThis = tmpUpdateList.Find (u => String.Compare (u.GenericName, id, StringComparison.Ordinal) == 0);
                if (disableThis == null)
                    continue;

                if (tmpItems.ContainsKey (disableThis))
                    tmpItems.Remove (disableThis);

                if (tmpItemMap.ContainsKey (id))
                    tmpItemMap.Remove (id);
            }

            updateList = tmpUpdateList;
            softwareItems = tmpItems;
            softwareItemMap = tmpItemMap;
            ItemsLoaded = true;

            // ManualInstructionsCSS and ManualInstructionsIntro are set only when present, so a
            // later parse without them keeps the earlier values.
            XmlNode xn = doc.DocumentElement.SelectSingleNode ("ManualInstructionsStyleSheet");
            if (xn != null)
                ManualInstructionsCSS = xn.InnerText;

            xn = doc.DocumentElement.SelectSingleNode ("ManualInstructionsIntro");
            if (xn != null)
                ManualInstructionsIntro = xn;

            // The welcome URL must be absolute. A malformed one is logged and leaves welcomeUrl
            // null; a valid one is stored as produced by Uri.ToString.
            Uri uri = null;
            xn = doc.DocumentElement.SelectSingleNode ("Global/WelcomeUrl");
            if (xn != null) {
                try {
                    uri = new Uri (xn.InnerText.Trim (), UriKind.Absolute);
                } catch (Exception ex) {
                    Log.Warning ("Malformed welcome URL. It will not be open at the end of installation. {0}", ex.Message);
                }
            }
            welcomeUrl = uri == null ? null : uri.ToString ();
        }

        /// <summary>
        /// Falls back to GenericSoftwareItem when the name is empty or unregistered. The chosen
        /// type needs a public parameterless constructor for Activator.CreateInstance. An object
        /// that does not implement ISoftwareItem is logged and yields null. Otherwise the new item
        /// is initialized from its UpdateInfo before it is returned.
        /// </summary>
        ISoftwareItem GetSoftwareItem (UpdateInfo info)
        {
            Type type;
            string genericName = info.GenericName;

            Log.Debug ("Creating and initializing software item '{0}'", info.Name);

            if (String.IsNullOrEmpty (genericName) || !softwareItemHandlers.TryGetValue (genericName, out type) || type == null)
                type = typeof (GenericSoftwareItem);

            var item = Activator.CreateInstance (type) as ISoftwareItem;
            if (item == null) {
                Log.Error ("Invalid software item programmatic type");
                return null;
            }

            item.Init (info);
            return item;
        }

        /// <summary>
        /// Set at the end of each EnsureLists run and read by OpenWelcomePage.
        /// </summary>
        string welcomeUrl;
    }
}
