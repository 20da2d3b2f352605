/*
 * Attribute placed on descriptor classes. It names the element in the upstream manifest, the
 * element in the vendor manifest, and the component type the descriptor produces; Ignore marks
 * entries to be skipped.
 */
using System;
using Xamarin.Installer.Common;

namespace Xamarin.Installer.AndroidSDK
{
	[AttributeUsage (AttributeTargets.Class)]
	class AndroidComponentAttribute : Attribute
	{
		public string ElementName { get; set; }
		public string XamarinElementName { get; set; }
		public Type ComponentType { get; set; }
		public bool Ignore { get; set; }

		public AndroidComponentAttribute (string elementName, string xamarinElementName, Type componentType)
		{
			// Both names are trimmed before being checked and stored, so " sdk:tool " is kept as
			// "sdk:tool", and names made only of white space are rejected.
			if (String.IsNullOrEmpty (elementName.SafeTrim ()))
				throw new ArgumentException ("Must not be null, empty or only white space", "elementName");
			if (String.IsNullOrEmpty (xamarinElementName.SafeTrim ()))
				throw new ArgumentException ("Must not be null, empty or only white space", "xamarinElementName");
			if (componentType == null)
				throw new ArgumentNullException ("componentType");
			// The component type must be AndroidComponentBase itself or a type derived from it.
			if (!typeof (AndroidComponentBase).IsAssignableFrom (componentType))
				throw new ArgumentException ("type must derive from AndroidComponentBase", "componentType");

			ElementName = elementName.SafeTrim ();
			XamarinElementName = xamarinElementName.SafeTrim ();
			ComponentType = componentType;
		}
	}
}
