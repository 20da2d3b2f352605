/*
 * Fills the inherited operating-system fields once, at construction, from a single
 * WindowsVersionInfo snapshot.
 */
using System;
using System.Text;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	public class WindowsOperatingSystemInfo : OperatingSystemInfo
	{
		WindowsVersionInfo verinfo;

		public WindowsOperatingSystemInfo ()
		{
			verinfo = new WindowsVersionInfo (null);
			Is64Bit = verinfo.SystemBits == 64;
			Name = verinfo.Name;
			Flavor = GetFullOsFlavor ();
			FullVersionString = verinfo.ToString ();
			Version = verinfo.Version;
			IsWindowsXp = verinfo.IsWindowsXP;
		}

		/// <summary>
		/// Builds the edition text, adding the trimmed service pack in parentheses when one exists,
		/// for example "Professional (Service Pack 1)".
		/// </summary>
		string GetFullOsFlavor ()
		{
			var sb = new StringBuilder ();
			sb.Append (verinfo.Edition);

			string sp = verinfo.ServicePack.SafeTrim ();
			if (!String.IsNullOrEmpty (sp)) {
				sb.Append (" (");
				sb.Append (sp);
				sb.Append (')');
			}

			return sb.ToString ();
		}
	}
}
