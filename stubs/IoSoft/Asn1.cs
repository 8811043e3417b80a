// Stand-in (continued) for 007's repackaged BouncyCastle-Java: the ASN.1 types, named curves,
// JCE/JCA key classes and byte helpers, handed on to BouncyCastle.Cryptography. The ASN.1 types
// wrap the package's objects because the callers cast what a parse gives back. See Crypto.cs.
using System.Collections;
using Org.BouncyCastle.Asn1;
using BcX9 = Org.BouncyCastle.Asn1.X9;
using BcP = Org.BouncyCastle.Crypto.Parameters;
using JBigInteger = java.math.BigInteger;

namespace io.soft.algorithm.asn1
{
    using io.soft.algorithm.math.ec;

    public interface ASN1Encodable { ASN1Primitive toASN1Primitive(); }

    public abstract class ASN1Object : java.lang.Object, ASN1Encodable
    {
        public abstract ASN1Primitive toASN1Primitive();
        public byte[] getEncoded() => toASN1Primitive().Bc.GetEncoded();
        public byte[] getEncoded(string encoding) => toASN1Primitive().Bc.GetEncoded(encoding);
    }

    public class ASN1Primitive : ASN1Object
    {
        public readonly Asn1Object Bc;
        internal ASN1Primitive(Asn1Object bc) { Bc = bc; }
        public override ASN1Primitive toASN1Primitive() => this;
        public static ASN1Primitive fromByteArray(byte[] data) => Wrap(Asn1Object.FromByteArray(data));

        internal static ASN1Primitive Wrap(Asn1Encodable e)
        {
            var o = e?.ToAsn1Object();
            // Only integers, sequences, object identifiers and tagged objects get their own
            // wrapper; any other kind, such as an octet string, stays a bare ASN1Primitive, unlike
            // BouncyCastle-Java, which hands back its own subclass.
            switch (o)
            {
                case null: return null;
                case DerInteger i: return new ASN1Integer(i);
                case Asn1Sequence s: return new ASN1Sequence(s);
                case DerObjectIdentifier id: return new ASN1ObjectIdentifier(id);
                case Asn1TaggedObject t: return new ASN1TaggedObject(t);
                default: return new ASN1Primitive(o);
            }
        }
        internal static Asn1Encodable ToBc(ASN1Encodable e) => e.toASN1Primitive().Bc;
        internal static ASN1Primitive WrapBc(Asn1Encodable e) => Wrap(e);
    }

    public class ASN1Integer : ASN1Primitive
    {
        internal ASN1Integer(DerInteger i) : base(i) { }
        public ASN1Integer(JBigInteger value) : base(new DerInteger(value)) { }
        public JBigInteger getValue() => ((DerInteger)Bc).Value;
    }

    public class ASN1ObjectIdentifier : ASN1Primitive
    {
        internal ASN1ObjectIdentifier(DerObjectIdentifier id) : base(id) { }
        /// <summary>
        /// A null argument throws here and a byte array fails the cast, where BouncyCastle-Java's
        /// getInstance returns null for null and parses a byte array.
        /// </summary>
        public static ASN1ObjectIdentifier getInstance(object o) => new ASN1ObjectIdentifier(DerObjectIdentifier.GetInstance(ToBc((ASN1Encodable)o)));
    }

    public class ASN1TaggedObject : ASN1Primitive
    {
        internal ASN1TaggedObject(Asn1TaggedObject t) : base(t) { }
    }

    public class ASN1EncodableVector
    {
        internal readonly Asn1EncodableVector Bc = new Asn1EncodableVector();
        public void add(ASN1Encodable e) => Bc.Add(ToBc(e));
        private static Asn1Encodable ToBc(ASN1Encodable e) => ASN1Primitive.ToBc(e);
    }

    public class ASN1Sequence : ASN1Primitive
    {
        internal ASN1Sequence(Asn1Sequence s) : base(s) { }
        private Asn1Sequence Seq => (Asn1Sequence)Bc;
        /// <summary>
        /// Null or a byte array throws here too; BouncyCastle-Java gives null for null and parses
        /// the bytes.
        /// </summary>
        public static ASN1Sequence getInstance(object o) => o is ASN1Sequence s ? s : new ASN1Sequence(Asn1Sequence.GetInstance(ToBc((ASN1Encodable)o)));
        public static ASN1Sequence getInstance(ASN1TaggedObject o, bool explicitly) => new ASN1Sequence(Asn1Sequence.GetInstance((Asn1TaggedObject)o.Bc, explicitly));
        public int size() => Seq.Count;
        public ASN1Encodable getObjectAt(int i) => Wrap(Seq[i]);
        public java.util.Enumeration getObjects() => new Objects(Seq.GetEnumerator());

