/*
 * Holds the optional layoutlib API and revision numbers of a platform. Null means the value was
 * not given, and AndroidComponentPlatform writes only non-null values to source.properties.
 */
namespace Xamarin.Installer.AndroidSDK
{
	internal class AndroidLayoutlibSpec
	{
		public uint? Api { get; set; }
		public uint? Revision { get; set; }
		public AndroidLayoutlibSpec ()
		{
		}

		public AndroidLayoutlibSpec (uint api)
		{
			Api = api;
		}

		public AndroidLayoutlibSpec (uint api, uint revision)
		{
			Api = api;
			Revision = revision;
		}

		public AndroidLayoutlibSpec (uint? api, uint? revision = null)
		{
			Api = api;
			Revision = revision;
		}

		public override string ToString ()
		{
			return $"[AndroidLayoutlibSpec: Api={Api}, Revision={Revision}]";
		}
	}
}
