/*
 * Writes queued contexts to one log file, optionally creating the file's folder when the logger is
 * constructed.
 */
namespace Xamarin.Web.Installer {

	using System;
	using System.IO;

	public class FileLogger : BaseLogger
	{
		string outputPath;
		bool loggingImpossible;

		public FileLogger (string outputPath, bool createParentDirectory = true)
		{
			if (String.IsNullOrEmpty (outputPath))
				throw new ArgumentException ("outputPath");

			this.outputPath = outputPath;

			if (createParentDirectory && !File.Exists (outputPath)) {
				string dir = Path.GetDirectoryName (outputPath);

				if (!String.IsNullOrEmpty (dir) && !Directory.Exists (dir))
					Directory.CreateDirectory (dir);
			}
		}

		/// <summary>
		/// If the file cannot be created, this logger stops writing for good. Any other write error
		/// is swallowed, so only that context is lost.
		/// </summary>
		protected override void Write (IErrorContext context)
		{
			if (loggingImpossible)
				return;

			try {
				WriteContextToFile (context, this.outputPath);
			} catch (CannotWriteLogFileException) {
				loggingImpossible = true;
			} catch {
			}
		}
	}
}
