/*
 * Holds one download's source URL, target drive and file name, trimming each value on assignment.
 */
namespace Xamarin.Web.Installer {

	using System;

	public class DownloadItemUrl
	{
		string url;
		string drive;
		string destinationFile;

		public string Url {
			get { return url; }
			set { url = TrimWithDefault (value); }
		}

		public string DestinationDrive {
			get { return drive; }
			set { drive = TrimWithDefault (value, "C:"); }
		}

		public string DestinationFileName {
			get { return destinationFile; }
			set { destinationFile = TrimWithDefault (value); }
		}

		/// <summary>
		/// Blank or null input yields the default: null for URL and file name, "C:" for the drive.
		/// For example, " D: " is stored as "D:".
		/// </summary>
		string TrimWithDefault (string s, string defval = null)
		{
			string trimmed = (s ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (trimmed)) {
				return defval;
			}

			return trimmed;
		}
	}
}
