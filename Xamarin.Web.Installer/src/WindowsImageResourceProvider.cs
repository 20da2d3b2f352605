/*
 * Loads bitmaps by name from the Properties.Resources resource set of the assembly that defines
 * IImageResourceProvider. Each result, found or not, is wrapped in a WindowsNativeImageResource.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Resources;

namespace Xamarin.Web.Installer
{
	public class WindowsImageResourceProvider : IImageResourceProvider
	{
		static readonly Assembly resourceAssembly;
		static readonly ResourceManager resourceManager;

		static WindowsImageResourceProvider ()
		{
			resourceAssembly = typeof (IImageResourceProvider).Assembly;
			resourceManager = new ResourceManager ("Xamarin.Web.Installer.Properties.Resources", resourceAssembly);
		}

		public IImageResource Load (string name)
		{
			// An empty or null name skips the lookup and returns a wrapper around null rather than
			// null itself.
			if (String.IsNullOrEmpty (name))
				return new WindowsNativeImageResource (null);
			return new WindowsNativeImageResource (TryToLoadFromResources (name));
		}

		/// <summary>
		/// Returns null when the resource is missing, is not a Bitmap, or the lookup throws. An
		/// exception is logged, not rethrown.
		/// </summary>
		Bitmap TryToLoadFromResources (string name)
		{
			try {
				return resourceManager.GetObject (name, null) as Bitmap;
			} catch (Exception ex) {
				Log.Exception ("Failed to load the '{0}' bitmap resource from assembly.", ex, name);
				return null;
			}
		}
	}
}
