/*
 * Encrypts and decrypts with AES over byte arrays, streams or files, using a mode and padding
 * fixed when the object is built. The constructor picks a padding object once. doFinal checks the
 * IV for the chosen mode and passes the work to the matching AES static method. The stream path
 * reads all input into memory and then calls the byte-array path. The file path checks both files,
 * opens streams on them and calls the stream path. setIv and setAad store values that later calls
 * read, so they must be called before encrypting in modes that need them.
 */
using java.io;
using io.soft.algorithm.crypto.paddings;
using io.soft.algorithm.crypto.symmetric;
using io.soft.algorithm.exception;
using io.soft.algorithm.util;

namespace io.soft.algorithm.api.v1
{
	/// <summary>
	/// Turns enum ordinals into small case numbers for the switches below; any enum value not
	/// assigned here stays 0 and reaches the default branch.
	/// </summary>
	internal static class AesCipherSwitchMaps
	{
		internal static int[] ModeCaseMap;

		internal static int[] PaddingCaseMap;

		static AesCipherSwitchMaps()
		{
			// Sizing by values().Length keeps every ordinal in range as an index.
			ModeCaseMap = new int[Mode.values().Length];
			ModeCaseMap[Mode.CBC.ordinal()] = 1;
			ModeCaseMap[Mode.CFB.ordinal()] = 2;
			ModeCaseMap[Mode.OFB.ordinal()] = 3;
			ModeCaseMap[Mode.ECB.ordinal()] = 4;
			ModeCaseMap[Mode.CTR.ordinal()] = 5;
			ModeCaseMap[Mode.GCM.ordinal()] = 6;
			PaddingCaseMap = new int[Padding.values().Length];
			PaddingCaseMap[Padding.PKCS7Padding.ordinal()] = 1;
			PaddingCaseMap[Padding.PKCS5Padding.ordinal()] = 2;
			PaddingCaseMap[Padding.ZeroPadding.ordinal()] = 3;
			PaddingCaseMap[Padding.OptionalZeroPadding.ordinal()] = 4;
			PaddingCaseMap[Padding.Ansix923Padding.ordinal()] = 5;
			PaddingCaseMap[Padding.ISO_ICE_7816d4Padding.ordinal()] = 6;
			PaddingCaseMap[Padding.ISO10126Padding.ordinal()] = 7;
			PaddingCaseMap[Padding.NoPadding.ordinal()] = 8;
		}
	}

	internal sealed class AESCipher : Cipher
	{
		public AESCipher(Mode mode, Padding padding)
		{
			this.IV = null;
			this.aad = null;
			this.mode = mode;
			this.padding = padding;
			this.initPadding();
		}

		/// <summary>
		/// PKCS5 and PKCS7 share one PKCS7Padding, and ZeroPadding and OptionalZeroPadding share
		/// ZeroBytePadding; NoPadding stores null, which doFinal passes on as no padding.
		/// </summary>
		private void initPadding()
		{
			switch (AesCipherSwitchMaps.PaddingCaseMap[padding.ordinal()])
			{
			case 1:
			case 2:
				blockCipherPadding = new PKCS7Padding();
				break;
			case 3:
			case 4:
				blockCipherPadding = new ZeroBytePadding();
				break;
			case 5:
				blockCipherPadding = new X923Padding();
				break;
			case 6:
				blockCipherPadding = new ISO7816d4Padding();
				break;
			case 7:
				blockCipherPadding = new ISO10126d2Padding();
				break;
			case 8:
				blockCipherPadding = null;
				break;
			default:
				string message = "AES cipher does not support this padding:" + padding;
				throw new AlgorithmCallingException(message);
			}
		}

