/*
 * Reads a samples package's platform level and optional code name from its catalogue element, then
 * builds the install folder name from that level and caches it after the first request.
 */
using System;
using System.Xml;
using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:sample", "sample-unsupported", typeof (AndroidComponentSamples), Ignore = true)]
	class AndroidSamplesDescriptor : AndroidComponentDescriptorBase
	{
		string internalName;

		public uint ApiLevel { get; private set; }
		public string CodeName { get; private set; }

		public AndroidSamplesDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);

			// uint.Parse throws unless the trimmed text is a non-negative whole number.
			ApiLevel = uint.Parse (element.GetChildElement (nsmgr, "sdk:api-level", true).InnerText.Trim ());
			var codename = element.GetChildElement (nsmgr, "sdk:codename", false);
			if (codename != null)
				CodeName = codename.InnerText.Trim ();
		}

		protected override string GetInternalName ()
		{
			// For example, level 23 gives "samples/android-23"; the code name is never part of the
			// folder name.
			if (String.IsNullOrEmpty (internalName))
				internalName = "samples/android-" + ApiLevel;
			return internalName;
		}
	}
}
