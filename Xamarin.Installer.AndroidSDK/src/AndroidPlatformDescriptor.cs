/*
 * Parses a platform entry from either of two catalogue formats: the Xamarin reader takes XML
 * attributes with defaults, and the Google reader takes child elements. Both fill the API level,
 * version and tag, code name, minimum tools revision and layoutlib data, which
 * AndroidComponentPlatform copies in its Init.
 */
using System;
using System.Xml;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:platform", "platform", typeof (AndroidComponentPlatform))]
	internal class AndroidPlatformDescriptor : AndroidComponentDescriptorBase
	{
		string internalName;

		public string ApiLevel { get; private set; }
		public Version Version { get; private set; }
		public string VersionTag { get; private set; }
		public string CodeName { get; private set; }
		public uint MinToolsRev { get; private set; }
		public AndroidLayoutlibSpec Layoutlib { get; private set; }

		public AndroidPlatformDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override void RetrieveInformationXamarin (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationXamarin (element, nsmgr);

			ApiLevel    = GetAttributeWithDefault <string>  (element, nsmgr, "api",		default(string),     true);
			// A missing version attribute reads as "0.0.0", and a missing min-tools-rev becomes 1.
			ReadVersion (GetAttributeWithDefault <string>  (element, nsmgr, "version",	"0.0.0", false));

			CodeName    = GetAttributeWithDefault <string>  (element, nsmgr, "codename",		default(string),      false);
			MinToolsRev = GetAttributeWithDefault <uint>    (element, nsmgr, "min-tools-rev",	1,          false);

			var layoutlib_api = GetAttributeWithDefault  <uint?>   (element, nsmgr, "layoutlib-api",		null,   false);
			var layoutlib_rev = GetAttributeWithDefault  <uint?>   (element, nsmgr, "layoutlib-revision",	null,   false);
			// Layoutlib is always created here, even when both values are null.
			Layoutlib = new AndroidLayoutlibSpec (layoutlib_api, layoutlib_rev);
		}

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);

			ApiLevel    = element.GetChildElement (nsmgr, "sdk:api-level", true).InnerText.Trim ();
			ReadVersion (element, nsmgr);

			XmlElement child;
			child       = element.GetChildElement (nsmgr, "sdk:codename", false);
			if (child != null)
				CodeName    = child.InnerText.Trim ();
			// An absent min-tools-rev defaults to 1, as in the Xamarin reader, but text that is
			// present and not a whole number makes uint.Parse throw.
			child       = element.GetChildElement (nsmgr, "sdk:min-tools-rev", false);
			if (child != null)
				MinToolsRev = uint.Parse (child.InnerText.Trim ());
			else
				MinToolsRev = 1;

			child       = element.GetChildElement (nsmgr, "sdk:layoutlib", false);
			// Without a layoutlib element, Layoutlib is left as it was, which is null unless it
			// was set before.
			if (child == null)
				return;

			uint?  api, rev;
			api = rev = null;
			uint ival;
			XmlElement curr;
			curr = child.GetChildElement (nsmgr, "sdk:api", false);
			// Unparsable api or revision text is treated like a missing value and stays null.
			if (curr != null && uint.TryParse (curr.InnerText.Trim (), out ival))
				api = ival;
			curr = child.GetChildElement (nsmgr, "sdk:revision", false);
			if (curr != null && uint.TryParse (curr.InnerText.Trim (), out ival))
				rev = ival;
				
			Layoutlib = new AndroidLayoutlibSpec (api, rev);

		}

		void ReadVersion (XmlElement element, XmlNamespaceManager nsmgr)
		{
			ReadVersion (element.GetChildElement (nsmgr, "sdk:version", true).InnerText.Trim ());
		}

		void ReadVersion (string vsrc)
		{
			if (!AndroidUtilities.ParsePlatformVersion (vsrc, out Version vers, out string tag)) {
				Logger.Warning ("Failed to parse Aroid platform version from string '{0}'", vsrc);
				return;
			}

			Version = vers ?? new Version (0, 0, 0, 0);
			VersionTag = tag ?? String.Empty;
		}

		protected override string GetInternalName ()
		{
			// Computed once and cached, giving for example "android-26", or "android-O" with a
			// code name "O". Later changes to CodeName or ApiLevel do not alter it.
			if (String.IsNullOrEmpty (internalName))
				internalName = "android-" + (String.IsNullOrEmpty (CodeName) ? ApiLevel.ToString () : CodeName);

			return internalName;
		}
	}
}
