/*
 * SM2 public-key encryption and decryption, and SM2 signing and verification with SM3 hashing,
 * over one fixed prime-field curve, all as static methods that share curve objects built once in
 * the static constructor. Encryption picks a random k, sends C1 = k·G and derives a mask from S =
 * k·P through an SM3-based KDF. It emits C1 || C3 || C2, where C2 is the masked message and C3 an
 * SM3 hash over x2, the message and y2; decryption recovers S with the private key, unmasks and
 * checks C3. Signing hashes Z (a digest binding a user id, the curve and the public key) and then
 * the message, and runs the r/s loop in SignSm3; verification rebuilds the same digest and checks
 * r. Keys arrive as hex strings or key objects, and signatures as raw 64-byte r || s or as a DER
 * sequence.
 */
using System;
using io.soft.algorithm.math.ec;
using System.Runtime.CompilerServices;
using io.soft.algorithm.crypto.digests;
using io.soft.algorithm.util;
using io.soft.algorithm.asn1;
using io.soft.algorithm.exception;
using java.math;
using java.security;
using JavaSystem = java.lang.System;

namespace io.soft.algorithm.crypto.asymmetric
{
    public class SM2Algorithm
    {
        /// <summary>
        /// Coefficients of y^2 = x^3 + a·x + b over the prime field, the group order n that bounds
        /// every scalar and signature component, and the base point G. FieldPrime is 256 bits, so
        /// every coordinate encoding here is 32 bytes.
        /// </summary>
        public static BigInteger FieldPrime = new BigInteger("FFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF00000000FFFFFFFFFFFFFFFF",16);  
        public static BigInteger CurveA = new BigInteger("FFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF00000000FFFFFFFFFFFFFFFC",16);  
        public static BigInteger CurveB = new BigInteger("28E9FA9E9D9F5E344D5A9E4BCF6509A7F39789F515AB8F92DDBCBD414D940E93",16);  
        public static BigInteger CurveOrder = new BigInteger("FFFFFFFEFFFFFFFFFFFFFFFFFFFFFFFF7203DF6B21C6052B53BBF40939D54123",16);  
        public static BigInteger GeneratorX = new BigInteger("32C4AE2C1F1981195F9904466A39C9948FE30BBFF2660BE1715A4589334C74C7", 16);  
        public static BigInteger GeneratorY = new BigInteger("BC3736A2F4F6779C59BDCEE36B692153D0A9877CC62A474002DF32E52139F0A0",16);  
        /// <summary>
        /// sm2Point/sm2Curve serve encryption and decryption, while g256/curve256 serve signing and
        /// verifying; both pairs are built from the same constants.
        /// </summary>
        private static ECPoint sm2Point;
        private static ECCurve sm2Curve;
        /// <summary>
        /// Default 16-byte user identifier fed into Z when a caller passes no id. The DER sign and
        /// verify paths always use it, so a signature made under another id verifies only through
        /// simpleVerifyWithSM3 with that same id.
        /// </summary>
        private static byte[] USER_ID = Hex.decode("31323334353637383132333435363738");
        private static ECPoint g256;
        private static ECCurve curve256;
        /// <summary>
        /// Byte length of one field element, set in the static constructor to (256 + 7) &gt;&gt; 3
        /// = 32; getEncoded uses it to fix widths.
        /// </summary>
        private static int mFieldSizeInBytes;

        /// <summary>
        /// Runs before any static member is used, so every method can rely on the curves,
        /// generators and mFieldSizeInBytes already being set.
        /// </summary>
        static SM2Algorithm()
        {
            sm2Curve = new ECCurve.Fp(FieldPrime, CurveA, CurveB);
            sm2Point = sm2Curve.createPoint(GeneratorX, GeneratorY);
            curve256 = new ECCurve.Fp(FieldPrime, CurveA, CurveB);
            g256 = curve256.createPoint(GeneratorX, GeneratorY);
            mFieldSizeInBytes = (FieldPrime.bitLength() + 7) >> 3;
        }

