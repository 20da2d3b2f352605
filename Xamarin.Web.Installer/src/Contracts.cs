/*
 * Contracts of the installer core: the logging levels, the error context a log call carries and
 * the data a logger picks out of it, product strings and image loading.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Web.Installer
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

	public interface IProductStringsProvider
	{
		string ManifestDownloadRelativeURL { get; }
		string SizesDownloadRelativeURL { get; }
		string ManifestResourceNamespace { get; }
		string SizesResourceName { get; }
		string ManifestResourceName { get; }
		string ProductName { get; }
		string InstallerFlavorName { get; }
	}

	public interface IImageResource
	{
		object ImageObject { get; }
	}

	public interface INativeImageResource <T> : IImageResource
	{
		T Image { get; }
	}

	public interface IImageResourceProvider
	{
		IImageResource Load (string name);
	}
}
