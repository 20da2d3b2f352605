/*
 * Logging contracts shared by the installer parts: the levels, the error context a log call carries,
 * the data a logger picks out of it, and the static Logger that the Android SDK code writes through
 * to whatever ILogAdapter the host program registers.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Installer.Common
{
	public enum LogErrorLevel : short
	{
		Debug,
		Info,
		Warning,
		Error,
		Exception
	}

	public enum ErrorLocation
	{
		Other,
		TasksManager,
		DownloadService
	}

	public enum OperationStatus
	{
		Succeeded,
		Failed,
		FatalError
	}

	public interface ILoggerData
	{
		Type LoggerType { get; set; }
		int LoggerId { get; set; }
		object Data { get; set; }
	}

	public interface IErrorContext
	{
		LogErrorLevel Level { get; set; }
		List <ILoggerData> LoggerData { get; set; }
		string Data { get; set; }
		bool DataIsFilePath { get; set; }
		Exception Exception { get; set; }
	}

	public interface ILogger
	{
		LogErrorLevel TriggerLevel { get; set; }
		uint ID { get; set; }
		bool Quit { get; set; }
		System.Threading.Thread WorkerThread { get; }
		void Enqueue (IErrorContext context);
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

	public static class Logger
	{
		public static ILogAdapter LogAdapter { get; set; }

		public static void SetOperationStatus (OperationStatus status)
		{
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
