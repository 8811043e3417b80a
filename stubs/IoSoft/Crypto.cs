// Stand-in for the BouncyCastle-Java copy that 007 carries repackaged as io.soft.algorithm.*
// (crypto, digests, engines, modes, paddings, params, macs, signers, generator): thin subclasses
// and wrappers that hand the work on to the BouncyCastle.Cryptography package with the Java-cased
// members 007 calls. Compiled into Jalmevik.dll (see Jalmevik.csproj).
using System;
using Org.BouncyCastle.Crypto;
using Bc = Org.BouncyCastle.Crypto;
using BcP = Org.BouncyCastle.Crypto.Parameters;
using JBigInteger = java.math.BigInteger;

namespace io.soft.algorithm
{
    /// <summary>The Java-cased members of BouncyCastle-Java, on the .NET BouncyCastle interfaces.</summary>
    public static class JavaCased
    {
        public static void update(this IDigest d, byte[] b, int off, int len) => d.BlockUpdate(b, off, len);
        public static void update(this IDigest d, byte b) => d.Update(b);
        public static int doFinal(this IDigest d, byte[] o, int off) => d.DoFinal(o, off);
        public static void reset(this IDigest d) => d.Reset();
        public static int getDigestSize(this IDigest d) => d.GetDigestSize();
        public static int getBlockSize(this IBlockCipher c) => c.GetBlockSize();
        public static void init(this IBlockCipher c, bool forEncryption, ICipherParameters p) => c.Init(forEncryption, p);
        public static void init(this IAsymmetricBlockCipher c, bool forEncryption, ICipherParameters p) => c.Init(forEncryption, p);
        public static byte[] processBlock(this IAsymmetricBlockCipher c, byte[] b, int off, int len) => Translate(() => c.ProcessBlock(b, off, len));
        public static int getMacSize(this IMac m) => m.GetMacSize();
        public static void init(this IMac m, ICipherParameters p) => m.Init(p);
        public static void update(this IMac m, byte[] b, int off, int len) => m.BlockUpdate(b, off, len);
        public static int doFinal(this IMac m, byte[] o, int off) => m.DoFinal(o, off);
        public static void reset(this IMac m) => m.Reset();
        public static void init(this ISigner s, bool forSigning, ICipherParameters p) => s.Init(forSigning, p);
        public static void update(this ISigner s, byte[] b, int off, int len) => s.BlockUpdate(b, off, len);
        public static byte[] generateSignature(this ISigner s) => s.GenerateSignature();
        public static bool verifySignature(this ISigner s, byte[] sig) => s.VerifySignature(sig);

        /// <summary>BouncyCastle's cipher-text failure as the io.soft exception the callers catch.</summary>
        internal static T Translate<T>(Func<T> f)
        {
            // Only the cipher-text failure becomes the io.soft type; any other exception, a data
            // length one for instance, passes through as the .NET package's own type, where
            // BouncyCastle-Java throws classes of its own package.
            try { return f(); }
            catch (Bc.InvalidCipherTextException e) { throw new crypto.InvalidCipherTextException(e.Message, e); }
        }
    }
}

namespace io.soft.algorithm.crypto
{
    public interface CipherParameters : ICipherParameters { }
    public interface Digest : IDigest { }
    public interface BlockCipher : IBlockCipher { }
    public interface AsymmetricBlockCipher : IAsymmetricBlockCipher { }

    public class CryptionException : java.lang.Exception
    {
        public CryptionException() { }
        public CryptionException(string message) : base(message) { }
        public CryptionException(string message, Exception cause) : base(message, cause) { }
        protected CryptionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    public class BufferedBlockCipher
    {
        protected IBufferedCipher cipher;
        protected BufferedBlockCipher() { }
        public BufferedBlockCipher(BlockCipher c) { cipher = new Bc.BufferedBlockCipher(c); }
        public void init(bool forEncryption, ICipherParameters p) => cipher.Init(forEncryption, p);
        public int getOutputSize(int len) => cipher.GetOutputSize(len);
        public int getUpdateOutputSize(int len) => cipher.GetUpdateOutputSize(len);
        public int processBytes(byte[] input, int off, int len, byte[] output, int outOff) => cipher.ProcessBytes(input, off, len, output, outOff);
        public int doFinal(byte[] output, int off) => JavaCased.Translate(() => cipher.DoFinal(output, off));
    }
}

namespace io.soft.algorithm.crypto.paddings
{
    public interface BlockCipherPadding : Bc.Paddings.IBlockCipherPadding { }
    public class PaddedBufferedBlockCipher : BufferedBlockCipher
    {
        public PaddedBufferedBlockCipher(BlockCipher c, BlockCipherPadding padding) { cipher = new Bc.Paddings.PaddedBufferedBlockCipher(c, padding); }
    }
    public class PKCS7Padding : Bc.Paddings.Pkcs7Padding, BlockCipherPadding { }
    public class ZeroBytePadding : Bc.Paddings.ZeroBytePadding, BlockCipherPadding { }
    public class X923Padding : Bc.Paddings.X923Padding, BlockCipherPadding { }
    public class ISO7816d4Padding : Bc.Paddings.ISO7816d4Padding, BlockCipherPadding { }
    public class ISO10126d2Padding : Bc.Paddings.ISO10126d2Padding, BlockCipherPadding { }
}

namespace io.soft.algorithm.crypto.digests
{
    public class SM3Digest : Bc.Digests.SM3Digest, Digest { public static void aaf() { } }
    public class SHA1Digest : Bc.Digests.Sha1Digest, Digest { }
    public class SHA224Digest : Bc.Digests.Sha224Digest, Digest { public static void aag() { } }
    public class SHA256Digest : Bc.Digests.Sha256Digest, Digest { public static void aah() { } }
    public class SHA384Digest : Bc.Digests.Sha384Digest, Digest { public static void aaj() { } }
    public class SHA512Digest : Bc.Digests.Sha512Digest, Digest { public static void aak() { } }
    public class MD5Digest : Bc.Digests.MD5Digest, Digest { }
    public class NullDigest : Bc.Digests.NullDigest, Digest { }
}

namespace io.soft.algorithm.crypto.engines
{
    public class SM4Engine : Bc.Engines.SM4Engine, BlockCipher { }
    public class DESedeEngine : Bc.Engines.DesEdeEngine, BlockCipher { public static void zu() { } }
    public class RSAEngine : Bc.Engines.RsaEngine, AsymmetricBlockCipher { }
    public class PKCS1Encoding : Bc.Encodings.Pkcs1Encoding, AsymmetricBlockCipher { public PKCS1Encoding(AsymmetricBlockCipher c) : base(c) { } }
    public class OAEPEncoding : Bc.Encodings.OaepEncoding, AsymmetricBlockCipher
    {
        public OAEPEncoding(AsymmetricBlockCipher c, Digest hash, Digest mgfHash, byte[] label) : base(c, hash, mgfHash, label) { }
    }

