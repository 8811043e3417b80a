/*
 * WorkerSocket connects to the hub and authenticates as the destination given by the corp, branch
 * and serv ids. It then hands the socket to a new T, which serves it until Handle returns, after
 * which the socket is closed. Start runs Authen in the background. Authen retries the TCP connect
 * every 180 seconds on a SocketException, then tuno_authen sends the Report frame and reads the
 * reply before worker_handle starts the handler.
 */
using Velvovio;
using Velvovio.Logging;
using System;
using System.Net;
using System.Net.Sockets;

namespace Tuno
{
	public class WorkerSocket<T> : TunoSocket
		where T : IWorkerHandler, new()
	{
		protected int _corpid, _branchid;
		protected string _servid;

		public WorkerSocket(int corpid, int branchid, string servid, string hubhost = null, int hubport = 0)
			: base(hubhost, hubport)
		{
			_corpid = corpid;
			_branchid = branchid;
			_servid = servid;
		}

		public void Start()
		{
			// Only failures of this first Authen reach the continuation; a fault is logged and no
			// further attempt follows.
			TaskEx.Run(() => Authen()).ContinueWith(t => {
				t.ShowResult("WORKER-AUTHEN");
				if (t.IsFaulted) {
					var ex = t.Exception.GetBaseException();
					Logger.Error("Authen ERROR: " + ex.Message + " 。后续不会再尝试连接路由站，需要连接请重启程序。");
				}
			});
		}

		public void Authen()
		{
			// A SocketException from Connect schedules another Authen in 180 seconds and returns;
			// any other exception propagates.
			try {
				Connect();
			} catch (SocketException he) {
				var retryseconds = 180;
				Logger.Debug(string.Format("Connect status: {0}, retry in {1} second(s)", he.SocketErrorCode, retryseconds));
				TaskEx.Delay(retryseconds * 1000).ContinueWith(t => Authen());
				return;
			}

			Logger.Verbose("Worker authenticating...");

			tuno_authen();
		}

		void tuno_authen()
		{
			var destid = new DestServ(_corpid, _branchid, _servid);
			// The Report frame body is a flag byte 0, the authentication data written by destid
			// with the secret, and an extension length of 0.
			var bs = TunoFrame.Create(TunoAction.Report, false, 1024);
			bs.WriteByte(0x00); // Flag
			destid.WriteAuthenTo(bs, TunoServer._secret);
			bs.WriteByte(0); // extlen
			TunoFrame.Finish(bs);

			this.BaseSocket.Send(bs.Buffer, 0, bs.Length);
			// The reply comes from a single Receive into the same buffer; 0 bytes means the hub
			// closed without replying.
			var strl = BaseSocket.Receive(bs.Buffer);
			if (strl > 0) {
				var str = BufferStream.Attach(bs.Buffer, 0, strl);
				// Skips four header bytes. A status of 0 is followed by a flag byte, then the peer
				// address as an int32 and the port as an int16, which are used only for logging.
				str.Position += 4;
				var ever = str.ReadInt16(); //status
				if (ever == 0) {
					Logger.Information("PIPE Authenticated");
					str.ReadByte(); // flag
					var ip1 = str.ReadInt32();
					var port1 = str.ReadInt16();
					var ep1 = new IPEndPoint(new IPAddress((uint)ip1), (ushort)port1);
					var local2 = BaseSocket.LocalEndPoint;
					Logger.Verbose(string.Format("PIPE: {0} <-> {1}", local2, ep1));
				} else {
					// On a non-zero status the error text is logged and the handler is not
					// started.
					var s = str.ReadString();
					Logger.Warning("tuno report failed", s, ever);
					return;
				}
			} else {
				Logger.Warning("tuno report failed - no reply");
				return;
			}

			worker_handle();
		}

		void ws_authen()
		{
			var retryseconds = 15;
			if (!WebSocket.ClientShake(this.BaseSocket, TunoHelper.BuildWsUri(TunoSocket.current_tuno_host, TunoSocket.current_tuno_port))) {
				Logger.Warning(string.Format("ws shake failed, retry in {0} second(s)", retryseconds));
				TaskEx.Delay(retryseconds * 1000).ContinueWith(t => Authen());
				return;
			}

			var destid = new DestServ(_corpid, _branchid, _servid);
			var bs = TunoHelper.CreateStream(TunoAction.Report, false, true, 300);
			destid.WriteAuthenTo(bs, TunoServer._secret);

			WebSocket.Send(this.BaseSocket, true, bs);

			// 响应消息callback
			var reply = WebSocket.Receive(this.BaseSocket);
			if (reply != null) {
				Logger.Information("PIPE Authenticated");
				Logger.Verbose(reply);
				var rs = BufferStream.Attach(reply);
				rs.ReadByte();// Ver
				rs.ReadByte();// type
				rs.ReadInt16();//Status
				var ip1 = rs.ReadInt32();
				var port1 = rs.ReadInt16();
				var ep1 = new IPEndPoint(new IPAddress((uint)ip1), (ushort)port1);
				var local2 = BaseSocket.LocalEndPoint;
				Logger.Verbose(string.Format("PIPE: {0} <-> {1}", local2, ep1));
			} else {
				Logger.Warning("tuno report failed - no reply");
				return;
			}

			worker_handle();
		}

		void worker_handle()
		{
			// Each authenticated socket gets a new T; the continuation runs whatever the handler's
			// outcome and closes the socket.
			TaskEx.Run(() => {
				var h = new T();
				h.Handle(this.BaseSocket);
			}).ContinueWith(t => {
				t.ShowResult("WORKER-HANDLER");
				this.Close();
				Logger.Verbose("worker socket closed");
			});
		}
	}
}
