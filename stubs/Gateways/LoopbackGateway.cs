// Base of the payment and cloud gateway stand-ins: an HTTP listener on 127.0.0.1 on a free port
// that hands each request to Answer.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.Gateways
{
	public abstract class LoopbackGateway : IDisposable
	{
		readonly HttpListener _listener = new HttpListener();

		/// <summary>http://127.0.0.1:port, without a closing slash.</summary>
		public string Url { get; }

		protected LoopbackGateway()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			_listener.Prefixes.Add(Url + "/");
			_listener.Start();
			new Thread(serve) { IsBackground = true }.Start();
		}

		void serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext c;
				try { c = _listener.GetContext(); } catch { return; }
				string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
				int status = 200;
				string reply = null, type = "application/json";
				byte[] bytes;
				lock (this)
				{
					bytes = AnswerFile(c.Request, body);
					if (bytes == null) reply = Answer(c.Request, body, ref status, ref type);
					else type = "application/octet-stream";
				}
				bytes = bytes ?? Encoding.UTF8.GetBytes(reply);
				c.Response.StatusCode = status;
				c.Response.ContentType = type + "; charset=utf-8";
				c.Response.ContentLength64 = bytes.Length;
				c.Response.OutputStream.Write(bytes, 0, bytes.Length);
				c.Response.Close();
			}
		}

		/// <summary>The reply text to a request whose body is body (read as UTF-8).</summary>
		protected abstract string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType);

		/// <summary>The bytes of a file the request asks for, or null to have Answer reply.</summary>
		protected virtual byte[] AnswerFile(HttpListenerRequest request, string body) => null;

		public void Dispose() => _listener.Close();
	}
}
