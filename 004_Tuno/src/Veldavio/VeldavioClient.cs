/*
 * Sends an action and UTF-8 text over one TCP connection and returns the reply body as a string.
 * GetString writes the request head, then the body, then reads the response head, status and body,
 * in that order.
 */
using System;
using System.Text;
using System.Net.Sockets;
using Velvovio;

namespace Veldavio {
	public class VeldavioClient {

		#region private fields

		Socket _socket;

		#endregion

		public void Connect(string host, int port) {
			// Reconnecting drops any earlier socket first.
			if (_socket != null) {
				Close();
			}

			_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			_socket.Connect(host, port);
		}

		public void Close() {
			try {
				_socket.Shutdown(SocketShutdown.Both);
			} catch {
			}
			try {
				_socket.Close();
			} catch {
			}
		}

		public string GetString(string action, string body) {
			VeldavioRequest req = new VeldavioRequest {
				BaseSocket = _socket,
				Action = action,
			};

			byte[] body_bytes = Encoding.UTF8.GetBytes(body);
			// Byte count, not character count: "é" gives 2.
			req.BodyLength = body_bytes.Length;

			req.sendhead(true);
			req.BaseSocket.Send(body_bytes);

			VeldavioResponse res = new VeldavioResponse {
				BaseSocket = req.BaseSocket,
			};

			// A failed head read ends the call before the status check or the body read.
			if (!res.readhead(true)) throw new Exception("读取数据失败");
			res.CheckStatus();
			res.readbody();

			return res.Body;
		}
	}
}
