/*
 * Defines the abstract cipher contract: encrypt and decrypt over byte arrays, streams or files,
 * plus setters for the IV and AAD that return the cipher. A static factory picks a concrete cipher
 * from the AlgorithmSwitchMap number for the algorithm. It runs the Checker.check calls for mode
 * and padding before constructing anything, so an unsupported combination fails without creating
 * an object.
 */
using io.soft.algorithm.exception;
using io.soft.algorithm.util;

namespace io.soft.algorithm.api.v1
{
	public abstract class Cipher : java.lang.Object
	{
		public Cipher()
		{
		}

		public abstract byte[] encrypt(byte[] barr1, byte[] barr2);

		public abstract byte[] decrypt(byte[] barr1, byte[] barr2);

		public abstract Cipher setIv(byte[] barr);

		public abstract Cipher setAad(byte[] barr);

		public abstract void encrypt(byte[] barr, java.io.InputStream @is, java.io.OutputStream os);

		public abstract void decrypt(byte[] barr, java.io.InputStream @is, java.io.OutputStream os);

		public abstract void encrypt(byte[] barr, java.io.File f1, java.io.File f2);

		public abstract void decrypt(byte[] barr, java.io.File f1, java.io.File f2);

		public static Cipher getInstance(Algorithm alg, Mode mode, DataPadding padding)
		{
			switch (AlgorithmSwitchMap.OrdinalMap[alg.ordinal()])
			{
			case 1:
			{
				// SM2 accepts only Padding.NoPadding together with Mode.NONE.
				Checker.check(padding == Padding.NoPadding, "SM2 cipher only support the NoPadding.");
				Checker.check(mode == Mode.NONE, "SM2 cipher only support the NONE mode.");
				return new SM2Cipher();
			}
			case 2:
			{
				Checker.check(mode == Mode.NONE, "RSA cipher only support the NONE mode.");
				// RSA accepts any padding object, but the cast means only an RSAPadding gets
				// through.
				return new RSACipher((RSAPadding)padding);
			}
			case 3:
			{
				// This case always throws; no ECC cipher is ever returned.
				string message3 = "There is no support for Algorithm ECC cipher.";
				throw new AlgorithmCallingException(message3);
			}
			case 4:
			{
				Checker.check(mode != Mode.NONE, "AES cipher does not support Mode.NONE.");
				Checker.check(padding != null, "the padding can not be null.");
				return new AESCipher(mode, (Padding)padding);
			}
			case 5:
			{
				Checker.check(mode != Mode.NONE, "3DES cipher does not support Mode.NONE.");
				// 3DES excludes both NONE and GCM, while AES and SM4 accept GCM.
				Checker.check(mode != Mode.GCM, "3DES cipher does not support GCM mode.");
				Checker.check(padding != null, "the padding can not be null.");
				return new DESedeCipher(mode, (Padding)padding);
			}
			case 6:
			{
				Checker.check(mode != Mode.NONE, "SM4 cipher does not support Mode.NONE.");
				Checker.check(padding != null, "the padding can not be null.");
				return new SM4Cipher(mode, (Padding)padding);
			}
			default:
			{
				// The algorithm's string form is appended to the message.
				string message = "Cipher does not support this algorithm:" + alg;
				throw new AlgorithmCallingException(message);
			}
			}
		}
	}
}
