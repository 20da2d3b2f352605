/*
 * Small conversion helpers for strings, image resources, CountdownEvent counts, versions and
 * enums. AsString and AsEnumValue carry enum values as numeric strings, the form the report items
 * use.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading;

using Xamarin.Web.Installer.Reporting;

namespace Xamarin.Web.Installer
{
	public static class MiscExtensions
	{
		/// <summary>
		/// These four return null or empty input unchanged instead of passing it on.
		/// </summary>
		public static string UrlEncode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;

			return System.Web.HttpUtility.UrlEncode (str);
		}

		public static string HtmlEncode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;

			return WebUtility.HtmlEncode (str);
		}

		public static string UrlDecode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;

			return System.Web.HttpUtility.UrlDecode (str);
		}

		public static string HtmlDecode (this string str)
		{
			if (String.IsNullOrEmpty (str))
				return str;

			return WebUtility.HtmlDecode (str);
		}
		
		public static ReadOnlyCollection <T> AsReadOnly <T> (this SynchronizedCollection <T> collection)
		{
			return new ReadOnlyCollection <T> (collection);
		}
		
		/// <summary>
		/// A native resource's Image is returned as is, even when null; otherwise ImageObject must
		/// already be a TImage, or InvalidOperationException is thrown.
		/// </summary>
		public static TImage GetNativeImage <TImage> (this IImageResource res) where TImage: class
		{
			if (res == null)
				return null;

			INativeImageResource <TImage> nir = res as INativeImageResource <TImage>;
			if (nir != null)
				return nir.Image;

			TImage img = res.ImageObject as TImage;
			if (img == null)
				throw new InvalidOperationException (String.Format ("Image resource is not of native type '{0}'", typeof (TImage)));
			
			return img;
		}

		public static TImage GetNativeImage <TImage> (this IImageResource res, string fallbackResourceName) where TImage: class
		{
			return GetFallbackIfNeeded <TImage> (GetNativeImage <TImage> (res), fallbackResourceName);
		}

		/// <summary>
		/// img is null here only when res was null or a native resource had a null Image; the
		/// fallback is loaded through the provider and converted the same way.
		/// </summary>
		static TImage GetFallbackIfNeeded <TImage> (TImage img, string fallbackResourceName) where TImage: class
		{
			if (img != null || String.IsNullOrEmpty (fallbackResourceName))
				return img;

			return GetNativeImage <TImage> (Utilities.ImageResourceProvider.Load (fallbackResourceName));
		}
		
		/// <summary>
		/// Increment and decrement skip a null or set event, and decrement also skips a zero count,
		/// since AddCount and Signal throw in those states.
		/// </summary>
		public static void SafeIncrement (this CountdownEvent cev)
		{
			if (cev == null || cev.IsSet)
				return;
			
			cev.AddCount (1);
		}

		public static void SafeDecrement (this CountdownEvent cev)
		{
			if (cev == null || cev.IsSet || cev.CurrentCount <= 0)
				return;
			
			cev.Signal ();
		}

		/// <summary>
		/// Example: " 1.2 " parses as 1.2; "3" fails Version.TryParse, passes the integer test and
		/// becomes 3.0.0; null, empty or "abc" give 0.0.0.0.
		/// </summary>
		public static Version AsVersion (this string v)
		{
			string version = (v ?? String.Empty).Trim ();
			if (!String.IsNullOrEmpty (version)) {
				Version ver;

				if (Version.TryParse (version, out ver))
					return ver;

				int dummy;
				if (Int32.TryParse (version, out dummy)) {
					if (Version.TryParse (version + ".0.0", out ver))
						return ver;
				}
			}
			
			return new Version (0, 0, 0, 0);
		}

		/// <summary>
		/// Undefined parts (-1) print as 0, so Version(1, 2) renders as "1.2.0".
		/// </summary>
		public static string RenderForUser (this Version v)
		{
			if (v == null)
				return "0.0.0";

			return String.Format (
				"{0}.{1}.{2}",
				v.Major == -1 ? 0 : v.Major,
				v.Minor == -1 ? 0 : v.Minor,
				v.Build == -1 ? 0 : v.Build
			);
		}
		
		/// <summary>
		/// Writes the enum's numeric value, so a member with value 3 becomes "3"; a value outside
		/// the short range makes Convert.ChangeType throw OverflowException.
		/// </summary>
		public static string AsString <T> (this T enumValue) where T: struct
		{
			if (!typeof (T).IsEnum)
				throw new InvalidCastException ("An enum is required here.");
			
			return ((short) Convert.ChangeType (enumValue, typeof (short))).ToString ();
		}
		
		/// <summary>
		/// Only numeric text is accepted: "3" gives the member with value 3 if it is defined, while
		/// names, null or undefined numbers return defaultValue.
		/// </summary>
		public static T AsEnumValue <T> (this string status, T defaultValue) where T: struct
		{
			if (!typeof (T).IsEnum)
				throw new InvalidCastException ("An enum is required here.");

			long longVal;
			if (!Int64.TryParse (status, out longVal))
				return defaultValue;
			
			Type underlyingType = Enum.GetUnderlyingType (typeof (T));
			object val = Convert.ChangeType (longVal, underlyingType);
			if (!Enum.IsDefined (typeof (T), val))
				return defaultValue;
			
			return (T) Enum.ToObject (typeof (T), val);
		}
		
		/// <summary>
		/// Undefined numbers map to InvalidStatus here and to Info in AsLogErrorLevel.
		/// </summary>
		public static InstallationStatus AsInstallationStatus (this short status)
		{
			if (!Enum.IsDefined (typeof (InstallationStatus), status))
				return InstallationStatus.InvalidStatus;
			
			return (InstallationStatus) status;
		}

		public static LogErrorLevel AsLogErrorLevel (this short level)
		{
			if (!Enum.IsDefined (typeof (LogErrorLevel), level))
				return LogErrorLevel.Info;

			return (LogErrorLevel) level;
		}
	}
}
