/*
 * Adds blocking and asynchronous helpers to Socket: reads that loop until a buffer range is full,
 * thin Send overloads, keep-alive setup and a close that always releases the socket. The read
 * helpers return false instead of throwing for the errors they catch.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Threading.Tasks;
using Velvovio.Logging;

namespace Velvovio
{
	[ComVisible (true)]
	public static class SocketExtensions
	{
		public static bool Read (this Socket socket, byte[] buffer)
		{
			return Read (socket, buffer, 0, buffer.Length);
		}

		public static bool Read (this Socket socket, byte[] buffer, int offset, int length)
		{
			string remote;
			// If the endpoint cannot be read, for example on an unconnected socket, the read
			// returns false before any receive.
			try {
				remote = socket.RemoteEndPoint.ToString ();
			} catch {
				return false;
			}
			var logger = Logger.Default;

			try {
				int transfered = 0;
				// Receive may return fewer bytes than asked, so it repeats; for length 10, reads
				// of 6 then 4 end the loop, while a 0 means the peer closed.
				while (transfered < length) {
					int count = socket.Receive (buffer, offset + transfered, length - transfered, SocketFlags.None);
					if (count == 0)
						return false;
					transfered += count;
				}
				return true;
			} catch (SocketException ex) {
				logger.Log (LogLevel.Debug, null, remote, new object[] { "socket ReadSync error:", ex.SocketErrorCode });
				return false;
			} catch (NullReferenceException) {
				logger.Log (LogLevel.Debug, null, remote, new object[] { "socket ReadSync error:", "NullReferenceException" });
				return false;
			} catch (ObjectDisposedException) {
				logger.Log (LogLevel.Debug, null, remote, new object[] { "socket ReadSync error:", "ObjectDisposedException" });
				return false;
			}
		}

		public static int Send (this Socket socket, byte[] buffer, int size)
		{
			return socket.Send (buffer, 0, size, SocketFlags.None);
		}

		public static int Send (this Socket socket, byte[] buffer, int offset, int size)
		{
			return socket.Send (buffer, offset, size, SocketFlags.None);
		}

		public static int Send (this Socket socket, ArraySegment<byte> segment)
		{
			return socket.Send (segment.Array, segment.Offset, segment.Count, SocketFlags.None);
		}

		public static int SetKeepAlive (this Socket socket, int time, int interval)
		{
			// The 12-byte buffer holds three 4-byte integers in machine byte order: the enable
			// flag, then time, then interval.
			int callOn = 1;
			int z = 4;
			byte[] x = new byte[z * 3];
			BitConverter.GetBytes (callOn).CopyTo (x, 0);
			BitConverter.GetBytes (time).CopyTo (x, z);
			BitConverter.GetBytes (interval).CopyTo (x, z * 2);
			return socket.IOControl (IOControlCode.KeepAliveValues, x, null);
		}

		public static void TryClose (this Socket socket)
		{
			if (socket == null)
				return;
			try {
				try {
					// Shutdown errors are ignored, and the finally block closes the socket
					// regardless.
					socket.Shutdown (SocketShutdown.Both);
				} catch {
				}
			} finally {
				socket.Close ();
			}
		}

		public static async Task<bool> ReadAsync (this Socket socket, byte[] buffer, int offset, int length)
		{
			try {
				int transfered = 0;
				while (transfered < length) {
					int count = await socket.ReceiveAsync (new ArraySegment<byte> (buffer, offset + transfered, length - transfered), SocketFlags.None);
					if (count == 0)
						return false;
					transfered += count;
				}
				return true;
			} catch (SocketException exception) {
				System.Console.WriteLine (String.Format ("112510911 read async - {0}", exception.SocketErrorCode));
				return false;
			}
		}
	}
}
