/*
 * Opens one pipe connection to the hub for a single incoming call, authenticates it with a Report
 * frame carrying the service's identity and secret, and hands the raw socket to a new handler of
 * type T. Start runs Authen on a background task. Authen connects, retrying every 180 seconds on
 * socket errors. RawSocketHandleMethod then exchanges the Report frame, and StartWorker runs the
 * handler. The socket is closed once the handler task ends, whether it returns or throws.
 */
using System;
using Velvovio;
using Velvovio.Logging;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;


namespace Tuno
{
    public class WorkerSocket<T> : TunoSocket where T : IWorkerHandler, new()
    {
        /// <summary>
        /// A null host or a zero port is passed to TunoSocket unchanged.
        /// </summary>
        public WorkerSocket(int corpid, int branchid, string servid, string hubhost = null, int hubport = 0)
            : base(hubhost, hubport)
        {
            _corpid = corpid;
            _branchid = branchid;
            _servid = servid;
        }

        protected int _corpid, _branchid;
        protected string _servid;
        /// <summary>The secret of the TunoServer that starts this worker.</summary>
        protected internal string _secret;

        public void Start()
        {
            // A failure that escapes the first Authen call is logged, and no further attempt is
            // made from here.
            TaskEx.Run(Authen).ContinueWith(t =>
            {
                t.ShowResult("WORKER-AUTHEN");
                if (t.IsFaulted)
                {
                    var ex = t.Exception.GetBaseException();
                    Logger.Error("Authen ERROR: " + ex.Message + " 。后续不会再尝试连接路由站，需要连接请重启程序。");
                }
            });
        }

        public void Authen()
        {
            try
            {
                Connect();
            }
            catch (SocketException sex)
            {
                // Only socket errors lead to a retry, scheduled 180 s later as a new Authen call,
                // with no limit on the number of retries. Any other exception from Connect
                // propagates to the caller.
                int retry_interval = 180;
                Logger.Debug(string.Format("Connect status: {0}, retry in {1} second(s)", sex.SocketErrorCode, retry_interval));
                TaskEx.Delay(retry_interval * 1000).ContinueWith(t => Authen());
                return;
            }
            Logger.Verbose("Worker authenticating...");
            RawSocketHandleMethod();
        }

        private void RawSocketHandleMethod()
        {
            DestServ dest = new DestServ(_corpid, _branchid, _servid);
            // The Report payload is a zero byte, the authentication block with the secret, and a
            // closing zero byte; Finish then writes the length.
            var bs = TunoFrame.Create(TunoAction.Report, false);
            bs.WriteByte(0);
            dest.WriteAuthenTo(bs, _secret);
            bs.WriteByte(0);
            TunoFrame.Finish(bs);
            BaseSocket.Send(bs.Buffer, 0, bs.Length);

            // the reply's frame only: the caller's request may follow at once
            int actual = TunoFrame.Receive(BaseSocket, bs.Buffer);
            if (actual > 0)
            {
                var brs = BufferStream.Attach(bs.Buffer, 0, actual);
                // Skips the 4-byte frame header to the status word.
                brs.Position += 4;
                int status = brs.ReadInt16();
                if (status == 0)
                {
                    Logger.Information("PIPE Authenticated");
                    // On success the reply carries one byte, then a 4-byte IPv4 address and a
                    // 2-byte port for the other end, which are used here only for logging.
                    brs.ReadByte(); //0x00
                    int ipaddr = brs.ReadInt32();
                    int port = brs.ReadInt16();
                    var anotherEndPoint = new IPEndPoint((uint)ipaddr, (ushort)port);
                    var localEndPoint = this.BaseSocket.LocalEndPoint;
                    Logger.Verbose(string.Format("PIPE: {0} <-> {1}", localEndPoint, anotherEndPoint));
                }
                else
                {
                    // A nonzero status, like an empty reply, returns without starting a worker.
                    string errmsg = brs.ReadString();
                    Logger.Warning("tuno report failed", errmsg, status);
                    return;
                }
            }
            else
            {
                Logger.Warning("tuno report failed - no reply");
                return;
            }
            StartWorker();
        }

        private void WebSocketHandleMethod()
        {
            if (!WebSocket.ClientShake(BaseSocket, TunoHelper.BuildWsUri(current_tuno_host, current_tuno_port)))
            {
                int retry_interval = 15;
                Logger.Warning(string.Format("ws shake failed, retry in {0} second(s)", retry_interval));
                TaskEx.Delay(retry_interval * 1000).ContinueWith(t => Authen());
                return;
            }

            DestServ dest = new DestServ(_corpid, _branchid, _servid);
            var bs = TunoHelper.CreateStream(TunoAction.Report, false, true, 300);
            dest.WriteAuthenTo(bs, _secret);
            WebSocket.Send(BaseSocket, true, bs);

            byte[] buffer = WebSocket.Receive(BaseSocket);
            if (buffer != null)
            {
                Logger.Information("PIPE Authenticated");
                Logger.Verbose(buffer);
                var br = BufferStream.Attach(buffer);
                br.ReadByte();
                br.ReadByte();   //mini-header
                br.ReadInt16(); //status == 0
                int ipaddr = br.ReadInt32();
                int port = br.ReadInt16();
                var anotherEndPoint = new IPEndPoint((uint)ipaddr, (ushort)port);
                var localEndPoint = this.BaseSocket.LocalEndPoint;
                Logger.Verbose(string.Format("PIPE: {0} <-> {1}", localEndPoint, anotherEndPoint));
            }
            else
            {
                Logger.Warning("tuno report failed - no reply");
                return;
            }

            StartWorker();
        }

        private void StartWorker()
        {
            // The handler gets the socket on a background task, and the continuation closes this
            // socket whether the handler returned or threw.
            TaskEx.Run(() =>
            {
                var worker = new T();
                worker.Handle(this.BaseSocket);
            }).ContinueWith(t =>
            {
                t.ShowResult("WORKER-HANDLER");
                this.Close();
                Logger.Verbose("worker socket closed");
            });
        }
    }
}
