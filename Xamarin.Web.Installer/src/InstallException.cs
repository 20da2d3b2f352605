/*
 * Exception raised when the manifest is missing or cannot be written, carrying a settable
 * UserCanceledOperation flag.
 */
namespace Xamarin.Web.Installer
{
    using System;

    [Serializable]
    public class InstallException : Exception
    {
        public bool UserCanceledOperation { get; set; }
        public InstallException (string msg) : base (msg) {}
        public InstallException (string msg, Exception innerException) : base (msg, innerException) {}
    }
}
