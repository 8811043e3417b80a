using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using g;
using Velvovio.Net;

namespace Jalmevik.Forest
{
	/// <summary>What UnimassService starts and stops.</summary>
	public interface IForestServer
	{
		void Start(int port);
		void Stop();
	}

	/// <summary>
	/// The HTTP server of the suite's command protocol (HttpConnection is its client). POST (or
	/// GET) /Server/Token/&lt;command&gt; runs the public parameterless void method of that name
	/// of T, else of a Broker subclass (of the program or T's assembly), on a new instance.
	/// The reply is what the command wrote (200); an error answers 500 with its message, an
	/// unknown command 404, a caller that fails T's authentication check 403.
	/// </summary>
	public class ForestServer<T> : IForestServer where T : ForestToken, new()
	{
		private static readonly Dictionary<string, MethodInfo> Commands = FindCommands();
		private HttpListener _listener;

		private static Dictionary<string, MethodInfo> FindCommands()
		{
			var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
			var assemblies = new[] { typeof(T).Assembly, Assembly.GetEntryAssembly() }.Where(a => a != null).Distinct();
			foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(Broker))))
				AddCommands(commands, type);
			AddCommands(commands, typeof(T));
			return commands;
		}

		private static void AddCommands(Dictionary<string, MethodInfo> commands, Type type)
		{
			foreach (MethodInfo m in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
				if (m.ReturnType == typeof(void) && m.GetParameters().Length == 0 && !m.IsSpecialName
					&& m.DeclaringType != typeof(object) && m.DeclaringType.Assembly != typeof(ForestToken).Assembly)
					commands[m.Name] = m;
		}

		public void Start(int port)
		{
			_listener = new HttpListener();
			_listener.Prefixes.Add("http://*:" + port + "/");
			_listener.Start();
			new Thread(Listen) { IsBackground = true, Name = "ForestServer:" + port }.Start();
		}

		public void Stop()
		{
			try { _listener?.Stop(); } catch { }
			try { _listener?.Close(); } catch { }
			_listener = null;
		}

		private void Listen()
		{
			HttpListener listener = _listener;
			while (listener != null && listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch
				{
					break;
				}
				ThreadPool.QueueUserWorkItem(_ => HandleOrDrop(context));
			}
		}

		/// <summary>
		/// Handle, but a context that cannot be read (Mono answers a POST without a body, 411,
		/// itself and hands on a context whose connection is gone) is dropped instead of taking
		/// the server down.
		/// </summary>
		private static void HandleOrDrop(HttpListenerContext context)
		{
			try
			{
				Handle(context);
			}
			catch (Exception e)
			{
				xerr.save_exception(e);
				try { context.Response.Abort(); } catch { }
			}
		}

		private static void Handle(HttpListenerContext context)
		{
			var request = new BrokerRequest
			{
				Action = context.Request.Url.AbsolutePath,
				Headers = context.Request.Headers,
				RemoteUserAddress = context.Request.RemoteEndPoint?.Address.ToString() ?? string.Empty,
			};
			using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
				request.Body = reader.ReadToEnd();
			var response = new BrokerResponse();
			int status = 200;
			try
			{
				request.Parse(context.Request.Url.Query.TrimStart('?'));
				status = Run(request, response);
			}
			catch (Exception e)
			{
				Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
				if (!(inner is ServerWarningException || inner is WarningException)) xerr.save_exception(inner);
				response.Text.Clear().Append(inner.Message);
				status = 500;
			}
			Reply(context.Response, status, response);
		}

		/// <summary>Runs the command the request names; the HTTP status.</summary>
		internal static int Run(BrokerRequest request, BrokerResponse response)
		{
			string[] path = request.Action.Trim('/').Split('/');
			MethodInfo command;
			if (path.Length != 3 || !path[0].Equals("Server", StringComparison.OrdinalIgnoreCase)
				|| !path[1].Equals("Token", StringComparison.OrdinalIgnoreCase) || !Commands.TryGetValue(path[2], out command))
			{
				response.Text.Append("无效的命令:" + request.Action);
				return 404;
			}
			if (command.IsDefined(typeof(ReturnJsonAttribute), true)) response.ContentType = "application/json; charset=utf-8";

			var token = new T { Request = request, Response = response };
			try
			{
				token.OnConnected();
				if (!command.IsDefined(typeof(PublicCommandAttribute), true) && !token.NeedCheckAuthen())
				{
					response.Text.Append("访问令牌无效。");
					return 403;
				}
				if (command.DeclaringType.IsAssignableFrom(typeof(T)))
				{
					command.Invoke(token, null);
					return 200;
				}
				var broker = (Broker)Activator.CreateInstance(command.ReflectedType);
				broker.Init(request, response);
				try
				{
					broker.OnLoad();
					command.Invoke(broker, null);
				}
				finally
				{
					broker.OnUnload();
				}
				return 200;
			}
			finally
			{
				token.OnClosed();
			}
		}

		private static void Reply(HttpListenerResponse http, int status, BrokerResponse response)
		{
			try
			{
				http.StatusCode = status;
				byte[] body;
				if (status == 200 && response.File != null)
				{
					http.ContentType = "application/octet-stream";
					body = response.File;
				}
				else
				{
					http.ContentType = response.ContentType;
					body = Encoding.UTF8.GetBytes(response.Text.ToString());
				}
				http.ContentLength64 = body.Length;
				http.OutputStream.Write(body, 0, body.Length);
				http.OutputStream.Close();
			}
			catch (Exception e)
			{
				xerr.save_exception(e);
				try { http.Abort(); } catch { }
			}
		}
	}
}