		private byte[] doFinal(bool encrypt, byte[] key, byte[] payload)
		{
			// Copied to a local so that dropping padding for one call leaves the field unchanged
			// for later calls.
			BlockCipherPadding cipherPadding = blockCipherPadding;
			switch (AesCipherSwitchMaps.ModeCaseMap[mode.ordinal()])
			{
			case 1:
				Checker.check(IV != null, "the iv for AES CBC can not be null or did not setIV.", new object[0]);
				Checker.check(IV.Length == 16, "the length of iv for AES CBC must be 16 byte.", new object[0]);
				// OptionalZeroPadding skips padding only when encrypting input already aligned to
				// 16 bytes, so 32 bytes stay 32 while 20 bytes are zero-padded to 32; decryption
				// always keeps the padding object.
				if (padding == Padding.OptionalZeroPadding)
				{
					if (payload.Length % 16 == 0 && encrypt)
					{
						cipherPadding = null;
					}
				}
				return AES.doFinalWithCBC(payload, key, IV, encrypt, cipherPadding);
			case 2:
				Checker.check(IV != null, "the iv for AES CFB can not be null or did not setIV.", new object[0]);
				Checker.check(IV.Length == 16, "the length of iv for AES CFB must be 16 byte.", new object[0]);
				if (padding == Padding.OptionalZeroPadding)
				{
					if (payload.Length % 16 == 0 && encrypt)
					{
						cipherPadding = null;
					}
				}
				return AES.doFinalWithCFB(payload, key, IV, encrypt, cipherPadding);
			case 3:
				Checker.check(IV != null, "the iv for AES OFB can not be null or did not setIV.", new object[0]);
				Checker.check(IV.Length == 16, "the length of iv for AES OFB must be 16 byte.", new object[0]);
				if (padding == Padding.OptionalZeroPadding)
				{
					if (payload.Length % 16 == 0 && encrypt)
					{
						cipherPadding = null;
					}
				}
				return AES.doFinalWithOFB(payload, key, IV, encrypt, cipherPadding);
			case 4:
				if (padding == Padding.OptionalZeroPadding)
				{
					if (payload.Length % 16 == 0 && encrypt)
					{
						cipherPadding = null;
					}
				}
				return AES.doFinalWithECB(payload, key, encrypt, cipherPadding);
			case 5:
				if (padding == Padding.OptionalZeroPadding)
				{
					if (payload.Length % 16 == 0 && encrypt)
					{
						cipherPadding = null;
					}
				}
				// In CTR mode an IV is required only to encrypt; decrypting without one uses a
				// counter of 16 zero bytes.
				Checker.check(IV != null || !encrypt, "the iv for AES CTR encryption can not be null or did not setIV.", new object[0]);
				if (IV == null)
				{
					return AES.doFinalWithCTR(payload, key, new byte[16], encrypt, cipherPadding);
				}
				Checker.check(IV.Length == 16, "the length of iv for AES CTR must be 16 bytes.", new object[0]);
				return AES.doFinalWithCTR(payload, key, IV, encrypt, cipherPadding);
			case 6:
				// GCM takes a 4 to 16 byte IV, allows only NoPadding and passes aad through
				// unchanged, even when setAad was never called and it is still null.
				Checker.check(IV != null, "the  iv for AES GCM can not be null or did not setIV.", new object[0]);
				Checker.check(IV.Length >= 4 && IV.Length <= 16, "the length of iv for AES GCM must be between 4 byte and 16 byte.", new object[0]);
				Checker.check(padding == Padding.NoPadding, "the GCM mode only support NoPadding.", new object[0]);
				return AES.doFinalWithGCM(payload, key, IV, aad, encrypt);
			default:
			{
				string message = "AES cipher does not support this kind of mode:" + mode;
				throw new AlgorithmCallingException(message);
			}
			}
		}

		public override byte[] encrypt(byte[] key, byte[] payload)
		{
			return this.doFinal(true, key, payload);
		}

		public override byte[] decrypt(byte[] key, byte[] cipher)
		{
			return this.doFinal(false, key, cipher);
		}

		/// <summary>
		/// Reads the whole input in 4096-byte chunks until read returns a negative value, so memory
		/// use grows with input size. Only IOException is wrapped; other exceptions still pass
		/// through the finally block, which closes both streams and ignores errors from close.
		/// </summary>
		private void doFinalWithStream(bool encrypt, byte[] key, java.io.InputStream inputStream, java.io.OutputStream outputStream)
		{
			ByteArrayOutputStream byteArrayOutputStream = new ByteArrayOutputStream();
			byte[] buffer = new byte[4096];
			int read;
			byte[] result;
			try
			{
				while ((read = inputStream.read(buffer)) >= 0)
				{
					byteArrayOutputStream.write(buffer, 0, read);
				}
				if (encrypt)
				{
					result = this.encrypt(key, byteArrayOutputStream.toByteArray());
				}
				else
				{
					result = this.decrypt(key, byteArrayOutputStream.toByteArray());
				}
				outputStream.write(result);
				outputStream.flush();
			}
			catch (IOException ex)
			{
				throw new AlgorithmCallingException("AES cipher failed!", ex);
			}
			finally
			{
				if (inputStream != null)
				{
					try
					{
						inputStream.close();
					}
					catch (IOException)
					{
					}
				}
				if (outputStream != null)
				{
					try
					{
						outputStream.close();
					}
					catch (IOException)
					{
					}
				}
			}
		}

