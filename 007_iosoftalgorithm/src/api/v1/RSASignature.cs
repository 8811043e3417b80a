/*
 * Produces and checks RSA signatures over byte arrays, streams and files, with the hash chosen
 * once from the Algorithm passed to the constructor. The byte-array sign and verify overloads do
 * the RSA work: they rebuild key parameters from encoded keys and run RSADigestSigner, or, for
 * Algorithm.NONE, use RSACipher with PKCS#1 padding on the raw data. The stream overloads hash the
 * input first and pass that hash to the byte-array overloads. The file overloads check the path,
 * open it and pass it on as a stream.
 */
using java.io;
using java.lang;
using java.security;
using java.security.spec;
using java.math;
using java.security.interfaces;
using io.soft.algorithm.exception;
using io.soft.algorithm.crypto.digests;
using io.soft.algorithm.crypto.@params;
using io.soft.algorithm.crypto.signers;
using io.soft.algorithm.crypto;
using io.soft.algorithm.util;

namespace io.soft.algorithm.api.v1
{
	internal sealed class RSASignature : Signature
	{
		/// <summary>
		/// Set once in the constructor; it picks the digest and, when NONE, sends sign and verify
		/// down the RSACipher path.
		/// </summary>
		private Algorithm alg;

		/// <summary>
		/// Chosen once and reused by every sign and verify call, each of which wraps it in a new
		/// RSADigestSigner.
		/// </summary>
		private io.soft.algorithm.crypto.Digest digest;

		public RSASignature(Algorithm a)
		{
			if (a == null)
			{
				string text = "the algorithm for RSA signature can not be null.";
				throw new AlgorithmCallingException(text);
			}
			alg = a;
			// The algorithm's ordinal is mapped through AlgorithmCodes.abr to a case number, and
			// that number picks the digest.
			switch (AlgorithmCodes.abr[a.ordinal()])
			{
				case 1:
					digest = new NullDigest();
					break;
				case 2:
					digest = new SHA1Digest();
					break;
				case 3:
					digest = new SHA224Digest();
					break;
				case 4:
					digest = new SHA256Digest();
					break;
				case 5:
					digest = new SHA384Digest();
					break;
				case 6:
					digest = new SHA512Digest();
					break;
				case 7:
					digest = new MD5Digest();
					break;
				// Any algorithm the table does not map to cases 1 to 7 fails here, so an instance
				// never exists without a digest.
				default:
					string text2 = new StringBuilder().append("RSA signature does not support this algorithm hash:").append((object)a).ToString();
					throw new AlgorithmCallingException(text2);
			}
		}

		public override byte[] sign(byte[] privateKey, byte[] data)
		{
			// The checks run in order, so null data is reported before the key is looked at.
			Checker.check(data != null, "the data can not be null.", new object[0]);
			Checker.check(data.Length != 0, "the length of data must be more than 0 byte.", new object[0]);
			Checker.check(privateKey != null, "private key must not be null.", new object[0]);
			Checker.check(privateKey.Length != 0, "the private key for RSA signature must be more than 0 byte.", new object[0]);
			PKCS8EncodedKeySpec pkcs8EncodedKeySpec = new PKCS8EncodedKeySpec(privateKey);
			RSAPrivateKey rsaPrivateKey;
			try
			{
				// The key must be PKCS#8-encoded; any parse failure is wrapped in
				// AlgorithmCallingException.
				KeyFactory instance = KeyFactory.getInstance("RSA");
				rsaPrivateKey = (RSAPrivateKey)instance.generatePrivate(pkcs8EncodedKeySpec);
			}
			catch (Exception ex)
			{
				string text = "Invalid RSA private key";
				throw new AlgorithmCallingException(text, ex);
			}
			// The key must be in CRT form; this cast is outside the try, so its failure is not
			// wrapped.
			RSAPrivateCrtKey rsaprivateCrtKey = (RSAPrivateCrtKey)rsaPrivateKey;
			BigInteger primeP = rsaprivateCrtKey.getPrimeP();
			BigInteger primeQ = rsaprivateCrtKey.getPrimeQ();
			BigInteger primeExponentP = rsaprivateCrtKey.getPrimeExponentP();
			BigInteger primeExponentQ = rsaprivateCrtKey.getPrimeExponentQ();
			BigInteger crtCoefficient = rsaprivateCrtKey.getCrtCoefficient();
			BigInteger privateExponent = rsaPrivateKey.getPrivateExponent();
			BigInteger publicExponent = rsaprivateCrtKey.getPublicExponent();
			BigInteger modulus = ((RSAKey)rsaprivateCrtKey).getModulus();
			RSAPrivateCrtKeyParameters rsaprivateCrtKeyParameters = new RSAPrivateCrtKeyParameters(modulus, publicExponent, privateExponent, primeP, primeQ, primeExponentP, primeExponentQ, crtCoefficient);
			if (alg != Algorithm.NONE)
			{
				RSADigestSigner rsadigestSigner = new RSADigestSigner(digest);
				rsadigestSigner.init(true, rsaprivateCrtKeyParameters);
				rsadigestSigner.update(data, 0, data.Length);
				byte[] array = rsadigestSigner.generateSignature();
				// The signature must be exactly as long as the modulus in bytes; a 2048-bit key
				// gives 2048 / 8 = 256 bytes.
				Checker.check(array.Length == modulus.bitLength() / 8, "RSA sign failed.The length of sign is not consistent with key length.", new object[0]);
				return array;
			}
			// With NONE the data is not hashed but padded and encrypted with the private exponent.
			return new RSACipher(RSAPadding.PKCS1Padding).encryptWithVK(privateKey, data, modulus, privateExponent);
		}

