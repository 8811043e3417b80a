using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using g;

namespace Jalmevik.Forest
{
	/// <summary>
	/// The base of the suite's servers: a service that serves T (a ForestServer) on ListenPort
	/// and runs InitService beside it, so that commands asked before the service is ready meet
	/// its Token's check. The statics are the server's state that commands read.
	/// </summary>
	public abstract class UnimassService<T> : ServiceBase where T : IForestServer, new()
	{
		public static xdicstring sys_config = new xdicstring();
		public static OptionCarry Options;
		public static string MisType = string.Empty;
		public static string Errmsg = string.Empty;
		public static bool IsAuthorizated;
		public static List<xdic> ApplicationList = new List<xdic>();
		protected static SQLDbConnection _sqlcnn;

		private T _server;
		private Thread _init;

		/// <summary>The server's own database (the [Main] section of its ini).</summary>
		public static SQLDbConnection sqlcnn
		{
			get { return _sqlcnn; }
		}

		protected UnimassService()
		{
			if (Options == null) Options = new OptionCarry(Path.Combine(NoName.ApplicationPath, NoName.ModuleFileName + ".ini"));
		}

		protected virtual int ListenPort
		{
			get { return 7296; }
		}

		protected override void OnStart(string[] args)
		{
			_server = new T();
			_server.Start(ListenPort);
			xlog.write(ServiceName + " listening on " + ListenPort);
			_init = new Thread(() =>
			{
				try
				{
					InitService();
				}
				catch (ThreadAbortException)
				{
				}
				catch (Exception e)
				{
					xerr.save_exception(e);
					Console.WriteLine(e.Message);
				}
			}) { IsBackground = true, Name = ServiceName + ".InitService" };
			_init.Start();
		}

		protected override void OnStop()
		{
			ExitService();
		}

		protected virtual void InitService()
		{
		}

		protected virtual void ExitService()
		{
			_server?.Stop();
			try { _init?.Abort(); } catch { }
		}
	}
}
