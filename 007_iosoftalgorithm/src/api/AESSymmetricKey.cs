/*
 * Implements the AES form of the symmetric key by turning each mode method into a one-shot call on
 * the v1 Cipher. Every method builds a fresh Cipher for AES and a fixed mode, may set the IV and
 * additional authenticated data on it, and then passes the stored key bytes and the input to
 * encrypt or decrypt, so calls share no cipher state. Methods that take a Padding reject a null
 * one through Checker, which throws AlgorithmCallingException. All four GCM methods ignore caller
 * padding and use NoPadding.
 */
namespace io.soft.algorithm.api
{
    /// <summary>
    /// SymmetricKey.newInstance creates this class when the algorithm's kind code is 2. The key
    /// bytes live in the inherited value field, and that same array is handed to each Cipher call.
    /// </summary>
    public class AESSymmetricKey : SymmetricKey
    {
        public AESSymmetricKey(SymmetricAlg alg, byte[] value)
            : base(alg, value)
        {
        }

        /// <summary>
        /// ECB takes no IV, so the only configuration is the algorithm, the mode and the padding.
        /// The whole input goes to Cipher.encrypt in one call.
        /// </summary>
        public override byte[] encryptECB(byte[] data, Padding padding)
        {
            // A null padding stops here with AlgorithmCallingException, before any Cipher is
            // created.
            io.soft.algorithm.util.Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.ECB, padding);
            return cipher.encrypt(this.value, data);
        }

        /// <summary>
        /// Mirrors encryptECB. The padding passed here must match the one used at encryption,
        /// because the Cipher is built only from these arguments and keeps nothing from earlier
        /// calls.
        /// </summary>
        public override byte[] decryptECB(byte[] data, Padding padding)
        {
            io.soft.algorithm.util.Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.ECB, padding);
            return cipher.decrypt(this.value, data);
        }

        public override byte[] encryptCBC(byte[] data, byte[] iv, Padding padding)
        {
            io.soft.algorithm.util.Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.CBC, padding);
            // The IV is set on the cipher before encrypt, which receives only the key and the
            // data. decryptCBC must be given the same IV to reverse this result.
            cipher.setIv(iv);
            return cipher.encrypt(this.value, data);
        }

        public override byte[] decryptCBC(byte[] data, byte[] iv, Padding padding)
        {
            io.soft.algorithm.util.Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.CBC, padding);
            cipher.setIv(iv);
            return cipher.decrypt(this.value, data);
        }

        /// <summary>
        /// OFB, CFB and CTR follow the CBC pattern exactly and differ only in the Mode constant
        /// handed to Cipher.getInstance. The padding must still be non-null for these modes.
        /// </summary>
        public override byte[] encryptOFB(byte[] data, byte[] iv, Padding padding)
        {
            io.soft.algorithm.util.Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.OFB, padding);
            cipher.setIv(iv);
            return cipher.encrypt(this.value, data);
        }

        public override byte[] decryptOFB(byte[] data, byte[] iv, Padding padding)
        {
            io.soft.algorithm.util.Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.OFB, padding);
            cipher.setIv(iv);
            return cipher.decrypt(this.value, data);
        }

        public override byte[] encryptCFB(byte[] data, byte[] iv, Padding padding)
        {
            io.soft.algorithm.util.Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.CFB, padding);
            cipher.setIv(iv);
            return cipher.encrypt(this.value, data);
        }

        public override byte[] decryptCFB(byte[] data, byte[] iv, Padding padding)
        {
            io.soft.algorithm.util.Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.CFB, padding);
            cipher.setIv(iv);
            return cipher.decrypt(this.value, data);
        }

        public override byte[] encryptCTR(byte[] data, byte[] iv, Padding padding)
        {
            io.soft.algorithm.util.Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.CTR, padding);
            cipher.setIv(iv);
            return cipher.encrypt(this.value, data);
        }

        public override byte[] decryptCTR(byte[] data, byte[] iv, Padding padding)
        {
            io.soft.algorithm.util.Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.CTR, padding);
            cipher.setIv(iv);
            return cipher.decrypt(this.value, data);
        }

        /// <summary>
        /// This CTR overload takes no IV parameter from the caller.
        /// </summary>
        public override byte[] encryptCTR(byte[] data, Padding padding)
        {
            io.soft.algorithm.util.Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.CTR, padding);
            // A freshly allocated 16-byte array, one AES block, serves as the IV. decryptCTR(data,
            // padding) builds an identical array, which is what lets it reverse this overload's
            // output.
            cipher.setIv(new byte[16]);
            return cipher.encrypt(this.value, data);
        }

        public override byte[] decryptCTR(byte[] data, Padding padding)
        {
            io.soft.algorithm.util.Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.CTR, padding);
            cipher.setIv(new byte[16]);
            return cipher.decrypt(this.value, data);
        }

        /// <summary>
        /// GCM with additional authenticated data: the aad is set after the IV and before encrypt.
        /// The same iv and aad must be given to decryptGCM(data, iv, aad).
        /// </summary>
        public override byte[] encryptGCM(byte[] data, byte[] iv, byte[] aad)
        {
            // Padding is fixed to NoPadding instead of being taken from the caller, so the GCM
            // methods have no padding check.
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.GCM, Padding.NoPadding);
            cipher.setIv(iv);
            cipher.setAad(aad);
            return cipher.encrypt(this.value, data);
        }

        public override byte[] decryptGCM(byte[] data, byte[] iv, byte[] aad)
        {
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.GCM, Padding.NoPadding);
            cipher.setIv(iv);
            cipher.setAad(aad);
            return cipher.decrypt(this.value, data);
        }

        /// <summary>
        /// Same flow as the three-argument overload, except that setAad is never called.
        /// </summary>
        public override byte[] encryptGCM(byte[] data, byte[] iv)
        {
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.GCM, Padding.NoPadding);
            cipher.setIv(iv);
            return cipher.encrypt(this.value, data);
        }

        /// <summary>
        /// Counterpart of the two-argument encryptGCM: it sets the IV only and no AAD.
        /// </summary>
        public override byte[] decryptGCM(byte[] data, byte[] iv)
        {
            io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(io.soft.algorithm.api.v1.Algorithm.AES, io.soft.algorithm.api.v1.Mode.GCM, Padding.NoPadding);
            cipher.setIv(iv);
            return cipher.decrypt(this.value, data);
        }
    }

}
