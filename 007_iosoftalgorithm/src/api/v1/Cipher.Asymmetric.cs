/*
 * Provides the SM2 and RSA implementations of the Cipher contract, which work only on whole byte
 * arrays, plus a lookup table that turns Algorithm constants into small case numbers. SM2Cipher
 * splits a raw public key into hex coordinates and delegates to SM2Algorithm. RSACipher picks a
 * padding wrapper around RSAEngine once, in its constructor, and keeps it in a field. Each of its
 * methods calls init with the key and direction before processBlock, so the most recent init
 * decides whether the engine encrypts or decrypts. IV, AAD, stream and file operations all throw
 * AlgorithmCallingException for both ciphers.
 */
using io.soft.algorithm.crypto;
using io.soft.algorithm.crypto.asymmetric;
using io.soft.algorithm.crypto.digests;
using io.soft.algorithm.crypto.engines;
using io.soft.algorithm.crypto.paddings;
using io.soft.algorithm.crypto.@params;
using io.soft.algorithm.exception;
using io.soft.algorithm.util;
using java.io;
using java.lang;
using java.math;
using java.security;
using java.security.interfaces;
using java.security.spec;
using java.util;

namespace io.soft.algorithm.api.v1
{
	internal sealed class AlgorithmSwitchMap : Object
	{
		/// <summary>
		/// Indexed by Algorithm ordinal; slots for constants not set in the static constructor stay
		/// 0, which matches no case number.
		/// </summary>
		internal static int[] OrdinalMap;

		/// <summary>
		/// Empty on purpose: calling it forces the static constructor to run, so the table is
		/// filled before it is first read.
		/// </summary>
		public static void Initialize()
		{
		}

		static AlgorithmSwitchMap()
		{
			OrdinalMap = new int[Algorithm.values().Length];
			// Each assignment has its own catch, so a constant missing at runtime leaves only its
			// slot at 0 and the rest of the table is still filled.
			try
			{
				OrdinalMap[Algorithm.SM2.ordinal()] = 1;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				OrdinalMap[Algorithm.RSA.ordinal()] = 2;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				OrdinalMap[Algorithm.ECC.ordinal()] = 3;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				OrdinalMap[Algorithm.AES.ordinal()] = 4;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				OrdinalMap[Algorithm.DESede.ordinal()] = 5;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				OrdinalMap[Algorithm.SM4.ordinal()] = 6;
			}
			catch (NoSuchFieldError)
			{
			}
		}
	}

	internal sealed class SM2Cipher : Cipher
	{
		internal SM2Cipher()
		{
		}

		public override Cipher setIv(byte[] iv)
		{
			throw new AlgorithmCallingException("Can not support set iv with SM2.");
		}

		public override Cipher setAad(byte[] aad)
		{
			throw new AlgorithmCallingException("Can not support set aad with SM2.");
		}

		/// <summary>
		/// Expects the raw public point as 64 bytes: the X coordinate followed by the Y coordinate,
		/// with no prefix byte.
		/// </summary>
		public override byte[] encrypt(byte[] key, byte[] data)
		{
			Checker.check(key != null, "Illegal Argument: SM2 public key can not be null.");
			Checker.check(key.Length == 64, "Illegal Argument: the size of SM2 public key must be 64 bytes.");
			Checker.check(data != null, "Illegal Argument: the data length used for SM2 encryption can not be null.");
			Checker.check(data.Length != 0, "Illegal Argument: the data length used for encryption must be greater than zero byte.");
			// Hex doubles the length, so 64 bytes become 128 characters: characters 0 to 63 are X
			// (bytes 0 to 31) and characters 64 to 127 are Y (bytes 32 to 63).
			string keyHex = Hex.encode(key);
			string pointX = keyHex.Substring(0, 64);
			string pointY = keyHex.Substring(64, 64);
			byte[] result;
			try
			{
				result = SM2Algorithm.encrypt(pointX, pointY, data);
			}
			catch (AlgorithmCallingException)
			{
				// Only AlgorithmCallingException is caught, and it is replaced by a generic
				// message without its cause; other exception types pass through unchanged.
				throw new AlgorithmCallingException("Failed to encrypt data using SM2 public key.");
			}
			return result;
		}

		public override byte[] decrypt(byte[] key, byte[] data)
		{
			Checker.check(key != null, "Illegal Argument: sm2 private key cannot be NULL.");
			Checker.check(key.Length == 32, "Illegal Argument: SM2 private key error, must be 32 bytes.");
			Checker.check(data != null, "Illegal Argument: the data for sm2 decrypt  cannot be NULL.");
			// Inputs shorter than 96 bytes are rejected here, before SM2Algorithm sees them.
			Checker.check(data.Length >= 96, "Illegal Argument: the length of sm2 decrypt data must be more than 95 byte.");
			byte[] result;
			try
			{
				result = SM2Algorithm.decrypt(Hex.encode(key), data);
			}
			catch (global::System.Exception ex)
			{
				throw new AlgorithmCallingException("Failed to decrypt data using SM2 private key.", ex);
			}
			return result;
		}

