/*
 * Serves one connection by sending each request to an action method found by reflection. The
 * static constructor scans the entry assembly and every loadable DLL in the application directory
 * once. Each public, parameterless void method of a concrete VeldavioHandler subclass is mapped
 * under a lower-cased namespace/type/method key. Handle then loops over requests on the socket.
 * Each request runs on a new handler instance and is answered with that handler's response, a
 * ServerError with the exception message, or NotFound.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Velvovio;
using Velvovio.Logging;
using Tuno;

namespace Veldavio {
	public class VeldavioSocket : IWorkerHandler {
		private Socket _Socket;

		/// <summary>
		/// Shared by all connections. Filled only in the static constructor and only read
		/// afterwards.
		/// </summary>
		static readonly Dictionary<string, MethodInfo> Handlers;

		static VeldavioSocket() {
			Handlers = new Dictionary<string, MethodInfo>();
			string filepath = null;

			try {
				// filepath names the source being scanned, so the failure log can show which one
				// stopped the scan.
				filepath = "<Veldavio>";
				init(Assembly.GetEntryAssembly(), ref filepath);

				IEnumerable<string> files = Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll");
				foreach (string file in files) {
					filepath = Path.GetFileName(file);
					Assembly asm;
					try {
						// DLLs that fail to load are skipped.
						asm = Assembly.LoadFrom(file);
					} catch {
						continue;
					}
					init(asm, ref filepath);
				}
			} catch (Exception ex) {
				// An exception outside the per-file guards ends the scan, but actions already
				// found stay registered.
				Exception ex2 = ex.GetBaseException();
				ReflectionTypeLoadException e3 = ex2 as ReflectionTypeLoadException;
				if (e3 != null) {
					ex2 = e3.LoaderExceptions.Length > 0 ? e3.LoaderExceptions[0] : e3;
					Logger.Warning($"Error(1732): <{filepath}> {ex2.GetType()} {ex2.Message}");
					Logger.Debug(e3.StackTrace);

				} else {
					Logger.Warning($"Error(1732): <{filepath}> {ex2.GetType()} {ex2.Message}");
					Logger.Debug(ex2.StackTrace);
				}
			}
		}

		static void init(Assembly asm, ref string filepath) {
			Type[] types;
			try {
				types = asm.GetTypes();
			} catch {
				// An assembly whose types cannot all be loaded is skipped whole.
				return;
			}

			foreach (Type type in types) {
				if (type.IsAbstract) {
					continue;
				}

				if (!type.IsSubclassOf(typeof(VeldavioHandler))) {
					continue;
				}

				MethodInfo[] mtds = type.GetMethods();

				foreach (MethodInfo mtd in mtds) {
					if (mtd.ReturnType != typeof(void) || mtd.GetParameters().Length != 0) {
						continue;
					}

					// Method Send on type Tuno.Mail gives the key tuno/mail/send, and Meta.Hello
					// gives meta/hello. A later duplicate key replaces the earlier one.
					string key = (type.FullName.Replace('.', '/') + "/" + mtd.Name).ToLower();

					Handlers[key] = mtd;

					Logger.Information("Found Action: " + filepath + " " + key);
				}
			}
		}

		public void Handle(Socket socket) {
			_Socket = socket;

			try {
				// Each pass handles one request. The loop ends when a head cannot be read or a
				// socket error ends a call.
				while (onhandle()) {
				}
			} catch (SocketException ex) {
				Logger.Debug($"{ex.SocketErrorCode} {ex.Message}", "T-HANDLER");
			} catch (Exception ex1) {
				Exception ex = ex1.GetBaseException();
				Logger.Warning($"{ex.GetType()} {ex.Message}", "T-HANDLER");
			}

			Logger.Debug("tiger socket handler closed");
		}

		private bool onhandle() {
			VeldavioRequest req = new VeldavioRequest {
				BaseSocket = _Socket,
			};

			// readhead sets no read timeout for the wait on the next request.
			if (!req.readhead(false)) return false;

			string action = req.Action.ToLower();
			if (Handlers.ContainsKey(action)) {
				MethodInfo handler = Handlers[action];
				Logger.Debug("invoke initing");

				// A fresh instance per request, so handler fields do not carry over between calls.
				VeldavioHandler mdl = Activator.CreateInstance(handler.DeclaringType) as VeldavioHandler;

				VeldavioResponse res = new VeldavioResponse {
					BaseSocket = req.BaseSocket,
				};

				// The body is read before the action runs. This makes Request.Body available and
				// leaves the socket at the next request's head.
				req.readbody();

				mdl.OnInit(new VeldavioContext(req, res));

				try {
					mdl.OnLoad();
					
					Logger.Debug("invoking", action, "...");
					handler.Invoke(mdl, null);
					Logger.Debug("invoked");
					mdl.OnFlush();
				} catch (Exception ex1) {
					res.StatusCode = VeldavioStatusCode.ServerError;
					// Headers set by the action are dropped, so the error reply carries only the
					// status and the message text that the client's CheckStatus throws.
					res.Headers.Clear();
					// GetBaseException unwraps the TargetInvocationException from Invoke to reach
					// the action's own exception.
					Exception ex = ex1.GetBaseException();
					string msg = ex.Message;
					byte[] bts = Encoding.UTF8.GetBytes(msg);
					res.BodyLength = bts.Length;
					res.sendhead(false);
					res.BaseSocket.Send(bts);

					Logger.Error(ex.Message, "1659");
					Logger.Debug(ex.StackTrace);

					// A socket error closes the connection; any other error still lets the next
					// request be served.
					if (ex is SocketException) return false;

				} finally {
					try {
						// OnUnload runs on every path, and its own failure is only logged.
						mdl.OnUnload();
					} catch (Exception ex) {
						Logger.Error($"1454 {ex.GetType()} {ex.Message}");
						Logger.Warning(ex.StackTrace);
					}
				}

				Logger.Debug("invoke exit");
			} else {
				VeldavioResponse res = new VeldavioResponse {
					StatusCode = VeldavioStatusCode.NotFound,
					BaseSocket = req.BaseSocket,
				};

				// The unread body is drained so that the next head read starts at a request
				// boundary. The NotFound reply has an empty body.
				req.readbody();
				res.sendhead(false);
			}
			return true;
		}
	}
}
