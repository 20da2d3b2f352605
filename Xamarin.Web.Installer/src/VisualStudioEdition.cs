/*
 * Holds one Visual Studio release as VisualStudioDetector sees it: its fixed identity (tag, simple
 * version and installer feature name) plus whatever detection found. The setters are internal, so
 * code outside this assembly can only read it.
 */
using System;
namespace Xamarin.Web.Installer
{
	public class VisualStudioEdition
	{
		public int Tag { get; internal set; }
		public int SimpleVersion { get; internal set; }
		public string Version { get; internal set; }
		public string Edition { get; internal set; }
		public string DevenvPath { get; internal set; }
		public string ExtensionsDir { get; internal set;}
		public bool IsPresent { get; internal set; }
		public string InstallerFeatureName { get; internal set; }
		public Version InternalVersion { get; internal set; }
		public Version InternalDetectedVersion { get; internal set; }
	}
}
