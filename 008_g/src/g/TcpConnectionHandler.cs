/*
 * Runs one accepted TCP connection to completion. Work opens, handles and closes the connection,
 * shuts down and closes the socket, then hands the handler back to the listener for reuse.
 * Subclasses supply the request logic and can override error reporting.
 */
namespace g
{
    using System;
    using System.Net.Sockets;

    public class TcpConnectionHandler : TcpConnection
    {
        private itcpslistenerforserver listener;

        protected itcpslistenerforserver Listener
        {
            get { return listener; }
            private set { listener = value; }
        }

        internal void Work(object state)
        {
            // state must implement itcpslistenerforserver; otherwise Listener is null and the
            // recycle call at the end throws.
            this.Listener = state as itcpslistenerforserver;
            // The endpoint is read before the socket is closed so it can still be logged
            // afterwards.
            var e = this.BaseSocket.RemoteEndPoint;
            xlog.write(xloglevel.info, "++++ {0}", e);
            // An exception from any step skips the remaining ones, including OnClose, and is
            // reported as not ignorable.
            try
            {
                this.OnOpen();
                this.HandleRequest();
                this.OnClose();
            }
            catch (Exception se)
            {
                this.OnError(se, false);
            }

            // Shutdown and close are guarded separately, so a failed shutdown still closes the
            // socket; their errors are reported as ignorable.
            try { this.BaseSocket.Shutdown(SocketShutdown.Both); }
            catch (Exception se) { this.OnError(se, true); }

            try { this.BaseSocket.Close(); }
            catch (Exception se) { this.OnError(se, true); }

            this.Listener.RecycleServer(this);
            xlog.write(xloglevel.info, "---- {0}", e);
        }

        /// <summary>
        /// Must be overridden; the base throws, and Work reports that through OnError.
        /// </summary>
        protected virtual void HandleRequest()
        {
            throw new NotSupportedException();
        }

        protected virtual void OnError(Exception e, bool canbeignored)
        {
            xerr.save_exception(e, canbeignored);
        }
    }
}
