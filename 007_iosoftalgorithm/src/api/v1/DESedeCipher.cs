using System;

namespace io.soft.algorithm.api.v1
{
	using BlockCipherPadding = io.soft.algorithm.crypto.paddings.BlockCipherPadding;
	using ISO10126d2Padding = io.soft.algorithm.crypto.paddings.ISO10126d2Padding;
	using ISO7816d4Padding = io.soft.algorithm.crypto.paddings.ISO7816d4Padding;
	using PKCS7Padding = io.soft.algorithm.crypto.paddings.PKCS7Padding;
	using X923Padding = io.soft.algorithm.crypto.paddings.X923Padding;
	using ZeroBytePadding = io.soft.algorithm.crypto.paddings.ZeroBytePadding;
	using DESede = io.soft.algorithm.crypto.symmetric.DESede;
	using AlgorithmCallingException = io.soft.algorithm.exception.AlgorithmCallingException;
	using Checker = io.soft.algorithm.util.Checker;
	using InputStream = java.io.InputStream;
	using OutputStream = java.io.OutputStream;

	/// <summary>
	/// Triple-DES implementation of Cipher. The constructor fixes the mode and padding, and setIv
	/// supplies the IV. The byte, stream and file entry points all end up in doFinal, which calls
	/// the DESede routine for the chosen mode.
	/// </summary>
	internal sealed class DESedeCipher:Cipher
	{
		/// <summary>
		/// The IV starts null, so CBC, CFB and OFB fail their checks until setIv is called, while
		/// CTR falls back to a zeroed counter. The padding object is built here, so an unsupported
		/// padding is rejected when the cipher is constructed.
		/// </summary>
		public DESedeCipher(Mode mode, Padding padding)
		{
			this.IV = null;
			this.mode = mode;
			this.padding = padding;
			initPadding();
		}

		/// <summary>
		/// Maps the Padding setting to a padding object. PKCS5 and PKCS7 share one implementation,
		/// as do ZeroPadding and OptionalZeroPadding. NoPadding leaves the field null, and the
		/// DESede routines receive that null as-is.
		/// </summary>
		private void  initPadding()
		{
			if (this.padding == Padding.NoPadding)
			{
				this.blockCipherPadding = null;
			}
			else if (this.padding == Padding.PKCS5Padding || this.padding == Padding.PKCS7Padding)
			{
				this.blockCipherPadding = new PKCS7Padding();
			}
			else if (this.padding == Padding.ZeroPadding || this.padding == Padding.OptionalZeroPadding)
			{
				this.blockCipherPadding = new ZeroBytePadding();
			}
			else if (this.padding == Padding.ISO_ICE_7816d4Padding)
			{
				this.blockCipherPadding = new ISO7816d4Padding();
			}
			else if (this.padding == Padding.Ansix923Padding)
			{
				this.blockCipherPadding = new X923Padding();
			}
			else if (this.padding == Padding.ISO10126Padding)
			{
				this.blockCipherPadding = new ISO10126d2Padding();
			}
			else
			{
				// Any other Padding value ends here with an exception that names the value.
				System.String message = new java.lang.StringBuilder().append("DESede cipher does not support this padding:"
				                                                              ).append((object)padding).toString();
				throw new AlgorithmCallingException(message);
			}
		}

