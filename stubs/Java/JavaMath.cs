// Stand-in for java.math.BigInteger and the java.security pieces that 007 calls, handed on to
// BouncyCastle (BouncyCastle.Cryptography 2.7.0). Compiled into Jalmevik.dll (see Jalmevik.csproj).
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using BcBigInteger = Org.BouncyCastle.Math.BigInteger;

namespace java.math
{
    /// <summary>Java's BigInteger over the sealed BouncyCastle one; it converts both ways.</summary>
    public sealed class BigInteger : java.lang.Object, System.IComparable
    {
        public readonly BcBigInteger Value;
        public BigInteger(BcBigInteger v) { Value = v; }
        public BigInteger(string s) : this(new BcBigInteger(s)) { }
        public BigInteger(string s, int radix) : this(new BcBigInteger(s, radix)) { }
        public BigInteger(int signum, byte[] magnitude) : this(new BcBigInteger(signum, magnitude)) { }
        public BigInteger(byte[] twosComplement) : this(new BcBigInteger(twosComplement)) { }
        public static readonly BigInteger ZERO = new BigInteger(BcBigInteger.Zero);
        public static readonly BigInteger ONE = new BigInteger(BcBigInteger.One);
        public static BigInteger valueOf(long v) => new BigInteger(BcBigInteger.ValueOf(v));
        public static implicit operator BcBigInteger(BigInteger b) => b?.Value;
        public static implicit operator BigInteger(BcBigInteger b) => b == null ? null : new BigInteger(b);
        public BigInteger add(BigInteger o) => Value.Add(o.Value);
        public BigInteger subtract(BigInteger o) => Value.Subtract(o.Value);
        public BigInteger multiply(BigInteger o) => Value.Multiply(o.Value);
        public BigInteger mod(BigInteger o) => Value.Mod(o.Value);
        public BigInteger modInverse(BigInteger o) => Value.ModInverse(o.Value);
        public int compareTo(BigInteger o) => Value.CompareTo(o.Value);
        public int CompareTo(object o) => compareTo((BigInteger)o);
        public int signum() => Value.SignValue;
        public int bitLength() => Value.BitLength;
        public int intValue() => Value.IntValue;
        public byte[] toByteArray() => Value.ToByteArray();
        public string toString(int radix) => Value.ToString(radix);
        public override string toString() => Value.ToString();
        public bool equals(object o) => Equals(o);
        public override bool Equals(object o) => o is BigInteger b && Value.Equals(b.Value);
        public override int GetHashCode() => Value.GetHashCode();
    }
}

namespace java.security
{
    using java.math;

    public class SecureRandom : Org.BouncyCastle.Security.SecureRandom
    {
        /// <summary>
        /// Ignores the algorithm name; Java throws NoSuchAlgorithmException for one it does not
        /// know.
        /// </summary>
        public static SecureRandom getInstance(string algorithm) => new SecureRandom();
        public void nextBytes(byte[] b) => NextBytes(b);
    }

    public class NoSuchAlgorithmException : java.lang.Exception
    {
        public NoSuchAlgorithmException(string message) : base(message) { }
    }

    public interface Key
    {
        string getAlgorithm();
        string getFormat();
        byte[] getEncoded();
    }
    public interface PublicKey : Key { }
    public interface PrivateKey : Key { }

    public class KeyPair : java.lang.Object
    {
        private readonly PublicKey pub;
        private readonly PrivateKey priv;
        public KeyPair(PublicKey pub, PrivateKey priv) { this.pub = pub; this.priv = priv; }
        public PublicKey getPublic() => pub;
        public PrivateKey getPrivate() => priv;
    }

    /// <summary>KeyFactory("RSA") reading PKCS#8 private keys.</summary>
    public class KeyFactory : java.lang.Object
    {
        public static KeyFactory getInstance(string algorithm)
        {
            // Only RSA is offered, where Java also has EC and DSA factories.
            if (algorithm != "RSA") throw new NoSuchAlgorithmException(algorithm + " KeyFactory not available");
            return new KeyFactory();
        }
        /// <summary>
        /// A non-RSA or non-CRT key fails with InvalidCastException, where Java throws
        /// InvalidKeySpecException.
        /// </summary>
        public PrivateKey generatePrivate(spec.PKCS8EncodedKeySpec keySpec)
            => new RsaCrtKey((RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(keySpec.getEncoded()));
    }

