/*
 * The static Logger that the Android SDK code writes through to whatever ILogAdapter the host
 * program registers, and the status it reports.
 */
using System;

namespace Xamarin.Installer.Common
{
	/// <summary>
	/// This status is not logged. Logger.SetOperationStatus passes it to the host's IHelpers.
	/// </summary>
	public enum OperationStatus
	{
		Succeeded,
		Failed,
		FatalError
	}

	public interface ILogAdapter
	{
		void Debug (string format, params object[] args);
		void Debug (string format, Exception ex, params object[] args);
		void Error (string format, params object[] args);
		void Exception (string format, Exception ex, params object[] args);
		void Info (string format, params object[] args);
		void Warning (string format, params object[] args);
	}

	/// <summary>
	/// Each method forwards to LogAdapter with the same arguments. Until a host assigns an adapter,
	/// every call does nothing.
	/// </summary>
	public static class Logger
	{
		public static ILogAdapter LogAdapter { get; set; }

		public static void SetOperationStatus (OperationStatus status)
		{
			// Status goes to CommonUtilities.Helpers rather than to LogAdapter. It is dropped when
			// no helpers are registered.
			CommonUtilities.Helpers?.SetOperationStatus (status);
		}

		public static void Debug (string format, params object[] args) => LogAdapter?.Debug (format, args);
		public static void Debug (string format, Exception ex, params object[] args) => LogAdapter?.Debug (format, ex, args);
		public static void Error (string format, params object[] args) => LogAdapter?.Error (format, args);
		public static void Exception (string format, Exception ex, params object[] args) => LogAdapter?.Exception (format, ex, args);
		public static void Info (string format, params object[] args) => LogAdapter?.Info (format, args);
		public static void Warning (string format, params object[] args) => LogAdapter?.Warning (format, args);
	}
}
