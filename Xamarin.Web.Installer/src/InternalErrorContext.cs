/*
 * Plain settable IErrorContext that Log builds when a caller supplies no context, holding the
 * level and message data and, for Debug and Exception, the exception.
 */
using System;
using System.Collections.Generic;
using Xamarin.Web.Installer;

namespace Xamarin.Web.Installer
{
    internal sealed class InternalErrorContext : IErrorContext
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
    }
}