		public override bool verify(byte[] publicKey, byte[] data, byte[] sign)
		{
			Checker.check(sign != null, "the sign can not be null.", new object[0]);
			Checker.check(sign.Length != 0, "the length of sign must be more than 0 byte.", new object[0]);
			Checker.check(data != null, "the data can not be null.", new object[0]);
			Checker.check(data.Length != 0, "the length of data must be more than 0 byte.", new object[0]);
			Checker.check(publicKey != null, "public key must not be null.", new object[0]);
			Checker.check(publicKey.Length != 0, "the public key for RSA signature must be more than 0 byte.", new object[0]);
			// The first entry is used as the modulus and the second as the public exponent, both
			// read as unsigned big-endian numbers.
			java.util.List list = AlgorithmHelper.parsePublicKey(publicKey);
			byte[] array = (byte[])list.get(0);
			byte[] array2 = (byte[])list.get(1);
			BigInteger bigInteger = new BigInteger(1, array);
			BigInteger bigInteger2 = new BigInteger(1, array2);
			RSAKeyParameters rsakeyParameters = new RSAKeyParameters(false, bigInteger, bigInteger2);
			if (alg != Algorithm.NONE)
			{
				RSADigestSigner rsadigestSigner = new RSADigestSigner(digest);
				rsadigestSigner.init(false, rsakeyParameters);
				rsadigestSigner.update(data, 0, data.Length);
				return rsadigestSigner.verifySignature(sign);
			}
			// With NONE the padded payload is recovered from the signature and must equal the data
			// byte for byte.
			byte[] array3 = new RSACipher(RSAPadding.PKCS1Padding).decryptWithPK(publicKey, sign, rsakeyParameters);
			return Org.BouncyCastle.Utilities.Arrays.AreEqual(array3, data);
		}

		public override byte[] sign(byte[] privateKey, InputStream data)
		{
			// NONE has no digest to reduce a stream to a fixed size, so streams are refused for
			// it.
			Checker.check(alg != Algorithm.NONE, "RSA signature does not support digest streaming data when the algorithm is NONE.", new object[0]);
			MessageDigest messageDigest = MessageDigest.getInstance(alg);
			// The stream's digest becomes the data for the byte-array overload, which hashes it
			// again, so a stream signature checks out only through a stream or file verify or by
			// passing that digest as the data.
			byte[] data2 = messageDigest.digest(data);
			return sign(privateKey, data2);
		}

		public override bool verify(byte[] publicKey, InputStream data, byte[] sign)
		{
			Checker.check(alg != Algorithm.NONE, "RSA signature does not support digest streaming data when the algorithm is NONE.", new object[0]);
			MessageDigest messageDigest = MessageDigest.getInstance(alg);
			byte[] data2 = messageDigest.digest(data);
			return verify(publicKey, data2, sign);
		}

		public override byte[] sign(byte[] privateKey, File file)
		{
			Checker.check(alg != Algorithm.NONE, "RSA signature does not support digest streaming data when the algorithm is NONE.", new object[0]);
			Checker.check(file.exists(), "Path: %s is not exists.", new object[]
			{
				file
			});
			Checker.check(file.isFile(), "Not Found file.Excepted file,actual directory. Path: %s", new object[]
			{
				file
			});
			Checker.check(file.canRead(), "Path: %s can not be read.", new object[]
			{
				file
			});
			FileInputStream fileInputStream = null;
			try
			{
				fileInputStream = new FileInputStream(file);
				return sign(privateKey, (InputStream)fileInputStream);
			}
			catch (FileNotFoundException e)
			{
				// If the file still exists and is a regular file, opening must have failed for
				// lack of access, so this check throws "Unauthorized access."; otherwise it passes
				// and "Not Found file." is thrown.
				Checker.check(!file.exists() || !file.isFile(), "Unauthorized access.", new object[0]);
				string text = "Not Found file.";
				throw new AlgorithmCallingException(text, e);
			}
			finally
			{
				// The stream is closed on every path, and errors from closing are ignored so they
				// cannot hide the result or the first exception.
				if (fileInputStream != null)
				{
					try
					{
						fileInputStream.close();
					}
					catch (Exception)
					{
					}
				}
			}
		}

		public override bool verify(byte[] publicKey, File file, byte[] sign)
		{
			Checker.check(alg != Algorithm.NONE, "RSA signature does not support digest streaming data when the algorithm is NONE.", new object[0]);
			Checker.check(file.exists(), "Path: %s is not exists.", new object[]
			{
				file
			});
			Checker.check(file.isFile(), "Not Found file.Excepted file,actual directory. Path: %s", new object[]
			{
				file
			});
			Checker.check(file.canRead(), "Path: %s can not be read.", new object[]
			{
				file
			});
			FileInputStream fileInputStream = null;
			try
			{
				fileInputStream = new FileInputStream(file);
				return verify(publicKey, (InputStream)fileInputStream, sign);
			}
			catch (FileNotFoundException e)
			{
				// Same access rule as in the file sign overload, with the two conditions in the
				// other order.
				Checker.check(!file.isFile() || !file.exists(), "Unauthorized access.", new object[0]);
				string text = "Not Found file.";
				throw new AlgorithmCallingException(text, e);
			}
			finally
			{
				if (fileInputStream != null)
				{
					try
					{
						fileInputStream.close();
					}
					catch (Exception)
					{
					}
				}
			}
		}
	}
}
