/*
 * Provides the shared machinery for loggers: callers hand error contexts to Enqueue, and a
 * foreground worker thread started in the constructor drains the queue about every 100 ms. The
 * worker passes each context to the subclass's Write, then calls Write with null once per drain.
 * Setting Quit ends the worker after one last drain. Failures inside the logging code go to a
 * per-instance internal log file under a temp folder. Static helpers turn text into timestamped,
 * level-tagged lines, both for subclass files and for an optional shared fallback file.
 */
namespace Xamarin.Web.Installer {
	using System;
	using System.Collections.Concurrent;
	using System.IO;
	using System.Text;
	using System.Threading;

	public abstract class BaseLogger : ILogger
	{
		public static string FallbackLogFilePath { get; set; }

		private Thread worker;
		private string internalErrorLogPath;
		private readonly object internalErrorLock = new object ();

		private ConcurrentQueue<IErrorContext> contextQueue = new ConcurrentQueue<IErrorContext> ();

		public virtual LogErrorLevel TriggerLevel { get; set; }
		public virtual uint ID { get; set; }
		public virtual bool Quit { get; set; }

		public virtual bool LoggingImpossible { get; private set; }

		public Thread WorkerThread {
			get { return worker; }
		}

		public BaseLogger ()
		{
			worker = new Thread (WriteWorker);
			// As a foreground thread, the worker keeps the process alive until Quit is set and the
			// worker returns.
			worker.IsBackground = false;
			worker.Start ();

			// Internal logs go into a subfolder of the base temp directory; if that folder cannot
			// be created, the system temp folder is used instead.
			string path = Path.Combine (Utilities.BaseTempDirectory, "internal_logs");
			if (!Directory.Exists (path)) {
				try {
					Directory.CreateDirectory (path);
				} catch {
					path = Path.GetTempPath ();
				}
			}

			try {
				// The name is the concrete class name plus the current UTC tick count in lowercase
				// hex, so each logger instance gets its own file.
				internalErrorLogPath = Path.Combine (path, GetType ().Name + "." + DateTime.UtcNow.Ticks.ToString ("x") + ".log");
			} catch {
				internalErrorLogPath = null;
			}
		}

		/// <summary>
		/// Enqueue the context so that writing it can be deferred to happen in the background.
		/// </summary>
		/// <param name="context">Context.</param>
		public virtual void Enqueue (IErrorContext context)
		{
			// Null contexts are dropped here rather than queued, as are all contexts for loggers
			// flagged as unable to log.
			if (context == null || LoggingImpossible)
				return;

			this.contextQueue.Enqueue (context);
		}

		/// <summary>
		/// Called on internal errors of the logging system.
		/// Writes the message to a file which can be retrieved to help determine
		/// why the logging system is misbehaving.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <param name="ex">Ex.</param>
		protected virtual void LogInternalError (string message, Exception ex = null)
		{
			if (string.IsNullOrEmpty (message))
				return;

			// The lock keeps the message lines and exception lines of one call together when
			// several threads report at once. Write failures only go to standard error, so this
			// method does not throw.
			lock (internalErrorLock) {
				try {
					File.AppendAllLines (this.internalErrorLogPath, message.Split (new char[] { '\n' }));
				} catch (Exception exx) {
					Console.Error.WriteLine ("Error while writing internal error log file. {0}", exx);
				}

				if (ex == null)
					return;

				try {
					File.AppendAllLines (this.internalErrorLogPath, ex.ToString ().Split (new char[] { '\n' }));
				} catch (Exception exx) {
					Console.Error.WriteLine ("Error while writing internal error log file. {0}", exx);
				}
			}
		}

		/// <summary>
		/// Quit is checked before each sleep, so once it is set the loop still performs a final
		/// FlushQueue before returning. Items queued before Quit are therefore still written.
		/// </summary>
		private void WriteWorker ()
		{
			while (true) {
				if (Quit) {
					try {
						FlushQueue ();
					} catch (Exception ex) {
						LogInternalError ("Exception while flushing message queue on quit.", ex);
					}
					return;
				} else {
					Thread.Sleep (100);
					try {
						FlushQueue ();
					} catch (Exception ex) {
						LogInternalError ("Exception while flushing message queue after sleep.", ex);
					}
				}
			}
		}

		/// <summary>
		/// Dequeues until the queue is empty, catching each Write failure so that one bad context
		/// does not stop the rest. Items added while the drain is running are picked up in the same
		/// pass.
		/// </summary>
		private void FlushQueue ()
		{
			if (!LoggingImpossible) {
				while (!contextQueue.IsEmpty) {
					IErrorContext context;
					if (contextQueue.TryDequeue (out context)) {
						if (context != null) {
							try {
								Write (context);
							} catch (Exception ex) {
								LogInternalError ("Exception while writing context.", ex);
							}
						}
					}
				}
			} else {
				LogInternalError ("Logging is impossible for this logger.", null);
			}

			// Write is handed null after every drain; WriteContextToFile returns at once for null.
			Write (null);
		}