        /**
         * encrypt using SM2
         *
         * @param pbkX   public key x coordinate
         * @param pbkY   public key y coordinate
         * @param data   data that will be encrypt
         * @return encrypted data, USER❑must❑use❑the❑HEX❑[decodeHex] to❑decode❑it to HEX-String.
         */
        public static byte[] encrypt(String pbkX,String pbkY,byte[] data)
        {
            byte[] kdfRs = null;//KDF[密钥派生函数] result
            ECPoint c1 = null;
            BigInteger c2 = null;
            BigInteger c3 = null;
            BigInteger x2 = new BigInteger(pbkX, 16);
            BigInteger y2 = new BigInteger(pbkY, 16);
            // Retries with a fresh k while the KDF output is all zero for non-empty data (or was
            // never computed). An all-zero mask would leave C2 equal to the plaintext.
            while (kdfRs == null || (data.Length > 0 && isEmpty(kdfRs)))
            {
                // k is drawn again on each pass, in the range [1, n-1]; the receiver multiplies C1
                // = k·G by its private key to reach the same point S = k·P.
                BigInteger k = generateRand(32);
                c1 = calculateC1(k);
                ECPoint cs = null;
                // Any failure while building or multiplying the public point becomes an
                // AlgorithmCallingException, and the original exception is dropped.
                try
                {
                    cs = calculateS(x2,y2,k);
                }
                catch (Exception e)
                {
                    throw new AlgorithmCallingException("Failed to calculate S.");
                }
                c2 = calculateX2(cs);
                c3 = calculateY2(cs);
                //x2(32 bytes)| y2(32 bytes)
                if (c2.toByteArray().Length >= 32 && c3.toByteArray().Length >= 32)
                {
                    // The KDF runs only when toByteArray gives at least 32 bytes for both
                    // coordinates. A coordinate whose top byte is zero gives 31 or fewer, which
                    // leaves kdfRs null and forces another k.
                    kdfRs = kdf(c2, c3, data.Length);
                }
            }
            // C2 is the message XORed with a mask of the same length. C3 hashes x2 || message ||
            // y2 so that the receiver can check the recovered plaintext.
            byte[] c22 = calculateC2(data,kdfRs);
            byte[] c32 = calculateC3(c2,data,c3);
            // The output is 64 + 32 + n bytes for an n-byte message; for example, a 10-byte
            // message gives 106 bytes.
            return getC(c1,c32,c22);
        }

        /**
         * decrypt by SM2
         *
         * @param pvk    private key
         * @param data   data that will be decrypt.
         * @return decrypt result,USER❑must❑use❑the❑HEX❑[decodeHex] to❑decode❑it to HEX-String.
         */
        public static byte[] decrypt(String pvk,byte[] data)
        {
    
            // Parsing works on hex at two chars per byte: x of C1 is chars 0–63, y is 64–127, C3
            // is 128–191 and C2 runs from 192 on. Input shorter than 96 bytes makes Substring
            // throw.
            String str = Hex.encode(data);
            //C1 64bytes
            String c1x = str.Substring(0, 64);
            String c1y = str.Substring(64, 64);
            //C3 32bytes
            byte[] c3 = Hex.decode(str.Substring(128, 64));
            //C2
            byte[] c2 = Hex.decode(str.Substring(192));
            BigInteger x1 = new BigInteger(c1x, 16);
            BigInteger y1 = new BigInteger(c1y, 16);
            BigInteger k = new BigInteger(pvk, 16);
            // C1 must lie on the curve before it is multiplied by the private key; otherwise the
            // method throws.
            if (!isOnCurve(x1, y1))
            {
                throw new AlgorithmCallingException("Failed to decrypt data using SM2 private key.");
            }
    
            // d·C1 = d·k·G = k·P, so this recovers the same point S the sender masked with.
            ECPoint sp1 = calculateS(x1,y1,k);
            BigInteger x2 = sp1.getX().toBigInteger();
            BigInteger y2 = sp1.getY().toBigInteger();
    
            byte[] withKDF = kdf(x2,y2,c2.Length);//传入需要加密解密的数据长度纬度，因为是异或运算
            // A mask that is all zero for a non-empty C2 makes the method return null instead of a
            // plaintext.
            if (c2.Length > 0 && isEmpty(withKDF))
            {
                return null;
            } else
            {
                //计算明文
                byte[] c22 = calculateC2(withKDF,c2);
                //计算c3
                byte[] c33 = calculateC3(x2,c22,y2);//c2
                // diff ORs together the XOR of every byte pair, so the loop visits all 32 bytes
                // wherever a mismatch lies. ifPass stays true only when every byte matches.
                bool ifPass = c3.Length == c33.Length;
                if (ifPass)
                {
                    int diff = 0;
                    for (int i = 0; i < c3.Length; i++)
                    {
                        diff |= c3[i] ^ c33[i];
                    }
                    ifPass = diff == 0;
                }
                if (ifPass)
                {
                    return c22;
                } else
                {
                    throw new AlgorithmCallingException("Failed to decrypt data using SM2 private key.");
                }
            }
        }

