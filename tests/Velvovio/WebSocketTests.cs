/*
 * Plays the server end of a WebSocket by hand against the client connection. A loopback listener
 * on a free port accepts the client's socket and answers its handshake through
 * TunoHub.ServerShake. The test then writes unmasked frames with WebSocket.SendFrame and reads the
 * client's frames with Frame. The client's Handle loop runs on its own task and passes text,
 * binary and close to callbacks that collect them for the checks after the close handshake.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Stubs.Tuno;
using Velvovio;
using Xunit;

namespace Jalmevik.Tests.Velvovio
{
	/// <summary>
	/// A client WebSocket connection against a server end played frame by frame.
	/// </summary>
	[Collection("Velvovio")]
	public class WebSocketTests
	{
		// One small frame from the client, which must be masked.
		static byte[] Frame(Socket server, out WebSocketOpCode opcode)
		{
			// Six bytes are the two header bytes plus the four-byte mask. This layout holds only
			// for payloads under 126 bytes, whose length fits in the low seven bits of the second
			// byte.
			byte[] head = new byte[6];
			Assert.True(server.Read(head));
			// The mask bit must be set, since every client frame is masked.
			Assert.Equal(0x80, head[1] & 0x80);
			opcode = (WebSocketOpCode)(head[0] & 0x0f);
			byte[] payload = new byte[head[1] & 0x7f];
			Assert.True(server.Read(payload));
			// Each payload byte i is XORed with mask byte i mod 4; for example, payload byte 5
			// uses head[3].
			for (int i = 0; i < payload.Length; ++i) payload[i] ^= head[2 + i % 4];
			return payload;
		}

		[Fact]
		public void AConnectionSendsAndReceivesTextAndBinaryAnswersPingAndCloses()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var accepted = Task.Run(() =>
			{
				Socket s = listener.AcceptSocket();
				Assert.True(TunoHub.ServerShake(s));
				return s;
			});
			var received = new List<object>();
			int closes = 0;
			var client = new WebSocketClientConnection
			{
				OnText = (c, text) => received.Add(text),
				OnBinary = (c, data) => received.Add(data),
				OnClose = c => Interlocked.Increment(ref closes),
			};
			client.Connect(new Uri("ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/tuno/v1"));
			// The accepted socket is taken only after Connect, because the server side of the
			// handshake runs on the accepting task.
			Socket server = accepted.Result;
			listener.Stop();
			// Handle runs on its own task so that this thread can write frames while the client
			// reads them.
			var handling = Task.Run(client.Handle);
			WebSocketOpCode opcode;
			try
			{
				WebSocket.SendFrame(server, false, WebSocketOpCode.Text, Encoding.UTF8.GetBytes("hi"), 0, 2);
				WebSocket.SendFrame(server, false, WebSocketOpCode.Binary, new byte[] { 1, 2, 3 }, 0, 3);
				// The client answers the ping itself with a pong echoing its payload, read back
				// before any data the test sends.
				WebSocket.SendFrame(server, false, WebSocketOpCode.Ping, Encoding.UTF8.GetBytes("p"), 0, 1);
				Assert.Equal("p", Encoding.UTF8.GetString(Frame(server, out opcode)));
				Assert.Equal(WebSocketOpCode.Pong, opcode);

				client.Send("yo");
				Assert.Equal("yo", Encoding.UTF8.GetString(Frame(server, out opcode)));
				Assert.Equal(WebSocketOpCode.Text, opcode);
				client.Send(new byte[] { 9, 8, 7 }, 1, 2);
				Assert.Equal(new byte[] { 8, 7 }, Frame(server, out opcode));
				Assert.Equal(WebSocketOpCode.Binary, opcode);

				client.Close();
				Assert.Empty(Frame(server, out opcode));
				Assert.Equal(WebSocketOpCode.Close, opcode);
				WebSocket.SendFrame(server, false, WebSocketOpCode.Close, new byte[0], 0, 0);
				// The server's close reply ends Handle, which must finish within five seconds.
				Assert.True(handling.Wait(5000));
			}
			finally
			{
				server.Close();
			}
			// The ping never reaches the callbacks; only the text and binary frames are collected,
			// in order.
			Assert.Equal(new object[] { "hi", new byte[] { 1, 2, 3 } }, received);
			Assert.Equal(1, closes);
			Assert.Equal(WebSocketStatus.Closed, client.Status);
		}
	}
}
