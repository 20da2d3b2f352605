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
	public readonly ConcurrentQueue <string> LogBodies = new ConcurrentQueue <string> ();
	public string LogReply = "{\"Status\":1}";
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
				using (var reader = new StreamReader (ctx.Request.InputStream))
					LogBodies.Enqueue (reader.ReadToEnd ());
				ctx.Response.Headers [HttpResponseHeader.ETag] = "\"session-1\"";
				body = Encoding.UTF8.GetBytes (LogReply);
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

	const string Sdk = "xmlns:sdk=\"http://schemas.android.com/sdk/android/repository/12\"";

	/// <summary>
	/// The AVD of the Android SDK item, created for each of its two system image kinds from the
	/// platform's user data image.
	/// </summary>
	public const string AvdName = "InstallerTestPhone";
	public static readonly string AvdDirectory = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".android", "avd");

	/// <summary>
	/// Serves a Google repository with one platform, android-19, and an empty system image site,
	/// and returns the manifest's Android SDK item installing into targetDir.
	/// </summary>
	public string AddAndroidRepository (string targetDir = null)
	{
		Files ["/android/repository-12.xml"] = Encoding.UTF8.GetBytes (
			"<sdk:sdk-repository " + Sdk + "><sdk:platform><sdk:version>4.4</sdk:version><sdk:api-level>19</sdk:api-level><sdk:revision>4</sdk:revision>" +
			"<sdk:archives><sdk:archive><sdk:size>4</sdk:size><sdk:url>android-19_r04.zip</sdk:url></sdk:archive></sdk:archives></sdk:platform></sdk:sdk-repository>");
		Files ["/android/addons_list-2.xml"] = Encoding.UTF8.GetBytes (
			"<sdk:sdk-addons-list " + Sdk + "><sdk:sys-img-site><sdk:url>images/sys-img.xml</sdk:url></sdk:sys-img-site></sdk:sdk-addons-list>");
		Files ["/android/images/sys-img.xml"] = Encoding.UTF8.GetBytes ("<sdk:sdk-sys-img " + Sdk + "/>");
		Files ["/android/android-19_r04.zip"] = Zip (("android-4.4/android.jar", new byte [0]), ("android-4.4/images/userdata.img", new byte [0]));
		Files ["/android/sdk.zip"] = Zip (("tools/source.properties", Encoding.ASCII.GetBytes ("Pkg.Revision=24.4.1\n")));
		return "<Update><Name>Android SDK</Name><GenericName>ASDK</GenericName><Version>24.4.1</Version><Url>" + BaseUrl + "android/sdk.zip</Url>" +
			(targetDir == null ? "" : "<TargetDir>" + targetDir + "</TargetDir>") +
			"<RepositoryUrl>" + BaseUrl + "android/repository-12.xml</RepositoryUrl><Platforms>19</Platforms><SystemImageTags>google_apis,default</SystemImageTags>" +
			"<AVD><Name>" + AvdName + "</Name><BasePlatform>19</BasePlatform><SystemImageKinds>google_apis,default</SystemImageKinds></AVD></Update>";
	}

	public static byte[] Zip (params (string Name, byte[] Data)[] entries)
	{
		using (var zip = new Ionic.Zip.ZipFile ())
		using (var ms = new MemoryStream ()) {
			foreach (var entry in entries)
				zip.AddEntry (entry.Name, entry.Data);
			zip.Save (ms);
			return ms.ToArray ();
		}
	}

	public void Dispose ()
	{
		listener.Close ();
	}
}
