/*
 * Describes the platform-tools catalogue entry, which maps to AndroidComponentPlatformTool,
 * reports itself as essential and has the fixed internal name "platform-tool".
 */
using System;

using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:platform-tool", "platform-tools", typeof (AndroidComponentPlatformTool))]
	internal class AndroidPlatformToolDescriptor : AndroidComponentDescriptorBase
	{
		protected override string DefaultDescription
		{
			get { return "platform tools"; }
		}

		public override bool IsEssential
		{
			get { return true; }
		}

		public AndroidPlatformToolDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override string GetInternalName ()
		{
			return "platform-tool";
		}
	}
}
