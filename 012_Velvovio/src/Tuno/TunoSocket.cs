/*
 * TunoSocket holds one TCP socket to the hub. The hub host and port are static and fixed by the
 * first instance constructed, so later constructor arguments have no effect. Connect replaces any
 * open socket, and Close or Dispose releases it. The extension class wraps the blocking Send and
 * Receive calls in tasks.
 */
using Velvovio;
using Velvovio.Logging;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Tuno
{
  public class TunoSocket : IDisposable
  {
    public Socket BaseSocket
    {
      get { return __socket; }
    }
    private Socket __socket;

    public const string default_tuno_host = "hub.example";
    public const int default_tuno_port = 3011;
    protected static string current_tuno_host;
    protected static int current_tuno_port;

    /// <summary>
    /// A null host or a zero port gets the defaults, but only while no hub has been set yet.
    /// </summary>
    public TunoSocket(string hubhost, int hubport)
    {
      if (current_tuno_host == null) {
        if (hubhost == null) {
          hubhost = default_tuno_host;
        }
        if (hubport == 0) {
          hubport = default_tuno_port;
        }

        current_tuno_host = hubhost;
        current_tuno_port = hubport;
      }
    }

    public void Connect()
    {
      Logger.Information("TunoSocket", string.Format("Connecting AGENT {0}:{1} ...", current_tuno_host, current_tuno_port));

      // Any existing socket is closed before it is replaced, so an instance holds at most one.
      if (__socket != null) {
        this.Close();
      }
      __socket = SocketEx.Connect(current_tuno_host, current_tuno_port);

      Logger.Debug("TunoSocket", "Connected");
    }

    public void Close()
    {
      if (__socket != null) {
        __socket.TryClose();
        __socket = null;
      }
    }

    protected virtual void Dispose(bool disposing)
    {
      this.Close();
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}

namespace System.Net.Sockets
{
  [ComVisible(true)]
  public static class SocketTaskExtensions
  {
    /// <summary>
    /// The blocking Receive runs on a pool thread, and the task's result is the byte count.
    /// </summary>
    public static Task<int> ReceiveAsync(this Socket socket, ArraySegment<byte> buffer, SocketFlags flags)
    {
      return TaskEx.Run(() => socket.Receive(buffer.Array, buffer.Offset, buffer.Count, flags));
    }

    public static Task<int> SendAsync(this Socket socket, ArraySegment<byte> buffer, SocketFlags flags)
    {
      return TaskEx.Run(() => socket.Send(buffer.Array, buffer.Offset, buffer.Count, flags));
    }
  }

}
