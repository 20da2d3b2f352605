/*
 * Collects log messages from any thread and delivers them on one dedicated thread started by the
 * static constructor. Each public overload formats its text with FormatWithFallback, and
 * WriteToLoggers then hides mapped strings, stamps level and data on a context, and queues it. The
 * worker drains the queue every 100 ms and hands each context to every registered logger whose
 * trigger level allows it, or to a fallback file when none is registered. Error and Exception also
 * raise an analytics event with the same hidden strings. The worker is a foreground thread, so it
 * keeps the process running until QuitWriters sets quit, waits for it to deliver what is queued
 * and stops the loggers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Xamarin.Web.Installer;

namespace Xamarin.Web.Installer
{
    public static class Log
    {
        /// <summary>
        /// Wait per logger in QuitWriters; with three loggers that never stop, shutdown can wait up
        /// to 45 seconds.
        /// </summary>
        const int LOGGER_THREAD_JOIN_TIMEOUT = 15 * 1000; // 15 seconds

        /// <summary>
        /// Central queue, filled by WriteToLoggers from any thread and emptied only by the
        /// WriterWorker thread.
        /// </summary>
        static readonly ConcurrentQueue <IErrorContext> logMessageQueue = new ConcurrentQueue <IErrorContext> ();
        /// <summary>
        /// Registered loggers, keyed by the ID that RegisterLogger assigns.
        /// </summary>
        static readonly ConcurrentDictionary <uint, ILogger> loggers = new ConcurrentDictionary <uint, ILogger> ();
        /// <summary>
        /// Last assigned ID; Interlocked.Increment makes the first logger 1, the next 2, and so on.
        /// </summary>
        static int loggerId = 0;
        /// <summary>
        /// Set by QuitWriters; WriterWorker checks it between passes to end its loop.
        /// </summary>
        static bool quit = false;
        /// <summary>
        /// The WriterWorker thread, which QuitWriters waits for.
        /// </summary>
        static readonly Thread writerThread;

        /// <summary>
        /// Maps text to hide to its replacement; applied to every logged message that is not a file
        /// path.
        /// </summary>
        public static ConcurrentDictionary <string,string> AnonimizationMappings {
            get; private set;
        }

        static Log ()
        {
            AnonimizationMappings = new ConcurrentDictionary <string, string> (StringComparer.Ordinal);
            writerThread = new Thread (WriterWorker) {
                IsBackground = false
            };
            writerThread.Start ();
        }

        /// <summary>
        /// Gives the logger a fresh ID, replacing any it had, and stores it under that ID; returns
        /// -1 for null, otherwise the new ID. Registering the same logger twice leaves two entries
        /// under different IDs that both point to it.
        /// </summary>
        public static int RegisterLogger (ILogger logger)
        {
            if (logger == null)
                return -1;

            logger.ID = (uint)Interlocked.Increment (ref loggerId);
            loggers [logger.ID] = logger;
            return (int)logger.ID;
        }

        /// <summary>
        /// Removes the logger by its current ID; nothing happens for null or for an ID that is not
        /// registered.
        /// </summary>
        public static void UnregisterLogger (ILogger logger)
        {
            if (logger == null || loggers.IsEmpty || !loggers.ContainsKey (logger.ID))
                return;

            ILogger unused;
            loggers.TryRemove (logger.ID, out unused);
        }

        public static void Debug (string message)
        {
            Debug (message, (IErrorContext) null);
        }

        public static void Debug (string format, params object[]parms)
        {
            Debug (format, (IErrorContext) null, parms);
        }

        /// <summary>
        /// The null binds to the params array, so FormatWithFallback gets null and the text is
        /// logged as it stands.
        /// </summary>
        public static void Debug (string format, IErrorContext context)
        {
            Debug (format, context, null);
        }

        /// <summary>
        /// As in every level method, a null or empty format drops the message entirely.
        /// </summary>
        public static void Debug (string format, IErrorContext context, params object[] parms)
        {
            string msg = FormatWithFallback (format, parms);
            if (msg == null)
                return;

            WriteToLoggers (LogErrorLevel.Debug, context, msg);
        }

        public static void Debug (string message, Exception ex)
        {
            Debug (message, ex, (IErrorContext) null);
        }

        public static void Debug (string format, Exception ex, params object[] parms)
        {
            Debug (format, ex, null, parms);
        }

        public static void Debug (string format, Exception ex, IErrorContext context, params object[] parms)
        {
            string msg = FormatWithFallback (format, parms);
            if (msg == null)
                return;

            Debug (msg, ex, context);
        }

        /// <summary>
        /// A new internal context carries the exception only when the caller gave no context; a
        /// caller's context keeps whatever Exception it already had. The exception's full ToString,
        /// including the stack trace, is appended on a new line.
        /// </summary>
        static void Debug (string message, Exception ex, IErrorContext context)
        {
            if (context == null)
                context = new InternalErrorContext {
                    Exception = ex,
                };

            var sb = new StringBuilder (message);

            if (ex != null) {
                sb.AppendLine ();
                sb.Append (ex.ToString ());
            }

            WriteToLoggers (LogErrorLevel.Debug, context, sb.ToString ());
        }

        public static void Error (string message)
        {
            Error (message, (IErrorContext) null);
        }

        public static void Error (string format, params object[] parms)
        {
            Error (format, (IErrorContext) null, parms);
        }

        public static void Error (string format, IErrorContext context)
        {
            Error (format, context, null);
        }

        /// <summary>
        /// When analytics is enabled, every error also sends an installCrashed event carrying the
        /// formatted message, with the mapped strings hidden, before the message is queued.
        /// </summary>
        public static void Error (string format, IErrorContext context, params object[] parms)
        {
            string msg = FormatWithFallback (format, parms);
            if (msg == null)
                return;

            if (Analytics.Enabled) {
                var data = new Dictionary <string, object> (StringComparer.Ordinal) {
                    { "failureOther", Anonymize (msg) }
                };
                Analytics.Event ("installCrashed", data);
            }
            WriteToLoggers (LogErrorLevel.Error, context, msg);
        }

        public static void Exception (string message, Exception ex)
        {
            Exception (message, ex, (IErrorContext) null);
        }

        public static void Exception (string format, Exception ex, params object[] parms)
        {
            Exception (format, ex, null, parms);
        }

        public static void Exception (string format, Exception ex, IErrorContext context, params object[] parms)
        {
            string msg = FormatWithFallback (format, parms);
            if (msg == null)
                return;

            Exception (msg, ex, context);
        }

        /// <summary>
        /// Analytics receives only the exception's type name and message, and only when an
        /// exception is given; the logged text also includes the full ToString.
        /// </summary>
        static void Exception (string message, Exception ex, IErrorContext context)
        {
            if (context == null)
                context = new InternalErrorContext {
                    Exception = ex
                };

            var sb = new StringBuilder (message);

            if (ex != null) {
                sb.AppendLine ();
                sb.Append (ex.ToString ());
            }

            if (Analytics.Enabled && ex != null) {
                var data = new Dictionary <string, object> (StringComparer.Ordinal) {
                    { "failureException", ex.GetType ().FullName + ": " + Anonymize (ex.Message) }
                };
                Analytics.Event ("installCrashed", data);
            }
            WriteToLoggers (LogErrorLevel.Exception, context, sb.ToString ());
        }

        /// <summary>
        /// Queues the path itself, flagged as a file path, so anonymization is skipped; nothing is
        /// logged for an empty path or for a file that does not exist at call time.
        /// </summary>
        public static void FileContents (LogErrorLevel level, string filePath, IErrorContext context = null)
        {
            if (String.IsNullOrEmpty (filePath))
                return;

            if (!File.Exists (filePath))
                return;

            WriteToLoggers (level, context, filePath, true);
        }

        public static void Info (string message)
        {
            Info (message, (IErrorContext) null);
        }

        public static void Info (string format, params object[] parms)
        {
            Info (format, (IErrorContext) null, parms);
        }

        public static void Info (string format, IErrorContext context)
        {
            // The cast picks the params overload explicitly, so the text is logged unformatted.
            Info (format, context, (object[]) null);
        }

        public static void Info (string format, IErrorContext context, params object[] parms)
        {
            string msg = FormatWithFallback (format, parms);
            if (msg == null)
                return;

            WriteToLoggers (LogErrorLevel.Info, context, msg);
        }

        public static void Warning (string message)
        {
            Warning (message, (IErrorContext) null);
        }

        public static void Warning (string format, params object[] parms)
        {
            Warning (format, (IErrorContext) null, parms);
        }

        public static void Warning (string format, IErrorContext context)
        {
            Warning (format, context, null);
        }

        public static void Warning (string format, IErrorContext context, params object[] parms)
        {
            string msg = FormatWithFallback (format, parms);
            if (msg == null)
                return;

            WriteToLoggers (LogErrorLevel.Warning, context, msg);
        }

        /// <summary>
        /// Sets quit and waits for the central worker to hand over everything queued, then for
        /// each logger sets Quit and waits up to 15 seconds for its worker thread; a timeout or
        /// exception is reported through WriteFallback, and the next logger is still handled.
        /// </summary>
        public static void QuitWriters ()
        {
            quit = true;
            writerThread.Join ();
            foreach (var kvp in loggers) {
                ILogger logger = kvp.Value;

                if (logger == null)
                    continue;

                try {
                    logger.Quit = true;
                    Thread worker = logger.WorkerThread;
                    if (worker != null) {
                        if (!worker.Join (LOGGER_THREAD_JOIN_TIMEOUT)) {
                            #pragma warning disable 0618
                            BaseLogger.WriteFallback (LogErrorLevel.Error, "Failed to join logger worker thread.");
                            #pragma warning restore 0618
                        }
                    }
                } catch (Exception ex) {
                    #pragma warning disable 0618
                    BaseLogger.WriteFallback (LogErrorLevel.Error, string.Format ("Failed to join logger worker thread. {0}", ex.ToString ()));
                    #pragma warning restore 0618
                }
            }
        }

        /// <summary>
        /// Returns null for an empty format, which callers treat as nothing to log. Without
        /// arguments the format comes back unchanged, so Info("{0} done") logs "{0} done"
        /// literally. A format that fails, such as "{1}" with one argument, becomes "Invalid
        /// format: {1}".
        /// </summary>
        static string FormatWithFallback (string format, params object[] parms)
        {
            if (String.IsNullOrEmpty (format))
                return null;

            if (parms == null || parms.Length == 0)
                return format;

            try {
                return String.Format (format, parms);
            }
            catch (FormatException) {
                return "Invalid format: " + format;
            }
            catch (Exception ex) {
                return "Exception '" + ex.GetType () + "' caught while trying to format: " + format;
            }
        }

        /// <summary>
        /// The text with every non-empty key in AnonimizationMappings replaced, for the loggers and
        /// for what leaves the log through analytics.
        /// </summary>
        static string Anonymize (string text)
        {
            return AnonimizationMappings.Where (m => !String.IsNullOrEmpty (m.Key)).Aggregate (text, (t, m) => t.Replace (m.Key, m.Value));
        }

        /// <summary>
        /// Every non-empty key in AnonimizationMappings is replaced wherever it occurs; with a
        /// mapping from "abc" to "X", "abcabc" becomes "XX". Dictionary enumeration order decides
        /// which of two overlapping keys applies first. A caller's context is updated in place with
        /// level, data and the file-path flag before it is queued.
        /// </summary>
        static void WriteToLoggers (LogErrorLevel level, IErrorContext context, string data, bool isFilePath = false)
        {
            if (data == null)
                data = string.Empty;
            else if (!isFilePath)
                data = Anonymize (data);

            if (context == null)
                context = new InternalErrorContext { Data = data };

            context.Level = level;
            context.Data = data;
            context.DataIsFilePath = isFilePath;
            logMessageQueue.Enqueue (context);
        }

        /// <summary>
        /// Drains everything queued, then sleeps 100 ms. Once quit is set the loop ends at the
        /// first pass that finds the queue empty, so anything queued before is still delivered.
        /// </summary>
        static void WriterWorker ()
        {
            while (!quit || !logMessageQueue.IsEmpty) {
                while (!logMessageQueue.IsEmpty) {
                    IErrorContext context;

                    if (logMessageQueue.TryDequeue (out context) && context != null)
                        WriteContextToLoggers (context);
                }
                Thread.Sleep (100);
            }
        }

        /// <summary>
        /// A logger gets the context only when its TriggerLevel is not above the message level. If
        /// a logger's Enqueue throws, the error goes to standard error and the context to the
        /// fallback file, once per failing logger, while the other loggers still receive it.
        /// </summary>
        static void WriteContextToLoggers (IErrorContext context)
        {
            if (context == null)
                return;

            if (loggers.IsEmpty) {
                WriteToFallbackFile (context);
                return;
            }
            ILogger logger;
		    foreach (var kvp in loggers) {
                logger = kvp.Value;
                if (logger == null)
                    continue;

                try {
                    if (logger.TriggerLevel > context.Level)
                        continue;

                    logger.Enqueue (context);
                } catch (Exception ex) {
                    Console.Error.WriteLine (ex);
                    WriteToFallbackFile (context);
                }
            }
        }

        /// <summary>
        /// Falls back twice: first to BaseLogger's fallback log file and, if that throws, to
        /// WriteFallback with the context's text, after which the exception goes to standard error.
        /// </summary>
        static void WriteToFallbackFile (IErrorContext context)
        {
            try {
                BaseLogger.WriteContextToFile (context, BaseLogger.FallbackLogFilePath);
            } catch (Exception ex) {
                #pragma warning disable 0618
                BaseLogger.WriteFallback (context.Level, BaseLogger.GetTextFromContext (context));
                #pragma warning restore 0618
                Console.Error.WriteLine (ex);
            }
        }
    }
}
