/*
 * Speaks WebSocket over a connected Socket. ClientShake sends the upgrade request and checks the
 * answer through ReadHead and AcceptKey. Send and SendFrame wrap a payload in one final frame,
 * masked when mask is set. Receive reads frames until it has a whole message, answering pings
 * through a reply callback as it goes. The public Receive is for the client side, so its replies
 * are masked and a close is echoed before it returns null.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Velvovio
{
    /// <summary>
    /// The WebSocket protocol (RFC 6455) over a connected Socket: the client handshake, frames
    /// and messages. A client masks what it sends, a server does not.
    /// </summary>
    public static class WebSocket
    {
        /// <summary>
        /// Appended to the key before hashing; the server must use the same text, or the accept
        /// value will not match.
        /// </summary>
        const string __guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        public static string AcceptKey(string key)
        {
            using (var sha1 = SHA1.Create())
            {
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + __guid)));
            }
        }

        public static bool ClientShake(Socket socket, Uri uri)
        {
            // A new Guid's 16 bytes give the 16-byte key the handshake calls for, 24 characters in
            // base64.
            string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            string request = "GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Authority
                + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key
                + "\r\nSec-WebSocket-Version: 13\r\n\r\n";
            socket.Send(Encoding.ASCII.GetBytes(request));
            string head = ReadHead(socket);
            // The status line must be 101 and the accept header must hold the value computed from
            // our key. The search includes the CRLF on both sides, so a longer value cannot match;
            // the last header line qualifies too, because the head ends in an empty line.
            return head != null && head.StartsWith("HTTP/1.1 101")
                && head.IndexOf("\r\nSec-WebSocket-Accept: " + AcceptKey(key) + "\r\n", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The HTTP head up to and with the empty line, or null if the connection ends first.
        /// </summary>
        public static string ReadHead(Socket socket)
        {
            var head = new StringBuilder();
            byte[] one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                // Bytes become chars one for one. A head longer than 8192 characters is treated
                // like a dropped connection.
                if (head.Length > 8192 || !socket.Read(one)) return null;
                head.Append((char)one[0]);
            }
            return head.ToString();
        }

        /// <summary>
        /// Sends the written extent of bs as one binary frame.
        /// </summary>
        public static void Send(Socket socket, bool mask, BufferStream bs)
        {
            SendFrame(socket, mask, WebSocketOpCode.Binary, bs.Buffer, bs.Offset, bs.Length);
        }

        public static int SendFrame(Socket socket, bool mask, WebSocketOpCode opcode, byte[] buffer, int offset, int count)
        {
            // 14 covers the largest header: 2 bytes, an 8-byte length and a 4-byte mask, so the
            // frame never has to grow.
            var frame = new BufferStream(count + 14);
            frame.WriteByte(0x80 | (int)opcode);
            int m = mask ? 0x80 : 0;
            // Example: a 300-byte payload is marked 126, then 0x01 0x2C. Above 0xffff it is marked
            // 127, then 8 bytes, high byte first.
            if (count < 126)
            {
                frame.WriteByte(m | count);
            }
            else if (count <= 0xffff)
            {
                frame.WriteByte(m | 126);
                frame.WriteByte(count >> 8);
                frame.WriteByte(count & 0xff);
            }
            else
            {
                frame.WriteByte(m | 127);
                for (int shift = 56; shift >= 0; shift -= 8)
                {
                    frame.WriteByte((int)((long)count >> shift) & 0xff);
                }
            }
            // The first 4 bytes of a new Guid serve as the mask key.
            byte[] key = mask ? Guid.NewGuid().ToByteArray() : null;
            if (mask)
            {
                for (int i = 0; i < 4; ++i) frame.WriteByte(key[i]);
            }
            for (int i = 0; i < count; ++i)
            {
                frame.WriteByte(mask ? buffer[offset + i] ^ key[i % 4] : buffer[offset + i]);
            }
            return socket.Send(frame.Buffer, frame.Length);
        }

        /// <summary>
        /// The payload of the next text or binary message of a client's connection, or null once
        /// the connection closes. Pings are answered.
        /// </summary>
        public static byte[] Receive(Socket socket)
        {
            WebSocketOpCode opcode;
            // Replies are masked because this end is the client.
            Func<WebSocketOpCode, byte[], int> reply = (op, data) => SendFrame(socket, true, op, data, 0, data.Length);
            byte[] message = Receive(socket, reply, out opcode);
            if (opcode == WebSocketOpCode.Close)
            {
                // The peer's close payload is sent back in our own close frame.
                reply(WebSocketOpCode.Close, message);
                return null;
            }
            return message;
        }

        /// <summary>
        /// The next message: its payload and opcode (Text, Binary or Close), or null if the
        /// connection ended. Pings are answered through reply, pongs skipped.
        /// </summary>
        internal static byte[] Receive(Socket socket, Func<WebSocketOpCode, byte[], int> reply, out WebSocketOpCode opcode)
        {
            // Continue stands for no data opcode seen yet.
            opcode = WebSocketOpCode.Continue;
            var message = new MemoryStream();
            while (true)
            {
                byte[] head = new byte[2];
                if (!socket.Read(head)) return null;
                var op = (WebSocketOpCode)(head[0] & 0x0f);
                long length = head[1] & 0x7f;
                if (length >= 126)
                {
                    byte[] ext = new byte[length == 126 ? 2 : 8];
                    if (!socket.Read(ext)) return null;
                    length = 0;
                    // The extended length is read high byte first.
                    foreach (byte b in ext) length = (length << 8) | b;
                }
                byte[] key = new byte[4];
                // The key stays zero when the frame is unmasked, so the XOR below leaves the
                // payload as it is.
                if ((head[1] & 0x80) != 0 && !socket.Read(key)) return null;
                byte[] payload = new byte[length];
                if (!socket.Read(payload)) return null;
                for (int i = 0; i < payload.Length; ++i) payload[i] ^= key[i % 4];

                // A control frame may arrive between the fragments of a message; it is handled
                // without touching message.
                if (op == WebSocketOpCode.Ping)
                {
                    reply(WebSocketOpCode.Pong, payload);
                    continue;
                }
                if (op == WebSocketOpCode.Pong) continue;
                if (op == WebSocketOpCode.Close)
                {
                    opcode = op;
                    return payload;
                }
                // Continuation frames keep the opcode of the frame that began the message.
                if (op != WebSocketOpCode.Continue) opcode = op;
                message.Write(payload, 0, payload.Length);
                // The FIN bit ends the message; otherwise the next frame is appended.
                if ((head[0] & 0x80) != 0) return message.ToArray();
            }
        }
    }
}
