/*
 * Chooses Android system images to download: flags for all ABIs and all tags, plus explicit tag
 * and ABI lists.
 */
using System.Collections.Generic;
using Xamarin.Installer.AndroidSDK;

namespace Xamarin.Web.Installer
{
	public class AndroidSystemImageOptions
	{
		public bool DownloadAllABIs { get; set; }
		public bool DownloadAllTags { get; set; }
		public IList<string> Tags { get; set; }
		public IList<AndroidSystemImageAbi> ABIs { get; set; }
	}
}
