/*
 * Signs and verifies strings with SM2 on the sm2p256v1 curve through BouncyCastle, using a SHA-256
 * digest and a fixed ID string on both sides. Signing turns the DER signature from the signer into
 * a 64-byte R then S block, each half padded or trimmed to 32 bytes by Skip0, and returns it as
 * uppercase hex. Verification expects that same layout: the first 64 hex characters are R and the
 * rest are S.
 */
using System;
using System.Text;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using System.Security.Cryptography;
using System.Reflection;

namespace SMx
{
    public class velmeno
    {
        /// <summary>
        /// 国密SM2签名
        /// </summary>
        /// <param name="_sourceData">待签名数据</param>
        /// <param name="pvtkey">私钥</param>
        /// <returns></returns>
        public static string evlara_SM2Sign(string _sourceData, string pvtkey)
        {
            string Result = string.Empty;
            var datas = Encoding.UTF8.GetBytes(_sourceData);
            X9ECParameters x9ECParameters = GMNamedCurves.GetByName("sm2p256v1");
            // The private key arrives as a hex string and is parsed as the scalar d.
            BigInteger d = new BigInteger(pvtkey, 16);
            ECDomainParameters ecDomainParameters = new ECDomainParameters(x9ECParameters.Curve, x9ECParameters.G, x9ECParameters.N);
            ECPrivateKeyParameters ecPrivateKeyParameters = new ECPrivateKeyParameters(d, ecDomainParameters);
            ParametersWithRandom p_r = new ParametersWithRandom(ecPrivateKeyParameters, SecureRandom.GetInstance("SHA1PRNG"));
            // Signing and verification must use the same ID bytes and digest, or signatures made
            // here will not verify.
            ParametersWithID pid = new ParametersWithID(p_r, Encoding.UTF8.GetBytes("1234567812345678"));
            SM2Signer signer = new SM2Signer(new Sha256Digest());
            signer.Init(true, pid);
            signer.BlockUpdate(datas, 0, datas.Length);
            byte[] sign = signer.GenerateSignature();
            // 先按照标准sm2签名算法对数据进行签名，之后对签名数据进行转码（《金融行业智能合约开发规范V1.01.pdf》）
            // 签名数据由R,S部分组成，在不足32字节情况下需要前面补零 
            StandardDsaEncoding sde = StandardDsaEncoding.Instance;
            // Decode splits the DER signature into its two integers, R first and S second.
            var sss = sde.Decode(x9ECParameters.N, sign);
            byte[] res = new byte[64];
            // ToByteArray is two's-complement, so a 32-byte value with its top bit set comes back
            // as 33 bytes with a leading zero, and Skip0 brings it back to 32.
            byte[] a = sss[0].ToByteArray();
            var a1 = Skip0(a);
            Array.Copy(a1, 0, res, 0, 32);

            byte[] b = sss[1].ToByteArray();
            var b1 = Skip0(b);
            Array.Copy(b1, 0, res, 32, 32);
            Result = g.xapi.hex(res).ToUpper();
            return Result;
        }
        /// <summary>
        /// SM2验签
        /// </summary>
        /// <param name="_sourceData">验签原文</param>
        /// <param name="pubkey">对方的公钥（一般给BC代销平台的公钥需要在公钥前面加04）</param>
        /// <param name="sign">对方签名值</param>
        /// <returns></returns>
        public static bool evlara_SM2VerifySign(string _sourceData, string pubkey, string sign)
        {
            X9ECParameters x9ECParameters = GMNamedCurves.GetByName("sm2p256v1");
            ECDomainParameters ecDomainParameters = new ECDomainParameters(x9ECParameters.Curve, x9ECParameters.G, x9ECParameters.N);
            // DecodePoint needs an encoded point, such as an uncompressed key that starts with 04
            // followed by X and Y.
            Org.BouncyCastle.Math.EC.ECPoint q = x9ECParameters.Curve.DecodePoint(Org.BouncyCastle.Utilities.Encoders.Hex.Decode(pubkey));
            ECPublicKeyParameters ecPublicKeyParameters = new ECPublicKeyParameters(q, ecDomainParameters);
            ParametersWithID pid = new ParametersWithID(ecPublicKeyParameters, Encoding.UTF8.GetBytes("1234567812345678"));
            var datas = Encoding.UTF8.GetBytes(_sourceData);
            SM2Signer signer = new SM2Signer(new Sha256Digest());
            signer.Init(false, pid);
            signer.BlockUpdate(datas, 0, datas.Length);

            // The non-public VerifySignature takes R and S directly, so no DER signature has to be
            // rebuilt from the hex input.
            MethodInfo verifySignatureMethod = typeof(SM2Signer).GetMethod("VerifySignature", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod);
            // A 128-character hex sign splits into 64 characters each for R and S.
            BigInteger r = new BigInteger(sign.Substring(0, 64), 16);
            BigInteger s = new BigInteger(sign.Substring(64), 16);
            bool a = (bool)verifySignatureMethod.Invoke(signer, new object[] { r, s });
            return a;
        }

        /// <summary>
        /// Fits a big-endian number into exactly 32 bytes: shorter input is left-padded with zeros,
        /// and longer input keeps only its last 32 bytes. For example, 33 bytes lose their first
        /// byte, and 31 bytes gain one leading zero.
        /// </summary>
        internal static byte[] Skip0(byte[] data1)
        {
            int SrcLen = data1.Length;
            int DstLen = 32;
            byte[] tmpd = new byte[DstLen];
            if (SrcLen < DstLen)
            {
                Array.Copy(data1, 0, tmpd, DstLen - SrcLen, SrcLen);
            }
            else
            {
                Array.Copy(data1, SrcLen - DstLen, tmpd, 0, DstLen);
            }
            return tmpd;
        }
    }
}