		public override void encrypt(byte[] key, java.io.InputStream inputStream, java.io.OutputStream outputStream)
		{
			this.doFinalWithStream(true, key, inputStream, outputStream);
		}

		public override void decrypt(byte[] key, java.io.InputStream inputStream, java.io.OutputStream outputStream)
		{
			this.doFinalWithStream(false, key, inputStream, outputStream);
		}

		/// <summary>
		/// Before opening anything, the input must exist, be a file and be readable. A missing
		/// output file is created first, and it must then be a writable file.
		/// </summary>
		private void doFinalWithFile(bool encrypt, byte[] key, java.io.File inputFile, java.io.File outputFile)
		{
			Checker.check(inputFile.exists(), "Path: %s is not exists.", new object[] { inputFile });
			Checker.check(inputFile.isFile(), "Not Found file.Excepted file,actual directory. Path: %s", new object[] { inputFile });
			Checker.check(inputFile.canRead(), "Path: %s can not be read.", new object[] { inputFile });
			if (!outputFile.exists())
			{
				try
				{
					bool created = outputFile.createNewFile();
					Checker.check(created, "Failed to create the file，%s", new object[] { outputFile });
				}
				catch (IOException ex)
				{
					throw new AlgorithmCallingException("Failed to create the file.", ex);
				}
			}
			Checker.check(outputFile.isFile(), "Not Found file..Excepted file,actual directory. Path: %s", new object[] { outputFile });
			Checker.check(outputFile.canWrite(), "Path: %s is not writable.", new object[] { outputFile });
			FileInputStream fileInputStream = null;
			FileOutputStream fileOutputStream = null;
			try
			{
				// The input stream is opened first, so if opening the output throws,
				// fileInputStream is already set and the finally block closes it.
				fileInputStream = new FileInputStream(inputFile);
				fileOutputStream = new FileOutputStream(outputFile);
				if (encrypt)
				{
					this.encrypt(key, fileInputStream, fileOutputStream);
				}
				else
				{
					this.decrypt(key, fileInputStream, fileOutputStream);
				}
			}
			catch (FileNotFoundException ex)
			{
				// When FileNotFoundException comes from files that exist, with the input a regular
				// file, the cause is taken to be access and this check reports "Unauthorized
				// access"; otherwise "Not Found file" is thrown.
				Checker.check(!(inputFile.exists() && outputFile.exists() && inputFile.isFile()), "Unauthorized access.", new object[0]);
				throw new AlgorithmCallingException("Not Found file.", ex);
			}
			finally
			{
				// The stream path has usually closed these already; closing them again here also
				// covers failures before it ran, and any exception from close is ignored.
				if (fileInputStream != null)
				{
					try
					{
						fileInputStream.close();
					}
					catch (global::System.Exception)
					{
					}
				}
				if (fileOutputStream != null)
				{
					try
					{
						fileOutputStream.close();
					}
					catch (global::System.Exception)
					{
					}
				}
			}
		}

		public override void encrypt(byte[] key, java.io.File inputFile, java.io.File outputFile)
		{
			this.doFinalWithFile(true, key, inputFile, outputFile);
		}

		public override void decrypt(byte[] key, java.io.File inputFile, java.io.File outputFile)
		{
			this.doFinalWithFile(false, key, inputFile, outputFile);
		}

		/// <summary>
		/// Holds the caller's array itself, with no copy; it is null until setIv and is used by
		/// every later call.
		/// </summary>
		private byte[] IV;

		/// <summary>
		/// Read only in GCM mode.
		/// </summary>
		private byte[] aad;

		private Mode mode;

		private Padding padding;

		/// <summary>
		/// Set once by initPadding from padding, and null for NoPadding.
		/// </summary>
		private BlockCipherPadding blockCipherPadding;

		/// <summary>
		/// Returns this so the call can be chained before encrypt or decrypt.
		/// </summary>
		public override Cipher setIv(byte[] iv)
		{
			this.IV = iv;
			return this;
		}

		public override Cipher setAad(byte[] aad)
		{
			this.aad = aad;
			return this;
		}
	}
}
