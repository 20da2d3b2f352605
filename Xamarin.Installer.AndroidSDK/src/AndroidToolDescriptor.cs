/*
 * Describes the SDK tools package, which always reports itself as essential and always has the
 * internal name "tool". It reads the minimum platform-tools revision from either manifest format.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:tool", "tools", typeof (AndroidComponentTool))]
	class AndroidToolDescriptor : AndroidComponentDescriptorBase
	{
		protected override string DefaultDescription {
			get { return "tools"; }
		}

		public uint MinPlatformToolsRev { get; private set; }
		public override bool IsEssential {
			get { return true; }
		}
		
		public AndroidToolDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override void RetrieveInformationXamarin (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationXamarin (element, nsmgr);

			// In the vendor format a missing attribute leaves the revision at 0.
			MinPlatformToolsRev = GetAttributeWithDefault <uint> (element, nsmgr, "min-platform-tools-rev", 0, false);
		}

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);
			
			var el = element.GetChildElement (nsmgr, "sdk:min-platform-tools-rev", true);
			// The text is trimmed and parsed with UInt32.Parse, so anything other than a plain
			// unsigned number, such as "25.0", throws.
			MinPlatformToolsRev = UInt32.Parse (el.InnerText.Trim ());
		}

		protected override string GetInternalName ()
		{
			return "tool";
		}
	}
}
