/*
 * Descriptor for source entries, flagged Ignore. Its vendor element name is "source-unsupported",
 * and its internal name is always "source".
 */
using System;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:source", "source-unsupported", typeof (AndroidComponentSource), Ignore = true)]
	class AndroidSourceDescriptor : AndroidComponentDescriptorBase
	{
		public AndroidSourceDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override string GetInternalName ()
		{
			return "source";
		}
	}
}
