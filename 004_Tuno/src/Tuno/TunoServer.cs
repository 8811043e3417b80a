/*
 * Keeps a service registered with the hub. It opens a WebSocket, authenticates with the service's
 * corp, branch, service ID and secret, and then waits for Call frames. Each Call frame starts a
 * separate WorkerSocket pipe back to the hub. Start and Stop drive connectasync; a failed connect
 * or a socket close leads to reconnectpending, which schedules another connect after a delay.
 * _exit_before_retry_times is shared by all these paths: -1 retries without end, a positive value
 * counts the remaining retries, and 0 stops reconnecting.
 */
using Velvovio;
using Velvovio.Logging;
using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
namespace Tuno
{
    public class TunoServer
    {
        /// <summary>
        /// Uses the default hub host and port, built into a ws URI.
        /// </summary>
        public TunoServer(int corpid, int branchid, string servid, string secret)
            : this(corpid, branchid, servid, secret, TunoHelper.BuildWsUri(TunoSocket.default_tuno_host, TunoSocket.default_tuno_port))
        {

        }
        public TunoServer(int corpid, int branchid, string servid, string secret, Uri uri)
        {
            _corpid = corpid;
            _branchid = branchid;
            _servid = servid;
            _secret = secret;

            // Only the plain ws scheme is accepted; the URI's original text becomes the exception
            // message.
            if (uri.Scheme != "ws")
                throw new ArgumentException(uri.OriginalString);

            Logger.Debug(string.Format("original uri: {0}", uri));

            if(_uri == null)
            {
                _uri = uri;
            }
            // _host and _port mirror the current URI and are what each WorkerSocket connects to; a
            // redirect updates them.
            _host = _uri.Host;
            _port = _uri.Port;
        }

        private WebSocketClientConnection _socket;
        private bool _authened;
        protected int _corpid, _branchid;
        protected string _servid;
        protected internal string _secret;
        private Uri _uri;
        private string _host;
        private int _port;
        /// <summary>
        /// Delay before the first reconnect after a successful authen; every later delay is the
        /// 30-second period.
        /// </summary>
        private const int __reconnect_first_interval = 5;   //secs
        private const int __reconnect_period_interval = 30;   //secs
        /// <summary>
        /// Retry budgets applied when the hub rejects authen with status 7 or 19, respectively.
        /// </summary>
        private const int __reconnect_error_7 = 3;   //times
        private const int __reconnect_error_19 = 5;   //times
        /// <summary>
        /// Set by close so the OnClose handler can tell a requested stop from retries running out;
        /// connect clears it.
        /// </summary>
        private bool _exit_pending;

        /// <summary>
        /// -1 means retry without limit, a positive value counts the remaining reconnects, and 0
        /// means the next close stops the service.
        /// </summary>
        private int _exit_before_retry_times = -1;
        private int _reconnect_period_interval = __reconnect_period_interval;

        public void Start()
        {
            // Restarting clears any retry limit left over from rejections or from Stop.
            _exit_before_retry_times = -1;
            connectasync();
        }

        public void Stop()
        {
            close();
        }

        private void connectasync()
        {
            // connect runs on a background task. If it throws, for example when the hub cannot be
            // reached, the same delayed reconnect as after a close is scheduled.
            TaskEx.Run(connect).ContinueWith(t =>
            {
                t.ShowResult("151411025");
                if (t.IsFaulted)
                {
                    reconnectpending();
                }
            });
        }

        private void reconnectpending()
        {
            Logger.Verbose("TunoServer", string.Format("reconnect in {0}s ({1})", _reconnect_period_interval,
                _exit_before_retry_times == -1 ? "always" : _exit_before_retry_times + " times"));

            // The delay uses the interval as it stands now; raising it to 30 afterwards only
            // affects later rounds. Example: after an accepted authen the next close reconnects in
            // 5 s, and any further ones in 30 s.
            TaskEx.Delay(_reconnect_period_interval * 1000).ContinueWith(t1 => reconnect());
            // A positive budget is spent here and -1 stays unlimited; once the count reaches 0,
            // the OnClose handler stops scheduling.
            if (_exit_before_retry_times > 0)
            {
                _exit_before_retry_times--;
            }

            if (_reconnect_period_interval < __reconnect_period_interval)
            {
                _reconnect_period_interval = __reconnect_period_interval;
            }
        }

