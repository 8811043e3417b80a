/*
 * Base class for actions. On a fresh instance per request, the dispatcher calls OnInit, OnLoad,
 * the action method, OnFlush to send the response, then OnUnload.
 */
using Velvovio.Logging;


namespace Veldavio {
	public abstract class VeldavioHandler {
		public VeldavioContext Context { get; private set; }

		public VeldavioRequest Request => Context.Request;

		public VeldavioResponse Response => Context.Response;

		internal void OnInit(VeldavioContext context) {
			Context = context;
		}

		internal void OnFlush() {
			Response.flush();
		}

		protected internal virtual void OnLoad() {
		}

		protected internal virtual void OnUnload() {
		}
	}
}
