namespace io.soft.algorithm.crypto.symmetric
{
    using global::io.soft.algorithm.crypto;
    using global::io.soft.algorithm.crypto.modes;
    using global::io.soft.algorithm.crypto.@params;
    using global::io.soft.algorithm.crypto.paddings;
    using global::io.soft.algorithm.util;

    /// <summary>
    /// The block modes of AES and DESede, as SM4 runs them for SM4: ECB/CBC/CFB/OFB/CTR with an
    /// optional padding, and GCM with a 128-bit tag.
    /// </summary>
    public abstract class BlockModes : java.lang.Object
    {
        /// <summary>
        /// name is used only in error messages. blockSize drives the alignment check and the
        /// CFB/OFB feedback width.
        /// </summary>
        private readonly string name;
        private readonly int blockSize;

        protected BlockModes(string name, int blockSize)
        {
            this.name = name;
            this.blockSize = blockSize;
        }

        /// <summary>
        /// Must return a new engine on each call, so that no cipher state is kept between
        /// operations on the shared static instance.
        /// </summary>
        protected abstract BlockCipher engine();

        public byte[] ecb(byte[] data, byte[] key, bool forEncryption, BlockCipherPadding padding) => run(engine(), data, key, null, forEncryption, padding, true);
        public byte[] cbc(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding) => run(new CBCBlockCipher(engine()), data, key, iv, forEncryption, padding, true);
        /// <summary>
        /// CFB and OFB use a full block of feedback (128 bits for AES, 64 for DESede) and pass
        /// aligned=false, so unpadded input of any length is accepted.
        /// </summary>
        public byte[] cfb(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding) => run(new CFBBlockCipher(engine(), blockSize * 8), data, key, iv, forEncryption, padding, false);
        public byte[] ofb(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding) => run(new OFBBlockCipher(engine(), blockSize * 8), data, key, iv, forEncryption, padding, false);
        /// <summary>
        /// CTR passes aligned=true, so unpadded input must still be a whole number of blocks.
        /// </summary>
        public byte[] ctr(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding) => run(new SICBlockCipher(engine()), data, key, iv, forEncryption, padding, true);

        public byte[] gcm(byte[] data, byte[] key, byte[] iv, byte[] aad, bool forEncryption)
        {
            Checker.check(data != null, "the plain text for " + name + " cipher cannot be null.", new object[0]);
            GCMBlockCipher cipher = new GCMBlockCipher(engine());
            // The tag is fixed at 128 bits. Encrypting adds 16 bytes to the input, and decryption
            // input must end with that 16-byte tag.
            cipher.init(forEncryption, new AEADParameters(new KeyParameter(key), 128, iv, aad));
            byte[] output = new byte[cipher.getOutputSize(data.Length)];
            int len = cipher.processBytes(data, 0, data.Length, output, 0);
            len += cipher.doFinal(output, len);
            // getOutputSize may exceed what was written, so the result is cut to len.
            return len == output.Length ? output : ByteUtils.subByteArray(output, 0, len);
        }

        private byte[] run(BlockCipher cipher, byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding, bool aligned)
        {
            Checker.check(data != null, "the plain text for " + name + " cipher cannot be null.", new object[0]);
            // Unaligned input passes only with a padding or in a stream mode. Example: 20 bytes of
            // unpadded AES-CBC is rejected, since 20 % 16 = 4.
            Checker.check(!aligned || data.Length % blockSize == 0 || padding != null, "the length of plain text for " + name + " cipher not block size aligned.", new object[0]);
            Checker.check(key != null, name + " secret key cannot be null.", new object[0]);
            BufferedBlockCipher buffered = padding == null ? new BufferedBlockCipher(cipher) : new PaddedBufferedBlockCipher(cipher, padding);
            KeyParameter keyParameter = new KeyParameter(key);
            // ECB passes a null IV, so init gets the key alone.
            if (iv == null)
                buffered.init(forEncryption, keyParameter);
            else
                buffered.init(forEncryption, new ParametersWithIV(keyParameter, iv));
            byte[] output = new byte[buffered.getOutputSize(data.Length)];
            int len = buffered.processBytes(data, 0, data.Length, output, 0);
            len += buffered.doFinal(output, len);
            // When decrypting with padding, the size estimate includes the pad bytes. Example: 32
            // ciphertext bytes with 5 pad bytes return 27.
            return len == output.Length ? output : ByteUtils.subByteArray(output, 0, len);
        }
    }

    /// <summary>AES in the block modes (key of 16, 24 or 32 bytes).</summary>
    public class AES : BlockModes
    {
        /// <summary>
        /// The single shared instance holds only its name and block size.
        /// </summary>
        private static readonly AES modes = new AES();
        private AES() : base("AES", 16) { }
        protected override BlockCipher engine() => new global::io.soft.algorithm.crypto.engines.AESEngine();
        public static byte[] doFinalWithECB(byte[] data, byte[] key, bool forEncryption, BlockCipherPadding padding) => modes.ecb(data, key, forEncryption, padding);
        public static byte[] doFinalWithCBC(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding) => modes.cbc(data, key, iv, forEncryption, padding);
        public static byte[] doFinalWithCFB(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding) => modes.cfb(data, key, iv, forEncryption, padding);
        public static byte[] doFinalWithOFB(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding) => modes.ofb(data, key, iv, forEncryption, padding);
        public static byte[] doFinalWithCTR(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding) => modes.ctr(data, key, iv, forEncryption, padding);
        public static byte[] doFinalWithGCM(byte[] data, byte[] key, byte[] iv, byte[] aad, bool forEncryption) => modes.gcm(data, key, iv, aad, forEncryption);
    }

    /// <summary>Triple DES in the block modes (key of 16 or 24 bytes, 8-byte IV).</summary>
    public class DESede : BlockModes
    {
        private static readonly DESede modes = new DESede();
        private DESede() : base("DESede", 8) { }
        protected override BlockCipher engine() => new global::io.soft.algorithm.crypto.engines.DESedeEngine();
        public static byte[] doFinalWithECB(byte[] data, byte[] key, bool forEncryption, BlockCipherPadding padding) => modes.ecb(data, key, forEncryption, padding);
        public static byte[] doFinalWithCBC(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding) => modes.cbc(data, key, iv, forEncryption, padding);
        public static byte[] doFinalWithCFB(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding) => modes.cfb(data, key, iv, forEncryption, padding);
        public static byte[] doFinalWithOFB(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding) => modes.ofb(data, key, iv, forEncryption, padding);
        public static byte[] doFinalWithCTR(byte[] data, byte[] key, byte[] iv, bool forEncryption, BlockCipherPadding padding) => modes.ctr(data, key, iv, forEncryption, padding);
    }
}
