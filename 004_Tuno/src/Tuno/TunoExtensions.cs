/*
 * Writes an error reply as a 16-bit code followed by a message string.
 */
using Velvovio;

namespace Tuno {
	public static class TunoExtensions {
		public static void WriteErrorMessage(this BufferStream bs, int code, string message) {
			bs.Write((short)code);
			bs.Write(message);
		}
	}
}