        private sealed class Objects : java.util.Enumeration
        {
            private readonly IEnumerator e;
            private bool? has;
            public Objects(IEnumerator e) { this.e = e; }
            public bool hasMoreElements() => has ?? (has = e.MoveNext()).Value;
            public object nextElement()
            {
                // Reading past the end throws InvalidOperationException, where BouncyCastle-Java's
                // enumeration throws NoSuchElementException.
                if (!hasMoreElements()) throw new System.InvalidOperationException("no more elements");
                has = null;
                return ASN1Primitive.WrapBc((Asn1Encodable)e.Current);
            }
        }
    }

    public class DERSequence : ASN1Sequence
    {
        public DERSequence(ASN1EncodableVector v) : base(new DerSequence(v.Bc)) { }
        public DERSequence(ASN1Encodable[] items) : base(new DerSequence(System.Array.ConvertAll(items, ToBc))) { }
    }

    public class ASN1InputStream
    {
        private readonly Asn1InputStream s;
        public ASN1InputStream(java.io.InputStream input) { s = new Asn1InputStream(input.Stream); }
        public ASN1Primitive readObject() => ASN1Primitive.WrapBc(s.ReadObject());
    }

    public class X9ECParameters
    {
        protected readonly BcX9.X9ECParameters p;
        public X9ECParameters(BcX9.X9ECParameters p) { this.p = p; }
        public ECCurve getCurve() => new ECCurve(p.Curve);
        public ECPoint getG() => new ECPoint(p.G);
        public JBigInteger getN() => p.N;
        public JBigInteger getH() => p.H;
        public byte[] getSeed() => p.GetSeed();
    }

    public static class SECNamedCurves
    {
        public static X9ECParameters getByName(string name) { var p = Org.BouncyCastle.Asn1.Sec.SecNamedCurves.GetByName(name); return p == null ? null : new X9ECParameters(p); }
    }

    public static class NISTNamedCurves
    {
        public static X9ECParameters getByName(string name) { var p = Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName(name); return p == null ? null : new X9ECParameters(p); }
    }
}

namespace io.soft.algorithm.jce
{
    public class ECNamedCurveParameterSpec : asn1.X9ECParameters
    {
        public ECNamedCurveParameterSpec(BcX9.X9ECParameters p) : base(p) { }
    }

    public static class ECNamedCurveTable
    {
        /// <summary>
        /// A dotted OID string gives null here, as only names are looked up; BouncyCastle-Java's
        /// table also tries the string as an OID.
        /// </summary>
        public static ECNamedCurveParameterSpec getParameterSpec(string name) { var p = BcX9.ECNamedCurveTable.GetByName(name); return p == null ? null : new ECNamedCurveParameterSpec(p); }
    }
}

namespace io.soft.algorithm.jcajce.provider.asymmetric.rsa
{
    public class BCRSAPublicKey
    {
        private readonly BcP.RsaKeyParameters k;
        public BCRSAPublicKey(BcP.RsaKeyParameters k) { this.k = k; }
        public JBigInteger getModulus() => k.Modulus;
    }

    public class BCRSAPrivateCrtKey
    {
        private readonly BcP.RsaPrivateCrtKeyParameters k;
        public BCRSAPrivateCrtKey(BcP.RsaPrivateCrtKeyParameters k) { this.k = k; }
        public byte[] getEncoded() => Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(k).GetDerEncoded();
    }
}

namespace io.soft.algorithm.util
{
    public static class Hex
    {
        /// <summary>
        /// Returns the hex as a string, where BouncyCastle-Java's Hex.encode returns it as ASCII
        /// bytes and toHexString gives the string.
        /// </summary>
        public static string encode(byte[] b) => Org.BouncyCastle.Utilities.Encoders.Hex.ToHexString(b);
        public static byte[] decode(string s) => Org.BouncyCastle.Utilities.Encoders.Hex.Decode(s);
    }

    public static class BigIntegers
    {
        public static byte[] asUnsignedByteArray(JBigInteger v) => Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(v);
    }

    public static class ByteUtils
    {
        public static byte[] copyBytes(byte[] b) => (byte[])b.Clone();
        public static byte[] subByteArray(byte[] b, int start, int len) { var r = new byte[len]; System.Array.Copy(b, start, r, 0, len); return r; }
    }
}
