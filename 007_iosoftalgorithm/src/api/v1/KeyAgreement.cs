/*
 * Derives a shared key between two parties in one of two ways. SM2KeyExchange runs the SM2 two-key
 * exchange on the fixed sm2p256v1 curve, using raw 32-byte scalars and raw 64-byte peer points.
 * ecdh runs elliptic-curve Diffie-Hellman on a named curve, with a hash-based derivation chosen by
 * name. Each method validates its inputs, builds domain parameters, wraps the keys as key
 * parameters and initialises an agreement engine before asking it for keySize*8 bits. No state is
 * kept between calls.
 */
using System;
using System.Runtime.CompilerServices;
using IKVM.Attributes;
using IKVM.Runtime;
using io.soft.algorithm.asn1;
using io.soft.algorithm.crypto.@params;
using io.soft.algorithm.exception;
using io.soft.algorithm.jcajce.provider.asymmetric.ec;
using io.soft.algorithm.jce;
using io.soft.algorithm.math.ec;
using io.soft.algorithm.util;


#pragma warning disable 1717
namespace io.soft.algorithm.api.v1
{
	[SourceFile("KeyAgreement.java")]
	public class KeyAgreement : java.lang.Object
	{
		[LineNumberTable(new byte[]
		{
			159, 120, 67, 125, 127, 1, 125, 127,
			1, 125, 127, 1, 126, 127, 2, 127,
			0, 126, 127, 1, 126, 191, 1, 104,
			100, 107, 104, 100, 141, 107, 127, 6, 117, 117,
			127, 18, 107, 127, 19, 107, 103, 108, 107, 105,
			107, 107, 143, 158
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static byte[] SM2KeyExchange(bool organizer, byte[] privateKey, byte[] tempPrivateKey, byte[] otherPublicKey, byte[] otherTempPublicKey, byte[] userId, byte[] otherUserId, int keySize)
		{
			// The checks require both own scalars to be exactly 32 bytes and both peer points
			// exactly 64 bytes (X then Y, 32 bytes each, with no format byte). They also require a
			// positive keySize and non-empty user IDs.
			Checker.check(privateKey != null, "the private key for sm2 key agreement can not be null.");
			Checker.check(privateKey.Length == 32, "the length of private key for sm2 key agreement must be 32 bytes.");
			Checker.check(tempPrivateKey != null, "the temp private key for sm2 key agreement can not be null.");
			Checker.check(tempPrivateKey.Length == 32, "the temp private key for sm2 key agreement must be 32 bytes.");
			Checker.check(otherPublicKey != null, "the other public key for sm2 key agreement can not be null.");
			Checker.check(otherPublicKey.Length == 64, "the other public key for sm2 key agreement must be 64 bytes.");
			Checker.check(otherTempPublicKey != null, "the other temp public key for sm2 key agreement can not be null.");
			Checker.check(otherTempPublicKey.Length == 64, "the other temp public key for sm2 key agreement must be 64 bytes.");
			Checker.check(keySize > 0, "the keySize of sm2 key agreement must be more than 0 byte.");
			Checker.check(userId != null, "the user id for SM2 key agreement cannot be null.");
			Checker.check(userId.Length > 0, "the length of user id for SM2 key agreement cannot be null.");
			Checker.check(otherUserId != null, "the other user id for SM2 key agreement can not be null.");
			Checker.check(otherUserId.Length > 0, "the length of other user id for SM2 key agreement cannot be null.");
			// The curve is always sm2p256v1, so all four keys must belong to it. Every key object
			// below shares these domain parameters.
			ECNamedCurveParameterSpec parameterSpec = ECNamedCurveTable.getParameterSpec("sm2p256v1");
			ECDomainParameters domainParameters = new ECDomainParameters(parameterSpec.getCurve(), parameterSpec.getG(), parameterSpec.getN(), parameterSpec.getH(), parameterSpec.getSeed());
			// BigInteger(1, bytes) reads the bytes as an unsigned big-endian magnitude. A scalar
			// whose first byte is 0x80 or above therefore stays positive instead of turning into a
			// negative two's-complement value.
			ECPrivateKeyParameters parameters = new ECPrivateKeyParameters(new java.math.BigInteger(1, privateKey), domainParameters);
			ECPrivateKeyParameters parameters2 = new ECPrivateKeyParameters(new java.math.BigInteger(1, tempPrivateKey), domainParameters);
			// Prefixing the hex form with 04 turns the raw 64-byte X||Y into the 65-byte
			// uncompressed SEC1 encoding that decodePoint expects. The hex round trip only
			// prepends that byte.
			ECPoint q = parameterSpec.getCurve().decodePoint(Hex.decode("04" + Hex.encode(otherPublicKey)));
			ECPublicKeyParameters parameters3 = new ECPublicKeyParameters(q, domainParameters);
			ECPoint q2 = parameterSpec.getCurve().decodePoint(Hex.decode("04" + Hex.encode(otherTempPublicKey)));
			ECPublicKeyParameters parameters4 = new ECPublicKeyParameters(q2, domainParameters);
			io.soft.algorithm.crypto.@params.SM2KeyExchange sM2KeyExchange = new io.soft.algorithm.crypto.@params.SM2KeyExchange();
			// Own long-term and temporary keys go in with the organizer role and userId, and the
			// peer's keys go in with otherUserId below. In SM2 key exchange the two parties take
			// opposite roles, so both sides must set organizer to opposite values and swap the IDs
			// to reach the same key.
			SM2KeyExchangePrivateParameters parameters5 = new SM2KeyExchangePrivateParameters(organizer, parameters, parameters2);
			ParametersWithID parameters6 = new ParametersWithID(parameters5, userId);
			sM2KeyExchange.init(parameters6);
			SM2KeyExchangePublicParameters publicParameters = new SM2KeyExchangePublicParameters(parameters3, parameters4);
			ParametersWithID otherPartyParam = new ParametersWithID(publicParameters, otherUserId);
			// The engine takes a length in bits, so keySize is scaled by 8; keySize 16 asks for
			// 128 bits. init has to come first, because the private side and own ID are supplied
			// only there.
			byte[] array3 = sM2KeyExchange.calculateKey(keySize * 8, otherPartyParam);
			Checker.check(array3 != null, "sm2 key agreement failed.");
			return array3;
		}

		[LineNumberTable(new byte[]
		{
			159, 164, 126, 125, 126, 125, 126, 126,
			255, 5, 69, 113, 112, 113, 112, 113,
			112, 113, 112, 113, 112, 113, 144, 191,
			7, 112, 103, 127, 5, 109, 117, 103, 127, 5,
			109, 101, 104, 127, 10, 142, 116, 105, 108, 106,
			105, 104, 110, 126
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		[Throws(new string[] { "io.soft.algorithm.exception.AlgorithmCallingException" })]
		public static byte[] ecdh(string curve, int keySize, byte[] privateKey, byte[] otherPublicKey, string deriveFunction)
		{
			Checker.check(keySize > 0, "the keysize for ECC key agreement mosu be more than 0 byte.");
			Checker.check(privateKey != null, "the private key for ECC key agreement cannot be null.");
			Checker.check(privateKey.Length != 0, "the private key for ECC key agreement must be more than 0 byte.");
			Checker.check(otherPublicKey != null, "the other public key for ECC key agreement cannot be null.");
			Checker.check(otherPublicKey.Length != 0, "the other public key for ECC key agreement must be more than 0 byte.");
			Checker.check(deriveFunction != null, "the deriveFunction  key for ECC key agreement can not be null.");
			Checker.check(java.lang.String.instancehelper_length(deriveFunction) > 0, "the deriveFunction  key for ECC key agreement must be more than 0 byte.");
			KeyAgreementSpi rawKeyAgreement;
			// deriveFunction is matched case-insensitively, so sha256 and SHA256 both pick the
			// SHA-256 derivation engine.
			if (java.lang.String.instancehelper_equalsIgnoreCase(deriveFunction, "SHA512"))
			{
				rawKeyAgreement = new KeyAgreementSpi.DHwithSHA512KDFAndSharedInfo();
			}
			else if (java.lang.String.instancehelper_equalsIgnoreCase(deriveFunction, "SHA1"))
			{
				rawKeyAgreement = new KeyAgreementSpi.DHwithSHA1KDFAndSharedInfo();
			}
			else if (java.lang.String.instancehelper_equalsIgnoreCase(deriveFunction, "SHA224"))
			{
				rawKeyAgreement = new KeyAgreementSpi.DHwithSHA224KDFAndSharedInfo();
			}
			else if (java.lang.String.instancehelper_equalsIgnoreCase(deriveFunction, "SHA256"))
			{
				rawKeyAgreement = new KeyAgreementSpi.DHwithSHA256KDFAndSharedInfo();
			}
			else if (java.lang.String.instancehelper_equalsIgnoreCase(deriveFunction, "SHA384"))
			{
				rawKeyAgreement = new KeyAgreementSpi.DHwithSHA384KDFAndSharedInfo();
			}
			else
			{
				// ECDH selects the plain DH engine. Any other name is rejected here, before curve
				// lookup or key parsing.
				if (!java.lang.String.instancehelper_equalsIgnoreCase(deriveFunction, "ECDH"))
				{
					string message = "ECC key agreement does not support this deriveFunction:" + deriveFunction;
					throw new AlgorithmCallingException(message);
				}
				rawKeyAgreement = new KeyAgreementSpi.DH();
			}
			ECPoint q;
			ECDomainParameters eCDomainParameters;
			// Curves are routed by prefix. Names starting with sec (secp256r1, sect163k1) use the
			// SEC table, names starting with P- (P-256) use the NIST table, and the rest
			// (sm2p256v1, prime256v1) use the general table. Unlike the SM2 route, otherPublicKey
			// must already be a full point encoding that includes its format byte.
			if (java.lang.String.instancehelper_startsWith(curve, "sec"))
			{
				X9ECParameters x9ECParameters = SECNamedCurves.getByName(curve);
				eCDomainParameters = new ECDomainParameters(x9ECParameters.getCurve(), x9ECParameters.getG(), x9ECParameters.getN(), x9ECParameters.getH(), x9ECParameters.getSeed());
				q = x9ECParameters.getCurve().decodePoint(otherPublicKey);
			}
			else if (java.lang.String.instancehelper_startsWith(curve, "P-"))
			{
				X9ECParameters x9ECParameters2 = NISTNamedCurves.getByName(curve);
				eCDomainParameters = new ECDomainParameters(x9ECParameters2.getCurve(), x9ECParameters2.getG(), x9ECParameters2.getN(), x9ECParameters2.getH(), x9ECParameters2.getSeed());
				q = x9ECParameters2.getCurve().decodePoint(otherPublicKey);
			}
			else
			{
				ECNamedCurveParameterSpec parameterSpec = ECNamedCurveTable.getParameterSpec(curve);
				eCDomainParameters = new ECDomainParameters(parameterSpec.getCurve(), parameterSpec.getG(), parameterSpec.getN(), parameterSpec.getH(), parameterSpec.getSeed());
				q = parameterSpec.getCurve().decodePoint(otherPublicKey);
			}
			ECPrivateKeyParameters cipherParameters = new ECPrivateKeyParameters(new java.math.BigInteger(1, privateKey), eCDomainParameters);
			ECPublicKeyParameters cipherParameters2 = new ECPublicKeyParameters(q, eCDomainParameters);
			java.security.SecureRandom secureRandom = new java.security.SecureRandom();
			// The engine needs this order: init with the own private key, one phase with the
			// peer's public key, then generateSecret for the raw shared value.
			rawKeyAgreement.engineInit(cipherParameters, secureRandom);
			rawKeyAgreement.engineDoPhase((io.soft.algorithm.crypto.CipherParameters)cipherParameters2);
			byte[] ecGeneratorSecret = ((io.soft.algorithm.jcajce.provider.asymmetric.util.BaseAgreementSpi)rawKeyAgreement).engineGenerateSecret();
			// The raw secret goes through the selected derivation to produce keySize*8 bits, with
			// null as the shared info; keySize 32 requests 256 bits.
			byte[] array = rawKeyAgreement.getSharedSecretBytes(ecGeneratorSecret, null, keySize * 8);
			Checker.check(array != null, "ECC key agreement failed.");
			return array;
		}

		
		/// <summary>
		/// Holds no state; both operations are static.
		/// </summary>
		[LineNumberTable(19)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public KeyAgreement()
		{
		}
	}
}
