using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Jalmevik.Forest;
using Xunit;

namespace Jalmevik.Tests.Server
{
	/// <summary>
	/// Puma.exe run as a process (the code branches on its module name) from a folder of its
	/// own, with a Puma.ini naming a MariaDB of this test's own (Puma insists on the database
	/// name puma, so it does not share the test MariaDB).
	/// </summary>
	public class PumaTests
	{
		static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));
		static readonly string Schema = Path.GetFullPath(Path.Combine(Bin, "..", "009_Jalmevik", "puma-schema.sh"));

		static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		static Process Run(string file, string args, bool wait = true)
		{
			var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			p.OutputDataReceived += (s, e) => { };
			p.ErrorDataReceived += (s, e) => { };
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
			if (wait) p.WaitForExit();
			return p;
		}

		static string Poll(HttpConnection cnn, Func<bool> done)
		{
			string reply = null;
			for (int i = 0; i < 120 && (reply == null || !done()); i++)
			{
				Thread.Sleep(250);
				reply = cnn.GetServiceStatus(string.Empty);
			}
			return reply;
		}

		[Fact]
		public void PumaRefusesCommandsUntilItsDatabaseIsUpThenAnswersGetServiceStatus()
		{
			string dir = Path.Combine(Path.GetTempPath(), "puma-" + Guid.NewGuid().ToString("N"));
			string data = Path.Combine(dir, "mariadb");
			Directory.CreateDirectory(data);
			foreach (string file in Directory.GetFiles(Bin))
				if (!file.EndsWith(".ini")) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
			int http = FreePort(), db = FreePort();
			File.WriteAllText(Path.Combine(dir, "Puma.ini"), "[Main]\r\nDBMS=MariaDB\r\nServerIP=127.0.0.1:" + db
				+ "\r\nDatabase=puma\r\nLogid=puma\r\nLogPass=puma\r\nListenPort=" + http + "\r\nCorpID=500001\r\nOrgan=0001\r\n[ServerConfig]\r\nServer=127.0.0.1\r\nPort=" + FreePort() + "\r\n");
			var psi = new ProcessStartInfo("mono", "Puma.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			Process puma = Process.Start(psi), mariadb = null;
			puma.OutputDataReceived += (s, e) => { };
			puma.BeginOutputReadLine();
			puma.BeginErrorReadLine();
			try
			{
				var cnn = new HttpConnection { ServerName = "127.0.0.1", ServerPort = http.ToString() };
				Poll(cnn, () => cnn.ErrorMessage.Length > 0 && !(cnn.ex is WebException));
				Assert.Equal(0, cnn.IsCompleted);
				Assert.Equal("数据库服务器未连接！", cnn.ErrorMessage);

				string sock = Path.Combine(data, "s.sock");
				Run("mariadb-install-db", "--no-defaults --user=root --datadir=" + data + "/data --auth-root-authentication-method=normal");
				mariadb = Run("mariadbd", "--no-defaults --user=root --datadir=" + data + "/data --socket=" + sock + " --bind-address=127.0.0.1 --port=" + db
					+ " --lower-case-table-names=1 --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci --pid-file=" + data + "/p.pid", false);
				// Puma's user comes last, so that Puma finds the schema complete when it gets in.
				for (int i = 0; i < 60 && Run("mariadb", "--no-defaults --socket=" + sock + " -e \"drop user if exists ''@'localhost'; create database puma\"").ExitCode != 0; i++) Thread.Sleep(500);
				Assert.Equal(0, Run("sh", "-c \"'" + Schema + "' | mariadb --no-defaults --socket=" + sock + " puma\"").ExitCode);
				Assert.Equal(0, Run("mariadb", "--no-defaults --socket=" + sock + " -e \"create user puma identified by 'puma'; grant all on *.* to puma\"").ExitCode);

				string reply = Poll(cnn, () => cnn.IsCompleted == 1);
				Assert.True(cnn.IsCompleted == 1, cnn.ErrorMessage);
				Assert.True(DateTime.Now - DateTime.Parse(reply) < TimeSpan.FromMinutes(1), reply);
			}
			finally
			{
				try { puma.Kill(); } catch { }
				try { mariadb?.Kill(); mariadb?.WaitForExit(10000); } catch { }
				try { Directory.Delete(dir, true); } catch { }
			}
		}
	}
}
