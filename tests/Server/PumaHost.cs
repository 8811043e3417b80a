using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Jalmevik.Forest;
using Xunit;

namespace Jalmevik.Tests.Server
{
	/// <summary>
	/// Puma.exe run as a process (the code branches on its module name) from a copy of bin/ in a
	/// temp folder, with a Puma.ini naming a MariaDB of its own on a free port (Puma insists on the
	/// database name puma, so it does not share the test MariaDB). Puma starts first and refuses
	/// commands until StartDatabase has made the database, loaded the schema, run the seed SQL and
	/// only then let Puma's user in.
	/// </summary>
	public sealed class PumaHost : IDisposable
	{
		public static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));
		static readonly string Schema = Path.GetFullPath(Path.Combine(Bin, "..", "009_Jalmevik", "puma-schema.sh"));
		static readonly string HqSchema = Path.GetFullPath(Path.Combine(Bin, "..", "009_Jalmevik", "hq-schema.sql"));

		public readonly string Dir = Path.Combine(Path.GetTempPath(), "puma-" + Guid.NewGuid().ToString("N"));
		public readonly int HttpPort = FreePort(), DbPort = FreePort();
		readonly string _data, _sock;
		readonly Process _puma;
		Process _mariadb;
		readonly StringBuilder _mariadbLog = new StringBuilder();

		public static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <param name="output">What the program prints (both streams), if it is to be kept.</param>
		static Process Run(string file, string args, bool wait = true, StringBuilder output = null)
		{
			var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			DataReceivedEventHandler keep = (s, e) => { if (output != null && e.Data != null) lock (output) output.AppendLine(e.Data); };
			p.OutputDataReceived += keep;
			p.ErrorDataReceived += keep;
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			if (wait) p.WaitForExit();
			return p;
		}

		/// <param name="ini">More of Puma.ini, after [Main] (which names the database and ports).</param>
		/// <param name="name">The program's name: Puma, or Tiger for a head office (the code branches on it).</param>
		/// <param name="xcfg">The program's xcfg.json (the addresses of the servers it calls), if any.</param>
		public PumaHost(string ini = "", string name = "Puma", string xcfg = null)
		{
			_data = Path.Combine(Dir, "mariadb");
			_sock = Path.Combine(_data, "s.sock");
			Directory.CreateDirectory(_data);
			Directory.CreateDirectory(Path.Combine(Dir, "logs", "err"));      // shipped with the program: failed SQL is kept there
			foreach (string file in Directory.GetFiles(Bin))
				if (!file.EndsWith(".ini")) File.Copy(file, Path.Combine(Dir, Path.GetFileName(file).StartsWith("Puma.exe") ? name + Path.GetFileName(file).Substring(4) : Path.GetFileName(file)));
			File.WriteAllText(Path.Combine(Dir, name + ".ini"), "[Main]\r\nDBMS=MariaDB\r\nServerIP=127.0.0.1:" + DbPort
				+ "\r\nDatabase=puma\r\nLogid=puma\r\nLogPass=puma\r\nListenPort=" + HttpPort + "\r\nCorpID=500001\r\nOrgan=0001\r\n"
				+ (ini.Length > 0 ? ini : "[ServerConfig]\r\nServer=127.0.0.1\r\nPort=" + FreePort() + "\r\n"));
			if (xcfg != null) File.WriteAllText(Path.Combine(Dir, "xcfg.json"), xcfg);
			var psi = new ProcessStartInfo("mono", name + ".exe") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			_puma = Process.Start(psi);
			_puma.OutputDataReceived += (s, e) => { };
			_puma.ErrorDataReceived += (s, e) => { };
			_puma.BeginOutputReadLine();
			_puma.BeginErrorReadLine();
		}

		public HttpConnection Connection() => new HttpConnection { ServerName = "127.0.0.1", ServerPort = HttpPort.ToString() };

		/// <summary>
		/// Runs SQL as MariaDB's root on Puma's server; false when the client fails.
		/// </summary>
		public bool Sql(string sql, string database = "puma")
		{
			string file = Path.Combine(Dir, "seed-" + Guid.NewGuid().ToString("N") + ".sql");
			File.WriteAllText(file, sql);
			return Run("sh", "-c \"mariadb --no-defaults --default-character-set=utf8mb4 --socket=" + _sock + " " + database + " < '" + file + "'\"").ExitCode == 0;
		}

		/// <param name="hq">Head-office databases (db&lt;corpid&gt;) to make beside puma; each, and puma, gets the puma schema and hq-schema.sql; each also the card server's tables of ExData_Function.</param>
		/// <remarks>
		/// The server's temporary files go into its own folder (--tmpdir): a MariaDB server that
		/// starts deletes every #sql* file in its tmpdir, which in a shared /tmp are the temporary
		/// tables of the queries other servers are running (the schema's views over
		/// information_schema need one), and such a query fails or the server crashes.
		/// </remarks>
		public void StartDatabase(string seed = "", params string[] hq)
		{
			Run("mariadb-install-db", "--no-defaults --user=root --datadir=" + _data + "/data --tmpdir=" + _data + " --auth-root-authentication-method=normal");
			_mariadb = Run("mariadbd", "--no-defaults --user=root --datadir=" + _data + "/data --tmpdir=" + _data + " --socket=" + _sock + " --bind-address=127.0.0.1 --port=" + DbPort
				+ " --lower-case-table-names=1 --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci --pid-file=" + _data + "/p.pid", false, _mariadbLog);
			for (int i = 0; i < 60 && !Sql("drop user if exists ''@'localhost'; create database puma", ""); i++) Thread.Sleep(500);
			foreach (string db in new[] { "puma" }.Concat(hq))
			{
				Assert.True(db == "puma" || Sql("create database " + db, ""));
				var output = new StringBuilder();
				int exit = Run("sh", "-c \"'" + Schema + "'" + (db == "puma" ? "" : " account_wkq supply_fath supply_chi") + " | mariadb --no-defaults --socket=" + _sock + " " + db + "\"", true, output).ExitCode;
				if (exit != 0)
					lock (_mariadbLog) Assert.True(false, "the schema of " + db + " ended with " + exit + ":\n" + output + "\nthe server:\n" + _mariadbLog);
				Assert.True(Sql(File.ReadAllText(HqSchema), db), "hq-schema.sql failed");
			}
			if (seed.Length > 0) Assert.True(Sql(seed), "the seed SQL failed");
			Assert.True(Sql("create user puma identified by 'puma'; grant all on *.* to puma", ""));
		}

		/// <summary>
		/// Calls GetServiceStatus until done() holds, at most 30 s; the last reply.
		/// </summary>
		public string Poll(HttpConnection cnn, Func<bool> done)
		{
			string reply = null;
			for (int i = 0; i < 120 && (reply == null || !done()); i++)
			{
				Thread.Sleep(250);
				reply = cnn.GetServiceStatus(string.Empty);
			}
			return reply;
		}

		/// <summary>The answer to sql in the database given once it is the one expected (the first, when none is), else the last after 30 s.</summary>
		public string Poll(string database, string sql, string expected = null)
		{
			string value = null;
			using (HttpConnection cnn = Connection())
			{
				cnn.Database = database;
				for (int i = 0; i < 120 && (value == null || expected != null && value != expected); i++)
				{
					if (i > 0) Thread.Sleep(250);
					value = cnn.GetString(sql);
				}
			}
			return value;
		}

		public void Dispose()
		{
			try { _puma.Kill(); } catch { }
			try { _mariadb?.Kill(); _mariadb?.WaitForExit(10000); } catch { }
			try { Directory.Delete(Dir, true); } catch { }
		}
	}
}
