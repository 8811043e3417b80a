using System.IO;
using System.IO.Compression;

namespace g.Web {
	/// <summary>
	/// The compression half of http_helper: raw deflate (RFC 1951, no zlib header), as HTTP's
	/// "deflate" content coding is sent by most servers.
	/// </summary>
	static partial class http_helper {
		
		public static void deflate(MemoryStream src, MemoryStream dst) {
			src.Position = 0;
			using (var z = new DeflateStream(dst, CompressionMode.Compress, true)) {
				src.CopyTo(z);
			}
		}
		
		public static void undeflate(MemoryStream src, MemoryStream dst) {
			src.Position = 0;
			using (var z = new DeflateStream(src, CompressionMode.Decompress, true)) {
				z.CopyTo(dst);
			}
		}
	}
	
}
