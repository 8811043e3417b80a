using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using g;
using Veldavio;

namespace Jalmevik.Mass
{
	/// <summary>
	/// Runs a server: as a Windows service when the service manager starts it, else (and under
	/// Mono) in the console until Ctrl+C or the end of the process. brokerPort takes the
	/// Broker commands over Veldavio (VeldavioConnection's end).
	/// </summary>
	public static class Massrock
	{
		public static void Start(ServiceBase service, int brokerPort)
		{
			if (!Environment.UserInteractive && Type.GetType("Mono.Runtime") == null)
			{
				ServiceBase.Run(service);
				return;
			}
			Type type = typeof(ServiceBase);
			var flags = BindingFlags.Instance | BindingFlags.NonPublic;
			var stopped = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (s, e) => stopped.Set();

			type.GetMethod("OnStart", flags).Invoke(service, new object[] { new string[0] });
			// VeldavioConnection calls the server's HTTP port + 100 (7296: 7396).
			var listen = service.GetType().GetProperty("ListenPort", flags);
			if (listen != null) brokerPort = (int)listen.GetValue(service) + 100;
			TcpListener broker = ListenVeldavio(brokerPort);
			Console.WriteLine(service.ServiceName + " started; Ctrl+C stops it.");
			stopped.WaitOne();
			broker?.Stop();
			type.GetMethod("OnStop", flags).Invoke(service, null);
			Console.WriteLine(service.ServiceName + " stopped.");
		}

		private static TcpListener ListenVeldavio(int port)
		{
			try
			{
				var listener = new TcpListener(IPAddress.Any, port);
				listener.Start();
				new Thread(() =>
				{
					while (true)
					{
						Socket socket;
						try { socket = listener.AcceptSocket(); } catch { return; }
						ThreadPool.QueueUserWorkItem(_ => { using (socket) new VeldavioSocket().Handle(socket); });
					}
				}) { IsBackground = true, Name = "Veldavio:" + port }.Start();
				return listener;
			}
			catch (Exception e)
			{
				xerr.save_exception(e);
				Console.WriteLine("Veldavio port " + port + ": " + e.Message);
				return null;
			}
		}
	}
}
