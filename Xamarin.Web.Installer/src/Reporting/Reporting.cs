/*
 * What RemoteLogger sends to and reads from the remote logging server: the session token taken
 * from the Hello response's ETag, and the server's reply to each request.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Xamarin.Web.Installer.Reporting
{
	public enum InstallationStatus : short
	{
		InvalidStatus,
		InProgress,
		Successful,
		Failed,
		AbortedByUser,
		UnhandledException
	}

	public enum InstallationFailureCause : short
	{
		None,
		Other,
		ExternalProcessFailure
	}

	public enum ReportItemStatus
	{
		Rejected,
		Accepted
	}

	public class ReportResponse
	{
		public ReportItemStatus Status { get; set; }
	}

	/// <summary>
	/// OriginalToken is the ETag without its quotes; TokenHash its SHA-1 in hex.
	/// </summary>
	public class Token
	{
		public string OriginalToken { get; private set; }
		public string TokenHash { get; private set; }

		public void Parse (string etag)
		{
			OriginalToken = (etag ?? String.Empty).Trim ().Trim ('"');
			using (var sha = SHA1.Create ())
				TokenHash = BitConverter.ToString (sha.ComputeHash (Encoding.UTF8.GetBytes (OriginalToken))).Replace ("-", String.Empty).ToLowerInvariant ();
		}
	}
}

namespace Xamarin.Web.Installer.Reporting.Models
{
	/// <summary>
	/// One log, component or session record, named in the server's short field names.
	/// </summary>
	public class ReportItem
	{
		public string UID { get; set; }
		public string MID { get; set; }
		public string Tag { get; set; }
		public string TID { get; set; }
		public string ML { get; set; }
		public string IS { get; set; }
		public string FC { get; set; }
		public string IV { get; set; }
		public string Message { get; set; }
		public string CName { get; set; }
		public string CVer { get; set; }
		public string CPre { get; set; }
		public string Os64Bit { get; set; }
		public string OSFlavor { get; set; }
		public string OSName { get; set; }
		public string OSVersion { get; set; }
		public string OSVersionString { get; set; }
		public string PlatformID { get; set; }

		public ReportItem Clone ()
		{
			return (ReportItem) MemberwiseClone ();
		}
	}
}