        /// <summary>
        /// The first 32 bytes of the key encoding are taken as x and the next 32 as y (hex chars
        /// 0–63 and 64–127).
        /// </summary>
        public static byte[] encrypt(SM2PublicKey pbk,byte[] data)
        {
            String encode = Hex.encode(pbk.getEncoded());
            String pbkX = encode.Substring(0, 64);
            String pbkY = encode.Substring(64, 64);
            return encrypt(pbkX,pbkY,data);
        }

        /// <summary>
        /// The whole private key encoding is read as one hex scalar d.
        /// </summary>
        public static byte[] decrypt(SM2PrivateKey pvk,byte[] cipher)
        {
            String encode = Hex.encode(pvk.getEncoded());
    
            return decrypt(encode,cipher);
        }

        // ==============================Gross Encapsulation Line SM3
        //Encryption decryption process, sort out the interface of the algorithm that has not been encapsulated, these interfaces return the value of the hexadecimal string type.

        /**
         * Using the SM3 algorithm binding SM2 method.
         *
         * @param data Information source data to be signed
         * @param hexPvk SM2 Private key (hex string)
         * @param user_id Specify user_id, if it is set to null , then use the default "1234567812345678"
         * @return SM2/SM3 Signature data
         */
        public static byte[] simpleSignWithSM3(byte[] data,String hexPvk,byte[] user_id)
        {
            byte[] zValue = null;
            BigInteger e = new BigInteger(hexPvk,16);
            //to obtain Digit z
            if (user_id == null)
            {
                user_id = USER_ID;
            }
            SM3Digest sm3Digest = new SM3Digest();
            // Z uses the public point d·G, recomputed from the private key, so the caller supplies
            // no public key.
            zValue = sm2GetZ(user_id, g256.multiply(e));
            sm3Digest.update(zValue, 0, zValue.Length);
            // The digest input is Z || message; its 32-byte result becomes e inside SignSm3.
            sm3Digest.update(data, 0, data.Length);
            byte[] sm3Result = new byte[32];//sm3 计算的结果
            sm3Digest.doFinal(sm3Result, 0);
            //To obtain sign data.
            BigInteger[] Sign = SignSm3(sm3Result,e);
            // getEncoded fixes r and s at 32 bytes each, so the signature is always 64 bytes laid
            // out as r || s.
            byte[] r = getEncoded(Sign[0]);
            byte[] s = getEncoded(Sign[1]);
            byte[] sign = new byte[r.Length + s.Length];
            JavaSystem.arraycopy(r, 0, sign, 0, r.Length);
            JavaSystem.arraycopy(s, 0, sign, r.Length, s.Length);
            return sign;
        }

