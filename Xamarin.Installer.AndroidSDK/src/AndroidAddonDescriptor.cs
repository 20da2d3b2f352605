/*
 * Reads an add-on entry (sdk:add-on in the upstream add-on manifests, add-on in the vendor one):
 * its API level, vendor and name, which AndroidComponentAddon copies in its Init.
 */
using System;
using System.Xml;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	/// <summary>
	/// Ties this descriptor to the sdk:add-on and add-on element names and to
	/// AndroidComponentAddon, whose Init copies these five values.
	/// </summary>
	[AndroidComponent ("sdk:add-on", "add-on", typeof (AndroidComponentAddon))]
	internal class AndroidAddonDescriptor : AndroidComponentDescriptorBase
	{
		public string ApiLevel { get; private set; }
		public string VendorId { get; private set; }
		public string VendorDisplay { get; private set; }
		public string NameId { get; private set; }
		public string NameDisplay { get; private set; }

		public AndroidAddonDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override void RetrieveInformationXamarin (XmlElement element, XmlNamespaceManager nsmgr)
		{
			// The base fields are read first, then the add-on's own attributes are read from the
			// same element.
			base.RetrieveInformationXamarin (element, nsmgr);

			ApiLevel = GetAttributeWithDefault <string> (element, nsmgr, "api", null, true);
			VendorId = GetAttributeWithDefault <string> (element, nsmgr, "vendor-id", null, true);
			// Each display value is given its id as the default, so an entry with only a vendor-id
			// still has a vendor name to show.
			VendorDisplay = GetAttributeWithDefault <string> (element, nsmgr, "vendor-display", VendorId, false);
			NameId = GetAttributeWithDefault <string> (element, nsmgr, "name-id", null, true);
			NameDisplay = GetAttributeWithDefault <string> (element, nsmgr, "name-display", NameId, false);
		}

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			// The Google manifests carry these values as sdk-prefixed child elements rather than
			// attributes. The ids default to an empty string here, not null.
			base.RetrieveInformationGoogle (element, nsmgr);

			ApiLevel = GetChildWithDefault (element, nsmgr, "sdk:api-level", "", true);
			VendorId = GetChildWithDefault (element, nsmgr, "sdk:vendor-id", "", true);
			VendorDisplay = GetChildWithDefault (element, nsmgr, "sdk:vendor-display", VendorId, false);
			NameId = GetChildWithDefault (element, nsmgr, "sdk:name-id", "", true);
			NameDisplay = GetChildWithDefault (element, nsmgr, "sdk:name-display", NameId, false);
		}

		protected override string GetInternalName ()
		{
			// NameId google_apis, VendorId google and ApiLevel 23 give
			// "addon-google_apis-google-23", the same pattern AndroidComponentAddon.Name builds.
			return String.Join ("-", "addon", NameId, VendorId, ApiLevel);
		}
	}
}
