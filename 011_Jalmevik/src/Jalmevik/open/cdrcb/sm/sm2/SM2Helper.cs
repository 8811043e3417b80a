/*
 * Wraps BouncyCastle SM2 with SM3 for signing, verifying and encrypting. Signing and verifying
 * bind the appid bytes as the signer ID, so both sides must pass the same ID. encrypt returns the
 * engine's C1||C2||C3 layout, or C1||C3||C2 when mode1 is false.
 */
using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Crypto.Engines;
using Jalmevik.open.cdrcb.aes.utils;
using Org.BouncyCastle.Crypto.Encodings;

namespace Jalmevik.open.cdrcb.sm.sm2
{
    class SM2Helper
    {

        public static byte[] sign(byte[] appid, ECPrivateKeyParameters pvt, byte[] data)
        {
            SM2Signer signer = new SM2Signer(new SM3Digest());
            // ParametersWithRandom supplies the random source for the per-signature nonce, so two
            // signatures of the same data differ.
            ParametersWithID pid = new ParametersWithID(new ParametersWithRandom(pvt), appid);
            signer.Init(true, pid);
            signer.BlockUpdate(data, 0, data.Length);
            var signResult = signer.GenerateSignature();
            return signResult;
        }

        public static bool verifySign(byte[] appid, string sign, ECPublicKeyParameters pub, byte[] data)
        {
            SM2Signer signer = new SM2Signer(new SM3Digest());
            ParametersWithID pid = new ParametersWithID( pub, appid);

            signer.Init(false, pid);
            signer.BlockUpdate(data, 0, data.Length);
            // The signature text is turned into bytes with decryptByBASE64 before the check. The
            // result is false when it does not match.
            return signer.VerifySignature(SecurityUtils.decryptByBASE64(sign));
        }

        public static byte[] encrypt(byte[] data, ECPublicKeyParameters key, bool mode1)
        {
            SM2Engine engine = new SM2Engine(new SM3Digest());
            engine.Init(true, new ParametersWithRandom(key));
            byte[] c = engine.ProcessBlock(data, 0, data.Length);
            if (!mode1)
            {
                c = C123ToC132(c);
            }
            return c;
        }

        private static byte[] C123ToC132(byte[] c1c2c3)
        {
            var byName = GMNamedCurves.GetByName("SM2P256V1");
            // C1 is an uncompressed point. The 256-bit field gives (256+7)/8 = 32 bytes per
            // coordinate; times 2 plus one prefix byte gives 65. C3 is the 32-byte SM3 hash. A
            // 100-byte message therefore gives 197 bytes, with C2 at offset 65 before reordering
            // and at offset 97 after.
            int c1Len = (byName.Curve.FieldSize + 7) / 8 * 2 + 1;
            int c3Len = 32;
            byte[] dist = new byte[c1c2c3.Length];
            Array.Copy(c1c2c3, 0, dist, 0, c1Len);  // c1
            Array.Copy(c1c2c3, c1c2c3.Length - c3Len, dist, c1Len, c3Len); // c3
            Array.Copy(c1c2c3, c1Len, dist, c1Len + c3Len, c1c2c3.Length - c1Len - c3Len); //c2
            return dist;
        }
        private static byte[] C132ToC123(byte[] c1c3c2)
        {
            var byName = GMNamedCurves.GetByName("SM2P256V1");
            int c1Len = (byName.Curve.FieldSize + 7) / 8 * 2 + 1;
            int c3Len = 32;
            byte[] dist = new byte[c1c3c2.Length];
            Array.Copy(c1c3c2, 0, dist, 0, c1Len);  // c1
            Array.Copy(c1c3c2, c1Len + c3Len,
                    dist, c1Len, c1c3c2.Length - c1Len - c3Len); //c2
            Array.Copy(c1c3c2, c1Len, dist, c1c3c2.Length - c3Len, c3Len); // c3
            return dist;
        }

    }
}
