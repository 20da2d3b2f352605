/*
 * Typed lookup in a Java properties set. It returns false, with result left at the default, when
 * the set is null, the key is absent, the value is blank after trimming, or conversion fails.
 */
using System;
using Kajabity.Tools.Java;

namespace Xamarin.Installer.AndroidSDK
{
	public static class Extensions
	{
		public static bool GetProperty <T> (this JavaProperties props, string name, out T result)
		{
			result = default (T);

			if (props == null)
				return false;
			string s = props.GetProperty (name);
			if (s != null)
				s = s.Trim ();

			if (String.IsNullOrEmpty (s))
				return false;

			// Strings skip conversion; other types go through Convert.ChangeType, so " 42 " read
			// as int yields 42.
			if (typeof (T) == typeof (string)) {
				result = (T)(object)s;
				return true;
			}

			try {
				result = (T)Convert.ChangeType (s, typeof (T));
			} catch {
				return false;
			}

			return true; ;
		}
	}
}
