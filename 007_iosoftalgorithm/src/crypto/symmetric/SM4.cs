/*
 * Runs SM4 encryption or decryption over a whole byte array in one call, for ECB, CBC, CFB, OFB,
 * CTR and GCM modes. Each non-GCM method checks its input, wraps a new SM4Engine in that mode's
 * block cipher and hands it to selectMode. selectMode adds optional padding, initialises with the
 * key and any IV, processes all bytes and finishes. GCM has its own path with a 128-bit tag and
 * additional authenticated data. Every doFinalWith method builds fresh cipher objects, so no
 * cipher state is shared between calls.
 */
namespace io.soft.algorithm.crypto.symmetric
{
    using global::io.soft.algorithm.crypto;
    using global::io.soft.algorithm.crypto.engines;
    using global::io.soft.algorithm.crypto.modes;
    using global::io.soft.algorithm.crypto.@params;
    using global::io.soft.algorithm.crypto.paddings;
    using global::io.soft.algorithm.util;
    using global::IKVM.Attributes;
    using global::java.lang;
    using global::System.Runtime.CompilerServices;
    
    
    public class SM4 : Object
    {
        [LineNumberTable(new byte[] {
                159, 130, 67, 125, 127, 17, 102})]
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Throws(new string[] {
                "io.soft.algorithm.exception.AlgorithmCallingException"})]
        public static byte[] doFinalWithECB(byte[] data, byte[] key, bool forEncryption, BlockCipherPadding padding)
        {
            // The null check is placed before the length check on the next line, which reads
            // data.Length.
            Checker.check(data != null, "the plain text for SM4 cipher cannot be null.", new object[0]);
            // Unpadded input must be a multiple of 16 bytes, the SM4 block size; with a padding
            // scheme, any length passes. For example, 20 bytes fails with null padding but is
            // accepted with a padding. The rule applies to decryption input as well.
            Checker.check(data.Length % 16 == 0 || padding != null, "the length of plain text for SM4 cipher not block size aligned.", new object[0]);
            SM4Engine engine = new SM4Engine();
            // ECB uses the bare engine and passes a null IV, so selectMode initialises with the
            // key alone.
            return selectMode(engine, key, data, null, forEncryption, padding);
        }
        
