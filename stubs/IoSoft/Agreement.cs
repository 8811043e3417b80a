// Stand-in (continued) for 007's repackaged BouncyCastle-Java: the ECDH key agreement of its JCE
// provider (raw, or through KDF2 with a SHA digest), handed on to BouncyCastle.Cryptography.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using BcP = Org.BouncyCastle.Crypto.Parameters;

namespace io.soft.algorithm.jcajce.provider.asymmetric.util
{
    public abstract class BaseAgreementSpi
    {
        private readonly IDigest kdfDigest;
        protected BaseAgreementSpi(IDigest kdfDigest) { this.kdfDigest = kdfDigest; }
        public abstract byte[] engineGenerateSecret();

        /// <summary>The secret through KDF2 to keySize bits, or as it is without a KDF.</summary>
        public byte[] getSharedSecretBytes(byte[] secret, string oidAlgorithm, int keySize)
        {
            if (kdfDigest == null) return secret;
            var kdf = new Kdf2BytesGenerator(kdfDigest);
            // KDF2 gets null shared info here and oidAlgorithm is never read, so only the secret
            // and keySize shape the key; BouncyCastle-Java's KDFAndSharedInfo agreements pass the
            // user keying material given at init in as that shared info.
            kdf.Init(new BcP.KdfParameters(secret, null));
            var key = new byte[keySize / 8];
            kdf.GenerateBytes(key, 0, key.Length);
            return key;
        }
    }
}

namespace io.soft.algorithm.jcajce.provider.asymmetric.ec
{
    public class KeyAgreementSpi : util.BaseAgreementSpi
    {
        private readonly ECDHBasicAgreement agreement = new ECDHBasicAgreement();
        private byte[] secret;

        protected KeyAgreementSpi(IDigest kdfDigest) : base(kdfDigest) { }

        public void engineInit(ICipherParameters key, java.security.SecureRandom random) => agreement.Init(key);

        public void engineDoPhase(ICipherParameters publicKey)
            => secret = Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(agreement.GetFieldSize(), agreement.CalculateAgreement(publicKey));

        public override byte[] engineGenerateSecret() => secret;

        public class DH : KeyAgreementSpi { public DH() : base(null) { } }
        public class DHwithSHA1KDFAndSharedInfo : KeyAgreementSpi { public DHwithSHA1KDFAndSharedInfo() : base(new Sha1Digest()) { } }
        public class DHwithSHA224KDFAndSharedInfo : KeyAgreementSpi { public DHwithSHA224KDFAndSharedInfo() : base(new Sha224Digest()) { } }
        public class DHwithSHA256KDFAndSharedInfo : KeyAgreementSpi { public DHwithSHA256KDFAndSharedInfo() : base(new Sha256Digest()) { } }
        public class DHwithSHA384KDFAndSharedInfo : KeyAgreementSpi { public DHwithSHA384KDFAndSharedInfo() : base(new Sha384Digest()) { } }
        public class DHwithSHA512KDFAndSharedInfo : KeyAgreementSpi { public DHwithSHA512KDFAndSharedInfo() : base(new Sha512Digest()) { } }
    }
}
