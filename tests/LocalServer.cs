using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// The runs share the process environment that points the program at a server.
[assembly: Xunit.CollectionBehavior (DisableTestParallelization = true)]

/// <summary>
/// A download and logging server on 127.0.0.1 for the tests: serves the files it is given by
/// path, answers the remote logger's posts and records every request.
/// </summary>
sealed class LocalServer : IDisposable
{
	readonly HttpListener listener = new HttpListener ();
	public readonly ConcurrentDictionary <string, byte[]> Files = new ConcurrentDictionary <string, byte[]> ();
	public readonly ConcurrentQueue <string> Requests = new ConcurrentQueue <string> ();
	public readonly ConcurrentQueue <string> TrackBodies = new ConcurrentQueue <string> ();
	public string BaseUrl { get; }

	public LocalServer ()
	{
		var probe = new TcpListener (IPAddress.Loopback, 0);
		probe.Start ();
		int port = ((IPEndPoint) probe.LocalEndpoint).Port;
		probe.Stop ();
		BaseUrl = "http://127.0.0.1:" + port + "/";
		listener.Prefixes.Add (BaseUrl);
		listener.Start ();
		new Thread (Serve) { IsBackground = true }.Start ();
	}

	void Serve ()
	{
		while (listener.IsListening) {
			HttpListenerContext ctx;
			try {
				ctx = listener.GetContext ();
			} catch (Exception) {
				return;
			}
			string path = ctx.Request.Url.AbsolutePath.Replace ("//", "/");
			Requests.Enqueue (ctx.Request.HttpMethod + " " + path);
			byte[] body;
			if (ctx.Request.HttpMethod == "POST" && path.StartsWith ("/log/", StringComparison.Ordinal)) {
				ctx.Response.Headers [HttpResponseHeader.ETag] = "\"session-1\"";
				body = Encoding.UTF8.GetBytes ("{\"Status\":1}");
			} else if (ctx.Request.HttpMethod == "POST" && path == "/track") {
				using (var reader = new StreamReader (ctx.Request.InputStream))
					TrackBodies.Enqueue (reader.ReadToEnd ());
				body = Encoding.UTF8.GetBytes ("1");
			} else if (!Files.TryGetValue (path, out body)) {
				ctx.Response.StatusCode = 404;
				body = new byte [0];
			}
			ctx.Response.ContentLength64 = body.Length;
			if (ctx.Request.HttpMethod != "HEAD")
				ctx.Response.OutputStream.Write (body, 0, body.Length);
			ctx.Response.Close ();
		}
	}

	public void Dispose ()
	{
		listener.Close ();
	}
}
