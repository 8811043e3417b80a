/*
 * Runs the Veldavio RPC server on one loopback connection and calls it through VeldavioClient.
 * Serve listens on a free port, hands the first accepted socket to VeldavioSocket on a background
 * task, then connects a client. The tests cover echo, unknown actions and file sending through the
 * Files handler.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Veldavio;
using Xunit;

namespace Jalmevik.Tests.Velvovio
{
	/// <summary>
	/// Serves a file named in the request body, as a Veldavio action handler would.
	/// </summary>
	public class Files : VeldavioHandler
	{
		/// <summary>
		/// Treats the request body as a file path and writes that file into the response.
		/// </summary>
		public void Send() => Response.WriteFile(Request.Body);
	}

	/// <summary>
	/// The Veldavio RPC server on one socket, asked by VeldavioClient.
	/// </summary>
	[Collection("Velvovio")]
	public class VeldavioTests
	{
		static VeldavioClient Serve()
		{
			// Port 0 lets the system choose a free port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Task.Run(() =>
			{
				Socket socket = listener.AcceptSocket();
				// Only one connection is accepted, so each Serve call gives one client.
				listener.Stop();
				new VeldavioSocket().Handle(socket);
			});
			var client = new VeldavioClient();
			// The listener is already started, so the connection queues even if AcceptSocket has
			// not run yet.
			client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
			return client;
		}

		[Fact]
		public void MetaHelloEchoesAndAnUnknownActionLeavesTheConnectionOpen()
		{
			var client = Serve();
			try
			{
				Assert.Equal("hi there", client.GetString("meta/hello", "hi there"));
				// The unknown call carries a body. The following call only succeeds if that body
				// was consumed. The mixed-case "Meta/Hello" then expects action names to match
				// regardless of case.
				Assert.Equal("NotFound", Assert.ThrowsAny<Exception>(() => client.GetString("meta/nothing", "a body to skip")).Message);
				Assert.Equal("again", client.GetString("Meta/Hello", "again"));
			}
			finally
			{
				client.Close();
			}
		}

		[Fact]
		public void WriteFileSendsAFileWhosePathHasCapitals()
		{
			string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Veldavio Files");
			Directory.CreateDirectory(dir);
			// The folder has a space and the file has a capitalised extension.
			string path = Path.Combine(dir, "Stock List.TXT");
			File.WriteAllText(path, "apples 12\npears 7\n");
			var client = Serve();
			try
			{
				// The action path is the lower-cased namespace, class and method of Files.Send.
				Assert.Equal("apples 12\npears 7\n", client.GetString("jalmevik/tests/velvovio/files/send", path));
			}
			finally
			{
				client.Close();
			}
		}
	}
}