		/// <summary>
		/// SM2 supports only whole in-memory arrays, so every stream and file overload throws at
		/// once.
		/// </summary>
		public override void encrypt(byte[] key, InputStream inputStream, OutputStream outputStream)
		{
			throw new AlgorithmCallingException("SM2 cipher does not support streaming data.");
		}

		public override void decrypt(byte[] key, InputStream inputStream, OutputStream outputStream)
		{
			throw new AlgorithmCallingException("SM2 cipher does not support streaming data.");
		}

		public override void encrypt(byte[] key, File file, File file1)
		{
			throw new AlgorithmCallingException("SM2 cipher does not support file data.");
		}

		public override void decrypt(byte[] key, File file, File file1)
		{
			throw new AlgorithmCallingException("SM2 cipher does not support file data.");
		}
	}

	internal sealed class RSACipher : Cipher
	{
		/// <summary>
		/// Built once per instance and reused by every method, which calls init on it each time.
		/// </summary>
		private readonly AsymmetricBlockCipher eng;

		public RSACipher(RSAPadding padding)
		{
			// Looks up the case number for the padding ordinal in RsaPaddingMap: 1 uses raw
			// RSAEngine, 2 wraps it in PKCS1Encoding, and 3 wraps it in OAEPEncoding. Any other
			// value falls to the default branch and throws, naming the padding.
			switch (RsaPaddingMap.PaddingOrdinals[padding.ordinal()])
			{
			case 1:
				eng = new RSAEngine();
				break;
			case 2:
				eng = new PKCS1Encoding(new RSAEngine());
				break;
			case 3:
				RSAEngine engine = new RSAEngine();
				// OAEP is built with SHA-256 and SHA-1 digests and a ten-byte array as its
				// encoding parameter, so the decrypting side must use the same choices.
				this.eng = new OAEPEncoding(engine, new SHA256Digest(), new SHA1Digest(), new byte[10]);
				break;
			default:
				string message = new StringBuilder().append("RSA cipher does not support this padding:").append((object)padding).toString();
				throw new AlgorithmCallingException(message);
			}
		}

		public override Cipher setIv(byte[] iv)
		{
			throw new AlgorithmCallingException("Can not support set iv with RSA.");
		}

		public override Cipher setAad(byte[] aad)
		{
			throw new AlgorithmCallingException("Can not support set aad with RSA.");
		}

		public override byte[] encrypt(byte[] key, byte[] data)
		{
			Checker.check(key != null, "Illegal Argument:  RSA public key cannot be NULL.");
			Checker.check(data != null, "Illegal Argument: the data for RSA encrypt  cannot be NULL.");
			Checker.check(data.Length != 0, "Illegal Argument: the data for RSA encrypt must be more than 0 byte.");
			// AlgorithmHelper.parsePublicKey returns a list whose entries 0 and 1 are read as the
			// modulus and public exponent bytes.
			List keyParts = AlgorithmHelper.parsePublicKey(key);
			byte[] modulusBytes = (byte[])keyParts.get(0);
			byte[] exponentBytes = (byte[])keyParts.get(1);
			// The sign argument 1 makes the bytes a positive magnitude, so a leading byte of 0x80
			// or higher is not read as negative.
			BigInteger modulus = new BigInteger(1, modulusBytes);
			BigInteger exponent = new BigInteger(1, exponentBytes);
			RSAKeyParameters publicKey = new RSAKeyParameters(false, modulus, exponent);
			AsymmetricBlockCipher asymmetricBlockCipher = eng;
			// Wrapping the key in ParametersWithRandom gives the padding scheme a SecureRandom
			// source for its random bytes.
			asymmetricBlockCipher.init(true, new ParametersWithRandom(publicKey, new SecureRandom()));
			byte[] result;
			try
			{
				result = eng.processBlock(data, 0, data.Length);
			}
			catch (AlgorithmCallingException ex)
			{
				throw new AlgorithmCallingException(ex);
			}
			return result;
		}

		/// <summary>
		/// Runs the engine in encrypt mode with a non-CRT private key built from the modulus and
		/// private exponent.
		/// </summary>
		public byte[] encryptWithVK(byte[] data, byte[] signature, BigInteger modulus, BigInteger privateExponent)
		{
			Checker.check(data != null, "Illegal Argument 'key':  data cannot be NULL.");
			Checker.check(signature != null, "Illegal Argument 'data': the data cannot be NULL.");
			Checker.check(signature.Length != 0, "Illegal Argument 'data': the data must be more than 0 byte.");
			// The limit is the modulus length in bytes minus 11; for a 2048-bit modulus, (2048 +
			// 7) / 8 - 1 - 10 = 245 bytes.
			Checker.check(signature.Length <= (modulus.bitLength() + 7) / 8 - 1 - 10, "Illegal Argument 'data':Long data must be signed using the digest interface.");
			RSAKeyParameters privateKey = new RSAKeyParameters(true, modulus, privateExponent);
			eng.init(true, privateKey);
			byte[] result;
			try
			{
				result = eng.processBlock(signature, 0, signature.Length);
			}
			catch (AlgorithmCallingException ex)
			{
				throw new AlgorithmCallingException(ex);
			}
			return result;
		}

