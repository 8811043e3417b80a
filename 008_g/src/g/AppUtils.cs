/*
 * Static helpers for streams, sockets, HTTP responses, hashing, reflection and process facts,
 * mostly written as extension methods. The binary helpers come in matching read_* and write_*
 * pairs: integers use BitConverter's machine byte order, and strings are UTF-8 with a 1-, 2- or
 * 4-byte length prefix. http_read_response parses the status line and headers line by line with
 * read_line, then drains or copies the body. get_mac_addr calls get_mac_bytes, which asks SendARP
 * for each local IPv4 address. The process id, run type and executable path are each computed on
 * first read and kept in a static field.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BOOL = System.Boolean;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace g
{
	public static partial class xapi
	{
		[DllImport("Iphlpapi.dll")]
		static extern int SendARP(Int32 dest, Int32 host, byte[] mac, ref Int32 length);

		[DllImport("ws2_32.dll")]
		static extern Int32 inet_addr(string ip);

		/// <summary>
		/// Matches by name rather than by bits: a combined value prints as "A, B", so it contains
		/// flag "B" as a substring.
		/// </summary>
		public static bool HasFlag(this Enum e, Enum flag)
		{
			return e.ToString().IndexOf(flag.ToString()) >= 0;
		}

		public static string GetString(this Encoding encoding, byte[] buffer)
		{
			return encoding.GetString(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Compares every pair with Equals, so boxed values of the same type and value match.
		/// Returns false when either array is empty.
		/// </summary>
		public static bool has_one_of(this Array mine, Array target)
		{
			foreach (object a in mine)
			{
				foreach (object b in target)
				{
					if (a.Equals(b))
						return true;
				}
			}

			return false;
		}

		public static T[] sub_array<T>(this T[] array, int offset)
		{
			return sub_array<T>(array, offset, -1);
		}

		/// <summary>
		/// A count of -1 takes the rest of the array; any other count is clamped to what remains.
		/// For example, length 10, offset 4 and count 10 give 6 elements.
		/// </summary>
		public static T[] sub_array<T>(this T[] array, int offset, int count)
		{
			T[] dst = new T[count == -1 ? array.Length - offset : Math.Min(count, array.Length - offset)];
			Array.Copy(array, offset, dst, 0, dst.Length);
			return dst;
		}

		/// <summary>
		/// Returns the Title of the TitleAttribute on the enum member, or the member name when it
		/// has none.
		/// </summary>
		public static string get_title(this Enum e)
		{
			string name = e.ToString();
			object[] attrs = e.GetType().GetMember(name)[0].GetCustomAttributes(typeof(TitleAttribute), false);
			if (attrs.Length > 0)
			{
				return (attrs[0] as TitleAttribute).Title;
			}
			else
				return name;
		}

		public delegate void print_raw_router(string s);

		static int _app_proc_id = 0;

		public static int app_proc_id
		{
			get
			{
				// The value 0 marks "not yet read", so the process is queried once and the id is
				// cached.
				if (_app_proc_id == 0)
				{
					_app_proc_id = Process.GetCurrentProcess().Id;
				}

				return _app_proc_id;
			}
		}

		static app_run_type_enum _app_run_type = app_run_type_enum.unknown;

		public static app_run_type_enum app_run_type
		{
			get
			{
				if (_app_run_type == app_run_type_enum.unknown)
				{
					// A console process has a synchronized reader behind Console.In, and its
					// ToString gives that type name. Any other reader classifies the app as a form
					// app. The result is cached.
					if (Console.In.ToString() == "System.IO.TextReader+SyncTextReader")
					{
						_app_run_type = app_run_type_enum.console;
					}
					else
					{
						_app_run_type = app_run_type_enum.form;
					}
				}

				return _app_run_type;
			}
		}

		public static bool regex_match(string input, string pattern)
		{
			return Regex.IsMatch(input, pattern);
		}

		public static bool regex_match(string input, string pattern, RegexOptions options)
		{
			return Regex.IsMatch(input, pattern, options);
		}

		public static String encode_single_line_string(String text)
		{
			StringBuilder sb = new StringBuilder(text);
			sb.Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
			return sb.ToString();
		}

		public static String json_encode_string(String text)
		{
			StringBuilder sb = new StringBuilder(text);
			// Backslashes are escaped first so the backslashes added by the later replacements are
			// not doubled again.
			sb.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\"", "\\\"");
			return sb.ToString();
		}

		public static int parse_int32(String s)
		{
			return parse_int32(s, 0);
		}

		/// <summary>
		/// Any parse failure, including null, empty or overflowing text, yields defval.
		/// </summary>
		public static int parse_int32(String s, int defval)
		{
			try
			{
				return Int32.Parse(s);
			}
			catch
			{
				return defval;
			}
		}

		/// <summary>
		/// Resolves the host synchronously before the asynchronous connect starts, and uses only
		/// the first resolved address.
		/// </summary>
		public static IAsyncResult BeginConnect(this Socket socket, string host, int port, AsyncCallback callback, object state)
		{
			IPHostEntry entry = Dns.GetHostEntry(host);
			return socket.BeginConnect(new IPEndPoint(entry.AddressList[0], port), callback, state);
		}

		public static Socket create_tcp_socket()
		{
			return new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		}

		public static Socket create_tcp_socket(EndPoint ep)
		{
			Socket socket = create_tcp_socket();
			socket.Connect(ep);
			return socket;
		}
		
		public static Socket create_udp_socket()
		{
			return new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		}

		public static void close_socket(Socket socket)
		{
			close_socket(socket, false);
		}

		public static void close_socket(Socket socket, bool listen)
		{
			// Shutdown doesn't work for the socket bind and listen.
			if (!listen)
			{
				socket.Shutdown(SocketShutdown.Both);
			}

			socket.Close();
		}

		public static IPEndPoint create_ipendpoint(string iporhost, int port)
		{
			// Resolves the name through DNS and takes the first address in the list, which may be
			// IPv4 or IPv6.
			return new IPEndPoint(Dns.GetHostEntry(iporhost).AddressList[0], port);
		}

		public static NetworkStream create_socket_stream(IPEndPoint ep)
		{
			Socket s = create_tcp_socket(ep);
			// The stream owns the socket, so closing the stream also closes the connection.
			NetworkStream stream = new NetworkStream(s, true);
			return stream;
		}

		public static void print_raw(object obj)
		{
			print_raw(obj, 0);
		}

		public static void print_raw(object obj, int level)
		{
			print_raw(obj, level, (String s) => Console.WriteLine(s));
		}

		/// <summary>
		/// Indents two spaces per level and prints "&lt;type&gt; value", then recurses into array
		/// elements one level deeper. For example, int[]{1} gives "&lt;System.Int32[]&gt;
		/// System.Int32[]" followed by "  &lt;System.Int32&gt; 1".
		/// </summary>
		public static void print_raw(object obj, int level, print_raw_router router)
		{
			string padding = String.Empty;

			for (int i = 0; i < level; ++i)
			{
				padding += "  ";
			}

			if (obj == null)
			{
				router(padding + "<NULL>");
			}
			else
			{
				router(String.Format("{0}<{1}> {2}", padding, obj.GetType(), obj));

				if (obj is Array)
				{
					foreach (object val in obj as Array)
					{
						print_raw(val, level + 1, router);
					}
				}
			}
		}

		public static string get_host_name()
		{
			return Dns.GetHostName();
		}

		public static byte[] get_mac_bytes()
		{
			byte[] result = null;
			// Every non-loopback IPv4 address is queried, and the result from the last one in the
			// list is what gets returned. The result is null when no address qualifies.
			IPAddress[] ipaddrs = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

			foreach (IPAddress ipaddr in ipaddrs)
			{
				if (ipaddr.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ipaddr))
					continue;

				result = get_mac_bytes(ipaddr.ToString());
			}

			return result;
		}

		public static byte[] get_mac_bytes(string ip)
		{
			if (String.IsNullOrEmpty(ip))
				return null;

			try
			{
				// The buffer holds a 6-byte hardware address, and len is passed by reference for
				// SendARP to fill.
				Int32 len = 6;
				byte[] mac = new byte[len];
				SendARP(inet_addr(ip), 0, mac, ref len);
				return mac;
			}
			catch
			{
				return null;
			}
		}

		public static string get_mac_addr()
		{
			byte[] ret = get_mac_bytes();
			if (ret == null)
				return String.Empty;

			// Formats the bytes as dash-separated upper-case hex pairs.
			return BitConverter.ToString(ret, 0, ret.Length);
		}

		public static string get_mac_addr(string ip)
		{
			byte[] ret = get_mac_bytes(ip);
			if (ret == null)
				return String.Empty;

			return BitConverter.ToString(ret, 0, ret.Length);
		}

		static string _app_title = null;
		
		public static string app_title
		{
			get
			{
				// Each read recomputes the title from the assembly whose code reads the property.
				// It tries the title attribute, then the product attribute, then the executable
				// file name without extension.
				Assembly asm = Assembly.GetCallingAssembly();
				AssemblyTitleAttribute attrTitle = get_attribute<AssemblyTitleAttribute>(asm, false);
				if (attrTitle != null)
				{
					_app_title = attrTitle.Title;
				}
				else
				{
					AssemblyProductAttribute attrProduct = get_attribute<AssemblyProductAttribute>(asm, false);
					if (attrProduct != null)
					{
						_app_title = attrProduct.Product;
					}
					else
					{
						_app_title = Path.GetFileNameWithoutExtension(executable_path);
					}
				}

				return _app_title;
			}

			set
			{
				_app_title = value;
			}
		}

		static string _executable_path = null;
		
		public static string executable_path
		{
			get
			{
				if (_executable_path == null)
				{
					// The application's base folder, not the CodeBase URI, which Mono gives as
					// "file:/...".
					_executable_path = Path.Combine(
						AppDomain.CurrentDomain.BaseDirectory,
						AppDomain.CurrentDomain.FriendlyName
						);
				}

				return _executable_path;
			}
		}

		public static string application_path
		{
			get
			{
				// Gives the folder that holds the executable.
				return Path.GetDirectoryName(xapi.executable_path);
			}
		}

		public static bool WaitOne(this System.Threading.WaitHandle wait, int millisecondsTimeout)
		{
			return wait.WaitOne(millisecondsTimeout, false);
		}

		public delegate void start_thread_exception_handler(Exception e);

		public static void start_thread(ThreadStart start)
		{
			start_thread(start, (Exception e) => show_exception(e));
		}

		/// <summary>
		/// The body runs on a new foreground thread, and any exception it throws is handed to
		/// handler on that same thread.
		/// </summary>
		public static void start_thread(ThreadStart start, start_thread_exception_handler handler)
		{
			Thread thread = new Thread(delegate()
			{
				try
				{
					start();
				}
				catch (Exception e)
				{
					handler(e);
				}				
			});
			thread.Start();
		}

		private static void show_exception(Exception e)
		{
			// Shows the message, the exception type and the stack trace in an error box.
			xmsgbox.show_error(
				"Message: " + e.Message + NewLine +
				"Type: " + e.GetType() + NewLine +
				e.StackTrace);
		}

		public static void http_write_request(Stream s, string header)
		{
			byte[] b = Encoding.Default.GetBytes(header);
			s.Write(b, 0, b.Length);
		}

		public static int http_read_response(Stream s)
		{
			return http_read_response(s, null);
		}

		public static int http_read_response(Stream s, Stream sbody)
		{
			// status stays 0 until the first non-empty line, which is treated as the status line.
			int status = 0;
			int content_length = 0;
			string line;

			while ((line = read_line(s)) != null)
			{
				string[] parts;

				if (line.Length == 0)
					break;

				if (status == 0)
				{
					// For example, "HTTP/1.1 200 OK" splits on spaces and gives "200".
					status = int.Parse(line.Split(' ')[1]);
				}
				else
				{
					parts = line.Split(':');

					// The header name must match "Content-Length" exactly, including case. Other
					// headers are ignored.
					if (parts[0] == "Content-Length")
					{
						content_length = int.Parse(parts[1].Trim());
					}
				}
			}

			// The body is read even when sbody is null, which drains it from the stream. Reading
			// stops early if the stream ends first.
			if (content_length > 0)
			{
				byte[] buffer = new byte[4096];
				int i = 0;

				while (i < content_length)
				{
					int read_count = s.Read(buffer, 0, Math.Min(content_length - i, buffer.Length));
					if (read_count <= 0) break;
					if (sbody != null) sbody.Write(buffer, 0, read_count);
					i += read_count;
				}
			}

			return status;
		}

		public static int http_read_response(Stream s, out string body)
		{
			// Collects the body in memory and decodes it as UTF-8 after the headers and body are
			// consumed.
			MemoryStream ms = new MemoryStream();
			int status = http_read_response(s, ms);
			body = Encoding.UTF8.GetString(ms.ToArray());
			return status;
		}

		public static bool read(this Stream s, byte[] buffer)
		{
			return read(s, buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Loops because Read may return fewer bytes than asked. Returns false when the stream ends
		/// before count bytes arrive, leaving the buffer partly filled.
		/// </summary>
		public static bool read(this Stream s, byte[] buffer, int offset, int count)
		{
			int read_count = 0;

			while (read_count < count)
			{
				int once = s.Read(buffer, offset + read_count, count - read_count);
				if (once == 0) return false;
				read_count += once;
			}

			return true;
		}

		/// <summary>
		/// Reads a value in the byte order that write_int16 produced with BitConverter.
		/// </summary>
		public static Int16 read_int16(this Stream s)
		{
			byte[] b = new byte[2];
			s.read(b);
			return BitConverter.ToInt16(b, 0);
		}

		public static UInt16 read_uint16(this Stream s)
		{
			byte[] b = new byte[2];
			s.read(b);
			return BitConverter.ToUInt16(b, 0);
		}

		public static Int32 read_int32(this Stream s)
		{
			byte[] b = new byte[4];
			s.read(b);
			return BitConverter.ToInt32(b, 0);
		}

		public static UInt32 read_uint32(this Stream s)
		{
			byte[] b = new byte[4];
			s.read(b);
			return BitConverter.ToUInt32(b, 0);
		}

		/// <summary>
		/// The length prefix is a single byte, so strings range from 0 to 255 bytes. Returns null
		/// at end of stream or on a short read.
		/// </summary>
		public static string read_string_x1(this Stream s)
		{
			int len = s.ReadByte();
			if (len == -1) return null;
			byte[] a = new byte[len];
			if (!s.read(a)) return null;
			return Encoding.UTF8.GetString(a);
		}

		public static string read_string_x2(this Stream s)
		{
			// The prefix is an unsigned 16-bit length, paired with write_string_x2.
			UInt16 len = s.read_uint16();
			byte[] a = new byte[len];
			if (!s.read(a)) return null;
			return Encoding.UTF8.GetString(a);
		}

		public static string read_string_x4(this Stream s)
		{
			// A negative prefix yields null. The bytes are copied in chunks into a growing
			// MemoryStream rather than into one buffer of the claimed size.
			Int32 len = s.read_int32();
			if (len < 0) return null;
			MemoryStream ms = new MemoryStream();
			if (!s.read(ms, len, null)) return null;
			// GetBuffer can be longer than the data, so only Length bytes are decoded.
			return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
		}

		public static string read_line(this Stream s)
		{
			return read_line(s, Encoding.UTF8, 4096);
		}

		public static string read_line(this Stream s, Encoding encoding)
		{
			return read_line(s, encoding, 4096);
		}

		/// <summary>
		/// LF, CR LF, or CR at end of stream ends a line. A lone CR followed by another byte keeps
		/// both: bytes 'a' 13 'b' 10 give "a\rb". Returns null only when the stream ends before any
		/// byte is read. A line longer than buffersize returns its first buffersize bytes, and the
		/// rest come back on the next call.
		/// </summary>
		public static string read_line(this Stream s, Encoding encoding, int buffersize)
		{
			byte[] buffer = new Byte[buffersize];
			int pos = 0;

			while (pos < buffer.Length)
			{
				int c = s.ReadByte();
				
				// EOF
				if (c == -1)
				{
					if (pos == 0)
					{
						return null;
					}
					else
					{
						break;
					}
				}

				// 10 LF
				if (c == 10)
				{
					break;
				}

				// 13 CR
				if (c == 13)
				{
					c = s.ReadByte();

					// 10 CR LF or EOF
					if (c == -1 || c == 10)
					{
						break;
					}
					else
					{
						// 13 CR only
						// keep CR only
						if (pos + 1 < buffer.Length)
						{
							buffer[pos++] = 13;
						}
					}
				}

				buffer[pos++] = (byte)c;
			}

			return encoding.GetString(buffer, 0, pos);
		}

		/// <summary>
		/// Copies exactly count bytes from s to d through buffer, allocating 4096 bytes when none
		/// is given. Returns false if s ends early.
		/// </summary>
		public static bool read(this Stream s, Stream d, int count, byte[] buffer)
		{
			if (buffer == null)
			{
				buffer = new byte[4096];
			}

			int read_count = 0;

			while (read_count < count)
			{
				int once = Math.Min(count - read_count, buffer.Length);
				if (!s.read(buffer, 0, once)) return false;
				d.Write(buffer, 0, once);
				read_count += once;
			}

			return true;
		}

		public static void write(this Stream s, int val)
		{
			// Writes 4 bytes in machine byte order, which is also the length prefix used by
			// write_string_x4.
			byte[] b = BitConverter.GetBytes(val);
			s.Write(b, 0, b.Length);
		}

		public static void write(this Stream s, string str)
		{
			s.write(str, Encoding.UTF8);
		}

		public static void write(this Stream s, string str, Encoding encoding)
		{
			byte[] b = encoding.GetBytes(str);
			s.Write(b, 0, b.Length);
		}

		public static void write(this Stream s, byte[] a)
		{
			s.Write(a, 0, a.Length);
		}

		public static void write(this Stream s, MemoryStream ms)
		{
			// GetBuffer exposes the whole backing array, so only Length bytes are written,
			// starting from offset 0 whatever the stream's Position.
			byte[] a = ms.GetBuffer();
			s.Write(a, 0, (int)ms.Length);
		}

		public static void write_int16(this Stream s, int val)
		{
			byte[] b = BitConverter.GetBytes((short)val);
			s.Write(b, 0, b.Length);
		}

		public static void write_uint16(this Stream s, int val)
		{
			byte[] b = BitConverter.GetBytes((ushort)val);
			s.Write(b, 0, b.Length);
		}

		public static void write_string_x1(this Stream s, string str)
		{
			byte[] a = Encoding.UTF8.GetBytes(str);
			// The encoded byte count, not the character count, must fit the one-byte prefix.
			if (a.Length > 0xff) throw new ArgumentOutOfRangeException("str");
			s.WriteByte((byte)a.Length);
			s.Write(a, 0, a.Length);
		}

		public static void write_string_x2(this Stream s, string str)
		{
			byte[] a = Encoding.UTF8.GetBytes(str);
			if (a.Length > 0xffff) throw new ArgumentOutOfRangeException("str");
			s.write_uint16(a.Length);
			s.Write(a, 0, a.Length);
		}

		public static void write_string_x4(this Stream s, string str)
		{
			byte[] a = Encoding.UTF8.GetBytes(str);
			s.write(a.Length);
			s.Write(a, 0, a.Length);
		}

		public static void copy_stream(Stream src, Stream dst)
		{
			byte[] buffer = new byte[4096];
			int buflen = buffer.Length;
			int readcnt;

			// Copies until Read returns 0, meaning the source has ended.
			while ((readcnt = src.Read(buffer, 0, buflen)) > 0)
			{
				dst.Write(buffer, 0, readcnt);
			}
		}

		public static string[] read_all_lines(string path, Encoding encoding)
		{
			IList<String> ret = new List<String>();
			string line;

			using (StreamReader sr = new StreamReader(path, encoding))
			{
				while ((line = sr.ReadLine()) != null)
				{
					ret.Add(line);
				}

				sr.Close();
			}

			string[] lines = new string[ret.Count];
			ret.CopyTo(lines, 0);
			return lines;
		}

		public static void zip(String path, Stream s)
		{
		}

		public static void zip(String path, Stream s, String password)
		{
		}

		/// <summary>
		/// Retries until the file can be opened exclusively and written, while another writer holds
		/// it (a plain IOException); any other failure, such as a missing folder or no permission, is thrown.
		/// </summary>
		public static void append_bytes_to_file(string path, byte[] buffer)
		{
			for (; ; )
			{
				try
				{
					// FileShare.None means a concurrent writer raises the IOException that the
					// loop retries on.
					using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None))
					{
						fs.Write(buffer, 0, buffer.Length);
						fs.Close();
						break;
					}
				}
				catch (IOException e) when (e.GetType() == typeof(IOException))
				{
				}
			}
		}

		/// <summary>
		/// Always CR LF, whatever the platform. The AppendLine helpers and the error text in
		/// show_exception use it.
		/// </summary>
		public static readonly string NewLine = "\r\n";

		public static StringBuilder AppendLine(this StringBuilder sb)
		{
			return sb.Append(xapi.NewLine);
		}

		public static StringBuilder AppendLine(this StringBuilder sb, string value)
		{
			return sb.Append(value).Append(xapi.NewLine);
		}

		public static StringBuilder AppendFormat(this StringBuilder sb, string format, params object[] args)
		{
			return sb.AppendFormat(System.Globalization.CultureInfo.CurrentCulture, format, args);
		}
		
		public static void Clear(this StringBuilder sb)
		{
			sb.Length = 0;
		}

		public static string as_string(object result)
		{
			if (result == null || result is System.DBNull)
				return String.Empty;
			else if (result is String)
				return result as String;
			else
				return result.ToString();
		}

		public static int as_int32(object result)
		{
			// Narrowing casts truncate in an unchecked context: Int64 4294967297 becomes 1. Other
			// types go through parse_int32 on their text, so decimal 3 gives 3, while "3.5" fails
			// and gives 0.
			if (result == null || result is System.DBNull)
				return 0;
			else if (result is Int32)
				return (Int32)result;
			else if (result is Byte)
				return (Byte)result;
			else if (result is SByte)
				return (SByte)result;
			else if (result is Int16)
				return (Int16)result;
			else if (result is UInt16)
				return (UInt16)result;
			else if (result is UInt32)
				return (Int32)(UInt32)result;
			else if (result is Int64)
				return (Int32)(Int64)result;
			else if (result is UInt64)
				return (Int32)(UInt64)result;
			else if (result is char)
				return (char)result;
			else
				return parse_int32(result.ToString());
		}

		public static string md5(this string text)
		{
			return xapi.md5(text, Encoding.UTF8);
		}

		public static string md5(string text, Encoding encoding)
		{
			var buffer = encoding.GetBytes(text);
			var md5 = new MD5CryptoServiceProvider();
			var result = md5.ComputeHash(buffer);
			md5.Clear();
			// Gives 32 lower-case hex characters with no dashes.
			return BitConverter.ToString(result).ToLower().Replace("-", "");
		}

		public static string hash_file(string filename)
		{
			var md5 = new MD5CryptoServiceProvider();
			byte[] buffer;
			int count;

			using (var fs = File.OpenRead(filename))
			{
				buffer = new byte[4096];

				// Feeds the hash in 4096-byte blocks so the whole file is never held in memory.
				// The empty final block completes the hash.
				while ((count = fs.Read(buffer, 0, buffer.Length)) > 0)
				{
					md5.TransformBlock(buffer, 0, count, buffer, 0);
				}

				md5.TransformFinalBlock(buffer, 0, 0);
				fs.Close();
			}

			var result = md5.Hash;
			md5.Clear();
			return BitConverter.ToString(result).ToLower().Replace("-", "");
		}

		/// <summary>
		/// Returns the first matching attribute, or null when there is none.
		/// </summary>
		public static T get_attribute<T>(Type type, bool inherit) where T : Attribute
		{
			var attributes = type.GetCustomAttributes(typeof(T), inherit);

			if (attributes.Length > 0)
			{
				return attributes[0] as T;
			}
			else
			{
				return default(T);
			}
		}

		public static T get_attribute<T>(MethodInfo mi, bool inherit) where T : Attribute
		{
			var attributes = mi.GetCustomAttributes(typeof(T), inherit);

			if (attributes.Length > 0)
			{
				return attributes[0] as T;
			}
			else
			{
				return default(T);
			}
		}

		public static T get_attribute<T>(Assembly asm, bool inherit) where T : Attribute
		{
			var attributes = asm.GetCustomAttributes(typeof(T), inherit);
			
			if (attributes.Length > 0)
			{
				return attributes[0] as T;
			}
			else
			{
				return default(T);
			}
		}

		public static T get_attribute<T>(PropertyInfo pi, bool inherit) where T : Attribute
		{
			var attributes = pi.GetCustomAttributes(typeof(T), inherit);

			if (attributes.Length > 0)
			{
				return attributes[0] as T;
			}
			else
			{
				return default(T);
			}
		}

		public static string get_object_text(object obj)
		{
			if (obj == null) return "[NULL]";
			// For example, 5 gives "[System.Int32] 5".
			return (new StringBuilder()).AppendFormat("[{0}] {1}", obj.GetType(), obj).ToString();
		}
	}
}
