/*
 * Generates key pairs on one fixed prime-field elliptic curve. The constructor builds the curve,
 * base point and domain parameters once. generateKeyPair gets a private scalar from
 * generatePrivateKey and multiplies the base point by it to get the public point. The scalar is
 * the SM3 digest of a range-checked random value, not that value itself.
 */
using System;
using System.Runtime.CompilerServices;
using ikvm.@internal;
using IKVM.Attributes;
using IKVM.Runtime;
using java.lang;

namespace io.soft.algorithm.crypto.asymmetric {

    using ECDomainParameters = io.soft.algorithm.crypto.@params.ECDomainParameters;
    using SM3Digest = io.soft.algorithm.crypto.digests.SM3Digest;
    using ECCurve = io.soft.algorithm.math.ec.ECCurve;
    using ECFieldElement = io.soft.algorithm.math.ec.ECFieldElement;
    using ECPoint = io.soft.algorithm.math.ec.ECPoint;
    using BigInteger = java.math.BigInteger;
    using SecureRandom = java.security.SecureRandom;
    using UnionUtils = io.soft.algorithm.util.UnionUtils;

    public class SM2KeyGenerator : java.lang.Object {
        /// <summary>
        /// These fields are public and writable, but only the constructor reads them, so changing
        /// them later does not alter ecdp.
        /// </summary>
        public BigInteger Prime;
        public BigInteger CurveA;
        public BigInteger CurveB;
        public BigInteger Order;
        public BigInteger GeneratorX;
        public BigInteger GeneratorY;
        private ECDomainParameters ecdp;

        public SM2KeyGenerator() {
            Prime = new BigInteger("FFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF00000000FFFFFFFFFFFFFFFF", 16);
            CurveA = new BigInteger("FFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF00000000FFFFFFFFFFFFFFFC", 16);
            CurveB = new BigInteger("28E9FA9E9D9F5E344D5A9E4BCF6509A7F39789F515AB8F92DDBCBD414D940E93", 16);
            Order = new BigInteger("FFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFF7203DF6B21C6052B53BBF40939D54123", 16);
            GeneratorX = new BigInteger("32C4AE2C1F1981195F9904466A39C9948FE30BBFF2660BE1715A4589334C74C7", 16);
            GeneratorY = new BigInteger("BC3736A2F4F6779C59BDCEE36B692153D0A9877CC62A474002DF32E52139F0A0", 16);

            ECCurve.Fp curve = new ECCurve.Fp(this.Prime, this.CurveA, this.CurveB);

            ECFieldElement.Fp _gx = new ECFieldElement.Fp(this.Prime, GeneratorX);
            ECFieldElement.Fp _gy = new ECFieldElement.Fp(this.Prime, GeneratorY);

            ECPoint.Fp G = new ECPoint.Fp(curve, _gx, _gy);

            // Pairs the curve and base point G with Order, and generateKeyPair reads G from here.
            this.ecdp = new ECDomainParameters(curve, G, this.Order);
        }

        public virtual java.security.KeyPair generateKeyPair() {
            SM2PrivateKey sk = generatePrivateKey();
            ECPoint P = this.ecdp.getG();
            ECPoint Q = P.multiply(sk.getD());
            SM2PublicKey pk = new SM2PublicKey(Q);
            return new java.security.KeyPair(pk, sk);
        }

        private static bool checkValidateK(BigInteger k) {
            // This literal has the same value as Order, and k is accepted only when 0 < k < this.
            BigInteger valn = new BigInteger("FFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFF7203DF6B21C6052B53BBF40939D54123", 16);

            if ((k.compareTo(new BigInteger("0")) > 0) && (k.compareTo(valn) < 0)) {
                return true;
            } else {
                return false;
            }
        }

        private SM2PrivateKey generatePrivateKey() {
            SecureRandom random = new SecureRandom();

            byte[] rkey = new byte[32];
            BigInteger rd;
            do {
                random.nextBytes(rkey);
                // Signum 1 reads the 32 bytes as unsigned, giving 0 to 2^256−1. For example, all
                // 0xFF bytes give 2^256−1, which is above the bound, so the loop draws again.
                rd = new BigInteger(1, rkey);
            } while (!checkValidateK(rd));

            // toByteArray gives two's complement, so a value with its top bit set gains a leading
            // zero byte (33 bytes) and one with leading zero bytes comes out shorter.
            byte[] kbin = rd.toByteArray();

            SM3Digest digest = new SM3Digest();
            byte[] result = new byte[32];
            digest.update(kbin, 0, kbin.Length);
            digest.doFinal(result, 0);
            string dhex = UnionUtils.bcdhex_to_aschex(result);

            // The 32-byte SM3 digest, converted to hex text, becomes the private scalar d.
            return new SM2PrivateKey(new BigInteger(dhex, 16));
        }
    }

}