		/// <summary>
		/// Shared core for encrypt and decrypt. It returns the output of the DESede routine for the
		/// configured mode, or throws for any mode not handled below.
		/// </summary>
		private byte[] doFinal(bool isEncrypt, byte[] key, byte[] data)
		{
			int enc = isEncrypt?1:0;
			// Rebuilds the padding object on every call, because the OptionalZeroPadding branches
			// below may have set it to null during an earlier call. Without this, a later call
			// with unaligned input would run unpadded.
			initPadding();
			if (this.mode == Mode.ECB)
			{
				// OptionalZeroPadding pads only when needed. Encrypting 16 bytes gives 16 % 8 ==
				// 0, so padding is dropped and the output stays 16 bytes, while 13 bytes keeps
				// zero-byte padding up to 16. Decryption always keeps the padding object.
				if (this.padding == Padding.OptionalZeroPadding)
				{
					int blockLen = data.Length % 8;
					if (blockLen == 0 && enc != 0)
					{
						this.blockCipherPadding = null;
					}
				}
				return DESede.doFinalWithECB(data, key, enc != 0, this.blockCipherPadding);
			}
			if (this.mode == Mode.CBC)
			{
				// CBC needs an IV set through setIv, and it must be exactly 8 bytes, one DES
				// block; CFB and OFB below apply the same two rules.
				Checker.check(this.IV != null, "the iv for 3DES CBC can not be null or  did not setIV.");
				Checker.check(this.IV.Length == 8, "the length of iv for DESede CBC must be 8 bytes.");
				if (this.padding == Padding.OptionalZeroPadding)
				{
					int blockLen = data.Length % 8;
					if (blockLen == 0 && enc != 0)
					{
						this.blockCipherPadding = null;
					}
				}
				return DESede.doFinalWithCBC(data, key, this.IV, enc != 0, this.blockCipherPadding);
			}
			if (this.mode == Mode.CFB)
			{
				Checker.check(this.IV != null, "the iv for 3DES CFB can not be null or did not setIV.");
				Checker.check(this.IV.Length == 8, "the length of iv for DESede CFB must be 8 bytes.");
				if (this.padding == Padding.OptionalZeroPadding)
				{
					int blockLen = data.Length % 8;
					if (blockLen == 0 && enc != 0)
					{
						this.blockCipherPadding = null;
					}
				}
				return DESede.doFinalWithCFB(data, key, this.IV, enc != 0, this.blockCipherPadding);
			}
			if (this.mode == Mode.OFB)
			{
				Checker.check(this.IV != null, "the iv for 3DES OFB can not be null or did not setIV.");
				Checker.check(this.IV.Length == 8, "the length of iv for 3DES OFB must be 8 bytes.");
				if (this.padding == Padding.OptionalZeroPadding)
				{
					int blockLen = data.Length % 8;
					if (blockLen == 0 && enc != 0)
					{
						this.blockCipherPadding = null;
					}
				}
				return DESede.doFinalWithOFB(data, key, this.IV, enc != 0, this.blockCipherPadding);
			}
			// CTR is the only IV-using mode here that accepts a missing IV; its length is checked
			// only when one was set.
			if (this.mode == Mode.CTR)
			{
				if (this.padding == Padding.OptionalZeroPadding)
				{
					int blockLen = data.Length % 8;
					if (blockLen == 0 && enc != 0)
					{
						this.blockCipherPadding = null;
					}
				}
				if (this.IV == null)
				{
					// Without an IV, a fresh 8-byte zero-filled array is passed as the counter
					// block.
					return DESede.doFinalWithCTR(data, key, new byte[8], enc != 0, this.blockCipherPadding);
				}
				else
				{
					Checker.check(this.IV.Length == 8, "the length of iv for 3DES CTR must be 8 bytes.");
					return DESede.doFinalWithCTR(data, key, this.IV, enc != 0, this.blockCipherPadding);
				}
			}
			// Reached for any Mode value not matched above.
			System.String message = new java.lang.StringBuilder().append("3DES cipher does not support this mode:").append((object)this.mode
			                                                                                ).toString();
			throw new AlgorithmCallingException(message);
		}
		
		public override byte[] decrypt(byte[] key, byte[] encData)
		{
			return this.doFinal(false, key, encData);
		}
		
		public override byte[] encrypt(byte[] key, byte[] plainData)
		{
			return this.doFinal(true, key, plainData);
		}
		
		/// <summary>
		/// Reads the whole input stream into memory in 4096-byte chunks, then encrypts or decrypts
		/// it in one doFinal pass, so memory use grows with the input size.
		/// </summary>
		private void  doFinalWithStream(bool isEncrypt, byte[] key, InputStream is_, OutputStream os)
		{
			int enc = isEncrypt?1:0;
			java.io.ByteArrayOutputStream bos = new java.io.ByteArrayOutputStream();
			byte[] buffer = new byte[4096];
			int b;
			byte[] outdata;
			try
			{
				while ((b = is_.read(buffer)) >= 0)
				{
					bos.write(buffer, 0, b);
				}
				// Empty input writes nothing, so zero bytes of input produce no padding block, but
				// the output is still flushed.
				if (bos.size() > 0)
				{
					if (enc == 0)
					{
						outdata = this.decrypt(key, bos.toByteArray());
					}
					else
					{
						outdata = this.encrypt(key, bos.toByteArray());
					}
					os.write(outdata);
				}
				os.flush();
			}
			catch (java.io.IOException e)
			{
				// Read, write and flush failures are rethrown wrapped, with the original
				// IOException as the cause.
				throw new AlgorithmCallingException("3DES calculate cipher stream failed!", e);
			}
			finally
			{
				// Both streams are closed here, so callers cannot reuse them afterwards. Errors
				// while closing are ignored.
				if (is_ != null)
				{
					try
					{
						is_.close();
					}
					catch (java.io.IOException)
					{
					}
				}
				if (os != null)
				{
					try
					{
						os.close();
					}
					catch (java.io.IOException)
					{
					}
				}
			}
		}
		
