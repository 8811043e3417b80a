/*
 * Wraps an RSA key pair held as raw byte arrays and offers signing, verification, encryption and
 * decryption with it, plus the RSAPadding enum used to pick the padding. A key pair comes either
 * from caller-supplied bytes or from KeyPairGenerator.getRSA, and both paths end in the private
 * constructor. Every operation builds a fresh Signature or Cipher from the v1 API on each call, so
 * an instance keeps no per-call state. Signing and decryption use the private key, while
 * verification and encryption use the public key.
 */
using System;
using System.Runtime.CompilerServices;

using io.soft.algorithm.api.v1;
using io.soft.algorithm.util;
using js = ikvm.@internal;
using ss = IKVM.Attributes;

namespace io.soft.algorithm.api {

    using LineNumberTable = ss.LineNumberTableAttribute;
    using SourceFile = ss.SourceFileAttribute;
    using ModifiersAttribute = ss.ModifiersAttribute;
    using Modifiers = ss.Modifiers;
    using SignatureAttribute = ss.SignatureAttribute;
    using ImplementsAttribute = ss.ImplementsAttribute;
    using HideFromJavaAttribute = ss.HideFromJavaAttribute;

[SourceFile("RSA.java")]
    public class RSA : System.Object {

/// <summary>
/// Both key arrays are assigned as passed and the getters return the same references, so a caller
/// that changes a returned array also changes the key this instance uses.
/// </summary>
[Modifiers(Modifiers.Private | Modifiers.Final)]private byte[] publicKey;
[Modifiers(Modifiers.Private | Modifiers.Final)]private byte[] privateKey;

public virtual byte[] getPublicKey() {
return publicKey;
}

public virtual byte[] getPrivateKey() {
return privateKey;
}

[LineNumberTable((ushort)33)]
    [MethodImpl(MethodImplOptions.NoInlining)]public static RSA newInstance(byte[] publicKey, byte[] privateKey) {
    return new RSA(publicKey, privateKey);
}

[LineNumberTable(new byte[] { 159, 155, 104, 103, 103 })]
    [MethodImpl(MethodImplOptions.NoInlining)]private RSA(byte[] publicKey, byte[] privateKey) : base() {
this.publicKey = publicKey;
this.privateKey = privateKey;
}

[LineNumberTable(new byte[] { 159, 169, 104, 103 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public static RSA newInstance(int bits, int publicExponent) {
    // bits and publicExponent go to the generator unchanged, and generator() is called once to
    // produce the pair that is then wrapped through the byte-array factory.
    KeyPairGenerator generator = io.soft.algorithm.api.v1.KeyPairGenerator.getRSA(bits, publicExponent);
    KeyPair keyPair = generator.generator();
    return newInstance(keyPair.getPublicKey(), keyPair.getPrivateKey());
}

[LineNumberTable(new byte[] { 159, 179, 112 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual byte[] sign(byte[] data) {
// Pairs RSA with Algorithm.NONE in place of a digest, unlike the overload that takes a DigestAlg.
Signature signature = io.soft.algorithm.api.v1.Signature.getInstance(Algorithm.RSA, Algorithm.NONE);
return signature.sign(privateKey, data);
}

[LineNumberTable(new byte[] { 159, 184, 112 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual bool verify(byte[] sign, byte[] data) {
Signature signature = io.soft.algorithm.api.v1.Signature.getInstance(Algorithm.RSA, Algorithm.NONE);
// Signature.verify takes the data before the signature, which is the reverse of this method's own
// parameter order.
return signature.verify(publicKey, data, sign);
}

[LineNumberTable(new byte[] { 159, 189, 125, 118 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual byte[] sign(byte[] data, DigestAlg digest) {
// The check runs before digest.name() is called, so a null digest yields this message rather than
// a null dereference. Algorithm.valueOf then maps the digest to an Algorithm by constant name.
Checker.check(digest!=null, "Illegal argument `digest`: digest must not be null.");
Signature signature = io.soft.algorithm.api.v1.Signature.getInstance(Algorithm.RSA, Algorithm.valueOf(digest.name()));
return signature.sign(privateKey, data);
}

[LineNumberTable(new byte[] { 3, 125, 118 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual bool verify(byte[] sign, byte[] data, DigestAlg digest) {
Checker.check(digest!=null, "Illegal argument `digest`: digest must not be null.");
Signature signature = io.soft.algorithm.api.v1.Signature.getInstance(Algorithm.RSA, Algorithm.valueOf(digest.name()));
return signature.verify(publicKey, data, sign);
}

[LineNumberTable(new byte[] { 9, 125, 113 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual byte[] encrypt(byte[] data, RSAPadding padding) {
Checker.check(padding!=null, "Illegal argument `padding`: padding must not be null.");
// Mode.NONE is used because RSA encrypts the whole input as one block under the chosen padding
// rather than running a block-cipher mode.
Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(Algorithm.RSA, Mode.NONE, padding);
return cipher.encrypt(publicKey, data);
}

[LineNumberTable(new byte[] { 15, 125, 113 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual byte[] decrypt(byte[] data, RSAPadding padding) {
Checker.check(padding!=null, "Illegal argument `padding`: padding must not be null.");
Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(Algorithm.RSA, Mode.NONE, padding);
return cipher.decrypt(privateKey, data);
}
}

[SourceFile("RSA.java")][Implements(new string[] { "io.soft.algorithm.api.DataPadding" })]
[Modifiers(Modifiers.Public | Modifiers.Final | Modifiers.Super | Modifiers.Enum)]
[Signature("Ljava/lang/Enum<Lio/soft/algorithm/api/RSAPadding;>;Lio/soft/algorithm/api/DataPadding;")]
    [Serializable]public sealed class RSAPadding : java.lang.Enum, DataPadding {

// The __Enum numbers match the ordinals passed in the static constructor (0, 1 and 2).
[Serializable]
[HideFromJava]public enum __Enum {
        NoPadding = 0,
        PKCS1Padding = 1,
        OAEPWithMGFAndSHA256Padding = 2
    }

// Holds the constants in ordinal order. values() and valueOf(name) both depend on it being filled
// by the static constructor.
[Modifiers(Modifiers.Private | Modifiers.Static | Modifiers.Final | Modifiers.Synthetic)]private static RSAPadding[] allValues;
[Modifiers(Modifiers.Public | Modifiers.Final | Modifiers.Static | Modifiers.Enum)]public static RSAPadding NoPadding;
[Modifiers(Modifiers.Public | Modifiers.Final | Modifiers.Static | Modifiers.Enum)]public static RSAPadding PKCS1Padding;
[Modifiers(Modifiers.Public | Modifiers.Final | Modifiers.Static | Modifiers.Enum)]public static RSAPadding OAEPWithMGFAndSHA256Padding;

[Signature("()V")]
[LineNumberTable((ushort)3)]
    [MethodImpl(MethodImplOptions.NoInlining)]private RSAPadding(string name, int ordinal) : base (name, ordinal) {System.GC.KeepAlive(this);
}

[LineNumberTable((ushort)3)]
    [MethodImpl(MethodImplOptions.NoInlining)]public static RSAPadding[] values() {
    // Returns a clone so callers cannot reorder or overwrite the shared array.
    return (RSAPadding[])RSAPadding.allValues.Clone();
}

[LineNumberTable((ushort)3)]
    [MethodImpl(MethodImplOptions.NoInlining)]public static RSAPadding valueOf(string name) {
    // The lookup uses the exact constant name, so "PKCS1Padding" returns PKCS1Padding and the name
    // is case-sensitive.
    return (RSAPadding)java.lang.Enum.valueOf(ikvm.@internal.ClassLiteral<RSAPadding>.Value, name);
}
// Creates each constant with its name and ordinal, then records all three in allValues in the same
// order.
[LineNumberTable(new byte[] { 159, 146, 112, 112, 240, 61 })]
    static RSAPadding() {
    RSAPadding.NoPadding = new RSAPadding("NoPadding", 0);
    RSAPadding.PKCS1Padding = new RSAPadding("PKCS1Padding", 1);
    RSAPadding.OAEPWithMGFAndSHA256Padding = new RSAPadding("OAEPWithMGFAndSHA256Padding", 2);
    RSAPadding.allValues = new RSAPadding[] { NoPadding, PKCS1Padding, OAEPWithMGFAndSHA256Padding };
}
}

}
