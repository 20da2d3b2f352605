/*
 * Tracks one SDK location and works out two cached byte totals for its outdated components: how
 * much must be downloaded, and how much disk the update will take. Each size method first asks the
 * installer whether this instance needs updating at all. If it does, the method walks the
 * installer's outdated components for the given installation set and adds up one figure per
 * component. Results are kept in nullable fields and reused until a caller passes refresh as true.
 */
using System;
using System.Collections.Generic;
using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	public sealed class AndroidSdkInstance
	{
		/// <summary>
		/// Null until first computed; after that, GetDownloadSize and GetUpdateSize return these
		/// cached totals unless refresh is true.
		/// </summary>
		ulong? downloadSize;
		ulong? updateSize;

		public List <AndroidComponentBase> Components { get; internal set; }
		public bool IsDefault { get; internal set; }
		public bool IsOfficial { get; internal set; }
		public bool IsUserLocation { get; set; }
		public bool NeedsMainSDKUpdate { get; internal set; }
		public string Path { get; internal set; }
		public bool Selected { get; set; }
		public string VersionString { get; internal set; }
		public Version Version { get; internal set; }

		internal AndroidSdkInstance ()
		{
		}

		public ulong GetDownloadSize (AndroidSDKInstaller installer, AndroidSDKInstaller.InstallationSet installationSet, bool refresh = false)
		{
			if (installer == null)
				throw new ArgumentNullException ("installer");
			if (installationSet == null)
				throw new ArgumentNullException ("installationSet");

			if (!refresh && downloadSize.HasValue)
				return downloadSize.Value;

			// Caching 0 before the check means an instance that needs no update is remembered as
			// 0, and later calls return without asking the installer again.
			downloadSize = 0;
			if (!installer.InstanceNeedsUpdate (this, installationSet))
				return 0;

			ulong ret = 0;
			// The total is the sum of ArchiveSize over every outdated component; the callback
			// returns false for every component.
			installer.ForEachOutdatedComponent (this, installationSet, (AndroidComponentBase component) => {
				ret += component.ArchiveSize;
				return false;
			});

			downloadSize = ret;
			return ret;
		}

		public ulong GetUpdateSize (AndroidSDKInstaller installer, AndroidSDKInstaller.InstallationSet installationSet, bool refresh = false)
		{
			if (installer == null)
				throw new ArgumentNullException ("installer");
			if (installationSet == null)
				throw new ArgumentNullException ("installationSet");

			if (!refresh && updateSize.HasValue)
				return updateSize.Value;

			updateSize = 0;
			if (!installer.InstanceNeedsUpdate (this, installationSet))
				return 0;

			ulong ret = 0;
			installer.ForEachOutdatedComponent (this, installationSet, (AndroidComponentBase component) => {
				// Components with an empty or unparseable archive URL add nothing to the update
				// total.
				if (String.IsNullOrEmpty (component.ArchiveUrl))
					return false;

				Uri uri;
				if (!Uri.TryCreate (component.ArchiveUrl, UriKind.RelativeOrAbsolute, out uri))
					return false;

				// The size is looked up from the full archive URL, while the checks above test
				// ArchiveUrl.
				ret += CommonUtilities.Helpers.GetAndroidComponentOnDiskSize (component.FullArchiveURL);
				return false;
			});

			updateSize = ret;
			return ret;
		}
	}
}
