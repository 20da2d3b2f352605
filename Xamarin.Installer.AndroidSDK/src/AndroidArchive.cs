/*
 * Turns one archive entry of a repository manifest into the download details of one archive: URL,
 * checksum and its type, size, host OS, host bitness and architecture. The constructor chooses a
 * layout from xamarinMode. ParseXamarin reads the URL from the element's own text and the other
 * values from its attributes. ParseGoogle reads them from sdk-prefixed child elements through the
 * namespace manager. A missing size or bitness becomes 0 and a missing OS becomes "any", which are
 * the fallback values FindMatchingArchive in the component base tries last; Arch is set only by
 * ParseGoogle.
 */
using System;
using System.Xml;
using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	class AndroidArchive
	{
		public string OS { get; private set; }
		public uint OSBits { get; private set; }
		public string Arch { get; private set; }
		public uint Size { get; private set; }
		public string Checksum { get; private set; }
		public string ChecksumType { get; private set; }
		public string Url { get; private set; }

		/// <summary>
		/// Both arguments are required, and nsmgr is checked even in xamarinMode, where
		/// ParseXamarin does not read it.
		/// </summary>
		public AndroidArchive (XmlElement element, XmlNamespaceManager nsmgr, bool xamarinMode)
		{
			if (element == null)
				throw new ArgumentNullException (nameof (element));
			if (nsmgr == null)
				throw new ArgumentNullException (nameof (nsmgr));

			if (xamarinMode) {
				ParseXamarin (element, nsmgr);
				return;
			}

			ParseGoogle (element, nsmgr);
		}

		void ParseXamarin (XmlElement element, XmlNamespaceManager nsmgr)
		{
			Url = element.InnerText.SafeTrim ();

			string strValue;
			if (element.GetAttributeValue ("checksum-type", out strValue) && !String.IsNullOrEmpty (strValue))
				ChecksumType = strValue;

			if (element.GetAttributeValue ("checksum", out strValue) && !String.IsNullOrEmpty (strValue))
				Checksum = strValue;

			uint uintValue;
			// When the size attribute can't be read as a uint, Size is 0.
			if (element.GetAttributeValue ("size", out uintValue))
				Size = uintValue;
			else
				Size = 0;

			if (element.GetAttributeValue ("host-os", out strValue) && !String.IsNullOrEmpty (strValue))
				OS = strValue;
			else
				OS = "any";

			if (element.GetAttributeValue ("host-bits", out uintValue)) {
				OSBits = uintValue;
			} else
				OSBits = 0;
		}

		void ParseGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			// <url>tools_r25.2.5-linux.zip</url>
			XmlElement child = element.GetChildElement (nsmgr, "sdk:url", required: true);
			Url = child.InnerText.Trim ();

			// <checksum type="sha1">c7cd1f6f9c154d8aff8cfadc6b5b8ed42d62311e</checksum>
			child = element.GetChildElement (nsmgr, "sdk:checksum[@type]", required: false);
			if (child != null) {
				Checksum = child.InnerText.Trim ();
				ChecksumType = child.Attributes ["type"].Value;
			}

			// <size>292786740</size>
			child = element.GetChildElement (nsmgr, "sdk:size", required: false);
			if (child != null) {
				uint val;
				// Non-numeric or out-of-range text quietly gives 0 here, whereas host-bits below
				// uses UInt32.Parse and throws.
				if (!UInt32.TryParse (child.InnerText.Trim (), out val))
					val = 0;
				Size = val;
			} else {
				Size = 0;
			}

			// <host-os>linux</host-os>
			child = element.GetChildElement (nsmgr, "sdk:host-os", required: false);
			// Without a host-os child, the element's os attribute is tried before falling back to
			// "any".
			if (child != null)
				OS = child.InnerText.Trim ();
			else
				OS = GetAttributeValueOrAny (element.Attributes ["os"]);

			child = element.GetChildElement (nsmgr, "sdk:host-bits", required: false);
			// UInt32.Parse throws FormatException or OverflowException on bad text, and that
			// aborts the whole constructor.
			if (child != null)
				OSBits = UInt32.Parse (child.InnerText.Trim ());
			else
				OSBits = 0;

			Arch = GetAttributeValueOrAny (element.Attributes ["arch"]);
		}

		string GetAttributeValueOrAny (XmlAttribute attr)
		{
			// A missing attribute gives null through ?. and so "any"; a whitespace-only value also
			// becomes "any" once trimmed.
			string value = attr?.Value.Trim ();
			return String.IsNullOrEmpty (value) ? "any" : value;
		}
	}
}
