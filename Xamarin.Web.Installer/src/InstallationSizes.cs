/*
 * Holds size data for installer payloads read from an XML <sizes> document: three overall totals
 * plus a list of regex patterns, each paired with download and install sizes. FillFromXML must run
 * before GetSizes can find anything. Each url element adds two entries, one for its name pattern
 * and one for its address pattern, and both share one size record. GetSizes returns the sizes of
 * the first entry whose pattern matches, and -1 marks unknown values.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	public class InstallationSizes
	{
		sealed class ItemSizes
		{
			public long Download;
			public long Install;
		}

		public long FullDownloadSize { get; private set; }
		public long FullInstallSize  { get; private set; }
		public long TotalDiskSize    { get; private set; }

		public bool HasComponents {
			get {
				return entries != null && entries.Count > 0;
			}
		}

		/// <summary>
		/// Ordered pattern and size pairs; the order of the url elements decides which entry wins
		/// when several patterns match. Null until the first url is processed.
		/// </summary>
		List <Tuple <Regex, ItemSizes>> entries;

		/// <summary>
		/// Tries entries in order, and a pattern that throws while matching is skipped. Example:
		/// with entries 'mono.*' and then '.*', 'mono-sdk' gets the first entry's sizes. Both out
		/// values stay -1 when it returns false.
		/// </summary>
		public bool GetSizes (string itemName, out long downloadSize, out long installSize)
		{
			downloadSize = -1L;
			installSize = -1L;

			string item = (itemName ?? String.Empty).Trim ();
			if (!HasComponents || String.IsNullOrEmpty (item)) {
				return false;
			}

			foreach (Tuple <Regex, ItemSizes> e in entries) {
				if (e == null || e.Item1 == null || e.Item2 == null) {
					continue;
				}
				try {
					if (!e.Item1.IsMatch (item)) {
						continue;
					}
				} catch {
					continue;
				}

				downloadSize = e.Item2.Download;
				installSize = e.Item2.Install;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Any failure, such as malformed XML, is logged and keeps whatever was read before it; a
		/// root element other than &lt;sizes&gt; leaves everything unchanged. A missing or
		/// unparsable total attribute sets the matching property to -1. Entries are appended, so a
		/// second call adds to earlier ones.
		/// </summary>
		internal void FillFromXML (string xml)
		{
			if (String.IsNullOrEmpty (xml)) {
				return;
			}

			try {
				var doc = new XmlDocument ();
				doc.XmlResolver = null;
				doc.LoadXml (xml);

				XmlElement sizes = doc.DocumentElement;
				if (sizes.Name != "sizes") {
					return;
				}

				long val;
				if (sizes.GetAttributeValue <long> ("fullDownloadSize", out val)) {
					FullDownloadSize = val;
				} else {
					FullDownloadSize = -1L;
				}

				if (sizes.GetAttributeValue <long> ("fullInstallSize", out val)) {
					FullInstallSize = val;
				} else {
					FullInstallSize = -1L;
				}

				if (sizes.GetAttributeValue <long> ("totalDiskSize", out val)) {
					TotalDiskSize = val;
				} else {
					TotalDiskSize = -1L;
				}

				// This query finds only the url elements that are direct children of the root.
				var urls = sizes.SelectNodes ("url");
				if (urls == null || urls.Count == 0) {
					return;
				}

				foreach (XmlNode node in urls) {
					sizes = node as XmlElement;
					if (sizes == null) {
						continue;
					}

					ProcessUrl (sizes);
				}
			} catch (Exception ex) {
				Log.Warning ("Failed to import payload sizes. Size calculations will not be performed.");
				Log.Info ("Exception was: {0} ({1})", ex.GetType (), ex.Message);
			}
		}

		/// <summary>
		/// Returns null for a blank or invalid expression; only the invalid case is logged.
		/// </summary>
		Regex GetRegex (string expression)
		{
			string expr = (expression ?? String.Empty).Trim ();
			if (String.IsNullOrEmpty (expr)) {
				// No need to log a warning
				return null;
			}

			try {
				return new Regex (expr, RegexOptions.Compiled);
			} catch (Exception) {
				Log.Info ("Failed to compile regex '{0}' for size matching", expression);
				return null;
			}
		}

		/// <summary>
		/// Adds entries only when both the name and address patterns are present and compile; each
		/// size defaults to -1 when its attribute is absent.
		/// </summary>
		void ProcessUrl (XmlElement url)
		{
			string nameExpr;
			if (!url.GetAttributeValue <string> ("name", out nameExpr)) {
				nameExpr = null;
			}

			string addressExpr;
			if (!url.GetAttributeValue <string> ("address", out addressExpr)) {
				addressExpr = null;
			}

			if (String.IsNullOrEmpty (nameExpr) && String.IsNullOrEmpty (addressExpr)) {
				return;
			}

			Regex nameRegex = GetRegex (nameExpr);
			if (nameRegex == null) {
				return;
			}

			Regex addressRegex = GetRegex (addressExpr);
			if (addressRegex == null) {
				return;
			}

			long installSize, downloadSize;

			if (!url.GetAttributeValue <long> ("downloadSize", out downloadSize)) {
				downloadSize = -1L;
			}

			if (!url.GetAttributeValue <long> ("installSize", out installSize)) {
				installSize = -1L;
			}

			var sizes = new ItemSizes {
				Download = downloadSize,
				Install = installSize,
			};

			if (entries == null) {
				entries = new List <Tuple <Regex, ItemSizes>> ();
			}

			entries.Add (new Tuple <Regex, ItemSizes> (nameRegex, sizes));
			entries.Add (new Tuple <Regex, ItemSizes> (addressRegex, sizes));
		}
	}
}
