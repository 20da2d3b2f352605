/*
 * Reads a system-image entry from either manifest format into its API level, ABI, tag and add-on
 * dependencies, and names it from those values. The vendor format supplies XML attributes and
 * "addon" children. The upstream format supplies child elements and "sdk:add-on" children. Each
 * add-on becomes an AndroidAddonDependencyInfo that copies this image's API level and tag, so
 * add-ons must be stored after those properties are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:system-image", "system-image", typeof (AndroidComponentSystemImage))]
	class AndroidSystemImageDescriptor : AndroidComponentDescriptorBase
	{
		/// <summary>
		/// Built on the first GetInternalName call and then reused, so that call must come after
		/// one of the RetrieveInformation methods has filled ApiLevel and Abi.
		/// </summary>
		string internalName;

		public string ApiLevel { get; private set; }

		public string Abi { get; private set; }
		public string TagId { get; private set; }
		public string TagDisplay { get; private set; }

		public AndroidSystemImageDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override void RetrieveInformationXamarin (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationXamarin (element, nsmgr);
			
			ApiLevel = GetAttributeWithDefault <string> (element, nsmgr, "api", null, true);
			// A missing ABI defaults to "armeabi-v7a" and a missing tag id to "default".
			Abi = GetAttributeWithDefault <string> (element, nsmgr, "abi", "armeabi-v7a", false);
			TagId = GetAttributeWithDefault <string> (element, nsmgr, "tag-id", "default", false);
			TagDisplay = GetAttributeWithDefault <string> (element, nsmgr, "tag-display", null, false);
			
			// Each add-on carries this image's tag id and tag display, not values of its own; only
			// the vendor format reads an "unsure" flag.
			XmlNodeList l = element.SelectNodes ("addon", nsmgr);
			if (l == null || l.Count == 0)
				return;

			foreach (XmlNode node in l) {
				XmlElement el = node as XmlElement;
				if (el == null)
					continue;
				StoreAddon (GetAttributeWithDefault <string> (el, nsmgr, "vendor-id", null, true),
					    GetAttributeWithDefault <string> (el, nsmgr, "vendor-display", null, true),
					    TagId, TagDisplay,
					    GetAttributeWithDefault <bool> (el, nsmgr, "unsure", false, true));
			}
		}

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);

			// In the upstream format, missing API level and tag display default to empty strings,
			// not null.
			ApiLevel = GetChildWithDefault (element, nsmgr, "sdk:api-level", "", false);
			Abi = GetChildWithDefault (element, nsmgr, "sdk:abi", "armeabi-v7a", false);
			TagId = GetChildWithDefault (element, nsmgr, "sdk:tag-id", "default", false);
			TagDisplay = GetChildWithDefault (element, nsmgr, "sdk:tag-display", "", false);
			
			XmlNodeList l = element.SelectNodes ("sdk:add-on", nsmgr);
			if (l == null || l.Count == 0)
				return;

			foreach (XmlNode node in l) {
				XmlElement el = node as XmlElement;
				if (el == null)
					continue;
				// Upstream add-ons are always stored with Unsure set to false.
				StoreAddon (GetChildWithDefault (el, nsmgr, "sdk:vendor-id", "", true),
					    GetChildWithDefault (el, nsmgr, "sdk:vendor-display", "", true),
					    TagId, TagDisplay, false);
			}
		}

		/// <summary>
		/// Throws ArgumentException for an empty vendor id or display, which ends the whole
		/// element's parse. The list is created only when the first add-on arrives, so AddonsInfo
		/// stays null for images without add-ons.
		/// </summary>
		void StoreAddon (string vendorId, string vendorDisplay, string nameId, string nameDisplay, bool unsure)
		{
			if (String.IsNullOrEmpty (vendorId))
				throw new ArgumentException ("vendorId");
			if (String.IsNullOrEmpty (vendorDisplay))
				throw new ArgumentException ("vendorDisplay");

			if (AddonsInfo == null)
				AddonsInfo = new List <AndroidAddonDependencyInfo> ();

			AddonsInfo.Add (new AndroidAddonDependencyInfo {
				ApiLevel = this.ApiLevel,
				NameDisplay = nameDisplay,
				NameId = nameId,
				VendorDisplay = vendorDisplay,
				VendorId = vendorId,
				Unsure = unsure
			});
		}

		protected override string GetInternalName ()
		{
			if (String.IsNullOrEmpty (internalName))
				internalName = String.Join ("-", new string[] { "system-image", ApiLevel, Abi, FormatAddonVendors (AddonsInfo) });

			return internalName;
		}

		/// <summary>
		/// Joins the vendor ids with "_" in list order; a null or empty list gives "default".
		/// </summary>
		internal static string FormatAddonVendors (List <AndroidAddonDependencyInfo> addons)
		{
			if (addons == null || addons.Count == 0)
				return "default";

			return String.Join ("_", addons.Select (adi => adi.VendorId));
		}
	}
}