		private static readonly string[] lineSplit = new string[] { Environment.NewLine };

		public static void WriteLogLines (LogErrorLevel level, string text, StreamWriter sw, bool noTimeStamp = false)
		{
			// Splitting on the platform newline and dropping blanks means that "a\r\n\r\n  b " on
			// Windows writes two lines, "a" and "b". Each line gets an optional timestamp and the
			// level in brackets.
			string[] lines = text.Split (lineSplit, StringSplitOptions.RemoveEmptyEntries);

			foreach (string s in lines) {
				string t = s.Trim ();
				if (!string.IsNullOrEmpty (t)) {
					if (!noTimeStamp)
						WriteLogStamp (sw);
					sw.Write ("[{0}] ", level);
					sw.WriteLine (t);
				}
			}
		}

		private static readonly object fallbackLogFileLock = new object ();

		/// <summary>
		/// Appends to the file named by FallbackLogFilePath and does nothing when that path is
		/// unset. The static lock serializes every writer in the process, and failures are printed
		/// to standard error rather than thrown.
		/// </summary>
		public static void WriteFallback (LogErrorLevel level, string message, bool noTimeStamp = false)
		{
			string path = FallbackLogFilePath;
			if (string.IsNullOrEmpty (path)) {
				return;
			}

			string dir = Path.GetDirectoryName (path);
			lock (fallbackLogFileLock) {
				try {
					if (!Directory.Exists (dir))
						Directory.CreateDirectory (dir);
				} catch (Exception ex) {
					Console.Error.WriteLine (ex);
				}

				try {
					using (var w = new StreamWriter (path, true, Encoding.UTF8)) {
						WriteLogLines (level, message, w, noTimeStamp);
					}
				} catch (Exception ex) {
					Console.Error.WriteLine (ex);
				}
			}
		}

		/// <summary>
		/// Returns the context's text, reading it from disk when Data is a file path. Yields null
		/// for a null context, empty data, or a path that does not exist.
		/// </summary>
		public static string GetTextFromContext (IErrorContext context)
		{
			if (context == null)
				return null;

			string txt = context.Data;

			if (string.IsNullOrEmpty (txt))
				return null;

			if (context.DataIsFilePath) {
				if (!File.Exists (txt))
					return null;
				txt = File.ReadAllText (txt);
			}

			return txt;
		}

		public static void WriteContextToFile (IErrorContext context, string filePath)
		{
			if (context == null || string.IsNullOrEmpty (filePath))
				return;

			// Creating the file first turns an unwritable path into CannotWriteLogFileException,
			// which FileLogger uses to stop logging. Later failures surface as ordinary
			// exceptions.
			if (!File.Exists (filePath)) {
				try {
					using (File.Open (filePath, FileMode.Create, FileAccess.Write, FileShare.None)) { }
				} catch {
					throw new CannotWriteLogFileException ();
				}
			}

			string txt = GetTextFromContext (context);

			if (txt == null)
				return;

			using (var fsw = new StreamWriter (File.Open (filePath, FileMode.Append, FileAccess.Write, FileShare.None), Encoding.UTF8)) {
				// Content read from a file (DataIsFilePath) is written without timestamps but is
				// still tagged with the context's level.
				WriteLogLines (context.Level, txt, fsw, context.DataIsFilePath);
				fsw.Flush ();
			}
		}

		private static void WriteLogStamp (StreamWriter sw)
		{
			DateTime now = DateTime.UtcNow;
			// Writes a UTC stamp as year-month-day hour:minute:second.milliseconds. Every part
			// after the year is zero-padded, so 7 ms prints as 007.
			sw.Write ("[{0}-{1}-{2} {3}:{4}:{5}.{6:D3}] ", now.Year, now.Month.ToString ("D2"), now.Day.ToString ("D2"), now.Hour.ToString ("D2"),
				now.Minute.ToString ("D2"), now.Second.ToString ("D2"), now.Millisecond);
		}

		protected class CannotWriteLogFileException : Exception
		{
			public CannotWriteLogFileException ()
			{
			}
		}

		/// <summary>
		/// Receives each dequeued context and, after every drain, null. Exceptions thrown here are
		/// caught by the worker and go to the internal error log.
		/// </summary>
		protected abstract void Write (IErrorContext context);
	}
}
