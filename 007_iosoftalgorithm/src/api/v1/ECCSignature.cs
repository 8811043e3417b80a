/*
 * Signs and verifies data with ECDSA over a named elliptic curve, using a digest chosen from the
 * Algorithm given at construction. The constructor picks that digest through
 * AlgorithmOrdinalMap2's case numbers, and setCurve must then be called with a supported curve
 * name, since sign refuses to run while the curve is unset. The byte-array sign and verify rebuild
 * the curve's domain parameters on each call and feed the data through a DSADigestSigner. The
 * stream overloads first hash the whole stream with MessageDigest and pass that hash to the
 * byte-array methods. The File overloads check the path, open a stream and delegate to the stream
 * overloads.
 */
using IKVM.Attributes;
using io.soft.algorithm.asn1;
using io.soft.algorithm.crypto;
using io.soft.algorithm.crypto.digests;
using io.soft.algorithm.crypto.@params;
using io.soft.algorithm.crypto.signers;
using io.soft.algorithm.exception;
using io.soft.algorithm.jce;
using io.soft.algorithm.util;
using java.io;
using java.math;
using java.security;
using java.util;
using System;
using System.Runtime.CompilerServices;

#pragma warning disable 1591

namespace io.soft.algorithm.api.v1
{
	[Modifiers(Modifiers.Super)]
	internal sealed class ECCSignature : Signature
	{
		/// <summary>
		/// Curve name accepted by setCurve; null until setCurve succeeds.
		/// </summary>
		private string curve;

		/// <summary>
		/// Read by the stream and File overloads to reject NONE and to pick the MessageDigest.
		/// </summary>
		private Algorithm alg;

		/// <summary>
		/// Digest that DSADigestSigner runs over the message; left null when the algorithm's
		/// ordinal has no case in the table.
		/// </summary>
		private io.soft.algorithm.crypto.Digest digest;

