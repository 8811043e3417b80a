// Stand-in (continued) for 007's repackaged BouncyCastle-Java: key and cipher parameters, the EC
// curve/point types and key-pair generators, handed on to BouncyCastle.Cryptography. See Crypto.cs.
using Org.BouncyCastle.Crypto;
using Bc = Org.BouncyCastle.Crypto;
using BcP = Org.BouncyCastle.Crypto.Parameters;
using BcEc = Org.BouncyCastle.Math.EC;
using JBigInteger = java.math.BigInteger;

namespace io.soft.algorithm.math.ec
{
    /// <summary>A curve; BouncyCastle's has no public Fp constructor worth keeping, so this holds one.</summary>
    public class ECCurve
    {
        public readonly BcEc.ECCurve Bc;
        public ECCurve(BcEc.ECCurve bc) { Bc = bc; }
        public static implicit operator BcEc.ECCurve(ECCurve c) => c?.Bc;
        public ECPoint createPoint(JBigInteger x, JBigInteger y) => new ECPoint(Bc.CreatePoint(x, y));
        public ECPoint decodePoint(byte[] encoded) => new ECPoint(Bc.DecodePoint(encoded));
        public sealed class Fp : ECCurve
        {
            public Fp(JBigInteger q, JBigInteger a, JBigInteger b) : base(new BcEc.FpCurve(q, a, b)) { }
        }
    }

    /// <summary>A point; getX/getY give the affine coordinates, as BouncyCastle-Java's did.</summary>
    public class ECPoint
    {
        public readonly BcEc.ECPoint Bc;
        public ECPoint(BcEc.ECPoint bc) { Bc = bc; }
        public static implicit operator BcEc.ECPoint(ECPoint p) => p?.Bc;
        public ECPoint multiply(JBigInteger k) => new ECPoint(Bc.Multiply(k).Normalize());
        public ECPoint add(ECPoint o) => new ECPoint(Bc.Add(o.Bc).Normalize());
        public ECFieldElement getX() => new ECFieldElement(Bc.Normalize().AffineXCoord.ToBigInteger());
        public ECFieldElement getY() => new ECFieldElement(Bc.Normalize().AffineYCoord.ToBigInteger());
        public byte[] getEncoded(bool compressed) => Bc.GetEncoded(compressed);
        public bool isInfinity() => Bc.IsInfinity;
        public sealed class Fp : ECPoint
        {
            public Fp(ECCurve curve, ECFieldElement x, ECFieldElement y) : base(curve.Bc.CreatePoint(x.toBigInteger(), y.toBigInteger())) { }
        }
    }

    public class ECFieldElement
    {
        private readonly JBigInteger x;
        public ECFieldElement(JBigInteger x) { this.x = x; }
        public JBigInteger toBigInteger() => x;
        /// <summary>
        /// The modulus q is dropped, so the element keeps only its value, unlike BouncyCastle-Java,
        /// whose Fp field element keeps q and does its arithmetic modulo q; here the element offers
        /// no arithmetic at all.
        /// </summary>
        public sealed class Fp : ECFieldElement { public Fp(JBigInteger q, JBigInteger x) : base(x) { } }
    }
}

namespace io.soft.algorithm.crypto.@params
{
    using io.soft.algorithm.math.ec;

    public class KeyParameter : BcP.KeyParameter, CipherParameters { public KeyParameter(byte[] key) : base(key) { } }
    public class ParametersWithIV : BcP.ParametersWithIV, CipherParameters { public ParametersWithIV(ICipherParameters p, byte[] iv) : base(p, iv) { } }
    public class ParametersWithRandom : BcP.ParametersWithRandom, CipherParameters { public ParametersWithRandom(ICipherParameters p, java.security.SecureRandom r) : base(p, r) { } }
    public class ParametersWithID : BcP.ParametersWithID, CipherParameters { public ParametersWithID(ICipherParameters p, byte[] id) : base(p, id) { } }
    public class AEADParameters : BcP.AeadParameters, CipherParameters { public AEADParameters(BcP.KeyParameter k, int macBits, byte[] nonce, byte[] aad) : base(k, macBits, nonce, aad) { } }

    public class ECDomainParameters : BcP.ECDomainParameters
    {
        public ECDomainParameters(ECCurve curve, ECPoint g, JBigInteger n) : base(curve.Bc, g.Bc, n) { }
        public ECDomainParameters(ECCurve curve, ECPoint g, JBigInteger n, JBigInteger h) : base(curve.Bc, g.Bc, n, h) { }
        public ECDomainParameters(ECCurve curve, ECPoint g, JBigInteger n, JBigInteger h, byte[] seed) : base(curve.Bc, g.Bc, n, h, seed) { }
        internal ECDomainParameters(BcP.ECDomainParameters d) : base(d.Curve, d.G, d.N, d.H, d.GetSeed()) { }
        /// <summary>
        /// Each call builds a fresh ECCurve or ECPoint wrapper, so two calls give different
        /// objects, unlike BouncyCastle-Java, which hands back the stored curve and generator
        /// themselves.
        /// </summary>
        public ECCurve getCurve() => new ECCurve(Curve);
        public ECPoint getG() => new ECPoint(G);
        public JBigInteger getN() => N;
        public JBigInteger getH() => H;
    }

