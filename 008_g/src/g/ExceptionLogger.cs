/*
 * Turns exceptions into readable text or nested JSON and logs them to a "logs" folder under the
 * application path. save_exception only queues work on the thread pool. The worker serializes the
 * exception chain to JSON and names the file by the MD5 of that JSON, so identical reports share
 * one file; it then always appends a tab-separated statistics line to a per-day, per-process file.
 * Both file writes take the same lock, so writes from this process do not interleave.
 * catch_unhandled_exception hooks the app domain event; by default it saves the exception and
 * shows its text in an error box.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO;

namespace g
{
	/// <summary>
	/// XAPI error toolkit
	/// </summary>
	public static partial class xerr
	{
		#region 公共

		public delegate void ex_msg_maker_delegate(Exception ex, StringBuilder sb);

		public delegate void unhandled_exception_handler_delegate(Exception ex);

		public static void catch_unhandled_exception()
		{
			catch_unhandled_exception(
				delegate(Exception ex)
				{
					default_exception_handler(ex);
				});
		}
		/// <summary>
		/// Each call adds another subscription, so calling it twice runs both handlers; the handler
		/// receives null when the thrown object is not an Exception.
		/// </summary>
		public static void catch_unhandled_exception(unhandled_exception_handler_delegate handler)
		{
			AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs ex) {
				handler(ex.ExceptionObject as Exception);
			};
		}
		public static string get_ex_text(Exception ex)
		{
			StringBuilder sb = new StringBuilder();
			get_ex_text(ex, sb);
			return sb.ToString();
		}
		/// <summary>
		/// Recurses into the inner exception first, so the innermost cause is written first and the
		/// outermost last; each exception contributes a message line, a type line and its stack
		/// trace.
		/// </summary>
		public static void get_ex_text(Exception ex, StringBuilder sb)
		{
			if (ex.InnerException != null)
			{
				get_ex_text(ex.InnerException, sb);
			}

			xapi.AppendFormat(sb, "Message: {0}", new object[] { xapi.encode_single_line_string(ex.Message) });
			if (ex is SocketException)
			{
				SocketException se = ex as SocketException;
				// Appends the OS error number after the message, e.g. "Message: ... (10054)".
				xapi.AppendFormat(sb, " ({0})", new object[] { se.NativeErrorCode });
			}
			xapi.AppendLine(sb);
			xapi.AppendFormat(sb, "Type: {0}", new object[] { ex.GetType() });
			xapi.AppendLine(sb);
			xapi.AppendLine(sb, ex.StackTrace);
		}

		public static string get_ex_json(Exception ex)
		{
			StringBuilder sb = new StringBuilder();
			get_ex_json(ex, sb);
			return sb.ToString();
		}
		public static void get_ex_json(Exception ex, StringBuilder sb)
		{
			int depth = 0;
			get_ex_json(ex, sb, ref depth);
		}

		public static void save_exception(Exception ex)
		{
			save_exception(ex, false);
		}
		/// <summary>
		/// canbeignored only changes the file name prefix ("2" instead of "1"); the write happens
		/// later on a pool thread, so this returns before anything is on disk.
		/// </summary>
		public static void save_exception(Exception ex, bool canbeignored)
		{
			ThreadPool.QueueUserWorkItem(save_ex_worker, new object[] { ex, canbeignored });
		}
		/// <summary>
		/// The wrapping exception is never thrown, so its StackTrace is null.
		/// </summary>
		public static void save_exception(string message)
		{
			save_exception(new Exception(message));
		}
		#endregion

		private static object _save_write_locker = new object();
		private static void default_exception_handler(Exception ex)
		{
			save_exception(ex);
			// The save is queued before the dialog so the report is logged even if showing it
			// fails; a failure of the dialog itself is saved as a second report.
			try
			{
				string text = get_ex_text(ex);
				xmsgbox.show_error(text);
			}
			catch (Exception ex1)
			{
				save_exception(ex1);
			}
		}
		private static void save_ex_worker(object state)
		{
			object[] @params = state as object[];
			Exception ex = @params[0] as Exception;
			bool canbeignored = (bool)@params[1];
			string logspath = Path.Combine(xapi.application_path, "logs");

			string msg = get_ex_json(ex);
			string md5 = xapi.md5(msg);
			string name = (canbeignored ? "2" : "1") + "-" + md5 + ".xerr";
			string path = Path.Combine(logspath, name);
			// Repeated identical reports write their body only once but are still counted by the
			// statistics line below.
			if (!File.Exists(path)) // 简单排重，不追求完全精确。
			{
				try
				{
					write_ex_msg(path, msg);
				}
				catch (DirectoryNotFoundException)
				{
					// Only a missing folder is handled: it is created and the write is tried once
					// more.
					Directory.CreateDirectory(logspath);
					write_ex_msg(path, msg);
				}
			}
			// Runs for every report, duplicates included, so the daily file records each
			// occurrence of a hash.
			write_ex_stat(logspath, md5);
		}

		private static void get_ex_json(Exception ex, StringBuilder sb, ref int depth)
		{
			// deepest is 0 only in the outermost call, and only that call closes the braces.
			int deepest = depth;
			if (ex.InnerException != null)
			{
				++depth;
				get_ex_json(ex.InnerException, sb, ref depth);
				// Output nests outward: with one inner exception it is {inner
				// fields,"outer":{outer fields}}, and the outermost call then closes depth+1
				// braces, here 2.
				sb.Append(",\"outer\":");
			}

			sb.Append("{");
			sb.Append("\"msg\":\"").Append(xapi.json_encode_string(ex.Message));
			if (ex is SocketException)
			{
				SocketException se = ex as SocketException;
				// The socket error code lands inside the quoted msg value, before its closing
				// quote.
				xapi.AppendFormat(sb, " ({0})", new object[] { se.NativeErrorCode });
			}
			sb.Append("\",");
			sb.Append("\"type\":\"").Append(xapi.json_encode_string(ex.GetType().ToString())).Append("\",");
			sb.Append("\"stack\":\"").Append(xapi.json_encode_string(ex.StackTrace)).Append("\"");
			if (deepest == 0)
			{
				++depth;
				for (int i = 0; i < depth; ++i)
				{
					sb.Append("}");
				}
			}
		}

		/// <exception cref="DirectoryNotFoundException"/>
		private static void write_ex_msg(string path, string text)
		{
			lock (_save_write_locker)
			{
				using (StreamWriter sw = File.CreateText(path))
				{
					sw.Write(text);
					sw.Close();
				}
			}
		}
		private static void write_ex_stat(string logspath, string hash)
		{
			// One statistics file per day and process; the "0-" prefix sets it apart from the "1-"
			// and "2-" report files.
			string path = Path.Combine(logspath, "0-" + DateTime.Now.ToString("yyyyMMdd") + "-" + xapi.app_proc_id + ".xerr");
			StringBuilder sb = new StringBuilder();
			// Line layout: E, hash, executable name, timestamp, MAC address, host name, separated
			// by tabs and ended by a newline.
			sb.Append('E');
			sb.Append('\t').Append(hash);
			sb.Append('\t').Append(Path.GetFileNameWithoutExtension(xapi.executable_path));
			sb.Append('\t').Append(DateTime.Now.ToString("yyyyMMddHHmmss"));
			sb.Append('\t').Append(xapi.get_mac_addr());
			sb.Append('\t').Append(xapi.get_host_name());
			sb.Append('\n');
			string line = sb.ToString();
			lock (_save_write_locker)
			{
				using (StreamWriter sw = File.AppendText(path))
				{
					sw.Write(line);
					sw.Close();
				}
			}
		}
	}
}
