/*
 * Sends installer log entries to a remote logging server as JSON POST requests. Write turns each
 * log context into a ReportItem and queues it with its endpoint URL. Then, depending on Enabled,
 * it either stops or opens a session through SayHello, whose response ETag becomes the token
 * stamped on each item. The queue is flushed only after the send interval unless the entry carries
 * status data or the context is null, with one request per endpoint URL. Consecutive failures
 * shrink later timeouts, and after more than ten failures of either kind LoggingImpossible turns
 * true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Xamarin.Analytics;
using Xamarin.Web.Installer.Reporting;
using Xamarin.Web.Installer.Reporting.Models;

namespace Xamarin.Web.Installer
{
	public class RemoteLogger : BaseLogger
	{
		const string HELLO_ACTION      = "/Hello";
		const string MESSAGE_ACTION    = "/LogMessage";
		const string COMPONENT_ACTION  = "/LogComponent";
		/// <summary>
		/// Milliseconds between flushes; StatusLoggerData entries and a null context skip this
		/// wait.
		/// </summary>
		const int    SERVER_SEND_INTERVAL = 2500;
		/// <summary>
		/// Both limits are tested with &gt;, so the eleventh failure in a row stops further
		/// attempts.
		/// </summary>
		const uint   MAX_HELLO_ATTEMPTS = 10;
		const uint   MAX_LOG_ATTEMPTS = 10;
		const int    LONG_REQUEST_ITEMS_THRESHOLD = 50; // If the are more than this many items to be sent in one request, use longer timeout
		const int    DEFAULT_REQUEST_TIMEOUT = 10000;
		const int    LONG_REQUEST_TIMEOUT = 20000;
		const int    MINIMUM_REQUEST_TIMEOUT = 200;

		Type myType;
		string serverUrl;
		/// <summary>
		/// Null until SayHello succeeds; its OriginalToken and TokenHash go into each item's Tag
		/// and TID.
		/// </summary>
		Token logSessionToken;
		DateTime lastSend;
		Queue <Tuple <string, ReportItem>> itemsQueue;
		uint failedHelloAttempts;
		uint failedLogAttempts;
		AnalyticsEnable enabled;
		
		public AnalyticsEnable Enabled { 
			get {
				return enabled;
			}
			set {
				enabled = value;
			}
		}
		
		Type dataItemType = typeof (ReportItem);
		
		/// <summary>
		/// These start at the default, are divided by the failure count on each retry and return to
		/// the default after a success.
		/// </summary>
		int helloRequestTimeout = DEFAULT_REQUEST_TIMEOUT;
		int logRequestTimeout = DEFAULT_REQUEST_TIMEOUT;
			
		public override bool LoggingImpossible {
			get {
				return failedHelloAttempts > MAX_HELLO_ATTEMPTS || failedLogAttempts > MAX_LOG_ATTEMPTS;
			}
		}
		
		public RemoteLogger (string serverUrl, AnalyticsEnable enabled)
		{
			if (String.IsNullOrEmpty (serverUrl))
				throw new ArgumentNullException ("serverUrl");

			myType = GetType ();
			this.enabled = enabled;
			this.serverUrl = serverUrl;
			itemsQueue = new Queue <Tuple <string, ReportItem>> ();
			lastSend = DateTime.Now;
		}
		
		protected override void Write(IErrorContext context)
		{
			if (enabled == AnalyticsEnable.No)
				return;
			
			// Queue our item
			string url;
			ReportItem item = null;
			bool canSendQuickly = false;

			if (context != null) {
				if (context.LoggerData != null && context.LoggerData.Count > 0) {
					// First choice is data aimed at this logger: a null or matching LoggerType,
					// and a LoggerId that is negative or equal to ID.
					ILoggerData d = context.LoggerData.FirstOrDefault (data => {
						if (data.LoggerType != null && data.LoggerType != myType)
							return false;
						
						if (data.LoggerId >= 0 && data.LoggerId != (int) ID)
							return false;
						
						return true;
					});
					
					// Otherwise the first entry whose Data is exactly a ReportItem is used,
					// whatever logger it names.
					if (d == null)
						d = context.LoggerData.FirstOrDefault (data => {
							if (data.Data == null || data.Data.GetType () != dataItemType)
								return false;
							
							return true;
						});
					else {
						// A targeted entry whose Data is not exactly a ReportItem is discarded
						// without trying the fallback, so an empty ReportItem is built instead.
						if (d.Data == null || d.Data.GetType () != dataItemType)
							d = null;
					}

					if (d != null) {
						item = d.Data as ReportItem;
						canSendQuickly = d is StatusLoggerData;
					}
				}
				
				if (item == null)
					item = new ReportItem ();
				else
					item = item.Clone ();

				string actionName;
				// Without a component name the item is a message for /LogMessage, with its text
				// taken from the context data or, when DataIsFilePath is set, from the file it
				// names; with a component name it goes to /LogComponent and its Message is
				// cleared.
				if (String.IsNullOrEmpty (item.CName)) {
					actionName = MESSAGE_ACTION;
					if (context.DataIsFilePath)
						item.Message = ReadFile (context.Data);
					else
						item.Message = context.Data;
				} else {
					actionName = COMPONENT_ACTION;
					item.Message = null;
				}
				
				item.UID = Utilities.InstallationId;
				item.MID = Utilities.MachineId;
				// Items queued before a session exists get their Tag and TID when the queue is
				// flushed.
				if (logSessionToken != null) {
					item.Tag = logSessionToken.OriginalToken;
					item.TID = logSessionToken.TokenHash;
				}
				item.ML = context.Level.AsString ();
				url = serverUrl + actionName;
				
				if (String.IsNullOrEmpty (item.IS))
					item.IS = InstallationStatus.InvalidStatus.AsString ();
				
				itemsQueue.Enqueue (new Tuple <string, ReportItem> (url, item));
			}
			
			// Maybe only queues; the backlog goes out on a later Write after Enabled is set to a
			// value other than No or Maybe.
			if (enabled == AnalyticsEnable.Maybe)
				return;
			
			if (logSessionToken == null) {
				if (failedHelloAttempts > MAX_HELLO_ATTEMPTS) {
					LogInternalError (String.Format ("Session start failed too many times: {0}", failedHelloAttempts), null);
					return;
				}
				
				if (!SayHello (serverUrl + HELLO_ACTION) || logSessionToken == null) {
					LogInternalError ("Session start failure.", null);
					return;
				}
			}
			
			if (failedLogAttempts > MAX_LOG_ATTEMPTS) {
				LogInternalError (String.Format ("Logging failed too many times: {0}", failedLogAttempts), null);
				return;
			}

			// Check whether enough time has passed since our last successful attempt to send data
			DateTime now = DateTime.Now;
			TimeSpan tspan = now - lastSend;
			// Example: an entry 1.2 s after the last flush stays queued, while one 3 s after
			// flushes everything queued so far; a null context queues nothing and skips this wait.
			if (!canSendQuickly && context != null && tspan.TotalMilliseconds <= SERVER_SEND_INTERVAL)
				return;

			// lastSend moves even when the queue is empty or the sends fail, so the next wait
			// counts from here.
			lastSend = now;
			if (itemsQueue.Count == 0)
				return;
			
			Token tag = null;
			bool result = true;

			// Group messages by URL and deliver each group in a separate request
			Dictionary <string, List <ReportItem>> items = new Dictionary <string, List <ReportItem>> (StringComparer.OrdinalIgnoreCase);
			while (itemsQueue.Count > 0) {
				Tuple <string, ReportItem> itemData = itemsQueue.Dequeue ();
				url = itemData.Item1;
				item = itemData.Item2;

				if (String.IsNullOrEmpty (item.Tag))
					item.Tag = logSessionToken.OriginalToken;

				if (String.IsNullOrEmpty (item.TID))
					item.TID = logSessionToken.TokenHash;

				if (item == null || String.IsNullOrEmpty (url))
					continue;

				List <ReportItem> groupItems;
				if (!items.TryGetValue (url, out groupItems)) {
					groupItems = new List <ReportItem> ();
					items [url] = groupItems;
				}
				groupItems.Add (item);
			}
			
			var reportResponse = new ReportResponse ();
			foreach (KeyValuePair<string, List <ReportItem>> groupItem in items) {

				url = groupItem.Key;
				List <ReportItem> groupItems = groupItem.Value;
				try {
					// Example: after 3 failures the 10000 ms timeout becomes 3333, and a fourth
					// failure makes the next one 833; the value compounds until a success resets
					// it, with a 200 ms floor.
					if (failedLogAttempts > 1) {
						logRequestTimeout /= (int) failedLogAttempts;
						if (logRequestTimeout < MINIMUM_REQUEST_TIMEOUT)
							logRequestTimeout = MINIMUM_REQUEST_TIMEOUT;
					}
					
					// Groups over 50 items always get 20 s. Because grabToken is true, a response
					// without an ETag also counts as a failure; the returned token is not used.
					if (!SendToLoggingServer <ReportResponse> (url, groupItems, true, out tag, out reportResponse, groupItems.Count > LONG_REQUEST_ITEMS_THRESHOLD ? LONG_REQUEST_TIMEOUT : logRequestTimeout) || reportResponse == null || reportResponse.Status != ReportItemStatus.Accepted) {
						LogInternalError ("Message item not delivered.", null);
						if (reportResponse == null)
							LogInternalError ("Received null status.", null);
						result = false;
						failedLogAttempts++;
						// Failed groups are not requeued; once the limit is passed, the remaining
						// dequeued groups are not sent either.
						if (failedLogAttempts > MAX_LOG_ATTEMPTS)
							break;
					} else {
						failedLogAttempts = 0;
						logRequestTimeout = DEFAULT_REQUEST_TIMEOUT;
					}
				} catch (Exception ex) {
					LogInternalError ("Message item not delivered. Exception thrown.", ex);
					result = false;
				}
			}

			if (!result)
				LogInternalError ("Some messages failed to be delivered", null);
		}
		
		/// <summary>
		/// Opens a session by posting installation, machine and OS details; the out argument writes
		/// the ETag token straight into logSessionToken, which a failed attempt clears again.
		/// </summary>
		bool SayHello (string url)
		{
			OperatingSystemInfo osInfo = Utilities.OSInformation;
			var item = new ReportItem {
				UID = Utilities.InstallationId,
				MID = Utilities.MachineId,
				Os64Bit = osInfo.Is64Bit.ToString (),
				OSFlavor = osInfo.Flavor,
				OSName = osInfo.Name,
				OSVersion = osInfo.Version.ToString (),
				OSVersionString = osInfo.FullVersionString,
				PlatformID = Environment.OSVersion.Platform.ToString (),
				IV = Utilities.GetInstallerVersionString (),
			};
			
			var reportResponse = new ReportResponse ();
			bool ret;
			try {
				if (failedHelloAttempts > 1) {
					helloRequestTimeout /= (int) failedHelloAttempts;
					if (helloRequestTimeout < MINIMUM_REQUEST_TIMEOUT)
						helloRequestTimeout = MINIMUM_REQUEST_TIMEOUT;
				}
					
				ret = SendToLoggingServer <ReportResponse> (url, item, true, out logSessionToken, out reportResponse, helloRequestTimeout);
				// A missing or non-Accepted response counts as a failed attempt; an exception
				// returns false without counting.
				if (!ret || reportResponse == null || reportResponse.Status != ReportItemStatus.Accepted) {
					logSessionToken = null;
					failedHelloAttempts++;
					LogInternalError ("Message item not delivered.", null);
					if (reportResponse == null)
						LogInternalError ("Received null status.", null);
					ret = false;
				} else {
					failedHelloAttempts = 0;
					helloRequestTimeout = DEFAULT_REQUEST_TIMEOUT;
				}
			} catch (Exception ex) {
				ret = false;
				logSessionToken = null;
				LogInternalError ("Session start unsuccessful. Exception thrown.", ex);
			}

			return ret;
		}
		
		/// <summary>
		/// A missing path, a missing file or a read failure all give an empty string, so the
		/// message is sent with empty text.
		/// </summary>
		string ReadFile (string path)
		{
			if (String.IsNullOrEmpty (path) || !File.Exists (path))
				return String.Empty;
			
			try {
				return File.ReadAllText (path);
			} catch (Exception ex) {
				LogInternalError (String.Format ("Failed to read file {0} to be included in the log.", path), ex);
				return String.Empty;
			}
		}
		
		/// <summary>
		/// Serializes item to compact JSON, posts it as UTF-8 with the given timeout and
		/// deserializes the whole response body into T. Each transport failure is logged and
		/// returns false; JsonConvert exceptions reach the caller.
		/// </summary>
		bool SendToLoggingServer <T> (string url, object item, bool grabToken, out Token token, out T result, int requestTimeout = DEFAULT_REQUEST_TIMEOUT) where T: class, new()
		{
			token = null;
			result = null;
			
			// Null and default-valued properties are left out, so unset ReportItem fields are not
			// sent.
			var jss = new JsonSerializerSettings {
				NullValueHandling = NullValueHandling.Ignore,
				DefaultValueHandling = DefaultValueHandling.Ignore
			};
			string json = JsonConvert.SerializeObject (item, Formatting.None, jss);
			byte[] jsonAsBytes = Encoding.UTF8.GetBytes (json);
			
			var request = WebRequest.Create(url) as HttpWebRequest;
			request.Method = "POST";
			request.ContentType = "application/json; charset=utf-8";
			request.ContentLength = jsonAsBytes.Length;
			request.UserAgent = Utilities.UserAgent;
			request.Timeout = requestTimeout;

			Stream stream = null;
			try {
				using (stream = request.GetRequestStream ()) {
					stream.Write (jsonAsBytes, 0, jsonAsBytes.Length);
				}
			} catch (Exception ex) {
				LogInternalError ("Failed to get request stream. Exception was thrown.", ex);
				return false;
			}
			
			HttpWebResponse resp = null;
			try {
				resp = request.GetResponse () as HttpWebResponse;
				if (resp == null || !request.HaveResponse) {
					LogInternalError ("No response from logging server.", null);
					return false;
				}
			} catch (WebException we) {
				LogInternalError ("Exception while receiving response.", we);
				return false;
			}
			
			if (grabToken) {
				string strTag = resp.Headers [HttpResponseHeader.ETag];
				if (String.IsNullOrEmpty (strTag)) {
					LogInternalError ("Invalid response from the server.", null);
					resp.Close ();
					return false;
				}
				
				token = new Token ();
				token.Parse (strTag);
			}
			
			var sb = new StringBuilder ();
			var buff = new char [8192];
			int read;

			try {
				stream = resp.GetResponseStream ();
			} catch (Exception ex) {
				LogInternalError ("Exception thrown while retrieving response stream.", ex);
				return false;
			}
			
			try {
				using (var sr = new StreamReader (stream)) {
					while ((read = sr.Read (buff, 0, buff.Length)) > 0) {
						sb.Append (buff, 0, read);
					}
				}
			} catch (Exception ex) {
				LogInternalError ("Exeption thrown while reading response.", ex);
				return false;
			} finally {
				if (resp != null)
					resp.Close ();
			}

			result = JsonConvert.DeserializeObject <T> (sb.ToString ());
			return true;
		}
	}
}
