/*
 * Holds one TCP connection to a Tuno hub, whose address falls back to the tuno.host and tuno.port
 * settings. The constructor fixes the address, Connect replaces any earlier socket, and Close or
 * Dispose release it.
 */
using System;
using Velvovio;
using Velvovio.Logging;
using System.Net.Sockets;
namespace Tuno
{
    public class TunoSocket : IDisposable
    {
        // The hub's address: settings tuno.host and tuno.port in xcfg.json.
        public static readonly string default_tuno_host = g.xcfg.Default.GetString("tuno.host", "hub.example");
        /// <summary>
        /// Parsed once at type initialization, so a non-numeric setting makes first use of the type
        /// throw.
        /// </summary>
        public static readonly int default_tuno_port = int.Parse(g.xcfg.Default.GetString("tuno.port", "3011"));
        public TunoSocket(string hubhost, int hubport)
        {
            // This instance field is still null here, so a null host or zero port takes the
            // defaults.
            if(current_tuno_host == null)
            {
                if (hubhost == null)
                {
                    hubhost = default_tuno_host;
                }
                if (hubport == 0)
                {
                    hubport = default_tuno_port;
                }
                current_tuno_host = hubhost;
                current_tuno_port = hubport;
            }
        }
        public void Connect()
        {
            Logger.Information("TunoSocket",string.Format("Connecting AGENT {0}:{1} ...", current_tuno_host, current_tuno_port));
            if(__socket!=null)
            {
                this.Close();
            }
            __socket = SocketEx.Connect(current_tuno_host, current_tuno_port);
            Logger.Debug("TunoSocket", "Connected");
        }

        private Socket __socket;
        public Socket BaseSocket
        {
            get { return __socket; }
        }

        protected string current_tuno_host;
        protected int current_tuno_port;

        public void Close()
        {
            if (this.__socket != null)
            {
                this.__socket.TryClose();
                // Nulling the field lets Close repeat harmlessly and leaves BaseSocket null until
                // the next Connect.
                this.__socket = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            this.Close();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
