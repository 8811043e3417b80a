using System.Net.Sockets;
using System.Text;
using g;
using Veldavio;

namespace Jalmevik.Forest
{
	/// <summary>
	/// The same commands as HttpConnection, carried over Veldavio (004) to the server's Broker
	/// handlers: command X goes as action "action/x" with the JSON parameters as its body and
	/// the headers as Veldavio headers. The server takes Veldavio on its HTTP port + 100 (Puma:
	/// 7296 and 7396, the port Massrock.Start is given).
	/// </summary>
	public class VeldavioConnection : HttpConnection
	{
		public VeldavioConnection()
		{
			DBMS = "Veldavio";
		}

		protected override byte[] Send(string command, string body, xdic headers)
		{
			var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				client.ReceiveTimeout = Timeout;
				client.Connect(ServerName, Port + 100);
				var request = new VeldavioRequest { BaseSocket = client, Action = "action/" + command.ToLower() };
				foreach (var kv in headers) request.Headers[kv.Key] = System.Convert.ToString(kv.Value);
				byte[] data = Encoding.UTF8.GetBytes(body);
				request.BodyLength = data.Length;
				request.sendhead(true);
				client.Send(data);

				var response = new VeldavioResponse { BaseSocket = client };
				if (!response.readhead(true)) throw new ServerWarningException("服务器无应答:" + command);
				string reply = response.Body;
				if (response.StatusCode != VeldavioStatusCode.Success)
					throw new ServerWarningException(reply.Length > 0 ? reply : response.StatusCode + " " + command);
				return Encoding.UTF8.GetBytes(reply);
			}
			finally
			{
				client.Close();
			}
		}
	}
}
