/*
 * Descriptor for license entries in both formats. Its attribute sets Ignore, it reads nothing
 * beyond the base class, and its internal name is "license".
 */
using System;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:license", "license", typeof (AndroidComponentLicense), Ignore = true)]
	class AndroidLicenseDescriptor : AndroidComponentDescriptorBase
	{
		public AndroidLicenseDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override string GetInternalName ()
		{
			return "license";
		}
	}
}
