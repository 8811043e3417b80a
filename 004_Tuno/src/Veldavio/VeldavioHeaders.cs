/*
 * Header names and values, sent as string pairs after the subclass head fields.
 */
using System.Collections.Specialized;

namespace Veldavio {
	public class VeldavioHeaders : NameValueCollection{
		public VeldavioHeaders() {
		}
	}
}
