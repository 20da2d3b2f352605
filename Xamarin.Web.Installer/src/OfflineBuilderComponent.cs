/*
 * Holds one component of an offline build: its name, size, download URL, target file name and
 * whether it is done.
 */
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.Win32;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	public class OfflineBuilderComponent
	{
		public string Name { get; set; }
		public ulong Size { get; set; }
		public bool Done { get; set; }
		public string Url { get; set; }
		public string TargetFileName { get; set; }
	}
}
