/*
 * The services a host program hands to the shared installer code: file, download and registry
 * helpers.
 */
using System;

namespace Xamarin.Installer.Common
{
	public interface IHelpers
	{
		bool Is64BitOS { get; }
		string HomeDirectory { get; }
		string UserName { get; }
		bool IsCaseSensitiveFileSystem { get; }

		void SetOperationStatus (OperationStatus status);
		bool IsSpecialFile (string filePath);
		void CopySpecialFile (string source, string target);
		ulong GetUrlContentLength (Uri url);
		string Unzip (string baseDirectory, string archivePath, string fileOwnerName = null);
		ulong GetAndroidComponentOnDiskSize (Uri url);
		bool DownloadToString (Uri url, out string output);
		string GetPathForNamedDownload (string name);
		string GetRegistryKeyValue (string subKeyPath, string keyName, bool check64Node);
	}
}
