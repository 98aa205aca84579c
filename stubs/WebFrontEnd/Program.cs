// Stand-in for SharePoint's web front end (IIS), which can't be had here, and for Debian's xsp4, which does not start:
// `mono WebFrontEnd.exe <site folder> [port]` serves the folder on http://127.0.0.1:<port>/ (default 8080), handing
// every request, with its verb, headers and posted body, to the ASP.NET application host of the folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebFrontEnd
{
	public static class Program
	{
		static string site;
		static SiteHost host;

		public static void Main(string[] args)
		{
			site = Path.GetFullPath(args[0]);
			int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
			host = SiteHost.Create(site);
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("Serving " + site + " on http://127.0.0.1:" + port + "/");
			while (true) {
				HttpListenerContext context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(_ => Serve(context));
			}
		}

		static void Serve(HttpListenerContext context)
		{
			try {
				var body = new MemoryStream();
				context.Request.InputStream.CopyTo(body);
				var headers = context.Request.Headers.AllKeys.Select(k => new[] { k, context.Request.Headers[k] }).ToArray();
				SiteHost used = host;
				Func<Reply> process = () => host.Process(context.Request.HttpMethod, context.Request.Url.ToString(), headers, body.ToArray());
				Reply reply;
				try {
					reply = process();
				} catch (Exception gone) when (gone is AppDomainUnloadedException || gone is RemotingException) {
					// a change to web.config or bin has unloaded the site's domain, as IIS restarts a site (after a web.config
					// error, the host is gone without the domain saying so): host the site anew
					lock (site) if (host == used) host = SiteHost.Create(site);
					reply = process();
				}
				context.Response.StatusCode = reply.Status;
				foreach (string[] header in reply.Headers) {
					if (header[0] == "Content-Type") context.Response.ContentType = header[1];
					else if (header[0] != "Content-Length" && header[0] != "Transfer-Encoding" && header[0] != "Connection") context.Response.AddHeader(header[0], header[1]);
				}
				context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
			} catch (Exception oops) {
				Console.WriteLine(oops);
			}
			context.Response.Close();
		}
	}

	[Serializable]
	public class Reply
	{
		public int Status = 200;
		public List<string[]> Headers = new List<string[]>();
		public byte[] Body;
		public string Text => System.Text.Encoding.UTF8.GetString(Body);
	}

	// The ASP.NET application host of the site: it runs in the site's application domain.
	public class SiteHost : MarshalByRefObject
	{
		public static SiteHost Create(string site) => (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site);

		public override object InitializeLifetimeService() => null;

		public Reply Process(string verb, string url, string[][] headers, byte[] body)
		{
			var request = new Request(verb, new Uri(url), headers, body);
			HttpRuntime.ProcessRequest(request);
			request.Done.WaitOne();
			request.Reply.Body = request.Output.ToArray();
			return request.Reply;
		}
	}

	class Request : SimpleWorkerRequest
	{
		readonly string verb;
		readonly Uri url;
		readonly string[][] headers;
		readonly byte[] body;
		internal readonly Reply Reply = new Reply();
		internal readonly MemoryStream Output = new MemoryStream();
		internal readonly ManualResetEvent Done = new ManualResetEvent(false);

		public Request(string verb, Uri url, string[][] headers, byte[] body)
			: base("", url.Query.TrimStart('?'), TextWriter.Null)
		{
			this.verb = verb;
			this.url = url;
			this.headers = headers;
			this.body = body;
		}

		public override string GetHttpVerbName() => verb;
		public override string GetUriPath() => url.AbsolutePath;
		public override string GetFilePath() => url.AbsolutePath;
		/// <summary>
		/// Always empty, so a path such as /page.aspx/more is not split into file path and path
		/// info, as IIS splits it.
		/// </summary>
		public override string GetPathInfo() => "";
		public override string GetFilePathTranslated() => Path.Combine(HttpRuntime.AppDomainAppPath, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'));
		public override string GetRawUrl() => url.PathAndQuery;
		public override string GetServerName() => url.Host;
		public override int GetLocalPort() => url.Port;
		public override string GetUnknownRequestHeader(string name) => headers.Where(h => string.Equals(h[0], name, StringComparison.OrdinalIgnoreCase)).Select(h => h[1]).FirstOrDefault();
		public override string GetKnownRequestHeader(int index) => GetUnknownRequestHeader(GetKnownRequestHeaderName(index));
		public override string[][] GetUnknownRequestHeaders() => headers.Where(h => GetKnownRequestHeaderIndex(h[0]) < 0).ToArray();
		public override byte[] GetPreloadedEntityBody() => body;
		public override int GetPreloadedEntityBodyLength() => body.Length;
		public override int GetTotalEntityBodyLength() => body.Length;
		public override bool IsEntireEntityBodyIsPreloaded() => true;
		public override int ReadEntityBody(byte[] buffer, int size) => 0;

		public override void SendStatus(int statusCode, string statusDescription) => Reply.Status = statusCode;
		public override void SendKnownResponseHeader(int index, string value) => Reply.Headers.Add(new[] { GetKnownResponseHeaderName(index), value });
		public override void SendUnknownResponseHeader(string name, string value) => Reply.Headers.Add(new[] { name, value });
		public override void SendResponseFromMemory(byte[] data, int length) => Output.Write(data, 0, length);

		public override void SendResponseFromMemory(IntPtr data, int length)
		{
			var bytes = new byte[length];
			Marshal.Copy(data, bytes, 0, length);
			Output.Write(bytes, 0, length);
		}

		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (FileStream file = File.OpenRead(filename)) {
				file.Position = offset;
				var bytes = new byte[length < 0 ? file.Length - offset : length];
				file.Read(bytes, 0, bytes.Length);
				Output.Write(bytes, 0, bytes.Length);
			}
		}

		/// <summary>
		/// Flushing sends nothing: the whole response stays in Output until the request ends, while
		/// IIS sends flushed output at once.
		/// </summary>
		public override void FlushResponse(bool finalFlush) { }
		public override void EndOfRequest() => Done.Set();
		public override void CloseConnection() => Done.Set(); // ASP.NET's error page, and its 503 while the site shuts down, end here
	}
}