		public override void  encrypt(byte[] key, java.io.InputStream plainIS, java.io.OutputStream cipherOS)
		{
			this.doFinalWithStream(true, key, plainIS, cipherOS);
		}
		
		public override void  decrypt(byte[] key, java.io.InputStream cipherIS, java.io.OutputStream plainOS)
		{
			this.doFinalWithStream(false, key, cipherIS, plainOS);
		}
		
		/// <summary>
		/// Validates the source and destination, creating the destination if it is missing. It then
		/// opens both files and hands them to the stream overloads, which close them; the finally
		/// block below closes them again.
		/// </summary>
		private void  doFinalWithFile(bool isEncrypt, byte[] key, java.io.File origFile, java.io.File destFile)
		{
			int enc = isEncrypt?1:0;
			// The source must exist, be a regular file and be readable. The %s placeholder is
			// filled with the path.
			Checker.check(origFile.exists(), "Path: %s is not exists.", new System.Object[]{origFile});
			Checker.check(origFile.isFile(), "Not Found file.Excepted file,actual directory. Path: %s", new System.Object[]{origFile});
			Checker.check(origFile.canRead(), "Path: %s can not be read.", new System.Object[]{origFile});
			// A missing destination is created empty; an existing one is truncated when
			// FileOutputStream opens it.
			if (!destFile.exists())
			{
				try
				{
					bool isOk = destFile.createNewFile();
					Checker.check(isOk, "Failed to create the file.");
				}
				catch (java.io.IOException e)
				{
					throw new AlgorithmCallingException("Failed to create the file.", e);
				}
			}
			Checker.check(destFile.isFile(), "Not Found file..Excepted file,actual directory. Path: %s", new System.Object[]{destFile});
			Checker.check(destFile.canWrite(), "Path: %s is not writable.", new System.Object[]{destFile});
			java.io.FileInputStream fis = null;
			java.io.FileOutputStream fos = null;
			try
			{
				fis = new java.io.FileInputStream(origFile);
				fos = new java.io.FileOutputStream(destFile);
				if (enc != 0)
				{
					this.encrypt(key, fis, fos);
				}
				else
				{
					this.decrypt(key, fis, fos);
				}
			}
			catch (java.io.FileNotFoundException e)
			{
				// If the source exists and both paths are regular files, this check fails with
				// "Unauthorized access.", since a missing file does not explain the open failure.
				// Otherwise the file is reported as not found.
				Checker.check(!(origFile.exists() && destFile.isFile() && origFile.isFile()), "Unauthorized access.");
				throw new AlgorithmCallingException("Not Found file.", e);
			}
			finally
			{
				if (fis != null)
				{
					try
					{
						fis.close();
					}
					catch (System.Exception)
					{
					}
				}
				if (fos != null)
				{
					try
					{
						fos.close();
					}
					catch (System.Exception)
					{
					}
				}
			}
		}

		/// <summary>
		/// Holds the exact array passed to setIv, not a copy, so later changes to that array affect
		/// this cipher.
		/// </summary>
		private byte[] IV;
		private Mode mode;
		private Padding padding;
		private io.soft.algorithm.crypto.paddings.BlockCipherPadding blockCipherPadding;

		/// <summary>
		/// Returns this, so calls can be chained, as in setIv(iv).encrypt(key, data). The length is
		/// checked only when a mode that uses the IV runs.
		/// </summary>
		public override Cipher setIv(byte[] IV)
		{
			this.IV = IV;
			return this;
		}

		/// <summary>
		/// None of these DESede modes takes additional authenticated data, so any AAD is rejected.
		/// </summary>
		public override Cipher setAad(byte[] aad)
		{
			System.String message = "Can not support set aad with DES.";
			throw new AlgorithmCallingException(message);
		}

		public override void  encrypt(byte[] key, java.io.File origFile, java.io.File destFile)
		{
			this.doFinalWithFile(true, key, origFile, destFile);
		}
		
		public override void  decrypt(byte[] key, java.io.File encFile, java.io.File destFile)
		{
			this.doFinalWithFile(false, key, encFile, destFile);
		}
	}
}
