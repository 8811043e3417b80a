// SM2/SM3/SM4 helpers for the platform stand-ins, on BouncyCastle (the platforms' side of the
// wire formats: SM2 cipher text and public keys without the 04 prefix, signatures as r||s).
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Stubs.Platforms
{
    public static class Sm
    {
        public static readonly ECDomainParameters Domain = new ECDomainParameters(GMNamedCurves.GetByName("sm2p256v1"));

        /// <summary>A new SM2 key pair: (public X||Y, private d), 64 and 32 bytes.</summary>
        public static (byte[] pub, byte[] priv) NewKeyPair()
        {
            var g = new ECKeyPairGenerator();
            g.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            var kp = g.GenerateKeyPair();
            var q = ((ECPublicKeyParameters)kp.Public).Q.GetEncoded(false);
            return (Org.BouncyCastle.Utilities.Arrays.CopyOfRange(q, 1, 65), BigIntegers32(((ECPrivateKeyParameters)kp.Private).D));
        }

        private static byte[] BigIntegers32(BigInteger d) => Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, d);

        public static ECPublicKeyParameters Public(byte[] xy) => new ECPublicKeyParameters(Domain.Curve.DecodePoint(Org.BouncyCastle.Utilities.Arrays.Prepend(xy, 0x04)), Domain);
        public static ECPrivateKeyParameters Private(byte[] d) => new ECPrivateKeyParameters(new BigInteger(1, d), Domain);

        /// <summary>An r||s signature; id is the signer's ID (the default 1234567812345678 when null), digest SM3 when null.</summary>
        public static byte[] Sign(byte[] priv, byte[] data, byte[] id = null, IDigest digest = null)
        {
            var s = new SM2Signer(PlainDsaEncoding.Instance, digest ?? new SM3Digest());
            ICipherParameters p = new ParametersWithRandom(Private(priv), new SecureRandom());
            s.Init(true, id == null ? p : new ParametersWithID(p, id));
            s.BlockUpdate(data, 0, data.Length);
            return s.GenerateSignature();
        }

        public static bool Verify(byte[] pub, byte[] data, byte[] sig, byte[] id = null, IDigest digest = null)
        {
            var s = new SM2Signer(PlainDsaEncoding.Instance, digest ?? new SM3Digest());
            s.Init(false, id == null ? (ICipherParameters)Public(pub) : new ParametersWithID(Public(pub), id));
            s.BlockUpdate(data, 0, data.Length);
            try { return s.VerifySignature(sig); }
            catch (System.Exception) { return false; } // not a signature at all
        }

        /// <summary>SM2 in the C1C2C3 layout (C1C3C2 with c1c3c2); withPrefix keeps the 04 before C1.</summary>
        public static byte[] Encrypt(ECPublicKeyParameters pub, byte[] data, bool withPrefix, bool c1c3c2 = false)
        {
            var e = new SM2Engine(new SM3Digest(), c1c3c2 ? SM2Engine.Mode.C1C3C2 : SM2Engine.Mode.C1C2C3);
            e.Init(true, new ParametersWithRandom(pub, new SecureRandom()));
            var c = e.ProcessBlock(data, 0, data.Length);
            return withPrefix ? c : Org.BouncyCastle.Utilities.Arrays.CopyOfRange(c, 1, c.Length);
        }

        public static byte[] Decrypt(byte[] priv, byte[] c)
        {
            if (c[0] != 0x04 || c.Length % 2 == 0) c = Org.BouncyCastle.Utilities.Arrays.Prepend(c, 0x04);
            var e = new SM2Engine(new SM3Digest(), SM2Engine.Mode.C1C2C3);
            e.Init(false, Private(priv));
            return e.ProcessBlock(c, 0, c.Length);
        }

        /// <summary>SM4-ECB with no padding (the data is zero-padded to whole blocks first), or with PKCS#7.</summary>
        public static byte[] Sm4Ecb(bool forEncryption, byte[] key, byte[] data, bool pkcs7 = false)
        {
            if (pkcs7) return Run(new PaddedBufferedBlockCipher(new SM4Engine(), new Pkcs7Padding()), forEncryption, new KeyParameter(key), data);
            if (data.Length % 16 != 0) data = Org.BouncyCastle.Utilities.Arrays.CopyOf(data, data.Length + 16 - data.Length % 16);
            return Run(new BufferedBlockCipher(new SM4Engine()), forEncryption, new KeyParameter(key), data);
        }

        /// <summary>SM4-CBC with PKCS#7 under the key and IV drawn from the SM3 digest of key (bytes 0-16 and 2-18).</summary>
        public static byte[] Sm4Derived(bool forEncryption, byte[] key, byte[] data)
        {
            var d = DigestUtilities.CalculateDigest("SM3", key);
            var p = new ParametersWithIV(new KeyParameter(d, 0, 16), d, 2, 16);
            return Run(new PaddedBufferedBlockCipher(new CbcBlockCipher(new SM4Engine()), new Pkcs7Padding()), forEncryption, p, data);
        }

        private static byte[] Run(IBufferedCipher c, bool forEncryption, ICipherParameters p, byte[] data)
        {
            c.Init(forEncryption, p);
            return c.DoFinal(data);
        }
    }
}
