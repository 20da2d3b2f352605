/*
 * Reads an NDK entry's release and release tag from either manifest format and builds its internal
 * name from them. The vendor format takes both from attributes. The upstream format hands the
 * element and the base URL to AndroidUtilities, which returns both values.
 */
using System;
using System.Xml;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:ndk", "ndk", typeof (AndroidComponentNDK))]
	class AndroidNDKDescriptor : AndroidComponentDescriptorBase
	{
		/// <summary>
		/// Built on the first GetInternalName call and then reused, so the release must already
		/// have been read by then.
		/// </summary>
		string internalName;

		public string Release { get; private set; }
		public string ReleaseTag { get; private set; }

		public AndroidNDKDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override void RetrieveInformationXamarin (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationXamarin (element, nsmgr);

			Release = GetAttributeWithDefault <string> (element, nsmgr, "release", null, true);
			ReleaseTag = GetAttributeWithDefault <string> (element, nsmgr, "release-tag", null, true);
		}

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);
			
			string release, releaseTag;
			AndroidUtilities.ParseNDKVersionFromGoogleManifest (element, nsmgr, BaseURL, out release, out releaseTag);
			Release = release;
			ReleaseTag = releaseTag;
		}

		protected override string GetInternalName ()
		{
			if (String.IsNullOrEmpty (internalName))
				internalName = String.Format ("android-ndk-r{0}{1}", Release, ReleaseTag);

			return internalName;
		}
	}
}
