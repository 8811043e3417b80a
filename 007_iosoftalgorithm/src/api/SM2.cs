/*
 * Wraps an SM2 key pair held as byte arrays and offers encryption, decryption, signing,
 * verification and key agreement by handing each call to a Cipher, Signature or KeyAgreement
 * object from the v1 API. Instances come only from the two static newInstance factories: one
 * generates a pair and the other takes caller-supplied keys. Signing and verification first set a
 * user ID, either the one passed in or the class-wide DEFAULT_USER_ID filled by the static
 * constructor. Private helpers convert between a 64-byte raw signature and a DER sequence of two
 * integers. Another pair moves a ciphertext's 32-byte block between offset 64 and the end, so
 * callers can use either byte order.
 */
using IKVM.Attributes;
using IKVM.Runtime;
using io.soft.algorithm.asn1;
using io.soft.algorithm.exception;
using io.soft.algorithm.util;
using java.math;
using System;
using System.Runtime.CompilerServices;


namespace io.soft.algorithm.api
{
    public sealed class SM2 : java.lang.Object
    {
        /// <summary>
        /// Stored as given, except that newInstance(byte[],byte[]) turns a 65-byte key led by 4
        /// into 64 bytes; it may be null when only a private key was supplied.
        /// </summary>
        [Modifiers(Modifiers.Private)]
        private byte[] publicKey;

