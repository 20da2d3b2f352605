/*
 * Routes user-facing errors to subscribers of ErrorPosted. Post wraps a summary, detail, location
 * and exception into an ErrorContext stamped with local-time ticks, then raises the event on the
 * caller's thread. The service is a lazily created singleton.
 */
namespace Xamarin.Web.Installer {

	using System;

	public sealed class ErrorContext
	{
		public object ReturnToPage                   { get; set; }
		public string ErrorSummary                   { get; set; }
		public string ErrorDetail                    { get; set; }
		public Exception Exception                   { get; set; }
		public long TicksWhenAdded                   { get; set; }
		public ErrorLocation Location                { get; set; }
		public bool TerminateApplication             { get; set; }
	}

	public class ErrorService
	{
		public event EventHandler <ErrorServiceErrorPostedEventArgs> ErrorPosted;

		static ErrorService instance;
		static object instanceCreationLock = new object ();

		public static ErrorService Instance
		{
			get {
				// Double-checked locking ensures only one instance is created when several threads
				// first ask at the same time.
				if (instance == null) {
					lock (instanceCreationLock) {
						if (instance == null)
							instance = new ErrorService ();
					}
				}

				return instance;
			}
		}

		private ErrorService ()
		{}

		public void Post (string summary, ErrorLocation location = ErrorLocation.Other, Exception ex = null, string detail = null)
		{
			// A post is dropped, not stored, when there is no subscriber or the summary is empty,
			// so errors posted before anyone subscribes are lost.
			if (ErrorPosted == null || String.IsNullOrEmpty (summary))
				return;

			var ec = new ErrorContext {
				ErrorSummary                  = summary,
				ErrorDetail                   = detail,
				Location                      = location,
				Exception                     = ex,
				TicksWhenAdded                = DateTime.Now.Ticks
			};

			// Handler exceptions are logged, so Post never throws back into its caller.
			try {
				ErrorPosted (this, new ErrorServiceErrorPostedEventArgs { Context = ec });
			} catch (Exception e) {
				Log.Exception ("Failure in error handler.", e);
			}
		}
	}

	public class ErrorServiceErrorPostedEventArgs : EventArgs
	{
		public ErrorContext Context { get; internal set; }
	}
}
