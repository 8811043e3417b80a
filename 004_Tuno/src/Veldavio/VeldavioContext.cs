/*
 * Pairs one request with its response for a single handler call.
 */
using Velvovio.Logging;


namespace Veldavio {
	public class VeldavioContext {
		public VeldavioRequest Request { get; }
		public VeldavioResponse Response { get; }

		internal VeldavioContext(VeldavioRequest req, VeldavioResponse res) {
			Request = req;
			Response = res;
		}
	}
}
