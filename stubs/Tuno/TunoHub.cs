// Stand-in for the Tuno hub, the relay outside the project that TunoServer, WorkerSocket and
// TunoClient dial. Written from the wire formats in 004_Tuno: one port takes both WebSocket
// (TunoServer's Authen, answered with the MD5 signature check of DestServ.CheckAuthen; the hub
// then sends Call frames) and raw Tuno frames (a TunoClient's Connect, a worker's Report). A
// Connect sends a Call to the service's agent, waits for its worker's Report, answers both and
// pipes the two sockets together. Every service shares the one secret given.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Tuno;
using Velvovio;

namespace Stubs.Tuno
{
	public class TunoHub : IDisposable
	{
		readonly TcpListener _listener;
		readonly string _secret;
		readonly ConcurrentDictionary<string, ConcurrentQueue<TaskCompletionSource<Socket>>> _waiting = new ConcurrentDictionary<string, ConcurrentQueue<TaskCompletionSource<Socket>>>();

		/// <summary>
		/// The authenticated agents (TunoServer connections) by service ID.
		/// </summary>
		public ConcurrentDictionary<string, IWebSocketServerConnection> Agents { get; } = new ConcurrentDictionary<string, IWebSocketServerConnection>();

		/// <summary>
		/// The service IDs whose Authen or Report failed the signature check.
		/// </summary>
		public ConcurrentQueue<string> Refused { get; } = new ConcurrentQueue<string>();

		public int CallTimeout { get; set; } = 10000;

		public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

		public TunoHub(string secret, int port = 0)
		{
			_secret = secret;
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			run(accept);
		}

		public void Dispose() => _listener.Stop();

		static void run(Action action) => new Thread(() => action()) { IsBackground = true }.Start();

		void accept()
		{
			while (true)
			{
				Socket socket;
				try { socket = _listener.AcceptSocket(); }
				catch (Exception) { return; }
				run(() => serve(socket));
			}
		}

		void serve(Socket socket)
		{
			try
			{
				byte[] first = new byte[1];
				if (socket.Receive(first, SocketFlags.Peek) == 0) { socket.TryClose(); return; }
				if (first[0] == 'G')
				{
					var agent = new Agent(this, socket);
					if (agent.Shake()) agent.Handle();
					else socket.TryClose();
					return;
				}
				raw(socket);
			}
			catch (Exception)
			{
				socket.TryClose();
			}
		}

		// A raw frame: A0 | 000R aaaa | length (big-endian, 2 bytes) | payload.
		void raw(Socket socket)
		{
			byte[] head = new byte[4];
			if (!socket.Read(head) || head[0] != 0xa0) { socket.TryClose(); return; }
			var action = (TunoAction)(head[1] & 0x0f);
			byte[] payload = new byte[(head[2] << 8) + head[3]];
			if (!socket.Read(payload)) { socket.TryClose(); return; }
			var bs = BufferStream.Attach(payload);
			bs.ReadByte();
			if (action == TunoAction.Connect) connect(socket, new DestServ(bs.ReadString()));
			else if (action == TunoAction.Report) report(socket, new DestServ(bs.ReadString()), bs);
			else refuse(socket, action, 4, "unknown action");
		}

		void connect(Socket client, DestServ dest)
		{
			IWebSocketServerConnection agent;
			if (!Agents.TryGetValue(dest.ID, out agent)) { refuse(client, TunoAction.Connect, 2, "service offline"); return; }
			var tcs = new TaskCompletionSource<Socket>();
			_waiting.GetOrAdd(dest.ID, id => new ConcurrentQueue<TaskCompletionSource<Socket>>()).Enqueue(tcs);
			var call = TunoFrame.Create(TunoAction.Call, false);
			TunoFrame.Finish(call);
			agent.Send(call.Buffer, 0, call.Length);
			if (!tcs.Task.Wait(CallTimeout) && tcs.TrySetCanceled()) { refuse(client, TunoAction.Connect, 3, "no worker"); return; }
			Socket worker = tcs.Task.Result;

			var toworker = TunoFrame.Create(TunoAction.Report, true);
			toworker.Write((short)0);
			toworker.WriteByte(0);
			var peer = (IPEndPoint)client.RemoteEndPoint;
			toworker.Write(BitConverter.ToInt32(peer.Address.GetAddressBytes(), 0));
			toworker.Write((short)peer.Port);
			reply(worker, toworker);

			var toclient = TunoFrame.Create(TunoAction.Connect, true);
			toclient.Write((short)0);
			toclient.WriteByte(0);
			reply(client, toclient);

			run(() => pipe(client, worker));
			pipe(worker, client);
		}

