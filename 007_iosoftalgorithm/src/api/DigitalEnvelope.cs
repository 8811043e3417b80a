using System;
using System.Runtime.CompilerServices;

using io.soft.algorithm.api.v1;
using io.soft.algorithm.util;
using js = ikvm.@internal;
using ss = IKVM.Attributes;

namespace io.soft.algorithm.api {

    using LineNumberTable = ss.LineNumberTableAttribute;
    using SourceFile = ss.SourceFileAttribute;
    using InnerClass = ss.InnerClassAttribute;
    using ModifiersAttribute = ss.ModifiersAttribute;
    using Modifiers = ss.Modifiers;

[SourceFile("DigitalEnvelope.java")]
     public class DigitalEnvelope : System.Object {

    // Asymmetric cipher that protects the symmetric key
Cipher cipher;
    // public key bytes
byte[] publicKey;
    // private key bytes
byte[] privateKey;
    // SymmetricAlg key size
int keySize;

    // Symmetric algorithm
SymmetricAlg symmetricAlg;

[LineNumberTable(new byte[] { 159, 176, 104, 105, 102, 103, 102, 102 })]
    [MethodImpl(MethodImplOptions.NoInlining)]private DigitalEnvelope(SymmetricAlg alg, int bits, byte[] publicKey, byte[] privateKey, Cipher cipher) : base() {
this.cipher = cipher;
this.publicKey = publicKey;
this.privateKey = privateKey;
keySize = bits;
symmetricAlg = alg;
}

/// <summary>
/// create a digital envelope instance. Using SM2 algorithm.
/// </summary>
/// <param name="sm2">SM2 instance</param>
/// <param name="alg">symmetric algorithm</param>
/// <param name="bits">key size in bits, see SymmetricAlg</param>
[LineNumberTable(new byte[] { 159, 185, 149 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public static DigitalEnvelope newInstance(SM2 sm2, SymmetricAlg alg, int bits) {
    // SM2 takes no mode or padding, so NONE and NoPadding are passed.
    Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(Algorithm.SM2, Mode.NONE, Padding.NoPadding);
    return new DigitalEnvelope(alg, bits, sm2.getPublicKey(), sm2.getPrivateKey(), cipher);
}

/// <summary>
/// create a digital envelope instance. Using RSA algorithm.
/// </summary>
/// <param name="rsa">RSA instance</param>
/// <param name="rsaPadding">see RSAPadding</param>
/// <param name="alg">symmetric algorithm</param>
/// <param name="bits">see SymmetricAlg</param>
[LineNumberTable(new byte[] { 159, 191, 145 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public static DigitalEnvelope newInstance(RSA rsa, RSAPadding rsaPadding, SymmetricAlg alg, int bits) {
    // The RSA padding chosen here is fixed for every envelope this instance seals and opens.
    Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(Algorithm.RSA, Mode.NONE, rsaPadding);
    return new DigitalEnvelope(alg, bits, rsa.getPublicKey(), rsa.getPrivateKey(), cipher);
}

/// <summary>
/// seal data(ECB) with public key and encrypt it. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 5, 112, 150 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual Envelope encryptECB(byte[] data, Padding padding) {
// A fresh symmetric key is drawn on every call, so sealing the same data twice yields different
// envelopes.
SymmetricKey key = SymmetricKey.newInstance(symmetricAlg, keySize);
// Only the raw key bytes are sent under the asymmetric cipher; the data itself never goes through
// RSA or SM2, which keeps it free of their size limits.
byte[] encryptedKey = cipher.encrypt(publicKey, key.getValue());
// The envelope carries the wrapped key and the ciphertext together, both hex-encoded; the opener
// needs both plus the same padding.
return new Envelope(Hex.encode(encryptedKey), Hex.encode(key.encryptECB(data, padding)));
}

/// <summary>
/// decrypt with private key and open. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 12, 103, 103, 118, 140 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual byte[] decryptECB(Envelope data, Padding padding) {
// Both parts are hex strings; a non-hex or odd-length value fails in Hex.decode before any
// decryption.
string encryptedKey = data.getEncryptedKey();
string encryptedData = data.getEncryptedData();
// The one-time key is recovered first with the private key, so an envelope sealed under a
// different public key fails here, not at the data step.
byte[] key = cipher.decrypt(privateKey, Hex.decode(encryptedKey));
// The key size comes from the decrypted bytes, not from keySize, so this instance can open
// envelopes sealed with another bit length of the same algorithm.
SymmetricKey symmetricKey = SymmetricKey.newInstance(symmetricAlg, key);
return symmetricKey.decryptECB(Hex.decode(encryptedData), padding);
}

/// <summary>
/// seal data(CBC) with public key and encrypt it. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 21, 112, 150 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual Envelope encryptCBC(byte[] data, byte[] iv, Padding padding) {
// The IV is not stored in the envelope; the caller must pass the same IV to decryptCBC.
SymmetricKey key = SymmetricKey.newInstance(symmetricAlg, keySize);
byte[] encryptedKey = cipher.encrypt(publicKey, key.getValue());
// Padding here must match the value given to decryptCBC or unpadding fails.
return new Envelope(Hex.encode(encryptedKey), Hex.encode(key.encryptCBC(data, iv, padding)));
}

/// <summary>
/// decrypt with private key and open. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 28, 103, 103, 118, 140 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual byte[] decryptCBC(Envelope data, byte[] iv, Padding padding) {
string encryptedKey = data.getEncryptedKey();
string encryptedData = data.getEncryptedData();
byte[] key = cipher.decrypt(privateKey, Hex.decode(encryptedKey));
SymmetricKey symmetricKey = SymmetricKey.newInstance(symmetricAlg, key);
// The iv must be the one used when sealing; a different iv corrupts at least the first block.
return symmetricKey.decryptCBC(Hex.decode(encryptedData), iv, padding);
}

/// <summary>
/// seal data(CFB) with public key and encrypt it. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 37, 112, 150 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual Envelope encryptCFB(byte[] data, byte[] iv, Padding padding) {
// As with CBC, the IV travels outside the envelope and must be kept by the caller.
SymmetricKey key = SymmetricKey.newInstance(symmetricAlg, keySize);
byte[] encryptedKey = cipher.encrypt(publicKey, key.getValue());
return new Envelope(Hex.encode(encryptedKey), Hex.encode(key.encryptCFB(data, iv, padding)));
}

/// <summary>
/// decrypt with private key and open. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 44, 103, 103, 118, 140 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual byte[] decryptCFB(Envelope data, byte[] iv, Padding padding) {
string encryptedKey = data.getEncryptedKey();
string encryptedData = data.getEncryptedData();
byte[] key = cipher.decrypt(privateKey, Hex.decode(encryptedKey));
SymmetricKey symmetricKey = SymmetricKey.newInstance(symmetricAlg, key);
return symmetricKey.decryptCFB(Hex.decode(encryptedData), iv, padding);
}

/// <summary>
/// seal data(OFB) with public key and encrypt it. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 53, 112, 150 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual Envelope encryptOFB(byte[] data, byte[] iv, Padding padding) {
// As with CBC, the IV travels outside the envelope and must be kept by the caller.
SymmetricKey key = SymmetricKey.newInstance(symmetricAlg, keySize);
byte[] encryptedKey = cipher.encrypt(publicKey, key.getValue());
return new Envelope(Hex.encode(encryptedKey), Hex.encode(key.encryptOFB(data, iv, padding)));
}

/// <summary>
/// decrypt with private key and open. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 60, 103, 103, 118, 140 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual byte[] decryptOFB(Envelope data, byte[] iv, Padding padding) {
string encryptedKey = data.getEncryptedKey();
string encryptedData = data.getEncryptedData();
byte[] key = cipher.decrypt(privateKey, Hex.decode(encryptedKey));
SymmetricKey symmetricKey = SymmetricKey.newInstance(symmetricAlg, key);
return symmetricKey.decryptOFB(Hex.decode(encryptedData), iv, padding);
}

