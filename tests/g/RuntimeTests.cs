/*
 * Exercises the runtime helpers: the dated file log, exception dumps with daily statistics,
 * DebugTrace blocks, length-prefixed stream strings, the OS version string and HTTP response
 * reading. Files are looked up in the logs folder under the base directory. Tests that wait on
 * files poll with a time limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using g;
using Xunit;

namespace Jalmevik.Tests.g
{
	/// <summary>
	/// 008's logging, exception dumps, timing trace and stream framing.
	/// </summary>
	public class RuntimeTests
	{
		static string LogsDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");

		[Fact]
		public void LogWritesADatedFileBesideTheProgram()
		{
			// The level comes from get_least_flags(info), so notice is written and debug is not.
			xlog.enable_file_log(xlog.get_least_flags(xloglevel.info));
			try
			{
				xlog.write(xloglevel.notice, "written {0}", 42);
				xlog.write(xloglevel.debug, "below the level");
			}
			finally
			{
				// Turns file logging off again even if a write fails.
				xlog.enable_file_log(xloglevel.none);
			}
			// Expected name: program name without extension, yyMMdd date and process id, e.g.
			// app-YYMMDD-1234.log.
			string name = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) + "-" + DateTime.Now.ToString("yyMMdd") + "-" + System.Diagnostics.Process.GetCurrentProcess().Id + ".log";
			string text = File.ReadAllText(Path.Combine(LogsDir, name));
			// "N " is expected as the notice level marker.
			Assert.Contains("N ", text);
			Assert.Contains("written 42", text);
			Assert.DoesNotContain("below the level", text);
		}

		/// <summary>Appending to a path in no folder fails at once instead of retrying without end.</summary>
		[Fact]
		public void AppendToAFileThatCannotBeOpenedFails()
		{
			// A random folder name makes sure the directory does not exist.
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "x.bin");
			var append = System.Threading.Tasks.Task.Run(() => xapi.append_bytes_to_file(path, new byte[1]));
			// The append runs on a task so that endless retrying would only hit the one-minute
			// Wait. Wait wraps the failure in AggregateException. A timeout returns false without
			// throwing, which makes Assert.Throws fail.
			Assert.IsType<DirectoryNotFoundException>(Assert.Throws<AggregateException>(() => append.Wait(TimeSpan.FromMinutes(1))).InnerException);
		}

		[Fact]
		public void ExceptionLoggerWritesTheDumpAndTheDayStatistics()
		{
			Exception ex;
			try { throw new InvalidOperationException("outer", new ArgumentException("inner")); }
			catch (Exception e) { ex = e; }
			string json = xerr.get_ex_json(ex);
			// The dump file is named "1-" plus the MD5 of the exception JSON. The statistics file
			// is named "0-" plus the date and app_proc_id.
			string dump = Path.Combine(LogsDir, "1-" + xapi.md5(json) + ".xerr");
			string stat = Path.Combine(LogsDir, "0-" + DateTime.Now.ToString("yyyyMMdd") + "-" + xapi.app_proc_id + ".xerr");

			xerr.save_exception(ex);
			// Polls up to 100 times at 50 ms until both files exist and the statistics file lists
			// the hash.
			for (int i = 0; i < 100 && !(File.Exists(dump) && File.Exists(stat) && File.ReadAllText(stat).Contains(xapi.md5(json))); ++i)
				Thread.Sleep(50);

			var parsed = xjson.to_dic(File.ReadAllText(dump));
			// The JSON root holds the inner exception's message, and the outer one sits under
			// "outer.msg".
			Assert.Equal("inner", parsed.GetString("msg"));
			Assert.Equal("outer", parsed.query("outer.msg"));
			Assert.Contains("E\t" + xapi.md5(json), File.ReadAllText(stat));
			Assert.Contains("Message: inner", xerr.get_ex_text(ex));
		}

		[Fact]
		public void DebugTraceMarksLapsAndClosesTheBlock()
		{
			var lines = new List<string>();
			// Skips the first 17 characters of each logged line and keeps only lines from the
			// "blk" block.
			EventHandler<xlogwriteeventargs> h = (s, e) => { lock (lines) if (e.text.Contains("blk")) lines.Add(e.text.Substring(17)); };
			xlog.on_write += h;
			try
			{
				DebugTrace.TraceAt("blk", xloglevel.info);
				DebugTrace.TraceFormat("lap {0}", 1);
				DebugTrace.Mark();
			}
			finally
			{
				xlog.on_write -= h;
			}
			Assert.Equal(3, lines.Count);
			// TraceAt opens the block with ">>", TraceFormat adds a "--" lap line ending in its
			// text, and Mark closes it with "<<".
			Assert.StartsWith(">> blk", lines[0]);
			Assert.StartsWith("-- blk", lines[1]);
			Assert.EndsWith("lap 1", lines[1]);
			Assert.StartsWith("<< blk", lines[2]);
			// With no open block, Mark throws.
			Assert.Throws<InvalidOperationException>(() => DebugTrace.Mark());
		}

		[Fact]
		public void LengthPrefixedStringsRoundTrip()
		{
			var ms = new MemoryStream();
			ms.write_string_x1("短");
			ms.write_string_x2("two");
			ms.write_string_x4("four 四");
			ms.write(-7);
			ms.Position = 0;
			Assert.Equal("短", ms.read_string_x1());
			Assert.Equal("two", ms.read_string_x2());
			Assert.Equal("four 四", ms.read_string_x4());
			Assert.Equal(-7, ms.read_int32());
			// Reading past the end returns null instead of throwing.
			Assert.Null(ms.read_string_x1());
			// A 256-character string is too long for write_string_x1.
			Assert.Throws<ArgumentOutOfRangeException>(() => ms.write_string_x1(new string('x', 256)));
		}

		[Fact]
		public void OsVersionReadsOnEveryPlatform()
		{
			Assert.Matches(@"^\d+\.\d+\.\d+$", xapiwin.osver);
		}

		[Fact]
		public void ReadsAnHttpResponseByContentLength()
		{
			var ms = new MemoryStream(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 201 Created\r\nContent-Length: 5\r\n\r\nhelloEXTRA"));
			string body;
			// Exactly Content-Length bytes are read, so the trailing "EXTRA" is left out of the
			// body.
			Assert.Equal(201, xapi.http_read_response(ms, out body));
			Assert.Equal("hello", body);
		}
	}
}
