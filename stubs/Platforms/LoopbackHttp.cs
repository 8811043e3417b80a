// A small HTTP host on 127.0.0.1 (a free port) for the platform stand-ins: each POST body is
// handed to a function whose answer is the reply body.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.Platforms
{
    public sealed class LoopbackHttp : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Func<string, string, string> handle;
        public string Url { get; }

        /// <param name="handle">(path, request body) → reply body.</param>
        public LoopbackHttp(Func<string, string, string> handle)
        {
            this.handle = handle;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                string reply;
                int status = 200;
                try
                {
                    string body;
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    reply = handle(ctx.Request.Url.AbsolutePath, body);
                }
                catch (Exception e) { reply = e.Message; status = 500; }
                var data = Encoding.UTF8.GetBytes(reply);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json;charset=UTF-8";
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
