/*
 * Reads a stream to its end in 2048-byte chunks and returns all of its bytes. The stream is left
 * open for the caller to close.
 */
namespace io.soft.algorithm.custom.calviro
{
	using InputStream = java.io.InputStream;

	public sealed class Streams : java.lang.Object
	{
		public Streams() : base()
		{
		}

		public static byte[] readFully(InputStream stream)
		{
			java.io.ByteArrayOutputStream byteArrayOutputStream = new java.io.ByteArrayOutputStream();
			byte[] array = new byte[2048];
			int num;
			// The loop stops as soon as read returns zero or less; end of stream gives -1.
			while ((num = stream.read(array)) > 0)
			{
				byteArrayOutputStream.write(array, 0, num);
			}
			return byteArrayOutputStream.toByteArray();
		}
	}
}
