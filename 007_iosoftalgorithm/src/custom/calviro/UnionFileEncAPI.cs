/*
 * Wraps SM2 key generation, signing, verification and decryption, plus SM4 file encryption and
 * decryption, on top of the io.soft.algorithm v1 Cipher, Signature and KeyPairGenerator classes.
 * Every file method follows the same path. It checks its arguments in order, printing a message
 * and returning -1 at the first failure. It then reads the whole input file into memory, cuts its
 * hex or text form into 4096-character chunks, runs each chunk through a new SM4 cipher in ECB or
 * CBC mode, and writes the result. In CBC mode the last 16 ciphertext bytes of one chunk become
 * the IV of the next, so the local currentIv is the only state carried between chunks. The
 * combined methods put an SM2-encrypted SM4 key, an optional SM2 signature and separators in front
 * of the data, and private helpers convert signatures, ciphertext layouts and key bytes.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using io.soft.algorithm.api;
using io.soft.algorithm.api.v1;
using io.soft.algorithm.asn1;
using io.soft.algorithm.crypto.@params;
using io.soft.algorithm.exception;
using io.soft.algorithm.jce;
using io.soft.algorithm.math.ec;
using io.soft.algorithm.util;
using java.math;

namespace io.soft.algorithm.custom.calviro
{
    /// <summary>
    /// Holds no fields; every method builds its own curve parameters, ciphers and streams on each
    /// call.
    /// </summary>
    public class UnionFileEncAPI
    {
        /// <summary>
        /// Looks up the named curve sm2p256v1 and copies its curve, base point G, order N, cofactor
        /// H and seed into the domain parameters used by key generation and the key helpers.
        /// Nothing is cached, so each call repeats the lookup.
        /// </summary>
        private ECDomainParameters getECDomainParameters()
            {
                ECNamedCurveParameterSpec parameterSpec = ECNamedCurveTable.getParameterSpec("sm2p256v1");
                return new ECDomainParameters(parameterSpec.getCurve(), parameterSpec.getG(), parameterSpec.getN(), parameterSpec.getH(), parameterSpec.getSeed());
            }

        /// <summary>
        /// Normalizes a big-endian unsigned integer to exactly 32 bytes. BigInteger.toByteArray
        /// adds a leading zero sign byte when the top bit is set, giving 33 bytes, and the first
        /// branch drops it by keeping the last 32 bytes. A shorter value, say 31 bytes, is
        /// right-aligned behind one zero byte. Longer inputs that carry real leading data are cut
        /// to their low 32 bytes.
        /// </summary>
        private byte[] format(byte[] bArr)
            {
                if (bArr.Length == 32)
                {
                    return bArr;
                }
                byte[] bArr2 = new byte[32];
                if (bArr.Length > 32)
                {
                    // Keeps the least significant 32 bytes; for 33 input bytes the copy starts at
                    // offset 1.
                    global::System.Array.Copy(bArr, bArr.Length - 32, bArr2, 0, 32);
                }
                else
                {
                    // Left-pads with zeros, so a 30-byte value lands at offset 2.
                    global::System.Array.Copy(bArr, 0, bArr2, 32 - bArr.Length, bArr.Length);
                }
                return bArr2;
            }

        /// <summary>
        /// Only the curve is needed when encodePublicKey builds a point from X and Y.
        /// </summary>
        private ECCurve getSM2Curve()
            {
                return ECNamedCurveTable.getParameterSpec("sm2p256v1").getCurve();
            }

        /// <summary>
        /// Reorders an SM2 ciphertext from C1||C3||C2 to C1||C2||C3. C1 is the 65-byte uncompressed
        /// point and C3 the 32-byte hash, so anything under 97 bytes cannot hold both and is
        /// rejected. With 100 bytes, bytes 0-64 stay, the 3 bytes of C2 at 97-99 move to 65-67, and
        /// C3 at 65-96 moves to 68-99. A new array of the same length is returned.
        /// </summary>
        private byte[] C1C3C2ToC1C2C3(byte[] bArr)
            {
                if (bArr == null || bArr.Length < 97)
                {
                    throw new AlgorithmCallingException("Illegal Argument: SM2 cipher text error, must be more than 96 bytes and in the format C1||C3||C2.");
                }
                byte[] bArr2 = new byte[bArr.Length];
                global::System.Array.Copy(bArr, 0, bArr2, 0, 65);
                // C2 goes first because its length, total minus 97, fixes where C3 must start:
                // total minus 32.
                global::System.Array.Copy(bArr, 97, bArr2, 65, bArr.Length - 97);
                global::System.Array.Copy(bArr, 65, bArr2, bArr.Length - 32, 32);
                return bArr2;
            }

        /// <summary>
        /// Turns a raw 64-byte r||s signature into DER. The first 32 bytes become r and the next 32
        /// become s, each read as an unsigned big-endian integer (signum 1, so a high top bit stays
        /// positive). Both are wrapped as ASN1Integer in one SEQUENCE. Bytes past 64 are ignored;
        /// fewer than 64 make Array.Copy throw.
        /// </summary>
        private byte[] encodeDERSignature(byte[] bArr)
            {
                byte[] bArr2 = new byte[32];
                byte[] bArr3 = new byte[32];
                global::System.Array.Copy(bArr, 0, bArr2, 0, 32);
                global::System.Array.Copy(bArr, 32, bArr3, 0, 32);
                ASN1EncodableVector aSN1EncodableVector = new ASN1EncodableVector();
                aSN1EncodableVector.add(new ASN1Integer(new BigInteger(1, bArr2)));
                aSN1EncodableVector.add(new ASN1Integer(new BigInteger(1, bArr3)));
                // An IOException from DER encoding is rethrown as AlgorithmCallingException with
                // the original as its cause.
                try
                {
                    return new DERSequence(aSN1EncodableVector).getEncoded();
                }
                catch (global::java.io.IOException e)
                {
                    throw new AlgorithmCallingException("DER encoded data encoding or decoding error.", e);
                }
            }

        public UnionFileEncAPI()
            {
            }

        /// <summary>Return: Map
        /// &lt;String,byte[]&gt;</summary>
        public virtual global::java.util.Map CMBSM2KeyGen()
            {
                // Generates an SM2 key pair on sm2p256v1 with a new SecureRandom and returns it as
                // a HashMap of byte arrays under the keys publickey and privatekey.
                ECDomainParameters eCDomainParameters = this.getECDomainParameters();
                ECKeyPairGenerator eCKeyPairGenerator = new ECKeyPairGenerator();
                eCKeyPairGenerator.init(new ECKeyGenerationParameters(eCDomainParameters, new global::java.security.SecureRandom()));
                AsymmetricCipherKeyPair asymmetricCipherKeyPair = eCKeyPairGenerator.generateKeyPair();
                ECPublicKeyParameters eCPublicKeyParameters = (ECPublicKeyParameters)asymmetricCipherKeyPair.getPublic();
                ECPrivateKeyParameters eCPrivateKeyParameters = (ECPrivateKeyParameters)asymmetricCipherKeyPair.getPrivate();
                global::java.util.HashMap hashMap = new global::java.util.HashMap();
                // getEncoded(false) gives the uncompressed point 0x04||X||Y, 65 bytes, the layout
                // encodePublicKey reads back.
                hashMap.put("publickey", eCPublicKeyParameters.getQ().getEncoded(false));
                // The private scalar d goes through format, so the stored value is always exactly
                // 32 bytes even when toByteArray yields 33 or fewer than 32.
                hashMap.put("privatekey", this.format(eCPrivateKeyParameters.getD().toByteArray()));
                return hashMap;
            }

        /// <summary>
        /// When algFlag is 1, fills a KeyContainer with a key pair from the v1 SM2 generator and
        /// sets success to 1. Any other algFlag returns a container with success 0 and no keys set.
        /// </summary>
        public virtual KeyContainer unionGenerateKey(int algFlag, int keyLen, string pkExponent)
            {
                KeyContainer keyContainer = new KeyContainer();
                if (algFlag == 1)
                {
                    io.soft.algorithm.api.v1.KeyPairGenerator sM = io.soft.algorithm.api.v1.KeyPairGenerator.getSM2();
                    io.soft.algorithm.api.v1.KeyPair keyPair = sM.generator();
                    keyContainer.setPkValue(keyPair.getPublicKey());
                    keyContainer.setVkValue(keyPair.getPrivateKey());
                }
                else
                {
                    keyContainer.setSuccess(0);
                    return keyContainer;
                }
                keyContainer.setSuccess(1);
                return keyContainer;
            }

        /// <summary>
        /// Encrypts plainFile with SM4 into cipherFile as hex text. The whole file is hex-encoded,
        /// the hex string is cut into 4096-character chunks, and the default-encoding bytes of each
        /// chunk's hex text are encrypted, not the decoded file bytes. Each full chunk is therefore
        /// 4096 bytes of cipher input, a whole number of 16-byte SM4 blocks. Returns -1 after a
        /// printed message on the first invalid argument and 0 on success. An IOException from
        /// opening or reading becomes IllegalStateException; one raised inside the chunk loop
        /// becomes AlgorithmCallingException.
        /// </summary>
        public virtual int unionEncryptFile(string plainFile, string cipherFile, int keyMode, string keyType, string keyValue, int paddingFlag, int algorithmID, string iv)
            {
                global::java.io.BufferedInputStream bufferedInputStream = null;
                global::java.io.BufferedOutputStream bufferedOutputStream = null;
                // Checks run in this order and stop at the first failure; no file has been opened
                // yet, so a -1 here leaves the disk untouched.
                if (plainFile == null || "".Equals(plainFile))
                {
                    global::java.lang.System.@out.println("plainFile为空");
                    return -1;
                }
                if (cipherFile == null || "".Equals(cipherFile))
                {
                    global::java.lang.System.@out.println("cipherFile为空");
                    return -1;
                }
                if (keyType == null || "".Equals(keyType))
                {
                    global::java.lang.System.@out.println("keyType不能为空");
                    return -1;
                }
                // Only key type S (SM4) passes, so every later keyType test sees S.
                if (!keyType.Equals("S"))
                {
                    global::java.lang.System.@out.println("keyType只能为S");
                    return -1;
                }
                // keyMode 0 draws random key bytes and keyMode 2 uses keyValue as a hex key; every
                // other value is refused.
                switch (keyMode)
                {
                    case 0:
                    case 2:
                        break;
                    default:
                        global::java.lang.System.@out.println("keyMode必须为2");
                        return -1;
                }
                // keyValue is required only in keyMode 2.
                if (keyMode == 2)
                {
                    if (keyValue == null || "".Equals(keyValue))
                    {
                        global::java.lang.System.@out.println("keyMode=2时keyValue为空");
                        return -1;
                    }
                }
                // With paddingFlag 1, PKCS7 padding is applied to the final chunk only.
                if (paddingFlag != 0 && paddingFlag != 1)
                {
                    global::java.lang.System.@out.println("paddingFlag必须为0或1");
                    return -1;
                }
                // algorithmID 0 selects ECB and 1 selects CBC.
                if (algorithmID != 0 && algorithmID != 1)
                {
                    global::java.lang.System.@out.println("algorithmID必须为0或者1");
                    return -1;
                }
                // In CBC mode a missing IV falls back to 32 hex characters, decoding to a 16-byte
                // IV; ECB never reads iv.
                if (algorithmID == 1 && (keyType.Equals("S") || keyMode == 4) && (iv == null || "".Equals(iv)))
                {
                    iv = "00000000000000000000000000000000";
                }
                try
                {
                    bufferedInputStream = new global::java.io.BufferedInputStream(new global::java.io.FileInputStream(plainFile));
                    // Opening with append false truncates any existing cipherFile before anything
                    // is written.
                    bufferedOutputStream = new global::java.io.BufferedOutputStream(new global::java.io.FileOutputStream(cipherFile, false));
                    // The whole file is read at once; its hex string is twice as long as the file.
                    byte[] byteArray = Streams.readFully(bufferedInputStream);
                    string strInput = Hex.encode(byteArray);
                    int inputLength = strInput.Length;
                    int blockSize = 4096;
                    // Ceiling division into 4096-character chunks; the round trip through a string
                    // leaves the integers unchanged. For example, 10000 hex characters give 2 full
                    // chunks and a remainder of 1808, so blockCount becomes 3 with lengths 4096,
                    // 4096 and 1808. An empty file gives 0 chunks and an empty cipherFile.
                    int blockCount = int.Parse(Convert.ToString(inputLength / blockSize));
                    int lastBlockSize = Convert.ToInt32(Convert.ToString(inputLength % blockSize));
                    if (lastBlockSize != 0)
                    {
                        blockCount++;
                    }
                    string[] blocks = new string[blockCount];
                    int blockPaddingFlag = 0;
                    string currentIv = iv;
                    for (int i = 0; i < blockCount; i++)
                    {
                        // Only the last chunk can be short, and only when there is a remainder.
                        if (i == blockCount - 1 && lastBlockSize != 0)
                        {
                            blocks[i] = strInput.Substring(i * blockSize, lastBlockSize);
                        }
                        else
                        {
                            blocks[i] = strInput.Substring(i * blockSize, blockSize);
                        }
                    }
                    for (int i = 0; i < blockCount; i++)
                    {
                        // blockPaddingFlag starts at 0 and stays 0 when paddingFlag is 0, so
                        // NoPadding is used throughout. Otherwise it is 1 on the last chunk only,
                        // so earlier chunks, already multiples of 16 bytes, get no padding and the
                        // CBC chain stays continuous.
                        if (paddingFlag != 0)
                        {
                            if (i == blockCount - 1)
                            {
                                blockPaddingFlag = paddingFlag;
                            }
                            else
                            {
                                blockPaddingFlag = 0;
                            }
                        }
                        try
                        {
                            Padding padding = null;
                            // After validation the keyType test is always true here, so the choice
                            // rests on blockPaddingFlag alone.
                            padding = ((blockPaddingFlag != 1 || !keyType.Equals("S")) ? Padding.NoPadding : Padding.PKCS7Padding);
                            Mode mode = null;
                            mode = ((algorithmID != 0) ? Mode.CBC : Mode.ECB);
                            io.soft.algorithm.api.v1.Cipher cipher = null;
                            // A new cipher per chunk; the only link between chunks is currentIv.
                            cipher = io.soft.algorithm.api.v1.Cipher.getInstance(Algorithm.SM4, mode, padding);
                            if (mode == Mode.CBC)
                            {
                                // currentIv is 32 hex characters decoded to 16 bytes; for the
                                // first chunk it is iv.
                                cipher.setIv(Hex.decode(currentIv));
                            }
                            string keyHex = null;
                            // The key is drawn inside the chunk loop, so keyMode 0 produces a
                            // different 16-byte SHA1PRNG key for every chunk.
                            if (keyMode == 0)
                            {
                                byte[] randomKey = new byte[16];
                                try
                                {
                                    global::java.security.SecureRandom instance = global::java.security.SecureRandom.getInstance("SHA1PRNG");
                                    instance.nextBytes(randomKey);
                                    keyHex = Hex.encode(randomKey);
                                }
                                catch (global::java.security.NoSuchAlgorithmException e)
                                {
                                    throw new AlgorithmCallingException("Generate random key failed.", e);
                                }
                            }
                            else
                            {
                                keyHex = keyValue;
                            }
                            // The cipher input is the default-encoding bytes of the chunk's hex
                            // text; keyHex must decode to the SM4 key bytes.
                            byte[] encrypted = cipher.encrypt(Hex.decode(keyHex), Encoding.Default.GetBytes(blocks[i]));
                            string encryptedHex = Hex.encode(encrypted);
                            // The last 32 hex characters are the final 16-byte ciphertext block,
                            // the IV the next chunk needs for one continuous CBC chain. In ECB
                            // mode the value is computed but never read.
                            currentIv = encryptedHex.Substring(encryptedHex.Length - 32);
                            // Each chunk's ciphertext is written as hex, back to back, with no
                            // separator.
                            bufferedOutputStream.write(Encoding.Default.GetBytes(encryptedHex));
                        }
                        catch (global::java.io.IOException e)
                        {
                            throw new AlgorithmCallingException(e);
                        }
                    }
                }
                catch (global::java.io.IOException ex)
                {
                    // An IOException from opening or reading the files surfaces as
                    // IllegalStateException.
                    throw new global::java.lang.IllegalStateException(ex);
                }
                finally
                {
                    // Runs on every exit, including exceptions. Closing the output stream flushes
                    // its buffer, so the ciphertext reaches disk here. Errors from close are
                    // swallowed.
                    if (bufferedInputStream != null)
                    {
                        try
                        {
                            bufferedInputStream.close();
                        }
                        catch (global::java.io.IOException)
                        {
                        }
                    }
                    if (bufferedOutputStream != null)
                    {
                        try
                        {
                            bufferedOutputStream.close();
                        }
                        catch (global::java.io.IOException)
                        {
                        }
                    }
                }
                return 0;
            }

        /// <summary>
        /// Decrypts a hex text file with SM4 under the hex key keyValue and writes raw bytes to
        /// plainFile. The file is decoded as text and cut into 4096-character chunks. Each chunk is
        /// hex-decoded, decrypted, read back as text and hex-decoded again, which undoes, per
        /// chunk, the hex-then-encrypt step of unionEncryptFile. Returns -1 after a printed message
        /// on the first bad argument and 0 on success.
        /// </summary>
        public virtual int unionDecryptFile(string cipherFile, string plainFile, string keyValue, string keyType, int paddingFlag, int algorithmID, string iv)
            {
                global::java.io.BufferedInputStream bufferedInputStream = null;
                global::java.io.BufferedOutputStream bufferedOutputStream = null;
                if (plainFile == null || "".Equals(plainFile))
                {
                    global::java.lang.System.@out.println("plainFile为空");
                    return -1;
                }
                if (cipherFile == null || "".Equals(cipherFile))
                {
                    global::java.lang.System.@out.println("cipherFile为空");
                    return -1;
                }
                if (keyValue == null || "".Equals(keyValue))
                {
                    global::java.lang.System.@out.println("keyValue为空");
                    return -1;
                }
                if (paddingFlag != 0 && paddingFlag != 1)
                {
                    global::java.lang.System.@out.println("paddingFlag必须为0或1");
                    return -1;
                }
                if (algorithmID != 0 && algorithmID != 1)
                {
                    global::java.lang.System.@out.println("algorithmID 必须为0 或者 1");
                    return -1;
                }
                // The default IV is set before keyType is checked; nothing has been opened yet, so
                // the order has no effect on disk.
                if (algorithmID == 1 && (iv == null || "".Equals(iv)))
                {
                    iv = "00000000000000000000000000000000";
                }
                if (keyType == null || "".Equals(keyType))
                {
                    global::java.lang.System.@out.println("keyType不能为空");
                    return -1;
                }
                if (!keyType.Equals("S"))
                {
                    global::java.lang.System.@out.println("keyType只能为S");
                    return -1;
                }
                // Fixed to SM4, so the cipher below is always created.
                string algorithmName = "SM4";
                try
                {
                    bufferedInputStream = new global::java.io.BufferedInputStream(new global::java.io.FileInputStream(cipherFile));
                    bufferedOutputStream = new global::java.io.BufferedOutputStream(new global::java.io.FileOutputStream(plainFile, false));
                    byte[] byteArray = Streams.readFully(bufferedInputStream);
                    // Decoded with Encoding.Default; chunking counts characters of this string,
                    // not bytes.
                    string input = Encoding.Default.GetString(byteArray);
                    int inputLength = input.Length;
                    int blockSize = 4096;
                    // Same ceiling split as in encryption: 8200 characters give chunks of 4096,
                    // 4096 and 8.
                    int blockCount = int.Parse(Convert.ToString(inputLength / blockSize));
                    int lastBlockSize = Convert.ToInt32(Convert.ToString(inputLength % blockSize));
                    int blockPaddingFlag = 0;
                    string currentIv = iv;
                    if (lastBlockSize != 0)
                    {
                        blockCount++;
                    }
                    string[] blocks = new string[blockCount];
                    for (int i = 0; i < blockCount; i++)
                    {
                        if (i == blockCount - 1 && lastBlockSize != 0)
                        {
                            blocks[i] = input.Substring(i * blockSize, lastBlockSize);
                        }
                        else
                        {
                            blocks[i] = input.Substring(i * blockSize, blockSize);
                        }
                    }
                    for (int i = 0; i < blockCount; i++)
                    {
                        if (paddingFlag != 0)
                        {
                            if (i == blockCount - 1)
                            {
                                blockPaddingFlag = paddingFlag;
                            }
                            else
                            {
                                blockPaddingFlag = 0;
                            }
                        }
                        Padding padding = null;
                        // NoPadding unless paddingFlag is 1 and this is the final chunk.
                        padding = ((blockPaddingFlag != 1 || !keyType.Equals("S")) ? Padding.NoPadding : Padding.PKCS7Padding);
                        Mode mode = null;
                        mode = ((algorithmID != 0) ? Mode.CBC : Mode.ECB);
                        io.soft.algorithm.api.v1.Cipher cipher = null;
                        if ("SM4".Equals(algorithmName))
                        {
                            cipher = io.soft.algorithm.api.v1.Cipher.getInstance(Algorithm.SM4, mode, padding);
                        }
                        // Tests algorithmID rather than mode; both mean CBC here.
                        if (algorithmID != 0)
                        {
                            cipher.setIv(Hex.decode(currentIv));
                        }
                        // Hex.decode of the chunk gives the ciphertext bytes. The decrypted bytes
                        // are read as default-encoding hex text and decoded into the original file
                        // bytes.
                        byte[] decrypted = cipher.decrypt(Hex.decode(keyValue), Hex.decode(blocks[i]));
                        string input2 = Encoding.Default.GetString(decrypted);
                        byte[] bytes = Hex.decode(input2);
                        // The next IV is the last 32 hex characters (16 bytes) of this chunk's
                        // ciphertext, as CBC chaining requires; it must come from the input, not
                        // the output.
                        currentIv = blocks[i].Substring(blocks[i].Length - 32);
                        bufferedOutputStream.write(bytes);
                    }
                }
                catch (global::java.io.IOException ex)
                {
                    throw new global::java.lang.IllegalStateException(ex);
                }
                finally
                {
                    // Closes both streams on every exit; closing the output flushes the plaintext
                    // to disk, and close errors are ignored.
                    if (bufferedInputStream != null)
                    {
                        try
                        {
                            bufferedInputStream.close();
                        }
                        catch (global::java.io.IOException)
                        {
                        }
                    }
                    if (bufferedOutputStream != null)
                    {
                        try
                        {
                            bufferedOutputStream.close();
                        }
                        catch (global::java.io.IOException)
                        {
                        }
                    }
                }
                return 0;
            }

        /// <summary>
        /// Builds public-key parameters from a 65-byte uncompressed point such as CMBSM2KeyGen
        /// returns. Byte 0, the format prefix, is skipped; bytes 1-32 are X and 33-64 are Y, each
        /// read as unsigned big-endian. Shorter arrays make Array.Copy throw.
        /// </summary>
        private ECPublicKeyParameters encodePublicKey(byte[] bArr)
            {
                byte[] xBytes = new byte[32];
                byte[] yBytes = new byte[32];
                global::System.Array.Copy(bArr, 1, xBytes, 0, 32);
                global::System.Array.Copy(bArr, 33, yBytes, 0, 32);
                return new ECPublicKeyParameters(this.getSM2Curve().createPoint(new BigInteger(1, xBytes), new BigInteger(1, yBytes)), this.getECDomainParameters());
            }

        /// <summary>
        /// Inverse of C1C3C2ToC1C2C3: C1 stays at 0-64, the trailing 32-byte C3 moves to 65-96, and
        /// C2 follows from 97. With 100 bytes, C2 at 65-67 goes to 97-99 and C3 at 68-99 goes to
        /// 65-96. Inputs under 97 bytes are rejected.
        /// </summary>
        private byte[] C1C2C3ToC1C3C2(byte[] bArr)
            {
                if (bArr == null || bArr.Length < 97)
                {
                    throw new AlgorithmCallingException("Illegal Argument: SM2 cipher text error, must be more than 96 bytes and in the format: C1||C3||C2.");
                }
                byte[] bArr2 = new byte[bArr.Length];
                global::System.Array.Copy(bArr, 0, bArr2, 0, 65);
                global::System.Array.Copy(bArr, bArr.Length - 32, bArr2, 65, 32);
                global::System.Array.Copy(bArr, 65, bArr2, 97, bArr.Length - 97);
                return bArr2;
            }

        /// <summary>
        /// Parses a DER SEQUENCE of two INTEGERs into the raw 64-byte r||s layout that
        /// encodeDERSignature reads. Each value's toByteArray result goes through format, which
        /// drops a leading sign byte or left-pads short values, so r and s each fill exactly 32
        /// bytes. Any failure, including a wrong ASN.1 type or fewer than two elements, is wrapped
        /// in AlgorithmCallingException.
        /// </summary>
        private byte[] decodeDERSignature(byte[] bArr)
            {
                ASN1InputStream aSN1InputStream = new ASN1InputStream(new global::java.io.ByteArrayInputStream(bArr));
                try
                {
                    ASN1Sequence aSN1Sequence = (ASN1Sequence)aSN1InputStream.readObject();
                    global::java.util.Enumeration objects = aSN1Sequence.getObjects();
                    BigInteger value = ((ASN1Integer)objects.nextElement()).getValue();
                    BigInteger value2 = ((ASN1Integer)objects.nextElement()).getValue();
                    byte[] rawSignature = new byte[64];
                    byte[] rBytes = format(value.toByteArray());
                    byte[] sBytes = format(value2.toByteArray());
                    global::System.Array.Copy(rBytes, 0, rawSignature, 0, 32);
                    global::System.Array.Copy(sBytes, 0, rawSignature, 32, 32);
                    return rawSignature;
                }
                catch (global::System.Exception e)
                {
                    throw new AlgorithmCallingException("DER encoded data encoding or decoding error.", e);
                }
            }

        /// <summary>
        /// Writes a text file laid out as [hex(signature) separator] hex(SM2-encrypted SM4 key)
        /// separator hex(ciphertext chunks), the layout unionDecryptAndSignFileWithKeyByPK splits.
        /// When signFlag is Y, an SM2 signature over the raw file bytes is made with userID. The
        /// SM4 key is keyValue in keyMode 2 or 16 random bytes in keyMode 0, and is SM2-encrypted
        /// under encryptPkValue. Unlike unionEncryptFile, chunks are hex-decoded back to file bytes
        /// before encryption. Returns -1 on invalid input and 0 on success.
        /// </summary>
        public virtual int unionEncryptAndSignFileWithKeyByPK(string plainFile, string cipherFile, byte[] signVkValue, byte[] encryptPkValue, int algFlag, int keyMode, string keyType, string keyValue, string signFlag, string userID, string hashID, string separator, int paddingFlag, int algorithmID, string iv)
            {
                global::java.io.BufferedInputStream bufferedInputStream = null;
                global::java.io.BufferedOutputStream bufferedOutputStream = null;
                // Validation sits inside the try, so early returns also pass through finally; both
                // streams are still null at that point.
                try
                {
                    if (plainFile == null || "".Equals(plainFile))
                    {
                        global::java.lang.System.@out.println("plainFile为空");
                        return -1;
                    }
                    // An empty separator defaults to |.
                    if (separator == null || "".Equals(separator))
                    {
                        separator = "|";
                    }
                    if (cipherFile == null || "".Equals(cipherFile))
                    {
                        global::java.lang.System.@out.println("cipherFile为空");
                        return -1;
                    }
                    if (encryptPkValue == null || "".Equals(encryptPkValue))
                    {
                        global::java.lang.System.@out.println("encryptPkValue为空");
                        return -1;
                    }
                    if (algFlag != 1)
                    {
                        global::java.lang.System.@out.println("algFlag必须为1");
                        return -1;
                    }
                    switch (keyMode)
                    {
                        case 0:
                        case 2:
                            break;
                        default:
                            global::java.lang.System.@out.println("keyMode必须为0或2");
                            return -1;
                    }
                    if (keyType == null || "".Equals(keyType))
                    {
                        global::java.lang.System.@out.println("keyType为空");
                        return -1;
                    }
                    Algorithm algorithm;
                    // Only S is accepted and mapped to SM4; the inner algFlag test repeats the
                    // earlier one.
                    if ("S".Equals(keyType))
                    {
                        if (algFlag != 1)
                        {
                            global::java.lang.System.@out.println("不支持跨算法加解密");
                            return -1;
                        }
                        algorithm = Algorithm.SM4;
                    }
                    else
                    {
                        global::java.lang.System.@out.println("keyType必须为S");
                        return -1;
                    }
                    if (keyMode == 2)
                    {
                        if (keyValue == null || "".Equals(keyValue))
                        {
                            global::java.lang.System.@out.println("keyValue为空");
                            return -1;
                        }
                    }
                    // signFlag is compared through its own Equals, so it must not be null.
                    // signVkValue is required only when signing, and a missing userID then
                    // defaults to the 16-character string 1234567812345678.
                    if (signFlag.Equals("Y") && (signVkValue == null || "".Equals(signVkValue)))
                    {
                        global::java.lang.System.@out.println("signVkValue为空");
                        return -1;
                    }
                    if (signFlag.Equals("Y") && (userID == null || "".Equals(userID)))
                    {
                        userID = "1234567812345678";
                    }
                    // In keyMode 0 the random key is drawn once, before any chunk, and replaces
                    // keyValue, so the envelope and all chunks share it.
                    if (keyMode == 0)
                    {
                        byte[] randomKey = new byte[16];
                        try
                        {
                            global::java.security.SecureRandom instance = global::java.security.SecureRandom.getInstance("SHA1PRNG");
                            instance.nextBytes(randomKey);
                            keyValue = Hex.encode(randomKey);
                        }
                        catch (global::java.security.NoSuchAlgorithmException e)
                        {
                            throw new AlgorithmCallingException("Generate random key failed.", e);
                        }
                    }
                    // Replaced below because algFlag is 1 here: the decoded hex key is
                    // SM2-encrypted under encryptPkValue, and the result is later written as hex
                    // ahead of the data.
                    byte[] encryptedKey = Encoding.Default.GetBytes("");
                    if (algFlag == 1)
                    {
                        io.soft.algorithm.api.v1.Cipher keyCipher = io.soft.algorithm.api.v1.Cipher.getInstance(Algorithm.SM2, Mode.NONE, Padding.NoPadding);
                        encryptedKey = keyCipher.encrypt(encryptPkValue, Hex.decode(keyValue));
                    }
                    // These checks come after the key has been generated and encrypted, but still
                    // before any file is opened.
                    if (paddingFlag != 0 && paddingFlag != 1)
                    {
                        global::java.lang.System.@out.println("paddingFlag必须为0或1");
                        return -1;
                    }
                    if (algorithmID != 0 && algorithmID != 1)
                    {
                        global::java.lang.System.@out.println("algorithmID必须为0或者1");
                        return -1;
                    }
                    if (algorithmID == 1 && keyType.Equals("S") && (iv == null || "".Equals(iv)))
                    {
                        iv = "00000000000000000000000000000000";
                    }
                    // From here on cipherFile exists and has been truncated; early returns below
                    // close it through finally.
                    bufferedInputStream = new global::java.io.BufferedInputStream(new global::java.io.FileInputStream(plainFile));
                    bufferedOutputStream = new global::java.io.BufferedOutputStream(new global::java.io.FileOutputStream(cipherFile, false));
                    byte[] byteArray = Streams.readFully(bufferedInputStream);
                    // The hex form is chunked and each chunk is decoded back to bytes for
                    // encryption, so a 4096-character chunk is 2048 file bytes.
                    string input2 = Hex.encode(byteArray);
                    byte[] bytes = Encoding.Default.GetBytes("");
                    if (signFlag.Equals("Y"))
                    {
                        // Signing demands hashID 03, so hashID must not be null when signFlag is
                        // Y.
                        if (!hashID.Equals("03"))
                        {
                            global::java.lang.System.@out.println("hashID必须为03");
                            return -1;
                        }
                        if (algFlag == 1)
                        {
                            io.soft.algorithm.api.v1.Signature instance2 = io.soft.algorithm.api.v1.Signature.getInstance(Algorithm.SM2, Algorithm.NONE);
                            instance2.setUserID(Encoding.Default.GetBytes(userID));
                            // The signature covers the whole raw file, not its hex form; it is
                            // written as hex followed by the separator.
                            bytes = instance2.sign(signVkValue, byteArray);
                        }
                        bufferedOutputStream.write(Encoding.Default.GetBytes(Hex.encode(bytes)));
                        bufferedOutputStream.write(Encoding.Default.GetBytes(separator));
                    }
                    // The encrypted key goes out as hex plus one separator; the data chunks follow
                    // with nothing between them.
                    string input = Hex.encode(encryptedKey);
                    bufferedOutputStream.write(Encoding.Default.GetBytes(input));
                    bufferedOutputStream.write(Encoding.Default.GetBytes(separator));
                    int blockPaddingFlag = 0;
                    int inputLength = input2.Length;
                    int blockSize = 4096;
                    // Ceiling split as in the other methods; for example, 9000 hex characters give
                    // chunks of 4096, 4096 and 808.
                    int blockCount = int.Parse(Convert.ToString(inputLength / blockSize));
                    int lastBlockSize = Convert.ToInt32(Convert.ToString(inputLength % blockSize));
                    string currentIv = iv;
                    if (lastBlockSize != 0)
                    {
                        blockCount++;
                    }
                    string[] blocks = new string[blockCount];
                    for (int i = 0; i < blockCount; i++)
                    {
                        if (i == blockCount - 1 && lastBlockSize != 0)
                        {
                            blocks[i] = input2.Substring(i * blockSize, lastBlockSize);
                        }
                        else
                        {
                            blocks[i] = input2.Substring(i * blockSize, blockSize);
                        }
                    }
                    for (int i = 0; i < blockCount; i++)
                    {
                        // As in unionEncryptFile, PKCS7 padding applies only to the final chunk,
                        // and only when paddingFlag is 1.
                        if (paddingFlag != 0)
                        {
                            if (i == blockCount - 1)
                            {
                                blockPaddingFlag = paddingFlag;
                            }
                            else
                            {
                                blockPaddingFlag = 0;
                            }
                        }
                        Padding padding = null;
                        padding = ((blockPaddingFlag != 1 || !keyType.Equals("S")) ? Padding.NoPadding : Padding.PKCS7Padding);
                        Mode mode = null;
                        mode = ((algorithmID != 0) ? Mode.CBC : Mode.ECB);
                        io.soft.algorithm.api.v1.Cipher cipher = null;
                        cipher = io.soft.algorithm.api.v1.Cipher.getInstance(algorithm, mode, padding);
                        if (mode == Mode.CBC)
                        {
                            cipher.setIv(Hex.decode(currentIv));
                        }
                        // keyValue is always set here: supplied in keyMode 2, generated above in
                        // keyMode 0.
                        byte[] encrypted = cipher.encrypt(Hex.decode(keyValue), Hex.decode(blocks[i]));
                        string encryptedHex = Hex.encode(encrypted);
                        // The last 16 ciphertext bytes, as 32 hex characters, become the next
                        // chunk's IV.
                        currentIv = encryptedHex.Substring(encryptedHex.Length - 32);
                        bufferedOutputStream.write(Encoding.Default.GetBytes(encryptedHex));
                    }
                }
                catch (global::java.io.IOException ex)
                {
                    // Here an IOException becomes AlgorithmCallingException rather than
                    // IllegalStateException.
                    throw new AlgorithmCallingException(ex);
                }
                finally
                {
                    if (bufferedInputStream != null)
                    {
                        try
                        {
                            bufferedInputStream.close();
                        }
                        catch (global::java.io.IOException)
                        {
                        }
                    }
                    if (bufferedOutputStream != null)
                    {
                        try
                        {
                            bufferedOutputStream.close();
                        }
                        catch (global::java.io.IOException)
                        {
                        }
                    }
                }
                return 0;
            }

        /// <summary>
        /// Accepts SM2 ciphertext in C1||C3||C2 order and reorders it so it reaches the v1 SM2
        /// cipher as C1||C2||C3, then decrypts it with the raw private key. Inputs under 97 bytes
        /// are rejected by the reordering before the cipher is created.
        /// </summary>
        public virtual byte[] CMBSM2Decrypt(byte[] privkey, byte[] msg)
            {
                msg = C1C3C2ToC1C2C3(msg);
                return io.soft.algorithm.api.v1.Cipher.getInstance(Algorithm.SM2, Mode.NONE, Padding.NoPadding).decrypt(privkey, msg);
            }

        /// <summary>
        /// Verifies a raw 64-byte r||s signature over msg with the given userID. The signature is
        /// DER-encoded first and then checked by the v1 SM2 Signature. The outcome goes to
        /// Checker.check along with a message, and true is returned whenever control reaches the
        /// end.
        /// </summary>
        public virtual bool CMBSM2VerifyWithSM3(byte[] pubkey, byte[] msg, byte[] signature, byte[] userID)
            {
                io.soft.algorithm.api.v1.Signature instance = io.soft.algorithm.api.v1.Signature.getInstance(Algorithm.SM2, Algorithm.NONE);
                instance.setUserID(userID);
                Checker.check(instance.verify(pubkey, msg, encodeDERSignature(signature)), "It’s just a failure to check, not an exception.", new object[0]);
                return true;
            }

        /// <summary>
        /// Reverses unionEncryptAndSignFileWithKeyByPK. It splits the text file on separator into
        /// an optional signature, the SM2-encrypted key and the data, and recovers the SM4 key with
        /// encryptVkValue. It decrypts the hex chunks into plainFile, then re-reads plainFile and,
        /// when verifySignFlag is Y, verifies the signature over it. A failed verification deletes
        /// plainFile and returns -1; 0 means decrypted and, if requested, verified.
        /// </summary>
        public virtual int unionDecryptAndSignFileWithKeyByPK(string cipherFile, string plainFile, string verifySignFlag, byte[] signPkValue, byte[] encryptVkValue, int algFlag, string userID, string hashID, string separator, int paddingFlag, int algorithmID, string iv)
            {
                global::java.io.BufferedOutputStream bufferedOutputStream = null;
                global::java.io.BufferedInputStream bufferedInputStream = null;
                global::java.io.BufferedInputStream bufferedInputStream2 = null;
                string signatureHex = "";
                if (cipherFile == null || "".Equals(cipherFile))
                {
                    global::java.lang.System.@out.println("cipherFile为空");
                    return -1;
                }
                if (separator == null || "".Equals(separator))
                {
                    separator = "|";
                }
                if (plainFile == null || "".Equals(plainFile))
                {
                    global::java.lang.System.@out.println("plainFile为空");
                    return -1;
                }
                // verifySignFlag is compared through its own Equals, so it must not be null;
                // signPkValue is needed only when verifying.
                if (verifySignFlag.Equals("Y") && (signPkValue == null || "".Equals(signPkValue)))
                {
                    global::java.lang.System.@out.println("signPkValue为空");
                    return -1;
                }
                if (encryptVkValue == null || "".Equals(encryptVkValue))
                {
                    global::java.lang.System.@out.println("encryptVkValue为空");
                    return -1;
                }
                if (verifySignFlag.Equals("Y") && (userID == null || "".Equals(userID)))
                {
                    userID = "1234567812345678";
                }
                if (paddingFlag != 0 && paddingFlag != 1)
                {
                    global::java.lang.System.@out.println("paddingFlag必须为0或1");
                    return -1;
                }
                // A wrong algFlag only prints a message and the method continues. verifyResult
                // then stays 0, so a signed file fails verification below.
                if (algFlag != 1)
                {
                    global::java.lang.System.@out.println("algFlag必须是1");
                }
                // keyType is fixed to S, so the keyType tests below always pass and SM4 is used.
                string keyType = "S";
                if (algorithmID != 0 && algorithmID != 1)
                {
                    global::java.lang.System.@out.println("algorithmID必须为0或者1");
                    return -1;
                }
                if (algorithmID == 1 && keyType.Equals("S") && (iv == null || "".Equals(iv)))
                {
                    iv = "00000000000000000000000000000000";
                }
                Algorithm algorithm = Algorithm.SM4;
                try
                {
                    bufferedOutputStream = new global::java.io.BufferedOutputStream(new global::java.io.FileOutputStream(plainFile, false));
                    bufferedInputStream = new global::java.io.BufferedInputStream(new global::java.io.FileInputStream(cipherFile));
                    byte[] byteArray = Streams.readFully(bufferedInputStream);
                    string input = Encoding.Default.GetString(byteArray);
                    // The separator's first character is escaped so a regex metacharacter is taken
                    // literally; for example, | becomes the pattern \|.
                    string regularExpression = "\\" + separator;
                    string[] parts = Regex.Split(input, regularExpression);
                    string encryptedKeyHex;
                    // Exactly three parts are required with a signature and two without; a
                    // separator inside any part changes the count and the file is refused.
                    if (verifySignFlag.Equals("Y"))
                    {
                        if (parts.Length != 3)
                        {
                            global::java.lang.System.@out.println("密文文件数据格式不对");
                            return -1;
                        }
                        signatureHex = parts[0];
                        encryptedKeyHex = parts[1];
                        input = parts[2];
                    }
                    else
                    {
                        if (parts.Length != 2)
                        {
                            global::java.lang.System.@out.println("密文文件数据格式不对");
                            return -1;
                        }
                        encryptedKeyHex = parts[0];
                        input = parts[1];
                    }
                    io.soft.algorithm.api.v1.Cipher cipher = io.soft.algorithm.api.v1.Cipher.getInstance(Algorithm.SM2, Mode.NONE, Padding.NoPadding);
                    // privkey receives the decrypted SM4 key bytes, not an SM2 key; the envelope
                    // is the hex-decoded bytes the encrypting method wrote.
                    byte[] privkey = cipher.decrypt(encryptVkValue, Hex.decode(encryptedKeyHex));
                    int inputLength = input.Length;
                    int blockSize = 4096;
                    // Each 4096-character chunk is 2048 ciphertext bytes; the split works as in
                    // the other methods.
                    int blockCount = int.Parse(Convert.ToString(inputLength / blockSize));
                    int lastBlockSize = Convert.ToInt32(Convert.ToString(inputLength % blockSize));
                    int blockPaddingFlag = 0;
                    if (lastBlockSize != 0)
                    {
                        blockCount++;
                    }
                    string currentIv = iv;
                    string[] blocks = new string[blockCount];
                    for (int i = 0; i < blockCount; i++)
                    {
                        if (i == blockCount - 1 && lastBlockSize != 0)
                        {
                            blocks[i] = input.Substring(i * blockSize, lastBlockSize);
                        }
                        else
                        {
                            blocks[i] = input.Substring(i * blockSize, blockSize);
                        }
                    }
                    for (int i = 0; i < blockCount; i++)
                    {
                        if (paddingFlag != 0)
                        {
                            if (i == blockCount - 1)
                            {
                                blockPaddingFlag = paddingFlag;
                            }
                            else
                            {
                                blockPaddingFlag = 0;
                            }
                        }
                        Padding padding = null;
                        padding = ((blockPaddingFlag != 1 || !keyType.Equals("S")) ? Padding.NoPadding : Padding.PKCS7Padding);
                        Mode mode = null;
                        mode = ((algorithmID != 0) ? Mode.CBC : Mode.ECB);
                        io.soft.algorithm.api.v1.Cipher cipher2 = null;
                        cipher2 = io.soft.algorithm.api.v1.Cipher.getInstance(algorithm, mode, padding);
                        if (mode == Mode.CBC)
                        {
                            cipher2.setIv(Hex.decode(currentIv));
                        }
                        // Each chunk decrypts straight to file bytes, with no extra hex step,
                        // matching the combined encryption method.
                        byte[] bytes = cipher2.decrypt(privkey, Hex.decode(blocks[i]));
                        currentIv = blocks[i].Substring(blocks[i].Length - 32);
                        bufferedOutputStream.write(bytes);
                    }
                    // Closed here so the buffered plaintext is flushed to disk before plainFile is
                    // reopened for verification; finally closes it again.
                    bufferedOutputStream.close();
                    bufferedInputStream2 = new global::java.io.BufferedInputStream(new global::java.io.FileInputStream(plainFile));
                    // Verification reads the plaintext back from disk, not from memory.
                    byte[] msg = Streams.readFully(bufferedInputStream2);
                    if (verifySignFlag.Equals("Y"))
                    {
                        if (!hashID.Equals("03"))
                        {
                            global::java.lang.System.@out.println("hashID必须为03或者为空");
                            return -1;
                        }
                        int verifyResult = 0;
                        if (algFlag == 1)
                        {
                            io.soft.algorithm.api.v1.Signature instance = io.soft.algorithm.api.v1.Signature.getInstance(Algorithm.SM2, Algorithm.NONE);
                            instance.setUserID(Encoding.Default.GetBytes(userID));
                            // signatureHex is the file's first part; it is hex-decoded and
                            // verified over the decrypted bytes with userID.
                            verifyResult = (instance.verify(signPkValue, msg, Hex.decode(signatureHex)) ? 1 : 0);
                        }
                        if (verifyResult != 1)
                        {
                            global::java.lang.System.@out.println("验签失败");
                            // The reader is closed before File.Delete so the plaintext file is not
                            // held open when it is removed.
                            bufferedInputStream2.close();
                            global::System.IO.File.Delete(plainFile);
                            return -1;
                        }
                    }
                }
                catch (global::java.io.IOException ex)
                {
                    // An IOException from the file work surfaces as IllegalStateException.
                    throw new global::java.lang.IllegalStateException(ex);
                }
                finally
                {
                    if (bufferedOutputStream != null)
                    {
                        try
                        {
                            bufferedOutputStream.close();
                        }
                        catch (global::java.io.IOException)
                        {
                        }
                    }
                    if (bufferedInputStream != null)
                    {
                        try
                        {
                            bufferedInputStream.close();
                        }
                        catch (global::java.io.IOException)
                        {
                        }
                    }
                    if (bufferedInputStream2 != null)
                    {
                        try
                        {
                            bufferedInputStream2.close();
                        }
                        catch (global::java.io.IOException)
                        {
                        }
                    }
                }
                return 0;
            }

        /// <summary>
        /// Wraps a raw private scalar, read as unsigned big-endian of any length, as key parameters
        /// on sm2p256v1.
        /// </summary>
        private ECPrivateKeyParameters encodePrivateKey(byte[] bArr)
            {
                return new ECPrivateKeyParameters(new BigInteger(1, bArr), this.getECDomainParameters());
            }

        /// <summary>
        /// Signs msg with a raw private key and userID through the v1 SM2 Signature. It first
        /// rejects a null key or message, an empty message, and a key that is not exactly 32 bytes,
        /// the length format gives private keys in CMBSM2KeyGen. userID is passed on as given, and
        /// the result is whatever sign returns.
        /// </summary>
        public virtual byte[] CMBSM2SignWithSM3(byte[] privkey, byte[] msg, byte[] userID)
            {
                if (privkey == null)
                {
                    throw new AlgorithmCallingException("Illegal Argument: cannot be NULL.");
                }
                if (msg == null)
                {
                    throw new AlgorithmCallingException("Illegal Argument: cannot be NULL.");
                }
                if (msg.Length == 0)
                {
                    throw new AlgorithmCallingException("Illegal Argument: The size of msg too small.");
                }
                if (privkey.Length != 32)
                {
                    throw new AlgorithmCallingException("Illegal Argument: SM2 private key error, must be 32 bytes.");
                }
                io.soft.algorithm.api.v1.Signature instance = io.soft.algorithm.api.v1.Signature.getInstance(Algorithm.SM2, Algorithm.NONE);
                instance.setUserID(userID);
                byte[] result = instance.sign(privkey, msg);
                return result;
            }
    }
}
