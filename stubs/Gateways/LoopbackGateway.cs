// Base of the payment and cloud gateway stand-ins: an HTTP listener on 127.0.0.1 on a free port
// that hands each request to Answer. A payment gateway keeps the orders it is sent (Keep): each
// waits for the buyer until the test's own MarkPaid pays it.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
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
					foreach (var header in (reply == null ? null : ReplyHeaders(reply)) ?? new g.xdic()) c.Response.Headers[header.Key] = Convert.ToString(header.Value);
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

		/// <summary>Headers the reply text goes out with (its signature, say); none by default.</summary>
		protected virtual g.xdic ReplyHeaders(string reply) => null;

		/// <summary>The bytes of a file the request asks for, or null to have Answer reply.</summary>
		protected virtual byte[] AnswerFile(HttpListenerRequest request, string body) => null;

		public enum OrderState { Waiting, Paid, Closed }

		/// <summary>An order a payment gateway was sent.</summary>
		public class Order
		{
			/// <summary>The merchant's order number and the gateway's own.</summary>
			public string Id, TradeNo;
			public decimal Amount, Refunded;
			public OrderState State;
			/// <summary>Whatever else the gateway keeps of it (the request, its codes).</summary>
			public g.xdic Data = new g.xdic();
		}

		/// <summary>The orders kept, by the merchant's order number.</summary>
		public ConcurrentDictionary<string, Order> Orders { get; } = new ConcurrentDictionary<string, Order>();

		/// <summary>A new order (Waiting), or the one already kept under that number.</summary>
		protected Order Keep(string id, decimal amount) =>
			Orders.GetOrAdd(id, i => new Order { Id = i, TradeNo = DateTime.Now.ToString("yyyyMMdd") + (Orders.Count + 1).ToString("D8"), Amount = amount });

		/// <summary>The order of that merchant's or gateway's number, or null.</summary>
		protected Order Find(string id) =>
			string.IsNullOrEmpty(id) ? null : Orders.TryGetValue(id, out Order o) ? o : Orders.Values.FirstOrDefault(x => x.TradeNo == id);

		/// <summary>The buyer pays the waiting order (the test's own call): from now on it answers paid.</summary>
		public void MarkPaid(string id)
		{
			lock (this)
			{
				Order order = Find(id) ?? throw new ArgumentException("no order " + id);
				if (order.State != OrderState.Waiting) throw new InvalidOperationException("order " + id + " is " + order.State);
				order.State = OrderState.Paid;
			}
		}

		public void Dispose() => _listener.Close();
	}
}
