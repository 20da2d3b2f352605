/*
 * Public IErrorContext that callers can pass to logging calls, which fill in its level, data and
 * file-path flag, plus an Add helper for attaching logger data.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.Web.Installer
{
    public class LoggerErrorContext : IErrorContext
    {
        public LogErrorLevel Level {
            get; set;
        }

        public List <ILoggerData> LoggerData {
            get; set;
        }

        public string Data {
            get; set;
        }

        public bool DataIsFilePath {
            get; set;
        }

        public Exception Exception {
            get; set;
        }

        /// <summary>
        /// Skips null entries and creates LoggerData on first use, so callers need not initialize
        /// it.
        /// </summary>
        public void Add (ILoggerData loggerData)
        {
            if (loggerData == null)
                return;

            if (LoggerData == null)
                LoggerData = new List<ILoggerData> ();

            LoggerData.Add (loggerData);
        }
    }
}
