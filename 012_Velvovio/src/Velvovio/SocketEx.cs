/*
 * Opens an IPv4 TCP connection to the host and port, calls SetKeepAlive on it, and returns the
 * connected socket.
 */
using Velvovio.Logging;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Velvovio
{
  [ComVisible(true)]
  public class SocketEx
  {
    public static Socket Connect(string host, int port)
    {
      var cli = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      cli.Connect(host, port);
      cli.SetKeepAlive(60000, 10000);
      return cli;
    }
  }
}
