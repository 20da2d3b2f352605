/*
 * Wraps a Bitmap that may be null, exposing the same instance typed through Image and untyped
 * through ImageObject.
 */
using System.Drawing;

namespace Xamarin.Web.Installer
{
    public class WindowsNativeImageResource : INativeImageResource<Bitmap>
    {
	    Bitmap image;
	    public Bitmap Image
	    {
		    get { return image; }
	    }

	    public object ImageObject
	    {
		    get { return image; }
	    }

	    public WindowsNativeImageResource (Bitmap image)
	    {
		    this.image = image;
	    }
    }
}