/// <summary>
/// seal data(CTR) with public key and encrypt it. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 69, 112, 150 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual Envelope encryptCTR(byte[] data, byte[] iv, Padding padding) {
// Reusing an IV is more harmful in counter mode, but each call here uses a new key, so one IV per
// key is kept even if the caller repeats it.
SymmetricKey key = SymmetricKey.newInstance(symmetricAlg, keySize);
byte[] encryptedKey = cipher.encrypt(publicKey, key.getValue());
return new Envelope(Hex.encode(encryptedKey), Hex.encode(key.encryptCTR(data, iv, padding)));
}

/// <summary>
/// decrypt with private key and open. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 76, 103, 103, 118, 140 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual byte[] decryptCTR(Envelope data, byte[] iv, Padding padding) {
string encryptedKey = data.getEncryptedKey();
string encryptedData = data.getEncryptedData();
byte[] key = cipher.decrypt(privateKey, Hex.decode(encryptedKey));
SymmetricKey symmetricKey = SymmetricKey.newInstance(symmetricAlg, key);
return symmetricKey.decryptCTR(Hex.decode(encryptedData), iv, padding);
}

/// <summary>
/// seal data(CTR) with public key and encrypt it. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 85, 112, 150 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual Envelope encryptCTR(byte[] data, Padding padding) {
// This overload takes no IV; whatever counter start SymmetricKey uses must be the same one
// decryptCTR without an IV uses.
SymmetricKey key = SymmetricKey.newInstance(symmetricAlg, keySize);
byte[] encryptedKey = cipher.encrypt(publicKey, key.getValue());
return new Envelope(Hex.encode(encryptedKey), Hex.encode(key.encryptCTR(data, padding)));
}

