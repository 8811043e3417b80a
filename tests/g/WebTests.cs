/*
 * Tests the HTTP client against a loopback HttpListener that echoes the method, path with query,
 * and body, and tests the query-string and deflate helpers. Serve picks a free port with a
 * throwaway TcpListener and starts a background thread that answers until the listener closes.
 * /missing returns 404 and /chunked replies without a Content-Length.
 */
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using g;
using g.Web;
using Xunit;

namespace Jalmevik.Tests.g
{
	/// <summary>
	/// 013's HTTP client against a loopback listener, and its query-string and deflate helpers.
	/// </summary>
	public class WebTests
	{
		static HttpListener Serve(out string prefix)
		{
			// Port 0 gives a free port. It is freed again so HttpListener can bind it.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			prefix = "http://127.0.0.1:" + port + "/";
			var listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext c;
					// GetContext throws once the listener is disposed, which ends the thread.
					try { c = listener.GetContext(); } catch { return; }
					string body = new StreamReader(c.Request.InputStream).ReadToEnd();
					byte[] reply = Encoding.UTF8.GetBytes(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " " + body);
					c.Response.StatusCode = c.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
					if (c.Request.Url.AbsolutePath == "/chunked") c.Response.SendChunked = true;
					else c.Response.ContentLength64 = reply.Length;
					c.Response.OutputStream.Write(reply, 0, reply.Length);
					c.Response.Close();
				}
			}) { IsBackground = true }.Start();
			return listener;
		}

		[Fact]
		public void GetsAndPostsAFormOverLoopback()
		{
			string prefix;
			using (var listener = Serve(out prefix))
			{
				var c = new HttpClient();
				var qs = new xdicstring { { "q", "a b" } };
				Assert.True(c.PerformGetRequest(prefix + "find", qs));
				Assert.Equal(HttpStatusCode.OK, c.StatusCode);
				// The space in the value is sent as "+". An empty GET body leaves a trailing space
				// in the echo.
				Assert.Equal("GET /find?q=a+b ", c.Body);

				Assert.True(c.PerformPostRequest(prefix + "save", new xdicstring { { "name", "x&y" }, { "n", "1" } }));
				// Form pairs keep their insertion order, and "&" inside a value becomes %26.
				Assert.Equal("POST /save name=x%26y&n=1", c.Body);

				// Returns false on 404 but still reads the body and status.
				Assert.False(c.PerformGetRequest(prefix + "missing"));
				Assert.Equal(HttpStatusCode.NotFound, c.StatusCode);
				Assert.Equal("GET /missing ", c.Body);

				// A chunked reply has no Content-Length; its body is still read.
				Assert.True(c.PerformGetRequest(prefix + "chunked"));
				Assert.Equal("GET /chunked ", c.Body);
			}
		}

		[Fact]
		public void QueryStringAndUrlencodeRoundTrip()
		{
			var nvc = new NameValueCollection();
			// arr_to_pair_qs takes alternating names and values. Decoding must restore =, <, %, +
			// and the empty value unchanged.
			http_helper.qs_to_nvc(nvc, http_helper.arr_to_pair_qs("k&1", "a=b <c> 100% +1", "e", ""));
			Assert.Equal("a=b <c> 100% +1", nvc["k&1"]);
			Assert.Equal("", nvc["e"]);
			// arr_to_qs names its values by position: p0, p1.
			Assert.Equal("p0=5&p1=x+y", http_helper.arr_to_qs(5, "x y"));
			// A pair with a second "=" is rejected.
			Assert.Throws<http_bad_request_ex>(() => http_helper.qs_to_nvc(nvc, "a=b=c"));
			// With an empty dictionary no "?" is added.
			Assert.Equal("/p", http_helper.dic_to_url("/p", new xdicstring()));
		}

		[Fact]
		public void DeflateRoundTrip()
		{
			byte[] text = Encoding.UTF8.GetBytes(new string('a', 1000) + "压缩");
			var ms = new MemoryStream();
			ms.Write(text, 0, text.Length);
			// compress picks deflate from the accepted list, compresses the stream in place and
			// returns the chosen scheme.
			Assert.Equal("deflate", http_helper.compress("gzip, deflate", ms));
			Assert.True(ms.Length < text.Length);
			http_helper.decompress("deflate", ms);
			Assert.Equal(text, ms.ToArray());
			// A schema list without deflate leaves the stream as it is.
			Assert.Null(http_helper.compress("gzip", ms));
			Assert.Equal(text, ms.ToArray());
			// Only deflate can be decompressed, and gzip throws.
			Assert.Throws<System.NotSupportedException>(() => http_helper.decompress("gzip", ms));
		}
	}
}