    public class ECPrivateKeyParameters : BcP.ECPrivateKeyParameters, CipherParameters
    {
        public ECPrivateKeyParameters(JBigInteger d, BcP.ECDomainParameters p) : base(d, p) { }
        public JBigInteger getD() => D;
    }

    public class ECPublicKeyParameters : BcP.ECPublicKeyParameters, CipherParameters
    {
        public ECPublicKeyParameters(ECPoint q, BcP.ECDomainParameters p) : base(q.Bc, p) { }
        public ECPoint getQ() => new ECPoint(Q);
    }

    public class ECKeyGenerationParameters : BcP.ECKeyGenerationParameters
    {
        public ECKeyGenerationParameters(BcP.ECDomainParameters p, java.security.SecureRandom r) : base(p, r) { }
    }

    public class RSAKeyParameters : BcP.RsaKeyParameters, CipherParameters
    {
        public RSAKeyParameters(bool isPrivate, JBigInteger modulus, JBigInteger exponent) : base(isPrivate, modulus, exponent) { }
        public JBigInteger getModulus() => Modulus;
        public JBigInteger getExponent() => Exponent;
    }

    public class RSAPrivateCrtKeyParameters : BcP.RsaPrivateCrtKeyParameters, CipherParameters
    {
        public RSAPrivateCrtKeyParameters(JBigInteger modulus, JBigInteger publicExponent, JBigInteger privateExponent, JBigInteger p, JBigInteger q, JBigInteger dP, JBigInteger dQ, JBigInteger qInv)
            : base(modulus, publicExponent, privateExponent, p, q, dP, dQ, qInv) { }
        internal RSAPrivateCrtKeyParameters(BcP.RsaPrivateCrtKeyParameters k) : this(k.Modulus, k.PublicExponent, k.Exponent, k.P, k.Q, k.DP, k.DQ, k.QInv) { }
        public JBigInteger getModulus() => Modulus;
    }

    public class RSAKeyGenerationParameters : BcP.RsaKeyGenerationParameters
    {
        public RSAKeyGenerationParameters(JBigInteger e, java.security.SecureRandom r, int strength, int certainty) : base(e, r, strength, certainty) { }
    }

    public class SM2KeyExchangePrivateParameters : BcP.SM2KeyExchangePrivateParameters, CipherParameters
    {
        public SM2KeyExchangePrivateParameters(bool initiator, BcP.ECPrivateKeyParameters s, BcP.ECPrivateKeyParameters e) : base(initiator, s, e) { }
    }

    public class SM2KeyExchangePublicParameters : BcP.SM2KeyExchangePublicParameters, CipherParameters
    {
        public SM2KeyExchangePublicParameters(BcP.ECPublicKeyParameters s, BcP.ECPublicKeyParameters e) : base(s, e) { }
    }

    public class SM2KeyExchange : Bc.Agreement.SM2KeyExchange
    {
        public void init(ICipherParameters p) => Init(p);
        public byte[] calculateKey(int kLen, ICipherParameters p) => CalculateKey(kLen, p);
    }

    /// <summary>A key pair whose halves come back as the io.soft parameter types the callers cast to.</summary>
    public class AsymmetricCipherKeyPair
    {
        private readonly Bc.AsymmetricCipherKeyPair kp;
        public AsymmetricCipherKeyPair(Bc.AsymmetricCipherKeyPair kp) { this.kp = kp; }
        /// <summary>
        /// The key is rewrapped on every call, so repeated getPublic or getPrivate calls give
        /// distinct objects, unlike BouncyCastle-Java, which returns the stored key parameters
        /// themselves.
        /// </summary>
        public CipherParameters getPublic() => Wrap(kp.Public);
        public CipherParameters getPrivate() => Wrap(kp.Private);
        private static CipherParameters Wrap(AsymmetricKeyParameter k)
        {
            switch (k)
            {
                case BcP.ECPublicKeyParameters ec: return new ECPublicKeyParameters(new ECPoint(ec.Q), new ECDomainParameters(ec.Parameters));
                case BcP.ECPrivateKeyParameters ec: return new ECPrivateKeyParameters(ec.D, new ECDomainParameters(ec.Parameters));
                case BcP.RsaPrivateCrtKeyParameters rsa: return new RSAPrivateCrtKeyParameters(rsa);
                case BcP.RsaKeyParameters rsa: return new RSAKeyParameters(rsa.IsPrivate, rsa.Modulus, rsa.Exponent);
                // Any other key kind throws NotSupportedException here, whereas
                // BouncyCastle-Java's key pair hands back whatever key it holds.
                default: throw new System.NotSupportedException(k.GetType().Name);
            }
        }
    }

    public class ECKeyPairGenerator
    {
        private readonly Bc.Generators.ECKeyPairGenerator g = new Bc.Generators.ECKeyPairGenerator();
        public void init(ECKeyGenerationParameters p) => g.Init(p);
        public AsymmetricCipherKeyPair generateKeyPair() => new AsymmetricCipherKeyPair(g.GenerateKeyPair());
    }
}

namespace io.soft.algorithm.crypto.generator
{
    using io.soft.algorithm.crypto.@params;

    public class RSAKeyPairGenerator
    {
        private readonly Bc.Generators.RsaKeyPairGenerator g = new Bc.Generators.RsaKeyPairGenerator();
        public void init(RSAKeyGenerationParameters p) => g.Init(p);
        public AsymmetricCipherKeyPair generateKeyPair() => new AsymmetricCipherKeyPair(g.GenerateKeyPair());
    }
}
