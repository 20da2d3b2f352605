/*
 * Reads a documentation entry from the catalogue, taking its required API level and optional code
 * name, and maps it to AndroidComponentDoc with the fixed internal name "doc".
 */
using System;
using System.Xml;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:doc", "doc-unsupported", typeof (AndroidComponentDoc), Ignore = true)]
	internal class AndroidDocDescriptor : AndroidComponentDescriptorBase
	{
		public string CodeName { get; private set; }
		public uint ApiLevel { get; private set; }

		protected override string DefaultDescription
		{
			get { return "documentation"; }
		}

		public AndroidDocDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);

			// uint.Parse throws on text that is not a whole non-negative number, so a malformed
			// api-level stops parsing of this entry.
			ApiLevel    = uint.Parse (element.GetChildElement (nsmgr, "sdk:api-level", true).InnerText.Trim ());
			var codeElement = element.GetChildElement (nsmgr, "sdk:codename", false);
			if (codeElement != null)
				CodeName    = codeElement.InnerText.Trim ();
		}

		protected override string GetInternalName ()
		{
			return "doc";
		}
	}
}
