/*
 * Copies the example site into a fresh temp directory, points its web.config at the test database,
 * and starts it through serve.sh on free loopback ports. xUnit shares one Site across HostTests
 * through IClassFixture and disposes it afterwards, which stops the servers and deletes the copy.
 * Each test sends HTTP requests through Site.Get, which does not follow redirects and turns error
 * statuses into ordinary replies. One test writes a session row straight into MariaDB to give the
 * API a valid access token.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

namespace Jalmevik.Tests.Web
{
	/// <summary>
	/// A copy of 003's example site served by nginx and fastcgi-mono-server4 on loopback through
	/// 003_g/example/serve.sh.
	/// </summary>
	public class Site : IDisposable
	{
		/// <summary>
		/// The example folder lies under a directory two levels above the test binaries' base
		/// directory.
		/// </summary>
		static readonly string Example = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "003_g", "example"));
		/// <summary>
		/// A new GUID per Site keeps each copy in its own directory.
		/// </summary>
		readonly string _dir = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"));
		public string Root => Path.Combine(_dir, "site");
		public string Url { get; }

		public Site()
		{
			foreach (string f in Directory.GetFiles(Path.Combine(Example, "site"), "*", SearchOption.AllDirectories))
			{
				// The path below the example's site folder is kept; for example,
				// example/site/App_Data/x becomes Root/App_Data/x.
				string to = Root + f.Substring(Path.Combine(Example, "site").Length);
				Directory.CreateDirectory(Path.GetDirectoryName(to));
				File.Copy(f, to);
			}
			// The literal connection string in the copied web.config is replaced by the test
			// database's; if that text is absent, the file is rewritten unchanged.
			File.WriteAllText(Path.Combine(Root, "web.config"), File.ReadAllText(Path.Combine(Root, "web.config"))
				.Replace("server=127.0.0.1;port=3306;user id=root;database=zgmain;SslMode=None", Jalmevik.Tests.Data.TestDatabase.ConnectionString("")));
			int port = FreePort();
			Url = "http://127.0.0.1:" + port;
			Serve("start " + port + " " + FreePort());
			// Readiness is polled: the site counts as up once /go/nothing answers 404. It is
			// checked every half second for at most 120 tries, about a minute, after which the
			// constructor returns anyway.
			for (int i = 0; i < 120 && Get("/go/nothing").Status != HttpStatusCode.NotFound; i++)
				Thread.Sleep(500);
		}

		static int FreePort()
		{
			// Binding to port 0 lets the system choose an unused port, which is read back and
			// released for serve.sh to bind.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		void Serve(string args)
		{
			using (var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(Example, "serve.sh") + " " + args + " " + Root) { UseShellExecute = false }))
				p.WaitForExit();
		}

		public class Reply
		{
			public HttpStatusCode Status;
			public WebHeaderCollection Headers;
			public string Body;
		}

		public Reply Get(string path, string header = null, string value = null)
		{
			var req = (HttpWebRequest)WebRequest.Create(Url + path);
			// Redirects are not followed, so tests can see the 302 status and its Location header.
			req.AllowAutoRedirect = false;
			if (header != null) req.Headers[header] = value;
			HttpWebResponse res;
			// An error status arrives as a WebException carrying the response, which is read like
			// a success. A failure with no response, such as a refused connection, gives an empty
			// Reply whose Status is 0.
			try { res = (HttpWebResponse)req.GetResponse(); }
			catch (WebException ex) when (ex.Response != null) { res = (HttpWebResponse)ex.Response; }
			catch (WebException) { return new Reply(); }
			using (res)
				return new Reply { Status = res.StatusCode, Headers = res.Headers, Body = new StreamReader(res.GetResponseStream(), Encoding.UTF8).ReadToEnd() };
		}

		public void Dispose()
		{
			Serve("stop");
			Directory.Delete(_dir, true);
		}
	}

	/// <summary>
	/// The MariaDB of .ci/mariadb.sh, found by the same settings.
	/// </summary>
	public class HostTests : IClassFixture<Site>
	{
		readonly Site _site;
		public HostTests(Site site) { _site = site; }

		[Fact]
		public void JsonApiCallAndItsErrorReplies()
		{
			var ok = _site.Get("/example/hello/echo?name=bo");
			Assert.Equal("{\"hello\":\"bo\"}", ok.Body);
			Assert.Equal("*", ok.Headers["Access-Control-Allow-Origin"]);
			// The Server header is compared with the exact value the site sets.
			Assert.Equal("Gobws/7.23", ok.Headers["Server"]);
			Assert.Equal("{\"errmsg\":\"name required\"}", _site.Get("/example/hello/echo").Body);
			Assert.Equal("{\"errmsg\":\"not found\"}", _site.Get("/example/hello/nothing").Body);
		}

		[Fact]
		public void RedirectsPassingTheQueryOrAnswersTheLocation()
		{
			var moved = _site.Get("/go/home?x=1");
			Assert.Equal(HttpStatusCode.Found, moved.Status);
			// The redirect carries the request's query string onto its target page.
			Assert.Equal("/home.aspx?x=1", moved.Headers["Location"]);
			// With an Origin header, the same route answers 200 with the location in JSON instead
			// of redirecting.
			var cors = _site.Get("/go/home", "Origin", "http://shop.example");
			Assert.Equal(HttpStatusCode.OK, cors.Status);
			Assert.Equal("{\"location\":\"/home.aspx\"}", cors.Body);
			Assert.Equal(HttpStatusCode.NotFound, _site.Get("/go/nothing").Status);
		}

		[Fact]
		public void AnUnhandledErrorIsTrappedAndSavedToAppData()
		{
			var reply = _site.Get("/missing.aspx");
			// The missing page gets an empty body, and its error is saved as an error-*.log under
			// the copied App_Data, identified by the request line.
			Assert.Equal("", reply.Body);
			string dump = Directory.GetFiles(Path.Combine(_site.Root, "App_Data"), "error-*.log")
				.Select(File.ReadAllText).Single(t => t.Contains("GET /missing.aspx"));
			Assert.Contains("does not exist", dump);
		}

		[Fact]
		public void APageSetsItsSessionCookieOnce()
		{
			var first = _site.Get("/home.aspx");
			string cookie = first.Headers["Set-Cookie"];
			Assert.Matches("^sid=[0-9a-f]{32}; path=/$", cookie);
			// Offset 4 skips "sid=", and the next 32 characters are the hex session id.
			string sid = cookie.Substring(4, 32);
			Assert.StartsWith("session " + sid + " at http://", first.Body);
			var again = _site.Get("/home.aspx", "Cookie", "sid=" + sid);
			// Sending the cookie back yields no new Set-Cookie and the same session in the body.
			Assert.Null(again.Headers["Set-Cookie"]);
			Assert.StartsWith("session " + sid, again.Body);
		}

		[Fact]
		public void ActionCallsAPublicPageMethodOnly()
		{
			// Action names a public method of the page, whose result is answered as JSON.
			var now = _site.Get("/home.aspx?Action=now");
			Assert.StartsWith("application/json", now.Headers["Content-Type"]);
			Assert.Matches("^\\{\"now\":\"\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d\"\\}$", now.Body);
			// Page's own public methods are no actions.
			Assert.Equal("{\"errmsg\":\"action not found\"}", _site.Get("/home.aspx?Action=Validate").Body);
		}

		[Fact]
		public void PureApiServesAValidAccessTokenOnly()
		{
			string token = Guid.NewGuid().ToString("N");
			// The database and table are created when missing, so the test also runs on an empty
			// server.
			Session("CREATE DATABASE IF NOT EXISTS zgmain", null);
			Session("CREATE TABLE IF NOT EXISTS zgmain.zgt_session (id VARCHAR(64) PRIMARY KEY, userid INT NOT NULL)", null);
			Session("INSERT INTO zgmain.zgt_session (id, userid) VALUES (@id, 42)", token);
			try
			{
				var ok = _site.Get("/api/me?access_token=" + token);
				Assert.Equal(HttpStatusCode.OK, ok.Status);
				Assert.Equal("{\"userid\":42}", ok.Body);
				var refused = _site.Get("/api/me?access_token=" + Guid.NewGuid().ToString("N"));
				Assert.Equal(HttpStatusCode.Forbidden, refused.Status);
				Assert.Equal("{\"errmsg\":\"Forbid\"}", refused.Body);
				// A missing token is refused with 403, and an unknown route with a valid token
				// gets 404.
				Assert.Equal(HttpStatusCode.Forbidden, _site.Get("/api/me").Status);
				Assert.Equal(HttpStatusCode.NotFound, _site.Get("/api/nobody?access_token=" + token).Status);
			}
			finally
			{
				// The token row is deleted even when an assertion fails.
				Session("DELETE FROM zgmain.zgt_session WHERE id = @id", token);
			}
		}

		static void Session(string sql, string id)
		{
			using (var c = new MySqlConnection(Jalmevik.Tests.Data.TestDatabase.ConnectionString("")))
			{
				try { c.Open(); }
				catch (MySqlException ex) { throw new Exception("no MariaDB at " + c.DataSource + ": start it with .ci/mariadb.sh start", ex); }
				var cmd = new MySqlCommand(sql, c);
				cmd.Parameters.AddWithValue("@id", id);
				cmd.ExecuteNonQuery();
			}
		}
	}
}
