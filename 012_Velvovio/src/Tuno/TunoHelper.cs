/*
 * Helpers for the hub protocol. They build the ws URI and start frames with a version byte and a
 * type byte. They also write and check the status block of replies, and compute or verify MD5
 * signatures over destination, timestamp, number and secret.
 */
using Velvovio;
using Velvovio.Logging;
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Tuno
{
	public class TunoHelper
	{
		/// <summary>
		/// ws://host:port/tuno/v1
		/// </summary>
		public static Uri BuildWsUri(string host, int port)
		{
			return new Uri(string.Format("ws://{0}:{1}/tuno/v1", host, port));
		}

		/// <summary>
		/// The type byte holds the reply flag in bit 7 and the action in the low bits, so action
		/// must be at most 0x0F; for example, action 3 as a reply gives 0x83. length is the size of
		/// the buffer that is allocated.
		/// </summary>
		public static BufferStream CreateStream(TunoAction action, bool reply, bool reserved = false, int length = 100)
		{
			if ((int)action > 0x0F)
				throw new ArgumentOutOfRangeException("action");

			var buff = new byte[length];
			var bs = new BufferStream(buff);
			bs.WriteByte(0x10); // VER
			bs.WriteByte((byte)((reply ? 0x80 : 0) + (int)action));
			if (reserved) {
				bs.WriteByte(0);
				bs.WriteByte(0);
			}
			return bs;
		}

		/// <summary>
		/// Writes status 0 and flag 1 (redirect), then the host and the port; host must have the
		/// form name:port, because the part after the colon is parsed as a short.
		/// </summary>
		public static void BuildRedirect(BufferStream bs, string host)
		{
			var zz = host.Split(':');
			bs.Write((short)0);
			bs.WriteByte(1);
			bs.Write(zz[0]);
			bs.Write(short.Parse(zz[1]));
		}

		/// <summary>
		/// Status 0 returns with the stream positioned just past it; otherwise reset runs first,
		/// then the error text is read and thrown as text(status).
		/// </summary>
		public static void CheckStatus(BufferStream bs, Action reset = null)
		{
			int r1 = bs.ReadInt16(); //Status
			if (r1 == 0)
				return;

			if (reset != null) {
				reset();
			}
			var r2 = bs.ReadString();
			throw new TunoException(r2 + "(" + r1 + ")");
		}

		#region Authen
		/// <summary>
		/// Hashes the UTF-8 bytes of destid&amp;ts&amp;n&amp;secret, giving 16 bytes.
		/// </summary>
		public static byte[] SignData(string destid, int ts, int n, string secret)
		{
			var data = string.Format("{0}&{1}&{2}&{3}", destid, ts, n, secret);
			using (var md5 = MD5.Create()) {
				var x = md5.ComputeHash(Encoding.UTF8.GetBytes(data));
				return x;
			}
		}

		public static bool VerifyData(string destid, int ts, int n, string secret, byte[] buffer, int offset, int length)
		{
			var data = string.Format("{0}&{1}&{2}&{3}", destid, ts, n, secret);
			using (var md5 = MD5.Create()) {
				var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(data));
				// Returns false when the 16-byte hash would not fit at offset; for example, a
				// 20-byte buffer with offset 5 fails because 5 is greater than 4.
				if (buffer == null || offset < 0 || length < hash.Length || offset > buffer.Length - hash.Length)
					return false;
				int diff = 0;
				// Differences are ORed together across all bytes, so the loop never exits early at
				// the first mismatch.
				for (int i = 0; i < hash.Length; i++) {
					diff |= buffer[offset + i] ^ hash[i];
				}
				return diff == 0;
			}
		}
		#endregion


		/// <summary>
		/// Calls to this method are removed at compile time unless TRACE_DEST_AUTHEN is defined.
		/// </summary>
		[Conditional("TRACE_DEST_AUTHEN")]
		static void LogDebug(object value)
		{
			string msg;
			if (value is string) {
				msg = (string)value;
			} else if (value is byte[]) {
				var tv = (byte[])value;
				msg = BitConverter.ToString(tv);
			} else if (value is ArraySegment<byte>) {
				var tv = (ArraySegment<byte>)value;
				msg = BitConverter.ToString(tv.Array, tv.Offset, tv.Count);
			} else {
				msg = value.ToString();
			}
			Logger.Debug(msg);
		}
	}
}