    /// <summary>AES; BouncyCastle's AesEngine is sealed, so this one holds it.</summary>
    public class AESEngine : BlockCipher
    {
        private readonly Bc.Engines.AesEngine e = new Bc.Engines.AesEngine();
        public static void zv() { }
        public string AlgorithmName => e.AlgorithmName;
        public int GetBlockSize() => e.GetBlockSize();
        public void Init(bool forEncryption, ICipherParameters p) => e.Init(forEncryption, p);
        public int ProcessBlock(byte[] i, int io, byte[] o, int oo) => e.ProcessBlock(i, io, o, oo);
    }
}

namespace io.soft.algorithm.crypto.modes
{
    using Bc.Modes;

    /// <summary>A block cipher mode that holds a sealed BouncyCastle one.</summary>
    public abstract class HeldBlockCipher : BlockCipher
    {
        protected readonly IBlockCipher c;
        protected HeldBlockCipher(IBlockCipher c) { this.c = c; }
        public string AlgorithmName => c.AlgorithmName;
        public int GetBlockSize() => c.GetBlockSize();
        public void Init(bool forEncryption, ICipherParameters p) => c.Init(forEncryption, p);
        public int ProcessBlock(byte[] i, int io, byte[] o, int oo) => c.ProcessBlock(i, io, o, oo);
    }
    /// <summary>
    /// Held rather than derived, so BouncyCastle-Java's getUnderlyingCipher is not on offer for CBC
    /// or SIC, while CFB and OFB below derive from the package's classes and keep their members.
    /// </summary>
    public class CBCBlockCipher : HeldBlockCipher { public CBCBlockCipher(BlockCipher c) : base(new CbcBlockCipher(c)) { } }
    public class CFBBlockCipher : CfbBlockCipher, BlockCipher { public CFBBlockCipher(BlockCipher c, int bits) : base(c, bits) { } }
    public class OFBBlockCipher : OfbBlockCipher, BlockCipher { public OFBBlockCipher(BlockCipher c, int bits) : base(c, bits) { } }
    public class SICBlockCipher : HeldBlockCipher { public SICBlockCipher(BlockCipher c) : base(new SicBlockCipher(c)) { } }

    /// <summary>
    /// Offers neither processAADBytes nor getMac as BouncyCastle-Java's GCM cipher does, so
    /// associated data can only come in through the AEAD parameters at init, and the tag only as
    /// the tail of the doFinal output when encrypting.
    /// </summary>
    public class GCMBlockCipher
    {
        private readonly GcmBlockCipher c;
        public GCMBlockCipher(BlockCipher e) { c = new GcmBlockCipher(e); }
        public void init(bool forEncryption, ICipherParameters p) => c.Init(forEncryption, p);
        public int getOutputSize(int len) => c.GetOutputSize(len);
        public int processBytes(byte[] input, int off, int len, byte[] output, int outOff) => c.ProcessBytes(input, off, len, output, outOff);
        public int doFinal(byte[] output, int off) => JavaCased.Translate(() => c.DoFinal(output, off));
    }
}

namespace io.soft.algorithm.crypto.macs
{
    public class HMac : Bc.Macs.HMac { public HMac(Digest d) : base(d) { } public static void aaw() { } }
    public class CMac : Bc.Macs.CMac { public CMac(BlockCipher c, int macSizeInBits) : base(c, macSizeInBits) { } }
}

namespace io.soft.algorithm.crypto.signers
{
    public class RSADigestSigner : Bc.Signers.RsaDigestSigner { public RSADigestSigner(Digest d) : base(d) { } }
    public class ECDSASigner : Bc.Signers.ECDsaSigner { }
    /// <summary>
    /// Takes only an ECDSASigner, where BouncyCastle-Java's DSADigestSigner takes any DSA signer.
    /// </summary>
    public class DSADigestSigner : Bc.Signers.DsaDigestSigner { public DSADigestSigner(ECDSASigner s, Digest d) : base(s, d) { } }
}