        /**
         * To verify signature compatible with C
         *
         * @param data source data to be signed
         * @param signData SM2/SM3 Signature data
         * @param hexPbkX SM2 Public key x-axis coordinates are converted to (hex string)
         * @param hexPbkY SM2 Public key y-axis coordinates are converted to (hex string)
         * @param user_id Specify user_id, if it is set to null , then use the default "1234567812345678"
         * @return
         */
        public static bool simpleVerifyWithSM3(byte[] data, byte[] signData, String hexPbkX, String hexPbkY, byte[] user_id)
        {
            if (user_id == null)
            {
                user_id = USER_ID;
            }
            BigInteger pbkX = new BigInteger(hexPbkX,16);
            BigInteger pbkY = new BigInteger(hexPbkY,16);
            //extract r and s
            String hex = Hex.encode(signData);
            int hlen = hex.Length;
            // The hex has two chars per byte, so cutting at signData.Length chars splits it in
            // half. A 64-byte signature gives 128 chars, with r from chars 0–63 and s from 64 on,
            // 32 bytes each.
            byte[] r = Hex.decode(hex.Substring(0, signData.Length));
            byte[] s = Hex.decode(hex.Substring(signData.Length));
            ECPoint ecPoint = curve256.createPoint(pbkX,pbkY);
            BigInteger br = new BigInteger(1,r);
            // r and s must both lie in [1, n-1]; anything else returns false before any hashing.
            if (!checkValidateK(br))
            {
                return false;
            }
            BigInteger bs = new BigInteger(1,s);
            if (!checkValidateK(bs))
            {
                return false;
            }
            byte[] zValue = null;
            //to obtain Digit z
            SM3Digest sm3Digest = new SM3Digest();
            zValue = sm2GetZ(user_id, ecPoint);
            sm3Digest.update(zValue, 0, zValue.Length);
            sm3Digest.update(data, 0, data.Length);
            byte[] sm3Result = new byte[32];
            sm3Digest.doFinal(sm3Result, 0);
            BigInteger e = new BigInteger(1,sm3Result);
            // t = (r + s) mod n. If t were 0, the check point would be s·G alone and would not
            // involve the public key, so the method rejects that case.
            BigInteger t = br.add(bs).mod(CurveOrder);
            if (t.Equals(BigInteger.ZERO))
            {
                return false;
            }
            // The method forms s·G + t·P. For a signature made with the matching private key, (e +
            // x of this point) mod n equals r.
            ECPoint ecPoint1 = g256.multiply(bs);
            ecPoint1 = ecPoint1.add(ecPoint.multiply(t));
            BigInteger bigInteger = e.add(ecPoint1.getX().toBigInteger()).mod(CurveOrder);
            return br.Equals(bigInteger);
        }