/// <summary>
/// decrypt with private key and open. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 92, 103, 103, 118, 140 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual byte[] decryptCTR(Envelope data, Padding padding) {
string encryptedKey = data.getEncryptedKey();
string encryptedData = data.getEncryptedData();
byte[] key = cipher.decrypt(privateKey, Hex.decode(encryptedKey));
SymmetricKey symmetricKey = SymmetricKey.newInstance(symmetricAlg, key);
return symmetricKey.decryptCTR(Hex.decode(encryptedData), padding);
}

/// <summary>
/// seal data(GCM) with public key and encrypt it. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 101, 112, 150 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual Envelope encryptGCM(byte[] data, byte[] iv, byte[] aad) {
// The aad is authenticated but not encrypted or stored; decryptGCM must be given the same bytes.
SymmetricKey key = SymmetricKey.newInstance(symmetricAlg, keySize);
byte[] encryptedKey = cipher.encrypt(publicKey, key.getValue());
return new Envelope(Hex.encode(encryptedKey), Hex.encode(key.encryptGCM(data, iv, aad)));
}

/// <summary>
/// decrypt with private key and open. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 108, 103, 103, 118, 140 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual byte[] decryptGCM(Envelope data, byte[] iv, byte[] aad) {
string encryptedKey = data.getEncryptedKey();
string encryptedData = data.getEncryptedData();
byte[] key = cipher.decrypt(privateKey, Hex.decode(encryptedKey));
SymmetricKey symmetricKey = SymmetricKey.newInstance(symmetricAlg, key);
// A wrong iv, aad or tampered ciphertext makes GCM decryption fail rather than return altered
// data.
return symmetricKey.decryptGCM(Hex.decode(encryptedData), iv, aad);
}

/// <summary>
/// seal data(GCM) with public key and encrypt it. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 117, 112, 150 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual Envelope encryptGCM(byte[] data, byte[] iv) {
// Overload without associated data; open it with the matching decryptGCM that also takes no aad.
SymmetricKey key = SymmetricKey.newInstance(symmetricAlg, keySize);
byte[] encryptedKey = cipher.encrypt(publicKey, key.getValue());
return new Envelope(Hex.encode(encryptedKey), Hex.encode(key.encryptGCM(data, iv)));
}

/// <summary>
/// decrypt with private key and open. Using SM2 or RSA algorithm.
/// </summary>
[LineNumberTable(new byte[] { 124, 103, 103, 118, 140 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public virtual byte[] decryptGCM(Envelope data, byte[] iv) {
string encryptedKey = data.getEncryptedKey();
string encryptedData = data.getEncryptedData();
byte[] key = cipher.decrypt(privateKey, Hex.decode(encryptedKey));
SymmetricKey symmetricKey = SymmetricKey.newInstance(symmetricAlg, key);
return symmetricKey.decryptGCM(Hex.decode(encryptedData), iv);
}

/// <summary>
/// Immutable pair of hex strings; both are set once in the constructor.
/// </summary>
[InnerClass(null, Modifiers.Public | Modifiers.Static)]
[SourceFile("DigitalEnvelope.java")]
    public class Envelope : System.Object {

[Modifiers(Modifiers.Private | Modifiers.Final)]private string encryptedKey;
[Modifiers(Modifiers.Private | Modifiers.Final)]private string encryptedData;

[LineNumberTable(new byte[] { 159, 162, 104, 103, 103 })]
    [MethodImpl(MethodImplOptions.NoInlining)]public Envelope(string encryptedKey, string encryptedData) : base(){
this.encryptedKey = encryptedKey;
this.encryptedData = encryptedData;
}

public virtual string getEncryptedKey() {
return encryptedKey;
}

public virtual string getEncryptedData() {
return encryptedData;}
}

}
}
