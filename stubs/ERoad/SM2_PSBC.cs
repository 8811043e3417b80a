// Stand-in for the bank vendor's ERoad.Common.Security.SM2_PSBC (no package serves it): SM2 with
// SM3 and the default user ID 1234567812345678, on BouncyCastle. The signature is r||s as
// upper-case hex text, returned as its UTF-8 bytes (the form SMx.SM2Sign reads back as text).
using System;
using System.Text;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace ERoad.Common.Security
{
    public class SM2_PSBC
    {
        private static readonly ECDomainParameters Domain = new ECDomainParameters(GMNamedCurves.GetByName("sm2p256v1"));

        public byte[] SM2Sign(byte[] privateKey, byte[] data)
        {
            var signer = new SM2Signer(PlainDsaEncoding.Instance);
            signer.Init(true, new ParametersWithRandom(new ECPrivateKeyParameters(new BigInteger(1, privateKey), Domain), new SecureRandom()));
            signer.BlockUpdate(data, 0, data.Length);
            return Encoding.UTF8.GetBytes(Org.BouncyCastle.Utilities.Encoders.Hex.ToHexString(signer.GenerateSignature()).ToUpperInvariant());
        }

        public bool SM2Verify(byte[] x, byte[] y, byte[] data, byte[] signature)
        {
            var q = Domain.Curve.CreatePoint(new BigInteger(1, x), new BigInteger(1, y));
            var signer = new SM2Signer(PlainDsaEncoding.Instance);
            signer.Init(false, new ECPublicKeyParameters(q, Domain));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(hexStringToBytes(Encoding.UTF8.GetString(signature)));
        }

        public static byte[] hexStringToBytes(string hex) => Org.BouncyCastle.Utilities.Encoders.Hex.Decode(hex);
    }
}
