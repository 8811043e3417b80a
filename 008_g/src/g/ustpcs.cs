/*
 * Encodes and decodes the frames of a TCP request/response protocol. A frame starts with a
 * two-byte header: the protocol version, then a method code for requests or a status byte for
 * responses. A body carries an int32 length and that many bytes, optionally a password-protected
 * zip holding one entry. Failure bodies carry their own leading zero byte, an int32 code and a
 * string. Scratch memory streams are passed by ref to TcpConnection.use_stream before use, so
 * callers can keep and reuse them across frames. Encrypted bodies are rejected in both directions.
 */
using System;
using System.IO;

namespace g
{
	internal class ustpcs
	{
		#region 公共
		public const byte _version = 5;
		public const byte _keepalivemethod = 0;
		public const byte _directmethod = 1;
		public const byte _stringmethod = 2;
		public const byte _successstatus = 0;
		public const byte _failstatus = 0xFF;
		private const string _compresspassword = "COMPRESS_PASSWORD_PLACEHOLDER";

		/// <exception cref="TcpcsClientException"></exception>
		public static bool parse_request_header(Stream s, out byte method, byte[] buffer)
		{
			return parse_frame_header(s, out method, buffer, 0);
		}
		/// <exception cref="TcpcsClientException"></exception>
		public static bool parse_response_header(Stream s, out byte status, byte[] buffer)
		{
			return parse_frame_header(s, out status, buffer, 0);
		}
		/// <exception cref="TcpcsClientException"></exception>
		/// <exception cref="TcpcsServerException"></exception>
		private static bool parse_frame_header(Stream s, out byte methodorstatus, byte[] buffer, int offset)
		{
			methodorstatus = 0; // 初始化
			if (offset + 2 > buffer.Length) throw new TcpcsServerException();
			if (!xapi.read(s, buffer, offset, 2)) return false;
			if (buffer[offset] != _version) throw new TcpcsClientException(tcpcs_error_code.invalid_version.ToString() + ":" + BitConverter.ToString(buffer, offset, 2));
			methodorstatus = buffer[offset + 1];
			return true;
		}

		/// <exception cref="TcpcsClientException"></exception>
		/// <exception cref="TcpcsServerException"></exception>
		public static MemoryStream parse_buffer_stream(byte[] buffer, BufferFrameFlag flags, Stream s, ref MemoryStream msinput, ref MemoryStream msencrypt, ref MemoryStream mscompress)
		{
			TcpConnection.use_stream(ref msinput);
			int length = xapi.read_int32(s);
			if (length < 0) throw new ArgumentOutOfRangeException("length");
			msinput.SetLength(0);
			msinput.Position = 0;
			int remaining = length;
			// Copies the body in buffer-sized chunks: a length of 10000 with a 4096-byte buffer
			// reads 4096, 4096, then 1808; a length of 0 leaves msinput empty.
			while (remaining > 0)
			{
				if (buffer.Length == 0) throw new TcpcsServerException();
				int count = Math.Min(remaining, buffer.Length);
				// A body cut short returns null rather than a partial stream.
				if (!xapi.read(s, buffer, 0, count)) return null;
				msinput.Write(buffer, 0, count);
				remaining -= count;
			}
			msinput.Position = 0;

			MemoryStream finalbuffer = msinput;
			// Decoding checks encryption before decompression, the reverse of the order in which
			// build_buffer_stream applies them.
			if (xapi.HasFlag(flags, BufferFrameFlag.encrypt))
			{
				throw new TcpcsClientException(tcpcs_error_code.not_support);
			}

			if (xapi.HasFlag(flags, BufferFrameFlag.compress))
			{
				TcpConnection.use_stream(ref mscompress);
				unzip_stream(finalbuffer, mscompress);
				finalbuffer = mscompress;
			}
			finalbuffer.Position = 0;
			return finalbuffer;
		}
		public static void build_request_header(ref MemoryStream ms, byte method)
		{
			build_frame_header(ref ms, method);
		}
		public static void build_response_header(ref MemoryStream ms, bool ok)
		{
			build_frame_header(ref ms, ok ? _successstatus : _failstatus);
		}
		private static void build_frame_header(ref MemoryStream ms, byte methodorstatus)
		{
			TcpConnection.use_stream(ref ms);
			ms.WriteByte(_version);
			ms.WriteByte(methodorstatus);
		}

		public static MemoryStream build_buffer_stream(BufferFrameFlag flags, MemoryStream msoutput, ref MemoryStream mscompress, ref MemoryStream msencrypt)
		{
			// Without the compress flag msoutput itself is returned, with its position left where
			// the caller had it.
			MemoryStream finalbuffer = msoutput;
			if (xapi.HasFlag(flags, BufferFrameFlag.compress))
			{
				// Rewinds so the whole of msoutput is zipped, not just what follows the last
				// write.
				finalbuffer.Position = 0;
				TcpConnection.use_stream(ref mscompress);
				zip_stream(finalbuffer, mscompress);
				finalbuffer = mscompress;
			}

			if (xapi.HasFlag(flags, BufferFrameFlag.encrypt))
			{
				throw new TcpcsServerException();
			}
			return finalbuffer;
		}

		public static void parse_fail_stream(Stream s, out int code, out string message)
		{
			// The first byte is the fail-body version: end of stream (-1) gives code 1 with a
			// disconnection message, and any value other than 0 gives code 1 with an
			// unknown-version message.
			int v = s.ReadByte();
			if (v == -1)
			{
				code = 1;
				message = "网络已经断开。";
			}
			else if (v != 0)
			{
				code = 1;
				message = "无法识别的协议版本。";
			}
			else
			{
				code = xapi.read_int32(s);
				message = xapi.read_string_x4(s);
			}
		}
		public static void build_fail_stream(ref MemoryStream msoutput, int code, string message)
		{
			TcpConnection.use_stream(ref msoutput);
			// The leading 0 is the fail-body version that parse_fail_stream checks.
			msoutput.WriteByte(0);
			xapi.write(msoutput, code);
			xapi.write_string_x4(msoutput, message);
		}
		public static void build_fail_stream(ref MemoryStream msoutput, tcpcs_error_code code)
		{
			// The message text comes from xapi.get_title for the code.
			build_fail_stream(ref msoutput, (int)code, xapi.get_title(code));
		}
		public static void build_fail_stream(ref MemoryStream msoutput, tcpcs_error_code code, string message)
		{
			build_fail_stream(ref msoutput, (int)code, message);
		}

		public static void zip_stream(MemoryStream msin, MemoryStream msout)
		{
			using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
			{
				zip.Password = _compresspassword;
				// Writes one entry named "0"; unzip_stream reads back entry 0, so both sides rely
				// on a single entry.
				zip.AddEntry("0", msin);
				zip.Save(msout);
			}
		}
		public static void unzip_stream(MemoryStream msin, MemoryStream msout)
		{
			using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(msin))
			{
				zip.Password = _compresspassword;
				Ionic.Zip.ZipEntry ze = zip[0];
				// Clears msout so leftover bytes from a reused stream do not trail the extracted
				// data.
				msout.SetLength(0);
				msout.Position = 0;
				ze.Extract(msout);
			}
		}
		#endregion
	}
}
