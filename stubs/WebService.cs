/*
 * Stand-in for MonoDevelop.Core.Web (not served by any registry here): sets up the process's web
 * requests to use the system proxy with default credentials and current TLS versions.
 */
using System.Net;

namespace MonoDevelop.Core.Web
{
	public static class WebService
	{
		public static void Initialize ()
		{
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy ();
			WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
		}
	}
}
