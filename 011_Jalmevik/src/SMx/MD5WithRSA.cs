/*
 * Signs and verifies text with the BouncyCastle MD5withRSA signer, using keys given as Base64 DER.
 * Sign and Verify each get a new signer from getsigner and a key from createkey, feed it the GBK
 * bytes of the text, and pass the signature around as Base64.
 */
using g;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.Text;

namespace SMx
{
    public class MD5WithRSA
    {
        static readonly Encoding _encoding = Encoding.GetEncoding("GBK");

        public static string Sign(string content, string pvtkey)
        {
            ISigner signer = getsigner();
            signer.Init(true, createkey(true, pvtkey));
            byte[] bytes = _encoding.GetBytes(content);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            byte[] signbytes = signer.GenerateSignature();
            return Convert.ToBase64String(signbytes);
        }

        public static bool Verify(string content, string pubkey, string compare)
        {
            ISigner signer = getsigner();
            signer.Init(false, createkey(false, pubkey));
            byte[] bytes = _encoding.GetBytes(content);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            byte[] signbytes = Convert.FromBase64String(compare);
            return signer.VerifySignature(signbytes);
        }

        static ISigner getsigner()
        {
            return SignerUtilities.GetSigner("MD5WithRSA");
        }

        static AsymmetricKeyParameter createkey(bool ispvtkey, string key)
        {
            byte[] bytes = Convert.FromBase64String(key);
            // PrivateKeyFactory reads the bytes as a PKCS#8 private key and PublicKeyFactory reads
            // them as a SubjectPublicKeyInfo, so passing the wrong ispvtkey for the given bytes
            // makes the parse fail.
            return (AsymmetricKeyParameter)(ispvtkey ? PrivateKeyFactory.CreateKey(bytes) : PublicKeyFactory.CreateKey(bytes));
        }
    }
}