        /// <summary>
        /// A null array counts as empty. The method returns true only when no byte is non-zero, so
        /// an empty array also returns true.
        /// </summary>
        private static bool isEmpty(byte[] data)
        {
            if (data != null)
            {
                foreach (sbyte value in data)
                {
                    if (value != 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Rejection sampling: the method reads length random bytes as an unsigned number and
        /// redraws until 0 &lt; rand &lt; n. With length 32, each draw is below 2^256.
        /// </summary>
        private static BigInteger generateRand(int length)
        {
            BigInteger rand = BigInteger.ZERO;
            SecureRandom secureRandom = new SecureRandom();
            byte[] key = new byte[length];
            while (rand.compareTo(BigInteger.ZERO) <= 0 || rand.compareTo(CurveOrder) >= 0)
            {
                secureRandom.nextBytes(key);
                rand = new BigInteger(1, key);
            }
            return rand;
        }

        /// <summary>
        /// Both coordinates must lie in [0, p-1] and satisfy y^2 ≡ x^3 + a·x + b (mod p).
        /// </summary>
        private static bool isOnCurve(BigInteger x, BigInteger y)
        {
            if (x.signum() < 0 || x.compareTo(FieldPrime) >= 0 || y.signum() < 0 || y.compareTo(FieldPrime) >= 0)
            {
                return false;
            }
            BigInteger lhs = y.multiply(y).mod(FieldPrime);
            BigInteger rhs = x.multiply(x).multiply(x).add(CurveA.multiply(x)).add(CurveB).mod(FieldPrime);
            return lhs.Equals(rhs);
        }

        private static ECPoint calculateC1(BigInteger k)
        {
            return sm2Point.multiply(k);
        }

        /// <summary>
        /// The method builds a point on sm2Curve from the given coordinates and scales it. It
        /// serves both k·P in encryption and d·C1 in decryption.
        /// </summary>
        private static ECPoint calculateS(BigInteger x,BigInteger y,BigInteger k)
        {
            return sm2Curve.createPoint(x, y).multiply(k);
        }

        private static BigInteger calculateX2(ECPoint point)
        {
            return point.getX().toBigInteger();
        }

        private static BigInteger calculateY2(ECPoint point)
        {
            return point.getY().toBigInteger();
        }

        /// <summary>
        /// The method fills length bytes 32 at a time with SM3(x2 || y2 || counter), where counter
        /// is 4 big-endian bytes starting at 1. For length 40: blocks = 1 and remainder = 8, so
        /// counter 1 fills bytes 0–31 and the first 8 bytes of the counter-2 digest fill bytes
        /// 32–39.
        /// </summary>
        private static byte[] kdf(BigInteger x2,BigInteger y2,int length)
        {
            byte[] result = new byte[length];
            SM3Digest sm3Digest = new SM3Digest();
            byte[] lastBlock = new byte[32];
            int counter = 1;
            int blocks = length / 32;
            int remainder = length % 32;
            // Both coordinates are fixed at 32 bytes, so sender and receiver hash identical bytes
            // whatever length toByteArray returns.
            byte[] x2Bytes = padding(x2.toByteArray());
            byte[] y2Bytes = padding(y2.toByteArray());
            int offset = 0;
            for (int m = 0; m < blocks; m++)
            {
                sm3Digest.update(x2Bytes, 0, x2Bytes.Length);
                sm3Digest.update(y2Bytes, 0, y2Bytes.Length);
                sm3Digest.update((byte)(counter >> 24 & 0xFF));
                sm3Digest.update((byte)(counter >> 16 & 0xFF));
                sm3Digest.update((byte)(counter >> 8 & 0xFF));
                sm3Digest.update((byte)(counter & 0xFF));
                sm3Digest.doFinal(result, offset);
                offset += 32;
                ++counter;
            }
            // A partial last block is hashed into lastBlock and only its first remainder bytes are
            // copied. A length of 0 skips both loops and returns an empty array.
            if (remainder != 0)
            {
                sm3Digest.update(x2Bytes, 0, x2Bytes.Length);
                sm3Digest.update(y2Bytes, 0, y2Bytes.Length);
                sm3Digest.update((byte)(counter >> 24 & 0xFF));
                sm3Digest.update((byte)(counter >> 16 & 0xFF));
                sm3Digest.update((byte)(counter >> 8 & 0xFF));
                sm3Digest.update((byte)(counter & 0xFF));
                sm3Digest.doFinal(lastBlock, 0);
                JavaSystem.arraycopy(lastBlock,0,result,offset,remainder);
            }
            return result;
        }

        /// <summary>
        /// The method XORs two arrays of equal length. Masking and unmasking both use it, because
        /// XORing with the same mask twice restores the input. A null left array or unequal lengths
        /// return null.
        /// </summary>
        private static byte[] calculateC2(byte[] left, byte[] right)
        {
            if (left == null || left.Length != right.Length)
            {
                return null;
            }
            else
            {
                byte[] xored = new byte[left.Length];
                for (int i = 0; i < left.Length; i++)
                {
                    xored[i] = (byte)(left[i] ^ right[i]);
                }
                return xored;
            }
        }

        /// <summary>
        /// The method returns SM3(x2 || data || y2) as 32 bytes, with both coordinates fixed at 32
        /// bytes; null data returns null.
        /// </summary>
        private static byte[] calculateC3(BigInteger x2,byte[] data,BigInteger y2)
        {
            if (data == null)
            {
                return null;
            }
            SM3Digest sm3Digest = new SM3Digest();
            byte[] result = new byte[32];
            //calculate hash just need x2y2 data, params3
            byte[] x2Bytes = padding(x2.toByteArray());
            byte[] y2Bytes = padding(y2.toByteArray());
            sm3Digest.update(x2Bytes, 0, x2Bytes.Length);
            //注意此处是原文
            sm3Digest.update(data, 0, data.Length);
            sm3Digest.update(y2Bytes, 0, y2Bytes.Length);
            sm3Digest.doFinal(result, 0);
            return result;
        }

        /// <summary>
        /// The layout is C1.x (32) || C1.y (32) || C3 || C2, and each coordinate is fixed at 32
        /// bytes before copying.
        /// </summary>
        private static byte[] getC(ECPoint c1,byte[] c3,byte[] c2)
        {
            byte[] result = new byte[64 + c3.Length + c2.Length];
            //对结果进行一下填充
            byte[] xBytes = padding(c1.getX().toBigInteger().toByteArray());
            byte[] yBytes = padding(c1.getY().toBigInteger().toByteArray());
            JavaSystem.arraycopy(xBytes, 0, result, 0, 32);
            JavaSystem.arraycopy(yBytes , 0, result, 32, 32);
            JavaSystem.arraycopy(c3, 0, result, 64, c3.Length);
            JavaSystem.arraycopy(c2, 0, result, 64 + c3.Length, c2.Length);
            return result;
        }

        /// <summary>
        /// The method fits toByteArray output to 32 bytes. A 33-byte form, which carries an extra
        /// leading sign byte when the top bit is set, keeps its last 32 bytes; a shorter form gets
        /// leading zero bytes.
        /// </summary>
        private static byte[] padding(byte[] value)
        {
            if (value.Length == 32)
            {
                return value;
            }
            if (value.Length > 32)
            {
                byte[] truncated = new byte[32];
                JavaSystem.arraycopy(value,value.Length - 32 ,truncated,0,32);
                return truncated;
            }
            byte[] padded = new byte[32];
            for (int i = 0; i < 32 - value.Length; i++)
            {
                padded[i] = 0;
            }
            JavaSystem.arraycopy(value,0,padded,32 - value.Length,value.Length);
            return padded;
        }

        /// <summary>
        /// Z = SM3(ENTL || id || a || b || Gx || Gy || Px || Py), where ENTL is the id length in
        /// bits as two big-endian bytes; a 16-byte id gives 128, written as 0x00 0x80. Each curve
        /// value enters as 32 bytes through getEncoded.
        /// </summary>
        private static byte[] sm2GetZ(byte[] userId, ECPoint publicPoint)
        {
            SM3Digest sm3Digest = new SM3Digest();
            int entlBits = userId.Length * 8;
            sm3Digest.update((byte)(entlBits >> 8 & 0xFF));
            sm3Digest.update((byte)(entlBits & 0xFF));
            sm3BlockUpdate(sm3Digest, userId);
            sm3BlockUpdate(sm3Digest, getEncoded(CurveA));
            sm3BlockUpdate(sm3Digest, getEncoded(CurveB));
            sm3BlockUpdate(sm3Digest, getEncoded(GeneratorX));
            sm3BlockUpdate(sm3Digest, getEncoded(GeneratorY));
            sm3BlockUpdate(sm3Digest, getEncoded(publicPoint.getX().toBigInteger()));
            sm3BlockUpdate(sm3Digest, getEncoded(publicPoint.getY().toBigInteger()));
            byte[] result = new byte[sm3Digest.getDigestSize()];
            sm3Digest.doFinal(result, 0);
            return result;
        }

        /// <summary>
        /// Signing loop: the method repeats with a fresh k until r and s pass every check, then
        /// returns { r, s }.
        /// </summary>
        private static BigInteger[] SignSm3(byte[] hash, BigInteger privateKey)
        {
            byte[] hashCopy = ByteUtils.copyBytes(hash);
            BigInteger e = new BigInteger(1, hashCopy);
            BigInteger k;
            BigInteger r;
            BigInteger s;
            for (;;)
            {
                k = createRandom();
                ECPoint ecPoint = g256.multiply(k);
                r = e.add(ecPoint.getX().toBigInteger());
                r = r.mod(CurveOrder);
                // The loop rejects r = 0 and r + k = n and draws another k.
                if (!r.Equals(BigInteger.ZERO))
                {
                    if (!r.add(k).Equals(CurveOrder))
                    {
                        // s = (1 + d)^-1 · (k − r·d) mod n. k − r·d can be negative, but
                        // BigInteger.mod returns a value in [0, n-1]; s = 0 restarts the loop.
                        BigInteger modInverse = privateKey.add(BigInteger.ONE).modInverse(CurveOrder);
                        s = r.multiply(privateKey);
                        s = k.subtract(s);
                        s = s.multiply(modInverse);
                        s = s.mod(CurveOrder);
                        if (!s.Equals(BigInteger.ZERO))
                        {
                            break;
                        }
                    }
                }
            }
            return new BigInteger[]{ r, s };
        }

        /// <summary>
        /// Same rejection sampling as generateRand, with a fixed 32 bytes and checkValidateK as the
        /// bound test.
        /// </summary>
        private static BigInteger createRandom()
        {
            SecureRandom secureRandom = new SecureRandom();
            byte[] bytes = new byte[32];
            BigInteger k;
            do
            {
                secureRandom.nextBytes(bytes);
                k = new BigInteger(1, bytes);
            } while (!checkValidateK(k));
            return k;
        }

        /// <summary>
        /// The test is true only for 1 ≤ k ≤ n − 1, which is the range for scalars and for r and s.
        /// </summary>
        private static bool checkValidateK(BigInteger k)
        {
            return (k.compareTo(new BigInteger("0")) > 0) && (k.compareTo(CurveOrder) < 0);
        }

        private static void sm3BlockUpdate(SM3Digest digest, byte[] data)
        {
            digest.update(data, 0, data.Length);
        }

        /// <summary>
        /// The method gives the unsigned big-endian bytes fixed at mFieldSizeInBytes (32). A longer
        /// form keeps its low-order 32 bytes and a shorter one is left-padded; for example, the
        /// value 1 becomes 31 zero bytes followed by 0x01.
        /// </summary>
        private static byte[] getEncoded(BigInteger value)
        {
            byte[] bytes = BigIntegers.asUnsignedByteArray(value);
            if (bytes.Length > mFieldSizeInBytes)
            {
                byte[] truncated = new byte[mFieldSizeInBytes];
                JavaSystem.arraycopy(bytes, bytes.Length - mFieldSizeInBytes, truncated, 0, mFieldSizeInBytes);
                return truncated;
            }
            if (bytes.Length < mFieldSizeInBytes)
            {
                byte[] padded = new byte[mFieldSizeInBytes];
                JavaSystem.arraycopy(bytes, 0, padded, mFieldSizeInBytes - bytes.Length, bytes.Length);
                return padded;
            }
            return bytes;
        }

        /**
         * SM2/SM3 sign
         *
         * @param data
         * @param hexPvk Private key (hex string)
         * @return
         * @throws IOException
         */
        public static byte[] sign(byte[] data, String hexPvk)
        {
            // The method signs with the default user id and returns DER SEQUENCE { INTEGER r,
            // INTEGER s }.
            BigInteger e = new BigInteger(hexPvk,16);
            BigInteger[] result = Sign(data,e);
            DERSequence derSequence = new DERSequence(new ASN1Encodable[]{new ASN1Integer(result[0]), new ASN1Integer(result[1])});
            return derSequence.getEncoded("DER");
        }

        private static BigInteger[] Sign(byte[] data, BigInteger privateKey)
        {
            byte[] zValue = null;
            SM3Digest sm3Digest = new SM3Digest();
            // Z uses the default id and the public point d·G recomputed from the private key.
            zValue = sm2GetZ(USER_ID, g256.multiply(privateKey));
            sm3Digest.update(zValue, 0, zValue.Length);
            sm3Digest.update(data, 0, data.Length);
            byte[] sm3Result = new byte[32];
            sm3Digest.doFinal(sm3Result, 0);
            return SignSm3(sm3Result, privateKey);
        }

        /**
         * SM2 verification
         *
         * @param data
         * @param signData SM2 Signature data (structure resolution)
         * @param hexPbkX Public key x coordinates
         * @param hexPbkY Public key y coordinates
         * @return
         * @throws IOException
         */
        public static bool verify(byte[] data, byte[] signData, String hexPbkX, String hexPbkY)
        {
            BigInteger pbkX = new BigInteger(hexPbkX,16);
            BigInteger pbkY = new BigInteger(hexPbkY,16);
            // The casts throw unless signData decodes to a sequence whose first two elements are
            // INTEGERs.
            ASN1Sequence asn1 = (ASN1Sequence)ASN1Primitive.fromByteArray(signData);
            BigInteger[] sign = new BigInteger[]{((ASN1Integer)asn1.getObjectAt(0)).getValue(), ((ASN1Integer)asn1.getObjectAt(1)).getValue()};
            // r and s are re-encoded at 32 bytes each into a 64-byte r || s that the private
            // verify splits back in half.
            byte[] r = getEncoded(sign[0]);
            byte[] s = getEncoded(sign[1]);
            byte[] rsSign = new byte[r.Length + s.Length];
            JavaSystem.arraycopy(r, 0, rsSign, 0, r.Length);
            JavaSystem.arraycopy(s, 0, rsSign, r.Length, s.Length);
            return verify(data,rsSign,pbkX,pbkY);
        }

        private static bool verify(byte[] data, byte[] signData, BigInteger pbkX, BigInteger pbkY)
        {
            //source data
            byte[] zValue = null;
            ECPoint pbkPoint = curve256.createPoint(pbkX,pbkY);
            // signData is split in half, so a 64-byte input yields 32-byte r and s.
            byte[] r = ByteUtils.subByteArray(signData, 0, signData.Length / 2);
            byte[] s = ByteUtils.subByteArray(signData, r.Length, signData.Length - r.Length);
            BigInteger br = new BigInteger(1,r);
            if (!checkValidateK(br))
            {
                return false;
            }
            BigInteger bs = new BigInteger(1, s);
            if (!checkValidateK(bs))
            {
                return false;
            }
            SM3Digest sm3Digest = new SM3Digest();
            zValue = sm2GetZ(USER_ID, pbkPoint);
            sm3Digest.update(zValue, 0, zValue.Length);
            sm3Digest.update(data, 0, data.Length);
            byte[] sm3Result = new byte[32];//sm3的返回结果长度为定长32byte
            sm3Digest.doFinal(sm3Result, 0);
            BigInteger br1 = new BigInteger(1,sm3Result);
            // e1 plays the role of t = (r + s) mod n; e1 = 0 is rejected.
            BigInteger e1 = br.add(bs).mod(CurveOrder);
            if (e1.Equals(BigInteger.ZERO))
            {
                return false;
            }
            ECPoint g1 = g256.multiply(bs);
            ECPoint g2 = g1.add(pbkPoint.multiply(e1));
            // The signature is accepted only when (e + x of s·G + t·P) mod n equals r.
            BigInteger g3 = br1.add(g2.getX().toBigInteger()).mod(CurveOrder);
            return br.Equals(g3);
        }

        /// <summary>
        /// Thin wrapper that passes the key's hex form to sign(byte[], String).
        /// </summary>
        public static byte[] sign(byte[] data, SM2PrivateKey pvk)
        {
            return sign(data, pvk.getPvkHex());
        }

        /// <summary>
        /// Thin wrapper that passes the key's hex coordinates to the DER-parsing verify.
        /// </summary>
        public static bool verify(byte[] data, byte[] signData, SM2PublicKey pbk)
        {
            return verify(data, signData, pbk.getPbkxHex(), pbk.getPbkyHex());
        }

    }
}
