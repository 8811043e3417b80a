/*
 * Defines the abstract symmetric key, which pairs an algorithm with raw key bytes, declares one
 * encrypt/decrypt pair per block mode and provides two factories. newInstance(alg, bits) checks
 * the bit length for the chosen algorithm, fills a byte array from a SHA1PRNG SecureRandom and
 * hands it to newInstance(alg, value). That factory picks the concrete subclass from
 * AlgorithmKindTable's code for the algorithm's ordinal. Subclasses read alg and value directly.
 */
using System;
using java.security;
using io.soft.algorithm.exception;

namespace io.soft.algorithm.api
{
    public abstract class SymmetricKey : java.lang.Object
    {
        /// <summary>
        /// Only the constructor sets these two fields. Subclasses read them; AESSymmetricKey, for
        /// example, passes value to every Cipher call.
        /// </summary>
        protected internal SymmetricAlg alg;
        protected internal byte[] value;
        /// <summary>
        /// The mode methods come in pairs. As AESSymmetricKey uses them, the two-array forms take
        /// data and then the IV, and the three-array GCM forms add the AAD.
        /// </summary>
        public abstract byte[] encryptECB(byte[] barr, Padding p);

        public abstract byte[] decryptECB(byte[] barr, Padding p);

        public abstract byte[] encryptCBC(byte[] barr1, byte[] barr2, Padding p);

        public abstract byte[] decryptCBC(byte[] barr1, byte[] barr2, Padding p);

        public abstract byte[] encryptOFB(byte[] barr1, byte[] barr2, Padding p);

        public abstract byte[] decryptOFB(byte[] barr1, byte[] barr2, Padding p);

        public abstract byte[] encryptCFB(byte[] barr1, byte[] barr2, Padding p);

        public abstract byte[] decryptCFB(byte[] barr1, byte[] barr2, Padding p);

        public abstract byte[] encryptCTR(byte[] barr1, byte[] barr2, Padding p);

        public abstract byte[] decryptCTR(byte[] barr1, byte[] barr2, Padding p);

        public abstract byte[] encryptCTR(byte[] barr, Padding p);

        public abstract byte[] decryptCTR(byte[] barr, Padding p);

        public abstract byte[] encryptGCM(byte[] barr1, byte[] barr2, byte[] barr3);

        public abstract byte[] decryptGCM(byte[] barr1, byte[] barr2, byte[] barr3);

        public abstract byte[] encryptGCM(byte[] barr1, byte[] barr2);

        public abstract byte[] decryptGCM(byte[] barr1, byte[] barr2);

        /// <summary>
        /// 用<code> alg </code>指定的对称算法对象常见一个密钥值随机的密钥实例
        /// </summary>
        /// <param name="alg"> 对称算法对象 </param>
        /// <param name="bits"> 密钥的长度，3DES算法的密钥长度可以是64位(单DES)、128位、或者192位三重DES,SM4算法的长度要求是128位 </param>
        /// <returns> 随机的密钥 </returns>
        public static SymmetricKey newInstance(SymmetricAlg alg, int bits)
        {
            io.soft.algorithm.util.Checker.check(alg != null, "Illegal argument `alg`: alg must not be null.");
            // This runs before the per-algorithm rules so that the byte count bits / 8 is exact;
            // for example, 128 bits gives a 16-byte key.
            io.soft.algorithm.util.Checker.check(bits % 8 == 0, "The value of bits must be a multiple of 8.");
            if (alg == SymmetricAlg.DES)
            {
                // The DES branch accepts 64, 128 or 192 bits, that is 8, 16 or 24 bytes.
                // newInstance(alg, value) builds the result as a DESedeSymmetricKey.
                io.soft.algorithm.util.Checker.check(bits == 64 || bits == 128 || bits == 192, "Illegal argument 'bits':3DES algorithm key length must be 64 bits or 128 bits or 192 bits.");
            }
            if (alg == SymmetricAlg.AES)
            {
                io.soft.algorithm.util.Checker.check(bits == 256 || bits == 128 || bits == 192, "Illegal argument 'bits':AES algorithm key length must be 128 bits or 192 bits or 256 bits.");
            }
            if (alg == SymmetricAlg.SM4)
            {
                io.soft.algorithm.util.Checker.check(bits == 128, "Illegal argument 'bits':SM4 algorithm key length must be 128 bits.");
            }
            byte[] value = new byte[bits / 8];
            try
            {
                // A missing SHA1PRNG provider surfaces as NoSuchAlgorithmException and is
                // rewrapped below, so callers only ever see AlgorithmCallingException from this
                // step.
                SecureRandom secureRandom = SecureRandom.getInstance("SHA1PRNG");
                secureRandom.nextBytes(value);
            }
            catch (NoSuchAlgorithmException nsaex)
            {
                throw new AlgorithmCallingException("Generate random key failed.", nsaex);
            }
            // Routing through the byte-array factory means random keys and supplied keys go
            // through the same subclass selection.
            return SymmetricKey.newInstance(alg, value);
        }

        /// <summary>
        /// Returns the stored array reference, so any change the caller makes to it is seen by this
        /// key's later calls.
        /// </summary>
        public virtual byte[] getValue()
        {
            return this.value;
        }

        /// <summary>
        /// 用<code> alg </code>指定的对称算法对象，用<code> value </code>
        /// 指定的密钥值，常见一个对称密钥实例
        /// </summary>
        /// <param name="alg"> 对称算法对象 </param>
        /// <param name="value"> 密钥的值 </param>
        /// <returns> 对称密钥 </returns>
        public static SymmetricKey newInstance(SymmetricAlg alg, byte[] value)
        {
            io.soft.algorithm.util.Checker.check(alg != null, "Illegal argument `alg`: alg must not be null.");
            // The kind codes are 1 for SM4, 2 for AES and 3 for DES. A code of 0 falls out of the
            // switch to the exception below.
            switch (AlgorithmKindTable.AlgorithmKindCodes[alg.ordinal()])
            {
                case 1:
                    // SM4 requires exactly 16 bytes. A null value fails this same check through
                    // the short-circuit && instead of throwing a NullReferenceException.
                    io.soft.algorithm.util.Checker.check(value != null && value.Length == 16, "Illegal argument: SM4 algorithm key length must be 128 bits.");
                    return new SM4SymmetricKey(alg, value);
                case 2:
                    return new AESSymmetricKey(alg, value);
                case 3:
                    io.soft.algorithm.util.Checker.check(value != null, "Illegal argument: the key for 3DES algorithm can not be null.");
                    return new DESedeSymmetricKey(alg, value);
            }
            // The format constructor of AlgorithmCallingException fills the %s placeholder with
            // the algorithm name.
            throw new AlgorithmCallingException("Can not support algorithm %s.", new object[]{alg.name()});
        }

        /// <summary>
        /// 构造传入<code>SymmetricAlg</code>对象和密钥的值的构造函数
        /// </summary>
        /// <param name="alg"> 对称算法对象 </param>
        /// <param name="value"> 密钥的值 </param>
        protected internal SymmetricKey(SymmetricAlg alg, byte[] value)
        {
            this.alg = alg;
            this.value = value;
        }

        public virtual SymmetricAlg getAlg()
        {
            return this.alg;
        }
    }
}