        [LineNumberTable(new byte[] {
                159, 129, 163, 125, 127, 18, 107})]
        [Throws(new string[] {
                "io.soft.algorithm.exception.AlgorithmCallingException"})]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] doFinalWithCBC(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding)
        {
            Checker.check(data != null, "the plain text for SM4 cipher cannot be null.", new object[0]);
            Checker.check(data.Length % 16 == 0 || padding != null, "the length of plain text for SM4 cipher not block size aligned.", new object[0]);
            // CBC chains blocks starting from the supplied IV, and the same alignment rule as ECB
            // applies.
            CBCBlockCipher cBCBlockCipher = new CBCBlockCipher(new SM4Engine());
            return selectMode(cBCBlockCipher, key, data, iv, forEncryption, padding);
        }
        
        [LineNumberTable(new byte[] {
                159, 125, 67, 125, 112})]
        [Throws(new string[] {
                "io.soft.algorithm.exception.AlgorithmCallingException"})]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] doFinalWithCFB(byte[] plaintext, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding)
        {
            Checker.check(plaintext != null, "the plain text for SM4 cipher cannot be null.", new object[0]);
            // The 128 sets the feedback size in bits, one full 16-byte block. Unlike ECB, CBC and
            // CTR, no alignment check is made here.
            CFBBlockCipher cipher = new CFBBlockCipher(new SM4Engine(), 128);
            return selectMode(cipher, key, plaintext, iv, forEncryption, padding);
        }
        
        [LineNumberTable(new byte[] {
                159, 127, 131, 125, 112})]
        [Throws(new string[] {
                "io.soft.algorithm.exception.AlgorithmCallingException"})]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] doFinalWithOFB(byte[] plaintext, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding)
        {
            Checker.check(plaintext != null, "the plain text for SM4 cipher cannot be null.", new object[0]);
            // OFB also uses 128-bit feedback and likewise skips the alignment check.
            OFBBlockCipher oFBBlockCipher = new OFBBlockCipher(new SM4Engine(), 128);
            return selectMode(oFBBlockCipher, key, plaintext, iv, forEncryption, padding);
        }
        
        [LineNumberTable(new byte[] {
                159, 124, 131, 125, 127, 18, 107})]
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Throws(new string[] {
                "io.soft.algorithm.exception.AlgorithmCallingException"})]
        public static byte[] doFinalWithCTR(byte[] plaintext, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding)
        {
            Checker.check(plaintext != null, "the plain text for SM4 cipher cannot be null.", new object[0]);
            Checker.check(plaintext.Length % 16 == 0 || padding != null, "the length of plain text for SM4 cipher not block size aligned.", new object[0]);
            // SICBlockCipher supplies counter mode, seeded from the IV that selectMode attaches.
            // This method still applies the block-alignment check.
            SICBlockCipher sicBlockCipher = new SICBlockCipher(new SM4Engine());
            return selectMode(sicBlockCipher, key, plaintext, iv, forEncryption, padding);
        }
        
        [LineNumberTable(new byte[] {
                159, 120, 99, 125, 127, 1, 125, 107, 103, 110,
                104, 111, 111, 107})]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] doFinalWithGCM(byte[] input, byte[] key, byte[] iv, byte[] aad, bool forEncryption)
        {
            // GCM checks the key itself because it does not go through selectMode.
            Checker.check(key != null, "SM4 secret key cannot be null.", new object[0]);
            Checker.check(key.Length == 16, "the sm4 key for GCM mode must be 16 byte.", new object[0]);
            Checker.check(input != null, "the data for sm4 cipher with gcm mode can not be null.", new object[0]);
            GCMBlockCipher cipher = new GCMBlockCipher((BlockCipher)new SM4Engine());
            KeyParameter keyParameter = new KeyParameter(key);
            // 128 is the authentication tag length in bits. The tag covers the aad bytes together
            // with the ciphertext.
            AEADParameters aEADParameters = new AEADParameters(keyParameter, 128, iv, aad);
            cipher.init(forEncryption, aEADParameters);
            // getOutputSize accounts for the 16-byte tag. On encryption the output is the input
            // plus the tag, so 20 bytes in gives 36 out; on decryption the tag bytes are
            // subtracted.
            byte[] output = new byte[cipher.getOutputSize(input.Length)];
            int len = cipher.processBytes(input, 0, input.Length, output, 0);
            // doFinal writes after the len bytes already produced. On encryption it appends the
            // tag; on decryption it checks the tag. Its return value is not used, so the array
            // length comes from getOutputSize alone.
            cipher.doFinal(output, len);
            return output;
        }
        
        [LineNumberTable(new byte[] {
                159, 138, 163, 125, 159, 1, 103, 140, 137, 135,
                102, 141, 104, 136, 111, 111, 140, 109, 117, 110,
                131})]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] selectMode(BlockCipher blockCipher, byte[] key, byte[] plaintext, byte[] iv, bool forEncryption, BlockCipherPadding padding)
        {
            // The 16-byte key check covers every mode routed through here.
            Checker.check(key != null, "SM4 secret key cannot be null.", new object[0]);
            Checker.check(key.Length == 16, "SM4 secret key error, must be 16 bytes.", new object[0]);
            BufferedBlockCipher bufferedBlockCipher;
            // Without padding, BufferedBlockCipher passes data through unchanged.
            // PaddedBufferedBlockCipher adds the padding on encryption and strips it on
            // decryption.
            if (padding == null)
            {
                bufferedBlockCipher = new BufferedBlockCipher(blockCipher);
            }
            else
            {
                bufferedBlockCipher = new PaddedBufferedBlockCipher(blockCipher, padding);
            }
            KeyParameter keyParameter = new KeyParameter(key);
            // A null IV means key-only initialisation, as ECB uses. Every other mode wraps the key
            // together with its IV.
            if (iv == null)
            {
                bufferedBlockCipher.init(forEncryption, keyParameter);
            }
            else
            {
                ParametersWithIV parametersWithIV = new ParametersWithIV(keyParameter, iv);
                bufferedBlockCipher.init(forEncryption, parametersWithIV);
            }
            // With padding, getOutputSize rounds encryption up to whole blocks, so 20 bytes gives
            // 32. For decryption it stays the input length, which can exceed the real plaintext.
            byte[] output = new byte[bufferedBlockCipher.getOutputSize(plaintext.Length)];
            // processBytes returns how many bytes it wrote, and doFinal continues at that offset
            // so the two parts join without a gap.
            int processed = bufferedBlockCipher.processBytes(plaintext, 0, plaintext.Length, output, 0);
            int finalLength = bufferedBlockCipher.doFinal(output, processed);
            // Padded decryption trims the padding off the end. For example, with 32 ciphertext
            // bytes where the last block holds 5 data bytes, finalLength is 5. The result length
            // is then (32 / 16 - 1) * 16 + 5 = 21.
            if (!forEncryption && padding != null)
            {
                byte[] result = new byte[(output.Length / 16 - 1) * 16 + finalLength];
                global::java.lang.System.arraycopy(output, 0, result, 0, result.Length);
                return result;
            }
            // Encryption, and decryption without padding, return the buffer as sized by
            // getOutputSize.
            return output;
        }
        
        [LineNumberTable(16)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SM4()
        {
        }
    }
}