		/// <summary>
		/// Reverses encryptWithVK: it inits in decrypt mode with the given public key and returns
		/// the recovered block.
		/// </summary>
		public byte[] decryptWithPK(byte[] sign, byte[] signature, RSAKeyParameters publicKey)
		{
			Checker.check(sign != null, "Illegal Argument 'sign':  RSA private key cannot be NULL.");
			Checker.check(signature != null, "Illegal Argument 'sign': the signatures cannot be NULL.");
			Checker.check(signature.Length != 0, "Illegal Argument 'data': the signatures must be more than 0 byte.");
			// The signature may be no longer than the modulus in bytes; for a 2048-bit modulus,
			// (2048 + 7) / 8 = 256.
			Checker.check(signature.Length <= (publicKey.getModulus().bitLength() + 7) / 8, "Illegal Argument 'sign':Long signatures must be verified using the digest interface.");
			eng.init(false, publicKey);
			byte[] result;
			try
			{
				result = eng.processBlock(signature, 0, signature.Length);
			}
			catch (AlgorithmCallingException ex)
			{
				throw new AlgorithmCallingException("RSA decrypt failed.Caused by:", ex);
			}
			return result;
		}

		/// <summary>
		/// Takes a PKCS#8-encoded RSA private key and rebuilds it as CRT parameters for the engine.
		/// </summary>
		public override byte[] decrypt(byte[] key, byte[] data)
		{
			Checker.check(key != null, "Illegal Argument 'key':  RSA private key cannot be NULL.");
			Checker.check(data != null, "Illegal Argument 'data': the data for RSA decrypt  cannot be NULL.");
			Checker.check(data.Length != 0, "Illegal Argument 'data': the data for RSA decrypt must be more than 0 byte.");
			PKCS8EncodedKeySpec keySpec = new PKCS8EncodedKeySpec(key);
			KeyFactory keyFactory;
			RSAPrivateKey rSAPrivateKey;
			try
			{
				keyFactory = KeyFactory.getInstance("RSA");
				rSAPrivateKey = (RSAPrivateKey)keyFactory.generatePrivate(keySpec);
			}
			catch (global::System.Exception)
			{
				throw new AlgorithmCallingException("Invalid RSA private key");
			}
			// This cast is outside the try, so a private key without CRT components causes an
			// InvalidCastException rather than an AlgorithmCallingException.
			RSAPrivateCrtKey rSAPrivateCrtKey = (RSAPrivateCrtKey)rSAPrivateKey;
			BigInteger primeP = rSAPrivateCrtKey.getPrimeP();
			BigInteger primeQ = rSAPrivateCrtKey.getPrimeQ();
			BigInteger primeExponentP = rSAPrivateCrtKey.getPrimeExponentP();
			BigInteger primeExponentQ = rSAPrivateCrtKey.getPrimeExponentQ();
			BigInteger crtCoefficient = rSAPrivateCrtKey.getCrtCoefficient();
			BigInteger privateExponent = rSAPrivateKey.getPrivateExponent();
			BigInteger publicExponent = rSAPrivateCrtKey.getPublicExponent();
			BigInteger modulus = rSAPrivateCrtKey.getModulus();
			// Passing the primes, prime exponents and coefficient lets the engine use the CRT form
			// of the private key.
			RSAPrivateCrtKeyParameters privateKeyParameters = new RSAPrivateCrtKeyParameters(modulus, publicExponent, privateExponent, primeP, primeQ, primeExponentP, primeExponentQ, crtCoefficient);
			eng.init(false, privateKeyParameters);
			byte[] result;
			try
			{
				result = eng.processBlock(data, 0, data.Length);
			}
			catch (AlgorithmCallingException ex)
			{
				throw new AlgorithmCallingException("RSA decrypt failed.Caused by:", ex);
			}
			return result;
		}

		/// <summary>
		/// Like SM2, RSA here handles only single byte-array blocks, so every stream and file
		/// overload throws.
		/// </summary>
		public override void encrypt(byte[] key, InputStream inputStream, OutputStream outputStream)
		{
			throw new AlgorithmCallingException("RSA cipher does not support streaming data.");
		}

		public override void decrypt(byte[] key, InputStream inputStream, OutputStream outputStream)
		{
			throw new AlgorithmCallingException("RSA cipher does not support streaming data.");
		}

		public override void encrypt(byte[] key, File file, File file1)
		{
			throw new AlgorithmCallingException("RSA cipher does not support file data.");
		}

		public override void decrypt(byte[] key, File file, File file1)
		{
			throw new AlgorithmCallingException("RSA cipher does not support streaming data.");
		}
	}
}