        private void reconnect()
        {
            Logger.Warning("TunoServer", "reconnecting");
            connectasync();
        }

        private void connect()
        {
            // Any earlier connection is closed before the new one replaces it in _socket.
            if (_socket != null)
            {
                _socket.Close();
            }
            _exit_pending = false;
            Logger.Debug(string.Format("using uri: {0}", _uri));
            _socket = new WebSocketClientConnection();
            // Every open starts authentication at once, and _authened stays false until an
            // accepted Authen reply arrives.
            _socket.OnOpen = (sck) =>
            {
                _authened = false;
                sck.LogDebug("TunoServer", "open");
                authen();
            };
            _socket.OnClose = (sck) =>
            {
                _authened = false;
                sck.LogInformation("TunoServer", "closed");
                // With no retries left the service stops. The warning is logged only when the stop
                // was not requested through Stop.
                if (_exit_before_retry_times == 0)
                {
                    if (!_exit_pending)
                    {
                        sck.LogWarning("TunoServer", "不再重试, 服务停止");
                    }
                }
                else
                {
                    reconnectpending();
                }
            };
            _socket.OnText = (sck, text) =>
            {
                sck.LogWarning("TunoServer", "ws text:" , text);
            };
            _socket.OnBinary = (sck, data) =>    //receive frame
            {
                var bs = BufferStream.Attach(data);
                int b = bs.ReadByte();
                int b2 = bs.ReadByte();
                bool reply; TunoAction action;
                // A first byte of 0x10 marks the two-byte mini header, with the reply flag in the
                // top bit of the second byte. Any other first byte is read as the full four-byte
                // header, with the reply flag at 0x10 and the two length bytes skipped. Both forms
                // keep the action in the low four bits.
                bool ismini = b == 0x10;
                if (ismini)
                {
                    reply = (b2 & 0x80) != 0;
                    action = (TunoAction)(b2 & 0x0f);
                }
                else
                {
                    reply = (b2 & 0x10) != 0;
                    action = (TunoAction)(b2 & 0x0f);
                    bs.Position += 2;
                }
                if (action == TunoAction.Authen)
                {
                    if (reply)
                    {
                        int status = bs.ReadInt16();
                        if (status == 0)
                        {
                            // The byte after a zero status selects the outcome: 0 is accepted, 1
                            // is a redirect with host and port, and anything else is only logged.
                            int which = bs.ReadByte();
                            if (which == 0) //accepted
                            {
                                _authened = true;
                                // Success restores unlimited retries and makes the next reconnect
                                // after a drop use the short first interval.
                                _exit_before_retry_times = -1;
                                _reconnect_period_interval = __reconnect_first_interval;
                                sck.LogInformation("TunoServer", "authenticated");
                            }
                            else if (which == 1)  //redirect
                            {
                                _host = bs.ReadString();
                                _port = (ushort)bs.ReadInt16();
                                sck.LogInformation("TunoServer", "redirecting -> " + _host + ":" + _port);
                                // Stop and then Start reconnect to the new host, keeping the old
                                // scheme and path. Stop leaves the retry count at 0, and Start
                                // sets it back to -1.
                                Stop();
                                _uri = new Uri(string.Format("{0}://{1}:{2}{3}", _uri.Scheme, _host, _port, _uri.PathAndQuery));
                                Start();
                            }
                            else
                            {
                                sck.LogWarning("TunoServer", "unknown type", which);
                            }
                        }
                        else
                        {
                            sck.LogWarning("ROUTER WARNING", "#" + status + " " + bs.ReadString());
                            // A status of 7 or 19 limits further reconnects to 3 or 5, but only
                            // when no limit is already counting down, so repeated rejections do
                            // not refill the budget. Other statuses leave the count alone. Closing
                            // the socket then leads through OnClose into reconnectpending.
                            if (status == 7)
                            {
                                if (_exit_before_retry_times == -1)
                                {
                                    _exit_before_retry_times = __reconnect_error_7;
                                    _reconnect_period_interval = __reconnect_period_interval;
                                }
                            }
                            else if (status == 19)
                            {
                                if (_exit_before_retry_times == -1)
                                {
                                    _exit_before_retry_times = __reconnect_error_19;
                                    _reconnect_period_interval = __reconnect_period_interval;
                                }
                            }
                            sck.Close();
                        }
                    }
                    else
                    {
                        // An Authen frame that is not a reply drops the connection, which is then
                        // rebuilt through OnClose.
                        _authened = false;
                        sck.LogWarning("TunoServer", "1217", "invalid-state");
                        sck.Close();
                    }
                }
                else if (_authened)
                {
                    // Each Call request runs replycall on its own task, leaving this handler free
                    // for further frames.
                    if (action == TunoAction.Call)
                    {
                        if (reply)
                        {
                            // A Call reply, or an unknown action, only clears _authened without
                            // closing. The next non-Authen frame then lands in the unauthenticated
                            // branch, which closes the socket.
                            _authened = false;
                            sck.LogWarning("TunoServer", "1032", "invalid-state");
                        }
                        else
                        {
                            TaskEx.Run(replycall).ContinueWith(t => t.ShowResult("171311025"));
                        }
                    }
                    else
                    {
                        _authened = false;
                        sck.LogWarning("TunoServer", "1408", "unknown");
                    }
                }
                else
                {
                    sck.LogWarning("TunoServer", "1409", "unauthenticated");
                    _socket.Close();
                }
            };

            _socket.Connect(_uri);
            _socket.Handle();
        }

