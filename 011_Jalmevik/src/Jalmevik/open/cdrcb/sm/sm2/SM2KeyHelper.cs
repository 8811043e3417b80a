/*
 * Builds BouncyCastle SM2 keys on the shared SM2Constants curve, from raw bytes or from hex. Byte
 * arrays are read as unsigned big-endian numbers.
 */
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;
using Jalmevik.open.cdrcb.aes.utils;



namespace Jalmevik.open.cdrcb.sm.sm2
{
    class SM2KeyHelper
    {
        public static ECPrivateKeyParameters buildECPrivateKeyParameters(byte[] a)
        {
            BigInteger d = new BigInteger(1, a);
            return new ECPrivateKeyParameters(d, SM2Constants.DomainParam);
        }

        public static ECPublicKeyParameters buildECPublicKeyParameters(byte[] a, byte[] b)
        {
            ECPoint p = SM2Constants.Curve.CreatePoint(new BigInteger(1,a), new BigInteger(1, b));
            return (new ECPublicKeyParameters(p, SM2Constants.DomainParam));
        }

        public static ECPublicKeyParameters buildECPublicKeyParameters(string s)
        {
            // Expects the hex of an uncompressed point. A 130-character input leaves 128
            // characters after the prefix, split into 64 for X and 64 for Y, each decoding to 32
            // bytes.
            s = s.Substring(2);//去除04
            int len = s.Length;
            string a = s.Substring(0, len / 2);
            string b = s.Substring(len / 2);
            byte[] a2 = GMUtil.hex_decode(a);
            byte[] b2 = GMUtil.hex_decode(b);
            return buildECPublicKeyParameters(a2, b2);
        }


    }
}
