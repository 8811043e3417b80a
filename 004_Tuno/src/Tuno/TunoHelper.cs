/*
 * Helpers for the Tuno protocol. They build the hub's WebSocket URI and start mini control frames.
 * They also write a redirect body and turn a nonzero status into a TunoException. Finally, they
 * sign or check an MD5 digest over a destination id, timestamp, number and shared secret. A frame
 * is begun with CreateStream, and its body is appended to the returned BufferStream.
 */
using Velvovio;
using Velvovio.Logging;
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace Tuno
{
    public class TunoHelper
    {
        public static Uri BuildWsUri(string host, int port)
        {
            return new Uri(string.Format("ws://{0}:{1}/tuno/v1", host, port));
        }

        //for Tuno Control Frame (Mini)
        public static BufferStream CreateStream(TunoAction action, bool reply, bool reserved = false, int length = 100)
        {
            // The header is byte 0x10, then the reply bit 0x80 plus the action. For example,
            // Connect (2) as a reply gives 0x82, so an action above 15 would spill into the reply
            // bit.
            var act = (int)action;
            if (act > 0x0f)
                throw new ArgumentOutOfRangeException("action");

            byte[] buffer = new byte[length];
            var bs = new BufferStream(buffer);
            bs.WriteByte(0x10);
            bs.WriteByte((reply ? 0x80 : 0x00) + act);
            // Reserved appends two zero bytes after the two header bytes.
            if (reserved)
            {
                bs.WriteByte(0);
                bs.WriteByte(0);
            }
            return bs;
        }

        /// <summary>
        /// Writes status 0, type byte 1, then the host and port from a "host:port" string. Input
        /// without a colon makes parts[1] throw, and ushort.Parse rejects ports outside 0–65535.
        /// </summary>
        public static void BuildRedirect(BufferStream bs, string host)
        {
            bs.Write((short)0);
            bs.WriteByte(1);  //Redirect
            var parts = host.Split(':');
            bs.Write(parts[0]);
            bs.Write((short)ushort.Parse(parts[1]));
        }

        /// <summary>
        /// A status of 0 returns with the stream just past it. Otherwise reset runs before the
        /// message is read, and message "x" with status 3 yields "x(3)".
        /// </summary>
        public static void CheckStatus(BufferStream bs, Action reset = null)
        {
            int status = bs.ReadInt16();
            if (status == 0)
                return;
            if (reset != null)
                reset();
            string msg = bs.ReadString();
            throw new TunoException(msg + "(" + status + ")");
        }

        /// <summary>
        /// Hashes the UTF-8 text "destid&amp;ts&amp;n&amp;secret" to 16 bytes. VerifyData builds
        /// the same text, so all four values must match for it to succeed.
        /// </summary>
        public static byte[] SignData(string destid, int ts, int n, string secret)
        {
            string text = string.Format("{0}&{1}&{2}&{3}", destid, ts, n, secret);
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                return hash;
            }
        }

        public static bool VerifyData(string destid, int ts, int n, string secret, byte[] buffer, int offset, int length)
        {
            string text = string.Format("{0}&{1}&{2}&{3}", destid, ts, n, secret);
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                // The loop visits all 16 bytes whatever the first mismatch, and any differing byte
                // leaves diff nonzero. buffer needs 16 bytes from offset.
                int diff = 0;
                for (int i = 0; i < hash.Length; i++)
                {
                    diff |= buffer[offset + i] ^ hash[i];
                }
                return diff == 0;
            }
        }

        /// <summary>
        /// Calls are dropped at build time unless TRACE_DEST_AUTHEN is defined. Byte arrays and
        /// segments are logged as hyphenated hex.
        /// </summary>
        [Conditional("TRACE_DEST_AUTHEN")]
        private static void LogDebug(object value)
        {
            string text;
            if (value is string)
            {
                text = (string)value;
            }
            else if (value is byte[])
            {
                byte[] data = (byte[])value;
                text = BitConverter.ToString(data);
            }
            else if (value is ArraySegment<byte>)
            {
                var arrseg = (ArraySegment<byte>)value;
                text = BitConverter.ToString(arrseg.Array, arrseg.Offset, arrseg.Count);
            }
            else
            {
                text = value.ToString();
            }
            Logger.Debug(text);
        }

    }
}