        /// <summary>
        /// The Authen payload is a zero byte, a one byte, the authentication block that DestServ
        /// writes with the secret, and another one byte. It then carries three values from
        /// g.xapiwin, a fixed string, the host name and this connection's ID; Finish writes the
        /// length into the header.
        /// </summary>
        private void authen()
        {
            _socket.LogVerbose("Server authenticating...");
            BufferStream bs = TunoFrame.Create(TunoAction.Authen, false);
            bs.WriteByte(0);
            bs.WriteByte(1);
            DestServ destensaureonly = new DestServ(_corpid, _branchid, _servid);
            destensaureonly.WriteAuthenTo(bs, _secret);

            bs.WriteByte(1);
            bs.Write(g.xapiwin.osver);
            bs.Write(g.xapiwin.clrver);
            bs.Write(g.xapiwin.netver);
            bs.Write("00:00:00:00:00:00");
            bs.Write(Dns.GetHostName());
            bs.Write(_socket.ID.ToString());

            TunoFrame.Finish(bs);
            _socket.Send(bs.Buffer, 0, bs.Length);
        }

        private void close()
        {
            // The count and _exit_pending are set before closing, so the resulting close neither
            // reconnects nor logs the give-up warning.
            _exit_before_retry_times = 0;
            _exit_pending = true;
            if (_socket != null)
            {
                _socket.Close();
                _socket = null;
            }
        }

        private void replycall()
        {
            Logger.Warning("来活了");
            // Each call gets its own worker, connected to the current host and port (the new ones
            // after a redirect) and carrying the same secret.
            var wsck = new WorkerSocket<Veldavio.VeldavioSocket>(_corpid, _branchid, _servid, _host, _port) { _secret = this._secret };
            try
            {
                wsck.Start();
            }
            catch (Exception ex)
            {
                // Only failures thrown synchronously by Start land here; the worker is closed and
                // the base exception is logged with its type.
                Exception ex2 = ex.GetBaseException();
                Logger.Error(string.Format("{0} {1}", ex2.GetType(), ex2.Message), 1319);
                wsck.Close();
            }
        }
    }
}
