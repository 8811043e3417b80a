/*
 * Creates key pairs for RSA, SM2 or a named elliptic curve through a two-step factory. A static
 * get method validates the request, builds one of three nested generators holding the settings,
 * stores it in a static field and returns it. Each call to generator() on that object then makes a
 * fresh pair with a new SecureRandom. The ECC generator resolves its curve through
 * CurveParameters, which forwards to getECDomainParameters. Each algorithm encodes its key bytes
 * in its own way.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using IKVM.Attributes;
using IKVM.Runtime;
using io.soft.algorithm.asn1;
using io.soft.algorithm.crypto.asymmetric;
using io.soft.algorithm.crypto.generator;
using io.soft.algorithm.crypto.@params;
using io.soft.algorithm.jcajce.provider.asymmetric.rsa;
using io.soft.algorithm.jce;
using io.soft.algorithm.util;


#pragma warning disable 1717
namespace io.soft.algorithm.api.v1
{
	/// <summary>
	/// KeyPairGenerator class generate key pairs for ECC or RSA for user.
	/// </summary>
	[SourceFile("KeyPairGenerator.java")]
	public abstract class KeyPairGenerator : java.lang.Object
	{
		/// <summary>
		/// Each call yields a new random pair; a generator keeps only its settings, never earlier
		/// keys.
		/// </summary>
		public abstract KeyPair generator();

		/// <summary>
		/// The operation to generate the key pair for RSA.
		///
		/// </summary>
		/// <param name="bits">The bits of the key</param>
		/// <param name="publicExponent">The exponent of the key</param>
		[LineNumberTable(new byte[]
		{
			159, 178, 127, 20, 158, 109
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static KeyPairGenerator getRSA(int bits, int publicExponent)
		{
			// bits must be a whole number of bytes below 8192: 2048 passes, 2047 fails with
			// remainder 7, and 8192 fails the upper bound. The exponent must exceed 1, as 65537
			// does.
			int remainder = bits % 8;

			Checker.check(remainder == 0 && bits < 8192,
				"Failed to generate rsa key pair.The bits of the RSA key must be a multiple of 8 and smaller than 8192 bits.");
			Checker.check(publicExponent > 1, "Failed to generate rsa key pair.The exponent of RSA key must be more than 1.");

			// The settings are only stored here; no primes are searched until generator() runs.
			KeyPairGenerator generator = new KeyPairGenerator.RSAGenerator(bits, publicExponent);
			keyPairGenerator = generator;
			return generator;
		}

		/// <summary>
		/// The operation to generate the key pair for SM2.
		/// </summary>
		[LineNumberTable(new byte[]
		{
			159, 173, 106
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static KeyPairGenerator getSM2()
		{
			// SM2 takes no settings; the curve is chosen inside SM2KeyGenerator.
			KeyPairGenerator generator = new KeyPairGenerator.SM2Generator();
			keyPairGenerator = generator;
			return generator;
		}

		/// <summary>
		/// The operation to generate the key pair for ECC.
		///
		/// </summary>
		/// <param name="curve">The curve name, which can be found in Algorithm.ECC_CURVE</param>
		[LineNumberTable(new byte[]
		{
			159, 186, 157, 255, 161, 170,
			72, 103, 159, 23, 108
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static KeyPairGenerator getECC(string curve)
		{
			Checker.check(curve != null, "Failed to generate ECC key pair,Caused by:The curve name is null!");
			// Only names in this list are accepted. The match is exact and case-sensitive, so
			// p-256 or SECP256R1 fail even where a curve table might know the curve.
			string[] supportedCurveNames = new string[] { 
			"c2pnb163v1", "c2pnb163v2", "c2pnb163v3", "c2pnb176w1", "c2tnb191v1", "c2tnb191v2", "c2tnb191v3", "c2onb191v4", "c2onb191v5", "c2pnb208w1", "c2tnb239v1", "c2tnb239v2", "c2tnb239v3", "c2onb239v4", "c2onb239v5", "c2pnb272w1", "c2pnb304w1", "c2tnb359v1", "c2pnb368w1", "c2tnb431r1",
			"sm2p256v1",
			"prime192v1", "prime192v2", "prime192v3", "prime239v1", "prime239v2", "prime239v3", "prime256v1",
			"sect163k1", "sect163r1", "sect163r2", "sect193r1", "sect193r2", "sect233k1", "sect233r1", "sect239k1", "sect283k1", "sect283r1", "sect409k1", "sect409r1", "sect571k1", "sect571r1",
			"secp160k1", "secp160r1", "secp160r2", "secp192k1", "secp192r1", "secp224k1", "secp224r1", "secp256k1", "secp256r1", "secp384r1", "secp521r1",
			"P-192", "P-224", "P-256", "P-384", "P-521"
			};
			java.util.List supportedCurves = java.util.Arrays.asList((object[])supportedCurveNames);
			Checker.check(supportedCurves.contains(curve), "Failed to generate ECC key pair.Caused by:The curve named " + curve + " is not supported to generate ECC key pair!");

			KeyPairGenerator generator = new KeyPairGenerator.ECCGenerator(curve);
			keyPairGenerator = generator;
			return generator;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[LineNumberTable(25)]
		public KeyPairGenerator()
		{
		}

		/// <summary>
		/// Static accessor through which the nested ECCGenerator reaches the private
		/// getECDomainParameters.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[Modifiers(Modifiers.Static | Modifiers.Synthetic)]
		[LineNumberTable(25)]
		internal static ECDomainParameters CurveParameters(string curveName)
		{
			return getECDomainParameters(curveName);
		}

		[LineNumberTable(new byte[]
		{
			57, 112, 103, 127, 2, 159, 7, 112,
			103, 127, 2, 159, 7, 103, 127, 2
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static ECDomainParameters getECDomainParameters(string curveName)
		{
			// Routing is by prefix: sec names (secp256r1, sect163k1) use the SEC table, P- names
			// (P-256) the NIST table, and the rest (sm2p256v1, prime256v1, c2pnb163v1) the general
			// table. Each branch checks for a null lookup before copying the curve, generator,
			// order, cofactor and seed into domain parameters.
			if (java.lang.String.instancehelper_startsWith(curveName, "sec"))
			{
				X9ECParameters x9ECParameters = SECNamedCurves.getByName(curveName);
				Checker.check(x9ECParameters != null, "Can not support curve %s.", new object[]
				{
					curveName
				});
				return new ECDomainParameters(x9ECParameters.getCurve(), x9ECParameters.getG(), x9ECParameters.getN(), x9ECParameters.getH(), x9ECParameters.getSeed());
			}else if (java.lang.String.instancehelper_startsWith(curveName, "P-")) {
				X9ECParameters x9ECParameters2 = NISTNamedCurves.getByName(curveName);
				Checker.check(x9ECParameters2 != null, "Can not support curve %s.", new object[]
				{
					curveName
				});
				return new ECDomainParameters(x9ECParameters2.getCurve(), x9ECParameters2.getG(), x9ECParameters2.getN(), x9ECParameters2.getH(), x9ECParameters2.getSeed());
			}
			ECNamedCurveParameterSpec parameterSpec = ECNamedCurveTable.getParameterSpec(curveName);
			Checker.check(parameterSpec != null, "Can not support curve %s.", new object[]
			{
				curveName
			});
			return new ECDomainParameters(parameterSpec.getCurve(), parameterSpec.getG(), parameterSpec.getN(), parameterSpec.getH(), parameterSpec.getSeed());
		}

		/// <summary>
		/// Generate a key pair by using SM2 algorithm.
		///
		/// </summary>
		[SourceFile("KeyPairGenerator.java")]
		[InnerClass(null, Modifiers.Static)]
		internal sealed class SM2Generator : KeyPairGenerator
		{
			[LineNumberTable(new byte[]
			{
				14, 102, 103, 108, 108, 104, 104
			})]
			[MethodImpl(MethodImplOptions.NoInlining)]
			public override KeyPair generator()
			{
				// Both keys are returned as whatever getEncoded yields for the SM2 key classes, so
				// those classes set their layout.
				SM2KeyGenerator sm2KeyGenerator = new SM2KeyGenerator();
				java.security.KeyPair keyPair = sm2KeyGenerator.generateKeyPair();
				SM2PrivateKey sm2PrivateKey = (SM2PrivateKey)keyPair.getPrivate();
				SM2PublicKey sm2PublicKey = (SM2PublicKey)keyPair.getPublic();
				byte[] encoded = sm2PublicKey.getEncoded();
				byte[] encoded2 = sm2PrivateKey.getEncoded();
				return new KeyPair(encoded, encoded2);
			}

			[LineNumberTable(61)]
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal SM2Generator()
			{
			}
		}

		[SourceFile("KeyPairGenerator.java")]
		[InnerClass(null, Modifiers.Static)]
		internal sealed class ECCGenerator : KeyPairGenerator
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			[LineNumberTable(new byte[]
			{
				82, 108, 102, 113, 103, 103, 109, 141,
				111, 142
			})]
			public override KeyPair generator()
			{
				// Resolved at generation time from the stored name, which getECC has already
				// matched against its list.
				ECDomainParameters eCDomainParameters = KeyPairGenerator.CurveParameters(curve);
				ECKeyPairGenerator eCKeyPairGenerator = new ECKeyPairGenerator();
				// A new SecureRandom for each call supplies the private scalar.
				eCKeyPairGenerator.init(new ECKeyGenerationParameters(eCDomainParameters, new java.security.SecureRandom()));
				AsymmetricCipherKeyPair asymmetricCipherKeyPair = eCKeyPairGenerator.generateKeyPair();
				ECPublicKeyParameters eCPublicKeyParameters = (ECPublicKeyParameters)asymmetricCipherKeyPair.getPublic();
				ECPrivateKeyParameters eCPrivateKeyParameters = (ECPrivateKeyParameters)asymmetricCipherKeyPair.getPrivate();
				// getEncoded(false) gives the uncompressed point: a 04 byte followed by X and Y,
				// so 65 bytes on a 256-bit curve.
				byte[] encoded = eCPublicKeyParameters.getQ().getEncoded(false);
				// toByteArray gives a minimal two's-complement form, so the private key has no
				// fixed length. On a 256-bit curve it is 33 bytes with a leading zero when the top
				// bit is set, or shorter than 32 when its leading bytes are zero.
				byte[] array = eCPrivateKeyParameters.getD().toByteArray();
				return new KeyPair(encoded, array);
			}

			[LineNumberTable(new byte[]
			{
				75, 104, 103
			})]
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal ECCGenerator(string s)
			{
				curve = s;
			}

			/// <summary>
			/// Curve name as given to getECC.
			/// </summary>
			private string curve;
		}

		[SourceFile("KeyPairGenerator.java")]
		[InnerClass(null, Modifiers.Static)]
		internal sealed class RSAGenerator : KeyPairGenerator
		{
			[LineNumberTable(new byte[]
			{
				34, 118, 107, 121, 103, 103, 109, 109,
				110, 142, 121, 137
			})]
			[MethodImpl(MethodImplOptions.NoInlining)]
			public override KeyPair generator()
			{
				// The int exponent reaches BigInteger through its decimal string; 65537 becomes
				// BigInteger 65537.
				java.math.BigInteger bigInteger = new java.math.BigInteger(java.lang.String.valueOf(publicExponent));
				RSAKeyPairGenerator rSAKeyPairGenerator = new RSAKeyPairGenerator();
				// The final 100 is the primality certainty used while searching for the primes of
				// a modulus of the given bit size.
				rSAKeyPairGenerator.init(new RSAKeyGenerationParameters(bigInteger, new java.security.SecureRandom(), bits, 100));
				AsymmetricCipherKeyPair asymmetricCipherKeyPair = rSAKeyPairGenerator.generateKeyPair();
				RSAKeyParameters rSAKeyParameters = (RSAKeyParameters)asymmetricCipherKeyPair.getPublic();
				RSAPrivateCrtKeyParameters rSAPrivateCrtKeyParameters = (RSAPrivateCrtKeyParameters)asymmetricCipherKeyPair.getPrivate();
				BCRSAPublicKey bCRSAPublicKey = new BCRSAPublicKey(rSAKeyParameters);
				BCRSAPrivateCrtKey bCRSAPrivateCrtKey = new BCRSAPrivateCrtKey(rSAPrivateCrtKeyParameters);
				// The public half is built by AlgorithmHelper from the modulus bytes and the int
				// exponent. The private half uses the CRT key's own getEncoded, so the two halves
				// come from different encoders.
				byte[] array = AlgorithmHelper.serializePublicKey(bCRSAPublicKey.getModulus().toByteArray(), publicExponent);
				byte[] encoded = bCRSAPrivateCrtKey.getEncoded();
				return new KeyPair(array, encoded);
			}

			[LineNumberTable(new byte[]
			{
				27, 104, 103, 103
			})]
			[MethodImpl(MethodImplOptions.NoInlining)]
			internal RSAGenerator(int bits, int publicExponent)
			{
				this.bits = bits;
				this.publicExponent = publicExponent;
			}

			/// <summary>
			/// Modulus size in bits and the public exponent, both already checked by getRSA.
			/// </summary>
			internal int bits;

			internal int publicExponent;
		}

		private static KeyPairGenerator keyPairGenerator;
	}
}