		[LineNumberTable(new byte[]
		{
			159, 172, 232, 60, 231, 69, 103, 159,
			25, 107, 133, 112, 133, 107, 133, 112,
			133, 112, 133, 112, 133, 112, 133, 171
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ECCSignature(Algorithm algorithm)
		{
			this.curve = null;
			this.alg = algorithm;
			// Switches on the case number from AlgorithmOrdinalMap2, not on the ordinal itself.
			// For example, SHA256 maps to 5 and gets a SHA256Digest. An Algorithm with no entry
			// maps to 0, no case runs, and digest stays null.
			switch (AlgorithmOrdinalMap2.OrdinalIndexes[algorithm.ordinal()])
			{
			// NONE gets a NullDigest, so the data passes to ECDSA without being hashed first.
			case 1:
				this.digest = new NullDigest();
				break;
			case 2:
				SM3Digest.aaf();
				this.digest = new SM3Digest();
				break;
			case 3:
				this.digest = new SHA1Digest();
				break;
			case 4:
				SHA224Digest.aag();
				this.digest = new SHA224Digest();
				break;
			case 5:
				SHA256Digest.aah();
				this.digest = new SHA256Digest();
				break;
			case 6:
				SHA384Digest.aaj();
				this.digest = new SHA384Digest();
				break;
			case 7:
				SHA512Digest.aak();
				this.digest = new SHA512Digest();
				break;
			case 8:
				this.digest = new MD5Digest();
				break;
			}
		}

		/// <summary>
		/// Resolves a curve name by prefix: names starting with "sec" go to SECNamedCurves and
		/// names starting with "P-" go to NISTNamedCurves. Everything else, such as prime256v1 or
		/// sm2p256v1, goes to ECNamedCurveTable. The curve, generator, order, cofactor and seed are
		/// then copied into ECDomainParameters.
		/// </summary>
		[LineNumberTable(new byte[]
		{
			35, 112, 103, 127, 7, 112, 103, 97,
			63, 3, 163, 103
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static ECDomainParameters getECDomainParameters(string curveName)
		{
			if (curveName.StartsWith("sec", StringComparison.Ordinal))
			{
				X9ECParameters byName = SECNamedCurves.getByName(curveName);
				return new ECDomainParameters(byName.getCurve(), byName.getG(), byName.getN(), byName.getH(), byName.getSeed());
			}
			if (curveName.StartsWith("P-", StringComparison.Ordinal))
			{
				X9ECParameters byName2 = NISTNamedCurves.getByName(curveName);
				return new ECDomainParameters(byName2.getCurve(), byName2.getG(), byName2.getN(), byName2.getH(), byName2.getSeed());
			}
			ECNamedCurveParameterSpec parameterSpec = ECNamedCurveTable.getParameterSpec(curveName);
			return new ECDomainParameters(parameterSpec.getCurve(), parameterSpec.getG(), parameterSpec.getN(), parameterSpec.getH(), parameterSpec.getSeed());
		}

		[LineNumberTable(new byte[]
		{
			50, 159, 3, 108, 115, 107, 113, 110,
			106
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override byte[] sign(byte[] signwith, byte[] data)
		{
			// setCurve must have run first; otherwise this check fails before any key is built.
			Checker.check(this.curve != null, "ECC curve is not initialized.", (object[])(new object[0]));
			ECDomainParameters eCDomainParameters = ECCSignature.getECDomainParameters(this.curve);
			// Signum 1 reads the key bytes as an unsigned big-endian integer, so a leading byte
			// with its high bit set still gives a positive scalar.
			ECPrivateKeyParameters privateKey = new ECPrivateKeyParameters(new BigInteger(1, signwith), eCDomainParameters);
			// A fresh SecureRandom per call reaches ECDSA through ParametersWithRandom to supply
			// the per-signature random value.
			SecureRandom random = new SecureRandom();
			// The signer hashes the data with this.digest, then signs that hash.
			DSADigestSigner signer = new DSADigestSigner(new ECDSASigner(), this.digest);
			signer.init(true, new ParametersWithRandom((CipherParameters)privateKey, random));
			signer.update(data, 0, (int)data.Length);
			return signer.generateSignature();
		}

		[LineNumberTable(new byte[]
		{
			63, 108, 115, 113, 104, 106
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool verify(byte[] verifyWith, byte[] data, byte[] signed)
		{
			ECDomainParameters eCDomainParameters = ECCSignature.getECDomainParameters(this.curve);
			// verifyWith must be an encoded point on the configured curve; decodePoint turns it
			// into the public key.
			ECPublicKeyParameters publicKey = new ECPublicKeyParameters(eCDomainParameters.getCurve().decodePoint(verifyWith), eCDomainParameters);
			DSADigestSigner signer = new DSADigestSigner(new ECDSASigner(), this.digest);
			// False selects verification mode, which needs only the public key and no random
			// source.
			signer.init(false, publicKey);
			signer.update(data, 0, (int)data.Length);
			return signer.verifySignature(signed);
		}

		[LineNumberTable(new byte[]
		{
			73, 127, 8, 108, 104
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override byte[] sign(byte[] signwith, InputStream inputStream)
		{
			Checker.check(this.alg != Algorithm.NONE, "Elliptic Curve does not support signatures for calculate streaming data when the algorithm is NONE.", (object[])(new object[0]));
			MessageDigest instance = MessageDigest.getInstance(this.alg);
			// The whole stream is hashed with alg, and the byte-array sign then hashes that result
			// again with this.digest. The signed value is therefore the digest of the stream's
			// digest, so verification must hash the same way, as the stream and File verify
			// overloads do.
			byte[] digest = instance.digest(inputStream);
			return this.sign(signwith, digest);
		}

		[LineNumberTable(new byte[]
		{
			81, 127, 8, 108, 104
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool verify(byte[] verifyWith, InputStream data, byte[] signed)
		{
			Checker.check(this.alg != Algorithm.NONE, "Elliptic Curve does not support signatures for calculate streaming data when the algorithm is NONE.", (object[])(new object[0]));
			MessageDigest instance = MessageDigest.getInstance(this.alg);
			// Mirrors the stream sign: hashes with alg, then verifies that hash as the data.
			byte[] digest = instance.digest(data);
			return this.verify(verifyWith, digest, signed);
		}

		[LineNumberTable(new byte[]
		{
			12, 125, 255, 161, 170, 72, 103, 159,
			23, 135
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override Signature setCurve(string curve)
		{
			// A null name is refused before the list lookup.
			Checker.check(curve != null, "The curve name for ecc signature cannot be set as null!", (object[])(new object[0]));
			// Only these names are accepted. Names starting with "sec" or "P-" resolve through
			// their own tables in getECDomainParameters, and the rest resolve through
			// ECNamedCurveTable.
			string[] array = new string[]
			{
				"c2pnb163v1", "c2pnb163v2", "c2pnb163v3", "c2pnb176w1", "c2tnb191v1", "c2tnb191v2", "c2tnb191v3", "c2onb191v4",
				"c2onb191v5", "c2pnb208w1", "c2tnb239v1", "c2tnb239v2", "c2tnb239v3", "c2onb239v4", "c2onb239v5", "c2pnb272w1",
				"c2pnb304w1", "c2tnb359v1", "c2pnb368w1", "c2tnb431r1", "sm2p256v1", "prime192v1", "prime192v2", "prime192v3",
				"prime239v1", "prime239v2", "prime239v3", "prime256v1", "sect163k1", "sect163r1", "sect163r2", "sect193r1",
				"sect193r2", "sect233k1", "sect233r1", "sect239k1", "sect283k1", "sect283r1", "sect409k1", "sect409r1", "sect571k1",
				"sect571r1", "secp160k1", "secp160r1", "secp160r2", "secp192k1", "secp192r1", "secp224k1", "secp224r1", "secp256k1",
				"secp256r1", "secp384r1", "secp521r1", "P-192", "P-224", "P-256", "P-384", "P-521"
			};
			List list = Arrays.asList(array);
			// Matching is exact and case-sensitive, so "p-256" or "SECP256R1" is rejected.
			Checker.check(list.contains(curve), "The curve named " + curve + " is not supported for ECC signature.", (object[])(new object[0]));
			// sign and verify read this field; the result of the base setCurve is what the caller
			// gets back.
			this.curve = curve;
			return base.setCurve(curve);
		}

		[LineNumberTable(new byte[]
		{
			89, 127, 8, 122, 122, 154, 130, 108,
			255, 26, 69, 134, 191, 28, 5, 225,
			56, 102, 98, 127, 14, 159, 6, 159,
			4, 191, 28, 5, 193
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override byte[] sign(byte[] signwith, File data)
		{
			// The checks run in order: the algorithm is not NONE, the path exists, it is a regular
			// file rather than a directory, and it is readable. The first failing check reports,
			// with the path filled into %s.
			Checker.check(this.alg != Algorithm.NONE, "Elliptic Curve signature does not support digest streaming data when the algorithm is NONE.", (object[])(new object[0]));
			Checker.check(data.exists(), "Path: %s is not exists.", (object[])(new object[]
			{
				data
			}));
			Checker.check(data.isFile(), "Not Found file.Excepted file,actual directory. Path: %s", (object[])(new object[]
			{
				data
			}));
			Checker.check(data.canRead(), "Path: %s can not be read.", (object[])(new object[]
			{
				data
			}));
			FileInputStream fileInputStream = null;
			try
			{
				fileInputStream = new FileInputStream(data);
				return this.sign(signwith, (InputStream)fileInputStream);
			}
			catch (FileNotFoundException ex)
			{
				// Reached when opening fails after the checks passed. If the path is still an
				// existing file, the failure is reported as an access problem; otherwise the file
				// is gone and AlgorithmCallingException is thrown.
				Checker.check(!(data.exists() && data.isFile()), "Unauthorized access.", (object[])(new object[0]));
				throw new AlgorithmCallingException("Not Found file.", ex);
			}
			finally
			{
				// Closes the stream whether sign returned or threw; an error while closing is
				// swallowed so it cannot replace the result or the original exception.
				if (fileInputStream != null)
				{
					try
					{
						fileInputStream.close();
					}
					catch (java.lang.Exception)
					{
					}
				}
			}
		}

		[LineNumberTable(new byte[]
		{
			114, 127, 8, 122, 122, 154, 130, 108,
			255, 27, 69, 134, 191, 28, 5, 225,
			56, 102, 98, 127, 14, 159, 6, 159,
			4, 191, 28, 5, 193
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool verify(byte[] verifyWith, File data, byte[] signed)
		{
			// Same path checks, open and close handling as the File sign, delegating to the stream
			// verify.
			Checker.check(this.alg != Algorithm.NONE, "Elliptic Curve signature does not support digest streaming data when the algorithm is NONE.", (object[])(new object[0]));
			Checker.check(data.exists(), "Path: %s is not exists.", (object[])(new object[]
			{
				data
			}));
			Checker.check(data.isFile(), "Not Found file.Excepted file,actual directory. Path: %s", (object[])(new object[]
			{
				data
			}));
			Checker.check(data.canRead(), "Path: %s can not be read.", (object[])(new object[]
			{
				data
			}));
			FileInputStream fileInputStream = null;
			try
			{
				fileInputStream = new FileInputStream(data);
				return this.verify(verifyWith, (InputStream)fileInputStream, signed);
			}
			catch (FileNotFoundException ex)
			{
				Checker.check(!(data.exists() && data.isFile()), "Unauthorized access.", (object[])(new object[0]));
				throw new AlgorithmCallingException("Not Found file.", ex);
			}
			finally
			{
				if (fileInputStream != null)
				{
					try
					{
						fileInputStream.close();
					}
					catch (java.lang.Exception)
					{
					}
				}
			}
		}
	}
}
