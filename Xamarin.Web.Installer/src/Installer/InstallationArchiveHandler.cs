/*
 * Runs an installation archive through the action registered for its file extension, turning any
 * failure that is not already an InstallException into one. Progress reports are forwarded to
 * InstallationProgress subscribers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Xamarin.Web.Installer.Installer
{
	public abstract class InstallationArchiveHandler
	{
		/// <summary>
		/// Keys are matched against Path.GetExtension output, which includes the dot; for example,
		/// "setup.msi" looks up ".msi".
		/// </summary>
		protected abstract Dictionary <string, Action <string, bool>> ExtensionHandlers { get; }

		public Action <ProcessStartInfo, string, bool> ProcessCommandArguments { get; set; }
		public event EventHandler <InstallationProgressEventArgs> InstallationProgress;
		
		public void Install (string path, bool needsPrivileges)
		{
			if (string.IsNullOrEmpty (path))
				throw new ArgumentNullException ("path");
			
			string extension = Path.GetExtension (path);
			Dictionary <string, Action <string, bool>> handlers = ExtensionHandlers;
			if (handlers == null) {
				throw new InvalidOperationException ("Internal: no installation archive handlers defined.");
			}
			
			Action <string, bool> handler;
			if (!handlers.TryGetValue (extension, out handler) || handler == null)
				throw new InstallException (string.Format ("Unknown installation archive type '{0}'", extension));
			
			try {
				handler (path, needsPrivileges);
			} catch (InstallException) {
				throw;
			} catch (Exception ex) {
				throw new InstallException (string.Format ("Installation of archive '{0}' failed with exception.", path), ex);
			} finally {
				// Cleared after every attempt, whether it succeeds or fails, so it must be set
				// again before each Install call.
				ProcessCommandArguments = null;
			}
		}

		protected virtual void OnProgressUpdate (InstallationProgressEventArgs args)
		{
			// Subscriber exceptions are logged and swallowed, so a failing progress handler does
			// not abort the installation.
			if (args == null || InstallationProgress == null)
				return;

			try {
				InstallationProgress (this, args);
			} catch (Exception ex) {
				Log.Exception ("Installation progress update handler threw an exception.", ex);
			}
		}
	}
}