    internal sealed class RsaCrtKey : interfaces.RSAPrivateCrtKey
    {
        private readonly RsaPrivateCrtKeyParameters k;
        public RsaCrtKey(RsaPrivateCrtKeyParameters k) { this.k = k; }
        public string getAlgorithm() => "RSA";
        public string getFormat() => "PKCS#8";
        public byte[] getEncoded() => PrivateKeyInfoFactory.CreatePrivateKeyInfo(k).GetDerEncoded();
        public BigInteger getModulus() => k.Modulus;
        public BigInteger getPrivateExponent() => k.Exponent;
        public BigInteger getPublicExponent() => k.PublicExponent;
        public BigInteger getPrimeP() => k.P;
        public BigInteger getPrimeQ() => k.Q;
        public BigInteger getPrimeExponentP() => k.DP;
        public BigInteger getPrimeExponentQ() => k.DQ;
        public BigInteger getCrtCoefficient() => k.QInv;
    }

    /// <summary>MessageDigest by Java name ("SHA-1", "MD5", ...).</summary>
    public class MessageDigest : java.lang.Object
    {
        private readonly Org.BouncyCastle.Crypto.IDigest d;
        private MessageDigest(Org.BouncyCastle.Crypto.IDigest d) { this.d = d; }
        public static MessageDigest getInstance(string algorithm)
        {
            try { return new MessageDigest(DigestUtilities.GetDigest(algorithm)); }
            catch (SecurityUtilityException) { throw new NoSuchAlgorithmException(algorithm + " MessageDigest not available"); }
        }
        public byte[] digest(byte[] data) => DigestUtilities.DoFinal(d, data);
    }

    /// <summary>KeyStore for PKCS#12 files, on BouncyCastle's Pkcs12Store.</summary>
    public class KeyStore : java.lang.Object
    {
        private readonly Pkcs12Store store = new Pkcs12StoreBuilder().Build();
        /// <summary>
        /// Always PKCS#12 whatever the type; Java gives the type asked for.
        /// </summary>
        public static KeyStore getInstance(string type) => new KeyStore();
        /// <summary>
        /// A null stream throws here, where Java starts an empty keystore.
        /// </summary>
        public void load(java.io.InputStream stream, char[] password) => store.Load(stream.Stream, password);
        /// <summary>
        /// The password is ignored and any non-RSA key gives null; Java uses the password to
        /// recover the key and returns keys of every type.
        /// </summary>
        public Key getKey(string alias, char[] password)
        {
            var entry = store.GetKey(alias);
            return entry?.Key is RsaPrivateCrtKeyParameters rsa ? new RsaCrtKey(rsa) : null;
        }
        public cert.Certificate getCertificate(string alias)
        {
            var entry = store.GetCertificate(alias);
            return entry == null ? null : new cert.Certificate(entry.Certificate.GetEncoded());
        }
    }
}

namespace java.security.cert
{
    public class Certificate : java.lang.Object
    {
        private readonly byte[] encoded;
        public Certificate(byte[] encoded) { this.encoded = encoded; }
        public byte[] getEncoded() => encoded;
    }
}

namespace java.security.spec
{
    public class PKCS8EncodedKeySpec : java.lang.Object
    {
        private readonly byte[] encoded;
        public PKCS8EncodedKeySpec(byte[] encoded) { this.encoded = encoded; }
        public byte[] getEncoded() => encoded;
    }
}

namespace java.security.interfaces
{
    using java.math;
    public interface RSAKey { BigInteger getModulus(); }
    public interface RSAPrivateKey : PrivateKey, RSAKey { BigInteger getPrivateExponent(); }
    public interface RSAPrivateCrtKey : RSAPrivateKey
    {
        BigInteger getPublicExponent();
        BigInteger getPrimeP();
        BigInteger getPrimeQ();
        BigInteger getPrimeExponentP();
        BigInteger getPrimeExponentQ();
        BigInteger getCrtCoefficient();
    }
}
