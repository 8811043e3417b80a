/*
 * Shared framing for requests and responses on a socket. A message is an 8-byte prefix, then a
 * head of subclass fields and header pairs, then BodyLength body bytes, optionally deflated.
 * readhead parses the prefix and head. readbody must follow it on the same socket to pull the
 * body. sendhead builds and sends the prefix and head, and subclasses send the body.
 */
using Velvovio;
using Velvovio.Logging;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace Veldavio {
	public abstract class VeldavioCommon {
		
		internal Socket BaseSocket { get; set; }

		public VeldavioHeaders Headers { get; } = new VeldavioHeaders();

		public int BodyLength { get; protected internal set; } = 0;

		/// <summary>
		/// In seconds, and used only when readhead is asked for a timeout, for the 8-byte prefix
		/// read.
		/// </summary>
		public int ReadTimeout { get; set; } = 30;

		public Encoding BodyEncoding { get; } = Encoding.UTF8;

		string _body;
		byte[] _body_bytes;

		protected bool _body_zip;

		protected abstract void onreadhead(BufferStream bs);
		protected abstract void onsendhead(BufferStream bs);

		/// <summary>
		/// Decoded lazily: the first get reads the body if needed and caches the text for later
		/// gets.
		/// </summary>
		public string Body {
			get {
				if (_body == null) {
					if (_body_bytes == null) {
						readbody();
					}
					_body = BodyEncoding.GetString(_body_bytes);
				}
				return _body;
			}
		}

		protected internal bool readhead(bool timeout) {
			byte[] hh = new byte[8];
			if (timeout) {
				BaseSocket.ReceiveTimeout = ReadTimeout * 1000;
			}

			if (!BaseSocket.Read(hh)) {
				return false;
			}

			if (timeout) {
				BaseSocket.ReceiveTimeout = 0;
			}

			// Byte 0 must be 32, and byte 1 may carry only the zip flag in bit 0.
			if (hh[0] != 32){
				return false;
			}

			// not recog flags
			if ((hh[1] & 0xFE) != 0) {
				return false;
			}

			_body_zip = (hh[1] & 1) != 0;

			// The head length has 12 bits, with the low nibble of byte 2 as the high part. Bytes
			// 0x01 and 0x2C give 256+44 = 300, and the maximum is 4095.
			int len = ((hh[2] & 0x0F) << 8) + hh[3];
			Logger.Verbose($"head length: {len}");

			// body length
			BodyLength = BitConverter.ToInt32(hh, 4);

			Logger.Verbose($"body length: {BodyLength}");

			// BitConverter reads bytes 4 to 7 in host byte order. A negative length rejects the
			// message.
			if (BodyLength < 0) {
				return false;
			}

			byte[] head = new byte[len];

			if (!BaseSocket.Read(head)) {
				return false;
			}

			BufferStream bs = BufferStream.Attach(head);
			// The subclass reads its fixed fields first. Header pairs follow until an empty key.
			onreadhead(bs);

			while (true) {
				string key = bs.ReadString();
				if (key.Length == 0) {
					break;
				}
				string val = bs.ReadString();
				Headers[key] = val;
			}

			Logger.Verbose($"header count: {Headers.Count}");

			return true;
		}

		protected internal void sendhead(bool segment) {
			BufferStream bs = new BufferStream(4096);

			// magic
			bs.WriteByte(32);

			// flags
			bs.WriteByte(_body_zip ? (byte)1 : (byte)0);

			// length of head
			bs.Write((short)0);

			// length of body
			bs.Write(BodyLength);

			// head
			onsendhead(bs);

			foreach (string key in Headers) {
				bs.Write(key);
				bs.Write(Headers[key]);
			}

			bs.WriteByte(0);

			// head length
			short ln = (short)(bs.Length - 8);

			// mark length
			bs.Position = 2;
			// Replaces the zero placeholder at offset 2 with the head length, high byte first. The
			// head must stay under 4096 bytes to fit the 12 bits that readhead keeps.
			bs.WriteByte(ln >> 8);
			bs.WriteByte(ln & 0xFF);

			Logger.Debug("sending head...");

			// With segment set, the 8-byte prefix goes out alone with Nagle delay off, and NoDelay
			// is restored before the rest is sent.
			if (segment) {
				bool old_nodelay = BaseSocket.NoDelay;
				BaseSocket.NoDelay = true;
				BaseSocket.Send(bs.Buffer, 8);
				BaseSocket.NoDelay = old_nodelay;
				BaseSocket.Send(bs.Buffer, 8, bs.Length - 8);
			} else {
				BaseSocket.Send(bs.Buffer, bs.Length);
			}

			Logger.Debug($"sent: {bs.Length}-byte ({Headers.Count}-header)");
		}

		/// <summary>
		/// Repeat calls do nothing. Must run after readhead, since it uses that call's BodyLength
		/// and zip flag. It stops early if the peer closes, so the stored body can be shorter than
		/// BodyLength.
		/// </summary>
		protected internal void readbody() {
			if (_body_bytes != null) {
				return;
			}

			using (MemoryStream received = new MemoryStream()) {
				byte[] buf = new byte[81920];
				int total = 0;
				while (total < BodyLength) {
					int c = BaseSocket.Receive(buf, 0, Math.Min(buf.Length, BodyLength - total), SocketFlags.None);
					if (c == 0) {
						break;
					}
					received.Write(buf, 0, c);
					total += c;
				}
				_body_bytes = received.ToArray();
			}

			if (_body_zip) {
				using(var dfs = new DeflateStream(new MemoryStream(_body_bytes), CompressionMode.Decompress))
				using (MemoryStream ms = new MemoryStream(_body_bytes.Length * 2)) {
					dfs.CopyTo(ms);
					_body_bytes = ms.ToArray();
				}
			}
		}

	}
}
