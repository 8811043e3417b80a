/*
 * Starts generic listeners on loopback port 0 and talks to them with plain TCP clients or the
 * ustpc client. LineHandler records its opens and closes in static collections, since the listener
 * creates the handlers itself. The ustp tests register method callbacks in
 * UstpServerHandler.Methods before each start, then check results, error codes and messages on the
 * client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using g;
using Stubs.Ustp;
using Xunit;

namespace Jalmevik.Tests.g
{
	/// <summary>
	/// 008's TCP server connection through the listener, and the ustp client against the ustp
	/// stand-in server.
	/// </summary>
	public class TcpTests
	{
		public class LineHandler : TcpConnectionHandler
		{
			/// <summary>
			/// These are static and locked because handlers run on listener threads; Seen collects
			/// the distinct handler objects.
			/// </summary>
			public static readonly List<string> Events = new List<string>();
			public static readonly HashSet<LineHandler> Seen = new HashSet<LineHandler>();

			protected override void OnOpen() { lock (Events) { Events.Add("open"); Seen.Add(this); } }

			protected override void HandleRequest()
			{
				// One request is one line, echoed back in upper case.
				var line = BaseStream.read_line();
				BaseStream.write(line.ToUpper() + "\n");
			}

			protected override void OnClose() { lock (Events) Events.Add("close"); }
		}

		static string Ask(IPEndPoint ep, string text)
		{
			using (var c = new TcpClient())
			{
				c.Connect(ep);
				var s = c.GetStream();
				s.write(text + "\n");
				return s.read_line();
			}
		}

		[Fact]
		public void AHandlerServesRequestsThroughTheListenerAndIsRecycled()
		{
			var listener = new tcpslistener<LineHandler>();
			listener.Start(new IPEndPoint(IPAddress.Loopback, 0));
			try
			{
				Assert.Equal("HELLO", Ask(listener.LocalEndPoint, "hello"));
				for (int i = 0; i < 50 && LineHandler.Events.Count < 2; ++i) Thread.Sleep(20);
				// The waits let the first close and its handler's return to the listener finish
				// before the second connection arrives, which the single-handler check relies on.
				Thread.Sleep(100);
				Assert.Equal("AGAIN", Ask(listener.LocalEndPoint, "again"));
				for (int i = 0; i < 50 && LineHandler.Events.Count < 4; ++i) Thread.Sleep(20);
				Assert.Equal(new[] { "open", "close", "open", "close" }, LineHandler.Events);
				// Both connections were served by one handler object, reused after its close.
				Assert.Single(LineHandler.Seen);
			}
			finally
			{
				listener.Stop();
			}
		}

		static tcpslistener<UstpServerHandler> StartUstp()
		{
			// join concatenates the method, positional arguments "0" and "1", and the named "who";
			// for example, join("a", 7) gives "join:a+7", and arguments that are missing add
			// nothing.
			UstpServerHandler.Methods["join"] = r => r.Method + ":" + r.Get("0") + "+" + r.Get("1") + r.Get("who");
			// The exception's message comes back to the client as ErrorMessage.
			UstpServerHandler.Methods["fail"] = r => { throw new InvalidOperationException("refused"); };
			var listener = new tcpslistener<UstpServerHandler>();
			listener.Start(new IPEndPoint(IPAddress.Loopback, 0));
			return listener;
		}

		[Fact]
		public void UstpClientKeepsAliveAndGetsStringResponses()
		{
			var server = StartUstp();
			try
			{
				var c = new ustpc("127.0.0.1", server.LocalEndPoint.Port);
				Assert.True(c.keepalive());
				Assert.True(c.getstringres("join", "a", 7));
				Assert.Equal("join:a+7", c.Response.Result);

				// With the request filled in directly, getstringres() without arguments sends it
				// as it stands.
				c.Request.Method = "join";
				c.Request.Set("who", "头");
				Assert.True(c.getstringres());
				Assert.Equal("join:+头", c.Response.Result);
				Assert.True(c.use_direct());
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void UstpErrorsComeBackAsCodes()
		{
			var server = StartUstp();
			try
			{
				var c = new ustpc("127.0.0.1", server.LocalEndPoint.Port);
				// An unregistered method comes back as not_support, and after both errors the
				// client still completes a join.
				Assert.False(c.getstringres("nosuch"));
				Assert.Equal((int)tcpcs_error_code.not_support, c.ErrorCode);
				Assert.False(c.getstringres("fail"));
				Assert.Equal("refused", c.ErrorMessage);
				Assert.True(c.getstringres("join", "b", "c"));
			}
			finally
			{
				server.Stop();
			}

			// The probe frees a port with no listener, so keepalive fails with ConnectionRefused
			// as its error code.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			var offline = new ustpc("127.0.0.1", port);
			Assert.False(offline.keepalive());
			Assert.Equal((int)SocketError.ConnectionRefused, offline.ErrorCode);
		}
	}
}