		void report(Socket worker, DestServ dest, BufferStream bs)
		{
			if (!dest.CheckAuthen(bs, _secret))
			{
				Refused.Enqueue(dest.ID);
				refuse(worker, TunoAction.Report, 1, "authentication failed");
				return;
			}
			ConcurrentQueue<TaskCompletionSource<Socket>> queue;
			TaskCompletionSource<Socket> tcs;
			if (_waiting.TryGetValue(dest.ID, out queue))
			{
				while (queue.TryDequeue(out tcs))
				{
					if (tcs.TrySetResult(worker)) return;
				}
			}
			refuse(worker, TunoAction.Report, 3, "no caller");
		}

		/// <summary>
		/// The server's half of the WebSocket handshake: reads the request and accepts its key.
		/// </summary>
		public static bool ServerShake(Socket socket)
		{
			string head = WebSocket.ReadHead(socket);
			const string name = "\r\nSec-WebSocket-Key: ";
			int at = head == null ? -1 : head.IndexOf(name, StringComparison.OrdinalIgnoreCase);
			if (at < 0) return false;
			string key = head.Substring(at + name.Length, head.IndexOf("\r\n", at + 2) - at - name.Length).Trim();
			socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "
				+ WebSocket.AcceptKey(key) + "\r\n\r\n"));
			return true;
		}

		static void reply(Socket socket, BufferStream bs)
		{
			TunoFrame.Finish(bs);
			socket.Send(bs.Buffer, 0, bs.Length);
		}

		static void refuse(Socket socket, TunoAction action, int code, string message)
		{
			var bs = TunoFrame.Create(action, true);
			bs.WriteErrorMessage(code, message);
			reply(socket, bs);
			socket.TryClose();
		}

		static void pipe(Socket from, Socket to)
		{
			byte[] buffer = new byte[81920];
			try
			{
				int count;
				while ((count = from.Receive(buffer)) > 0) to.Send(buffer, count);
			}
			catch (Exception)
			{
			}
			to.TryClose();
			from.TryClose();
		}

		/// <summary>
		/// A TunoServer's WebSocket connection, on the hub's side.
		/// </summary>
		class Agent : WebSocketConnection, IWebSocketServerConnection
		{
			readonly TunoHub _hub;

			public NameValueCollection Items { get; } = new NameValueCollection();

			public Agent(TunoHub hub, Socket socket)
				: base(false)
			{
				_hub = hub;
				BaseSocket = socket;
				OnBinary = (sck, data) => authen(data);
				OnClose = sck =>
				{
					IWebSocketServerConnection current;
					string id = Items["dest"];
					if (id != null && _hub.Agents.TryGetValue(id, out current) && current == this) _hub.Agents.TryRemove(id, out current);
				};
			}

			public bool Shake()
			{
				if (!ServerShake(BaseSocket)) return false;
				Open();
				return true;
			}

			// A0 01 len | 00 01 ID time rand md5 | 01 osver clrver netver mac hostname connID
			void authen(byte[] data)
			{
				var bs = BufferStream.Attach(data);
				if (bs.ReadByte() != 0xa0 || (bs.ReadByte() & 0x1f) != (int)TunoAction.Authen) { Close(); return; }
				bs.Position += 4;
				var dest = new DestServ(bs.ReadString());
				var answer = TunoFrame.Create(TunoAction.Authen, true);
				if (!dest.CheckAuthen(bs, _hub._secret))
				{
					_hub.Refused.Enqueue(dest.ID);
					answer.WriteErrorMessage(1, "authentication failed");
				}
				else
				{
					bs.ReadByte();
					foreach (string name in new[] { "osver", "clrver", "netver", "mac", "hostname", "connid" })
					{
						Items[name] = bs.ReadString();
					}
					Items["dest"] = dest.ID;
					_hub.Agents[dest.ID] = this;
					answer.Write((short)0);
					answer.WriteByte(0);
				}
				TunoFrame.Finish(answer);
				this.Send(answer.Buffer, 0, answer.Length);
			}

			public void Dispose() => Close();
		}
	}
}
