/*
 * Readers for the Android SDK's repository XML and source.properties values.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Kajabity.Tools.Java;

namespace Xamarin.Installer.Common
{
	public static class AndroidExtensions
	{
		static readonly Regex androidVersion = new Regex (@"^\s*(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:\.(\d+))?", RegexOptions.Compiled);

		/// <summary>
		/// Parses revisions such as "19", "25.2" or "23.0.1 rc2" (a trailing preview tag is
		/// dropped). With extendZeroPart all four parts are filled with zeros, so versions of
		/// different lengths compare alike; otherwise the parts given are kept, padded to two,
		/// or to three when alwaysTwoDigits is false. Null when no number leads the text.
		/// </summary>
		public static Version TryParseAsAndroidVersion (this string revision, bool extendZeroPart = false, bool alwaysTwoDigits = true)
		{
			Match m = androidVersion.Match (revision ?? String.Empty);
			if (!m.Success)
				return null;
			int given = Enumerable.Range (1, 4).Count (i => m.Groups [i].Success);
			int count = Math.Max (given, extendZeroPart ? 4 : (alwaysTwoDigits ? 2 : 3));
			int [] parts = Enumerable.Range (1, count).Select (i => m.Groups [i].Success ? Int32.Parse (m.Groups [i].Value) : 0).ToArray ();
			if (count == 2)
				return new Version (parts [0], parts [1]);
			return count == 3 ? new Version (parts [0], parts [1], parts [2]) : new Version (parts [0], parts [1], parts [2], parts [3]);
		}

		public static bool GetPkgRevision (this JavaProperties props, out string revision, out Version version, string componentName = null)
		{
			version = null;
			revision = props?.GetProperty ("Pkg.Revision")?.Trim ();
			if (String.IsNullOrEmpty (revision))
				return false;
			version = revision.TryParseAsAndroidVersion (extendZeroPart: true);
			if (version == null)
				Logger.Warning ("Invalid Pkg.Revision '{0}' for component {1}", revision, componentName);
			return version != null;
		}

		public static XmlElement GetChildElement (this XmlElement element, XmlNamespaceManager nsmgr, string name, bool required = false)
		{
			var child = element?.SelectSingleNode (name, nsmgr) as XmlElement;
			if (child == null && required)
				throw new InvalidOperationException (String.Format ("Required element '{0}' missing from '{1}'", name, element?.Name));
			return child;
		}

		/// <summary>
		/// Finds a child element by its local name, whatever prefix the document gives it.
		/// </summary>
		public static string GetChildValue (this XmlElement element, string name)
		{
			string localName = name.Substring (name.IndexOf (':') + 1);
			return element?.ChildNodes.OfType <XmlElement> ().FirstOrDefault (e => e.LocalName == localName)?.InnerText;
		}

		public static bool GetChildValue <T> (this XmlElement element, string name, out T value)
		{
			return TryConvert (element.GetChildValue (name), out value);
		}

		public static bool GetAttributeValue <T> (this XmlElement element, string name, out T value)
		{
			XmlAttribute attr = element?.Attributes [name];
			return TryConvert (attr?.Value, out value);
		}

		/// <summary>
		/// Converts trimmed text to T (nullable and enum types included); null text or text that
		/// does not convert gives false and default(T).
		/// </summary>
		static bool TryConvert <T> (string text, out T value)
		{
			value = default (T);
			if (text == null)
				return false;
			Type type = Nullable.GetUnderlyingType (typeof (T)) ?? typeof (T);
			try {
				if (type == typeof (string))
					value = (T) (object) text;
				else if (type.IsEnum)
					value = (T) Enum.Parse (type, text.Trim (), true);
				else
					value = (T) Convert.ChangeType (text.Trim (), type, System.Globalization.CultureInfo.InvariantCulture);
				return true;
			} catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException) {
				return false;
			}
		}
	}
}
