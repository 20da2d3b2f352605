/*
 * Describes the host operating system; only derived types set the values, and ToString renders
 * "Name vVersion (Flavor; FullVersionString), 64-bit" or the type name when Name is empty.
 */
using System;

namespace Xamarin.Web.Installer
{
	public class OperatingSystemInfo
	{
		public bool Is64Bit { get; protected set; }
		public bool IsWindowsXp { get; protected set; }
		public string Name { get; protected set; }
		public string Flavor { get; protected set; }
		public Version Version { get; protected set; }
		public string FullVersionString { get; protected set; }

		public override string ToString()
		{
			if (String.IsNullOrEmpty (Name))
				return base.ToString ();

			return String.Format ("{0} v{1} ({2}; {3}), {4}-bit", Name, Version, Flavor, FullVersionString, Is64Bit ? "64" : "32");
		}
	}
}