        /// <summary>
        /// Stored with no length check; sign, decrypt and keyExchange hand it straight to the v1
        /// engines.
        /// </summary>
        [Modifiers(Modifiers.Private)]
        private byte[] privateKey;

        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Runtime.CompilerServices.SpecialName]
        public static void Initialize()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        159, 175, 120, 104, 107, 138
        })]
        public static SM2 newInstance(byte[] publicKey, byte[] privateKey)
        {
            // A 65-byte key whose first byte is 4 has that byte dropped, keeping the 64 bytes
            // after it; for example 04|A|B becomes A|B. Null and any other length or prefix are
            // stored unchanged.
            if (publicKey != null && publicKey.Length == 65 && (int)publicKey[0] == 4)
            {
                byte[] numArray = new byte[64];
                ByteCodeHelper.arraycopy_primitive_1((Array)publicKey, 1, (Array)numArray, 0, 64);
                return new SM2(numArray, privateKey);
            }
            else
                return new SM2(publicKey, privateKey);
        }

        /// <summary>
        /// User ID for every overload that takes none; filled once in the static constructor from
        /// the bytes of a fixed 16-character string.
        /// </summary>
        [Modifiers(Modifiers.Private)]
        private static byte[] DEFAULT_USER_ID;

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        40, 117
        })]
        public byte[] encrypt(byte[] data)
        {
            // Returns the ciphertext in whatever block order the v1 Cipher produces;
            // encryptWithC1C2C3 reorders that same output.
            io.soft.algorithm.api.v1.Cipher instance = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.SM2, io.soft.algorithm.api.v1.Mode.NONE, Padding.NoPadding);
            return instance.encrypt(this.publicKey, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        50, 117
        })]
        public byte[] encryptWithC1C2C3(byte[] data)
        {
            io.soft.algorithm.api.v1.Cipher instance = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.SM2, io.soft.algorithm.api.v1.Mode.NONE, Padding.NoPadding);
            // Moves the 32-byte block at offset 64 to the end of the v1 output; decryptWithC1C2C3
            // expects input in this reordered layout.
            return this.C1C3C2ToC1C2C3(instance.encrypt(this.publicKey, data));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
      159, 184, 112, 108
    })]
        public byte[] sign(byte[] data)
        {
            // The user ID enters the SM2 signature, so a signature made here verifies only with
            // the same default ID, as verify(byte[],byte[]) uses.
            io.soft.algorithm.api.v1.Signature instance = io.soft.algorithm.api.v1.Signature.getInstance(io.soft.algorithm.api.v1.Algorithm.SM2, io.soft.algorithm.api.v1.Algorithm.NONE);
            instance.setUserID(SM2.DEFAULT_USER_ID);
            // Yields the raw form that signWithDer splits into two 32-byte halves.
            return instance.sign(this.privateKey, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
      4, 112, 108
    })]
        public bool verify(byte[] sign, byte[] data)
        {
            io.soft.algorithm.api.v1.Signature instance = io.soft.algorithm.api.v1.Signature.getInstance(io.soft.algorithm.api.v1.Algorithm.SM2, io.soft.algorithm.api.v1.Algorithm.NONE);
            instance.setUserID(SM2.DEFAULT_USER_ID);
            // The v1 verify takes the message before the signature, the reverse of this method's
            // parameter order.
            return instance.verify(this.publicKey, data, sign);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        45, 117
        })]
        public byte[] decrypt(byte[] data)
        {
            io.soft.algorithm.api.v1.Cipher instance = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.SM2, io.soft.algorithm.api.v1.Mode.NONE, Padding.NoPadding);
            // Expects the ciphertext in the v1 Cipher's own order, as encrypt returns it.
            return instance.decrypt(this.privateKey, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        55, 117
        })]
        public byte[] decryptWithC1C2C3(byte[] data)
        {
            io.soft.algorithm.api.v1.Cipher instance = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.SM2, io.soft.algorithm.api.v1.Mode.NONE, Padding.NoPadding);
            // Restores the v1 order before decrypting; input under 96 bytes is rejected by the
            // conversion before the Cipher is used.
            return instance.decrypt(this.privateKey, this.C1C2C3ToC1C3C2(data));
        }

        public byte[] getPublicKey()
        {
            // Returns the stored array itself, so changes the caller makes to it alter this
            // instance's key.
            return this.publicKey;
        }

        public byte[] getPrivateKey()
        {
            // keyExchange reads other instances' keys through these getters.
            return this.privateKey;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
      159, 163, 104, 103, 103
    })]
        private SM2(byte[] publicKey, byte[] privateKey)
        {
            // Stores references only; nothing is copied or checked.
            this.publicKey = publicKey;
            this.privateKey = privateKey;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        160, 77, 104, 104, 107, 108, 102, 119, 151, 127, 21, 98
        })]
        [Throws(new string[] {
        "io.soft.algorithm.exception.AlgorithmCallingException"
        })]
        private byte[] encodeDERSignature(byte[] signature)
        {
            // Splits the raw signature into its first and second 32-byte halves, so it must be at
            // least 64 bytes; bytes past 64 are ignored.
            byte[] numArray1 = new byte[32];
            byte[] numArray2 = new byte[32];
            ByteCodeHelper.arraycopy_primitive_1((Array)signature, 0, (Array)numArray1, 0, 32);
            ByteCodeHelper.arraycopy_primitive_1((Array)signature, 32, (Array)numArray2, 0, 32);
            ASN1EncodableVector asN1EncodableVector = new ASN1EncodableVector();
            ASN1EncodableVector local9 = asN1EncodableVector;
            // Signum 1 keeps each half non-negative even when its top bit is set, so a half such
            // as 0x80.. encodes as a positive DER integer.
            local9.add(new ASN1Integer(new BigInteger(1, numArray1)));
            ASN1EncodableVector local10 = asN1EncodableVector;
            local10.add(new ASN1Integer(new BigInteger(1, numArray2)));
            try
            {
                // The sequence holds the first half then the second; decodeDERSignature reads them
                // back in that order.
                return new DERSequence(asN1EncodableVector).getEncoded();
            }
            catch (global::java.io.IOException ex)
            {
                // An IOException from encoding is rethrown as AlgorithmCallingException with the
                // cause kept.
                string message = "Encode DER signature failed.";
                throw new AlgorithmCallingException(message, ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        160, 98, 125, 140, 108, 103, 113, 114, 105, 110, 111, 109, 110, 127, 36, 98
        })]
        [Throws(new string[] {
        "io.soft.algorithm.exception.AlgorithmCallingException"
        })]
        private byte[] decodeDERSignature(byte[] signature)
        {
            Checker.check(signature != null, "the sign of sm2 signature verify can not be null.", new object[0]);
            ASN1InputStream aSN1InputStream = new ASN1InputStream((global::java.io.InputStream)new global::java.io.ByteArrayInputStream(signature));
            try
            {
                // A top-level object that is not a sequence fails this cast, and fewer than two
                // elements fail at nextElement; both end in the catch below. Elements after the
                // second are ignored.
                ASN1Sequence asN1Sequence = (ASN1Sequence)aSN1InputStream.readObject();
                global::java.util.Enumeration enumeration = asN1Sequence.getObjects();
                BigInteger bigInteger1 = ((ASN1Integer)enumeration.nextElement()).getValue();
                BigInteger bigInteger2 = ((ASN1Integer)enumeration.nextElement()).getValue();
                byte[] numArray1 = new byte[64];
                // toByteArray gives minimal two's-complement bytes, so it may return 33 bytes with
                // a leading zero or fewer than 32; format brings each to exactly 32 before packing
                // them as first|second.
                byte[] numArray2 = this.format(bigInteger1.toByteArray());
                byte[] numArray3 = this.format(bigInteger2.toByteArray());
                ByteCodeHelper.arraycopy_primitive_1((Array)numArray2, 0, (Array)numArray1, 0, 32);
                ByteCodeHelper.arraycopy_primitive_1((Array)numArray3, 0, (Array)numArray1, 32, 32);
                return numArray1;
            }
            catch (global::System.Exception ex) when (!(ex is global::java.lang.Error))
            {
                string message = "Parse DER signature failed.";
                throw new AlgorithmCallingException(message, ex);
            }
        }

        [LineNumberTable(new byte[] {
        160, 123, 105, 130, 104, 105, 148, 143
        })]
        private byte[] format(byte[] bytes)
        {
            // Returns the same array, not a copy, when it already holds 32 bytes.
            if (bytes.Length == 32)
                return bytes;
            byte[] numArray = new byte[32];
            if (bytes.Length > 32)
            {
                // Keeps the low-order 32 bytes; for a 33-byte toByteArray result this drops just
                // the leading zero sign byte.
                ByteCodeHelper.arraycopy_primitive_1((Array)bytes, bytes.Length - 32, (Array)numArray, 0, 32);
            }
            else
            {
                // Right-aligns into the zeroed array; for example a 31-byte value lands at offsets
                // 1 to 31, leaving a zero at offset 0.
                ByteCodeHelper.arraycopy_primitive_1((Array)bytes, 0, (Array)numArray, 32 - bytes.Length, bytes.Length);
            }
            return numArray;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Throws(new string[] {
        "io.soft.algorithm.exception.AlgorithmCallingException"
        })]
        [LineNumberTable(new byte[] {
        123, 111, 144, 104, 107, 112, 112
        })]
        private byte[] C1C3C2ToC1C2C3(byte[] cipherText)
        {
            // 96 is the 64-byte head plus the 32-byte block; a 96-byte input has an empty
            // remainder and comes out unchanged.
            if (cipherText == null || cipherText.Length < 96)
            {
                string message = "Illegal cipherText, the size must be more than 96 bytes.";
                throw new AlgorithmCallingException(message);
            }
            else
            {
                // With n the input length, bytes 0 to 63 stay, bytes 96 to n-1 move to offset 64,
                // and bytes 64 to 95 move to the last 32. For n = 100 the 4 tail bytes land at 64
                // to 67 and the block at 68 to 99.
                byte[] numArray = new byte[cipherText.Length];
                IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((Array)cipherText, 0, (Array)numArray, 0, 64);
                IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((Array)cipherText, 96, (Array)numArray, 64, cipherText.Length - 96);
                IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((Array)cipherText, 64, (Array)numArray, cipherText.Length - 32, 32);
                return numArray;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Throws(new string[] {
        "io.soft.algorithm.exception.AlgorithmCallingException"
        })]
        [LineNumberTable(new byte[] {
        106, 111, 144, 104, 107, 112, 112
        })]
        private byte[] C1C2C3ToC1C3C2(byte[] cipherText)
        {
            // Same minimum as the forward conversion, so any output of C1C3C2ToC1C2C3 is accepted.
            if (cipherText == null || cipherText.Length < 96)
            {
                string message = "Illegal cipherText, the size must be more than 95 bytes.";
                throw new AlgorithmCallingException(message);
            }
            else
            {
                // Exact inverse of C1C3C2ToC1C2C3: the last 32 bytes return to offset 64 and the
                // rest shifts to 96. For n = 100, bytes 68 to 99 go to 64 to 95 and bytes 64 to 67
                // go to 96 to 99.
                byte[] numArray = new byte[cipherText.Length];
                IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((Array)cipherText, 0, (Array)numArray, 0, 64);
                IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((Array)cipherText, cipherText.Length - 32, (Array)numArray, 64, 32);
                IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((Array)cipherText, 64, (Array)numArray, 96, cipherText.Length - 96);
                return numArray;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        159, 169, 102, 103
        })]
        public static SM2 newInstance()
        {
            // The generated public key is stored as returned, without the 65-byte prefix handling
            // of the other factory.
            io.soft.algorithm.api.v1.KeyPair keyPair = io.soft.algorithm.api.v1.KeyPairGenerator.getSM2().generator();
            return new SM2(keyPair.getPublicKey(), keyPair.getPrivateKey());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        159, 190, 112, 104
        })]
        public byte[] sign(byte[] data, byte[] userId)
        {
            io.soft.algorithm.api.v1.Signature instance = io.soft.algorithm.api.v1.Signature.getInstance(io.soft.algorithm.api.v1.Algorithm.SM2, io.soft.algorithm.api.v1.Algorithm.NONE);
            // The same userId must be passed to verify or verifyWithDer for this signature to
            // check.
            instance.setUserID(userId);
            return instance.sign(this.privateKey, data);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        10, 112, 104
        })]
        public bool verify(byte[] sign, byte[] data, byte[] userId)
        {
            io.soft.algorithm.api.v1.Signature instance = io.soft.algorithm.api.v1.Signature.getInstance(io.soft.algorithm.api.v1.Algorithm.SM2, io.soft.algorithm.api.v1.Algorithm.NONE);
            instance.setUserID(userId);
            return instance.verify(this.publicKey, data, sign);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        16, 112, 108
        })]
        public byte[] signWithDer(byte[] data)
        {
            io.soft.algorithm.api.v1.Signature instance = io.soft.algorithm.api.v1.Signature.getInstance(io.soft.algorithm.api.v1.Algorithm.SM2, io.soft.algorithm.api.v1.Algorithm.NONE);
            instance.setUserID(SM2.DEFAULT_USER_ID);
            // The engine's raw signature goes through encodeDERSignature, so it must be at least
            // 64 bytes long.
            return this.encodeDERSignature(instance.sign(this.privateKey, data));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        22, 112, 104
        })]
        public byte[] signWithDer(byte[] data, byte[] userId)
        {
            io.soft.algorithm.api.v1.Signature instance = io.soft.algorithm.api.v1.Signature.getInstance(io.soft.algorithm.api.v1.Algorithm.SM2, io.soft.algorithm.api.v1.Algorithm.NONE);
            instance.setUserID(userId);
            return this.encodeDERSignature(instance.sign(this.privateKey, data));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        28, 112, 108
        })]
        public bool verifyWithDer(byte[] sign, byte[] data)
        {
            io.soft.algorithm.api.v1.Signature instance = io.soft.algorithm.api.v1.Signature.getInstance(io.soft.algorithm.api.v1.Algorithm.SM2, io.soft.algorithm.api.v1.Algorithm.NONE);
            instance.setUserID(SM2.DEFAULT_USER_ID);
            // The DER input is decoded to the raw 64-byte form before verifying.
            return instance.verify(this.publicKey, data, this.decodeDERSignature(sign));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
        34, 112, 104
        })]
        public bool verifyWithDer(byte[] sign, byte[] data, byte[] userId)
        {
            io.soft.algorithm.api.v1.Signature instance = io.soft.algorithm.api.v1.Signature.getInstance(io.soft.algorithm.api.v1.Algorithm.SM2, io.soft.algorithm.api.v1.Algorithm.NONE);
            instance.setUserID(userId);
            // Same decode-then-verify path as the two-argument overload, with the caller's user
            // ID.
            return instance.verify(this.publicKey, data, this.decodeDERSignature(sign));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
      159, 115, 131, 125, 125, 158,
      136, 102, 103, 235, 60
    })]
        public byte[] keyExchange(
          bool organizer,
          SM2 tempPrivateKey,
          SM2 otherPublicKey,
          SM2 otherTempPublicKey,
          byte[] userId,
          byte[] otherUserId,
          int keySize)
        {
            int organizerFlag = organizer ? 1 : 0;
            // Only the three SM2 arguments are checked here; userId, otherUserId and keySize reach
            // SM2KeyExchange unchecked.
            Checker.check(tempPrivateKey != null, "the temporary private key for sm2 key agreement can not be null.", new object[0]);
            Checker.check(otherPublicKey != null, "the static public key of other user can not be null.", new object[0]);
            Checker.check(otherTempPublicKey != null, "the temporary public key of other user can not be null.", new object[0]);
            // Uses this instance's private key, the private key of tempPrivateKey and the public
            // keys of the other two, so each argument must hold the matching key; keySize is
            // passed through as given.
            return io.soft.algorithm.api.v1.KeyAgreement.SM2KeyExchange(organizerFlag != 0, this.privateKey, tempPrivateKey.getPrivateKey(), otherPublicKey.getPublicKey(), otherTempPublicKey.getPublicKey(), userId, otherUserId, keySize);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [LineNumberTable(new byte[] {
      159, 111, 131, 125, 125, 158,
      136, 102, 103, 241, 60
    })]
        public byte[] keyExchange(
          bool organizer,
          SM2 tempPrivateKey,
          SM2 otherPublicKey,
          SM2 otherTempPublicKey,
          int keySize)
        {
            int organizerFlag = organizer ? 1 : 0;
            Checker.check(tempPrivateKey != null, "the temporary private key for sm2 key agreement can not be null.", new object[0]);
            Checker.check(otherPublicKey != null, "the static public key of other user can not be null.", new object[0]);
            Checker.check(otherTempPublicKey != null, "the temporary public key of other user can not be null.", new object[0]);
            // Both sides are given DEFAULT_USER_ID, so the other party must use those same ID
            // bytes for the derived keys to match.
            return io.soft.algorithm.api.v1.KeyAgreement.SM2KeyExchange(organizerFlag != 0, this.privateKey, tempPrivateKey.getPrivateKey(), otherPublicKey.getPublicKey(), otherTempPublicKey.getPublicKey(), SM2.DEFAULT_USER_ID, SM2.DEFAULT_USER_ID, keySize);
        }

        [LineNumberTable(15)]
        static SM2()
        {
            // Runs once before the class is first used, giving every default-ID overload the same
            // byte array.
            SM2.DEFAULT_USER_ID = java.lang.String.instancehelper_getBytes("1234567812345678");
        }
    }
}
