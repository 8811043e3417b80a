/*
 * Hashes a byte array, stream or file with one digest engine, chosen in the private constructor
 * together with its output length. File hashing opens a stream, and stream hashing calls the
 * byte-array form. The engine is reset after every byte-array call, so one instance can be reused
 * for many inputs.
 */
using io.soft.algorithm.crypto.digests;
using io.soft.algorithm.exception;
using io.soft.algorithm.util;

namespace io.soft.algorithm.api.v1
{
	public class MessageDigest : java.lang.Object
	{
		/// <summary>
		/// Set together with DIGEST_LENGTH in the constructor; the two must agree, because doFinal
		/// writes a full digest into a buffer of DIGEST_LENGTH bytes.
		/// </summary>
		private io.soft.algorithm.crypto.Digest md;

		private int DIGEST_LENGTH;

		public static MessageDigest getInstance(Algorithm alg)
		{
			return new MessageDigest(alg);
		}

		public virtual byte[] digest(byte[] data)
		{
			Checker.check(data != null, "the data for message digest can not be null.");
			// For example, SHA-256 allocates 32 bytes here and doFinal fills all of them.
			byte[] reslut = new byte[DIGEST_LENGTH];
			md.update(data, 0, data.Length);
			md.doFinal(reslut, 0);
			// Clears the engine's state so the next call starts from empty input rather than
			// continuing this one.
			md.reset();
			return reslut;
		}

		public virtual byte[] digest(java.io.InputStream stream)
		{
			java.io.ByteArrayOutputStream output = new java.io.ByteArrayOutputStream();
			byte[] buffer = new byte[4096];
			// Seeded with the hash of empty input, which is returned when the stream yields no
			// bytes.
			byte[] result = this.digest(new byte[0]);
			try
			{
				int num;
				// Each pass hashes everything read so far, so the result after the last read
				// covers the whole stream. An empty stream never enters the loop and returns the
				// hash of empty input.
				while ((num = stream.read(buffer)) >= 0)
				{
					output.write(buffer, 0, num);
					result = this.digest(output.toByteArray());
				}
				return result;
			}
			catch (java.io.IOException ex)
			{
				string message = ex.getCause().Message;
				throw new AlgorithmCallingException(message);
			}
			finally
			{
				// The stream is closed even when hashing fails; an error during close is ignored.
				if (stream != null)
				{
					try
					{
						stream.close();
					}
					catch (java.io.IOException)
					{
					}
				}
			}
		}

		private MessageDigest(Algorithm algorithm)
		{
			// MessageDigestAlgorithmMap numbers differ from the case numbers used in Digest: SM3 is 1
			// here and 3 there.
			switch (MessageDigestAlgorithmMap.AlgorithmOrdinals[algorithm.ordinal()])
			{
			case 1:
			{
				// Example: SM3 produces 32 bytes, the same length as SHA-256 in case 5.
				md = new SM3Digest();
				DIGEST_LENGTH = 32;
				break;
			}
			case 2:
			{
				md = new MD5Digest();
				DIGEST_LENGTH = 16;
				break;
			}
			case 3:
			{
				md = new SHA1Digest();
				DIGEST_LENGTH = 20;
				break;
			}
			case 4:
			{
				md = new SHA224Digest();
				DIGEST_LENGTH = 28;
				break;
			}
			case 5:
			{
				md = new SHA256Digest();
				DIGEST_LENGTH = 32;
				break;
			}
			case 6:
			{
				md = new SHA384Digest();
				DIGEST_LENGTH = 48;
				break;
			}
			case 7:
			{
				md = new SHA512Digest();
				DIGEST_LENGTH = 64;
				break;
			}
			default:
			{
				string message = "Algorithm for message digest initial is illegal.";
				throw new AlgorithmCallingException(message);
			}
			}
		}

		public virtual byte[] digest(java.io.File file)
		{
			// These checks run before opening, each formatting the file into its message through
			// %s.
			Checker.check(file.exists(), "Path: %s is not exists.", file);
			Checker.check(file.isFile(), "Not Found file." + "Excepted file,actual directory. Path: %s", file);
			Checker.check(file.canRead(), "Path: %s can not be read.", file);
			java.io.FileInputStream stream = null;
			try
			{
				stream = new java.io.FileInputStream(file);
				byte[] result = digest(stream);
				return result;
			}
			catch (java.io.FileNotFoundException ex)
			{
				// If the file exists and is a regular file, the open failure is reported as
				// "Unauthorized access."; otherwise it falls through to the not-found error.
				Checker.check(!(file.exists() && file.isFile() && file.isFile()), "Unauthorized access.");
				string message = "Not Found file." + ex.getCause().Message;
				throw new AlgorithmCallingException(message);
			}
			finally
			{
				if (stream != null)
				{
					try
					{
						stream.close();
					}
					catch (java.lang.Exception)
					{
					}
				}
			}
		}
	}
}
