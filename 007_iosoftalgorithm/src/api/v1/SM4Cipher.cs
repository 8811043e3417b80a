/*
 * Encrypts and decrypts with SM4 over byte arrays, streams and files, choosing the mode and
 * padding once at construction. The constructor turns the padding choice into a padding object
 * through initPadding. The IV and additional data are set later through setIv and setAad and kept
 * as instance state for every following call. Byte-array calls go through doFinal, which checks
 * the IV for the chosen mode and calls the matching SM4 routine. Stream calls read the whole input
 * into memory and reuse the byte-array path, and file calls check the paths and then use the
 * stream path.
 */
using System;
using java.io;
using io.soft.algorithm.exception;
using io.soft.algorithm.util;
using io.soft.algorithm.crypto.paddings;
using io.soft.algorithm.crypto.symmetric;

namespace io.soft.algorithm.api.v1
{
    public class SM4Cipher : Cipher
    {
        /// <summary>
        /// Stays null until setIv is called. CTR falls back to 16 zero bytes when it is null, and
        /// CBC, CFB, OFB and GCM refuse a null IV.
        /// </summary>
        private byte[] IV;
        private Mode mode;
        private Padding padding;
        /// <summary>
        /// A null value means no padding is added or removed. Under OptionalZeroPadding, doFinal
        /// may set it to null for a single encryption.
        /// </summary>
        private BlockCipherPadding blockCipherPadding;
        /// <summary>
        /// Only the GCM branch passes this along, and it is still null if setAad was never called.
        /// </summary>
        private byte[] aad;

        public SM4Cipher(Mode mode, Padding padding)
        {
            IV = null;
            this.mode = mode;
            this.padding = padding;
            // An unsupported padding throws here, so a bad choice fails at construction rather
            // than on first use.
            initPadding();
        }

        private void initPadding()
        {
            if (padding == Padding.NoPadding)
            {
                blockCipherPadding = null;
            }
            else if (padding == Padding.PKCS5Padding || padding == Padding.PKCS7Padding)
            {
                // PKCS5Padding and PKCS7Padding both map to the same PKCS7Padding object.
                blockCipherPadding = new PKCS7Padding();
            }
            else if (padding == Padding.ZeroPadding || padding == Padding.OptionalZeroPadding)
            {
                // OptionalZeroPadding starts with zero-byte padding too. doFinal decides for each
                // call whether to keep it.
                blockCipherPadding = new ZeroBytePadding();
            }
            else if (padding == Padding.Ansix923Padding)
            {
                blockCipherPadding = new X923Padding();
            }
            else if (padding == Padding.ISO_ICE_7816d4Padding)
            {
                blockCipherPadding = new ISO7816d4Padding();
            }
            else if (padding == Padding.ISO10126Padding)
            {
                blockCipherPadding = new ISO10126d2Padding();
            }
            else
            {
                var msg = "SM4 cipher does not support this padding:" + this.padding;
                throw new AlgorithmCallingException(msg);
            }
        }

        /// <summary>
        /// Routes on mode to one SM4 routine. It checks the IV length first, because each mode
        /// needs the IV in a different form.
        /// </summary>
        private byte[] doFinal(bool encrypt, byte[] key, byte[] data)
        {
            if (mode == Mode.ECB)
            {
                // The padding is rebuilt first because an earlier call may have left it null. When
                // encrypting, input whose length is a multiple of 16 then gets no padding. For
                // example, 32 bytes encrypt to 32 bytes, while 20 bytes are zero-padded.
                // Decryption always keeps the zero-byte padding.
                if (this.padding == Padding.OptionalZeroPadding)
                {
                    initPadding();
                    if (data.Length % 16 == 0 && encrypt)
                    {
                        blockCipherPadding = null;
                    }
                }

                // ECB takes no IV, so any IV that was set is ignored.
                return SM4.doFinalWithECB(data, key, encrypt, blockCipherPadding);
            }
            else if (mode == Mode.CBC)
            {
                // CBC, CFB and OFB all need an IV of exactly one 16-byte block.
                Checker.check(IV != null, "the iv for SM4 CBC can not be null or did not setIV.");
                Checker.check(IV.Length == 16, "the length of iv for SM4 CBC must be 16 byte.");
                if (this.padding == Padding.OptionalZeroPadding)
                {
                    initPadding();
                    if (data.Length % 16 == 0 && encrypt)
                    {
                        blockCipherPadding = null;
                    }
                }

                return SM4.doFinalWithCBC(data, key, IV, encrypt, blockCipherPadding);
            }
            else if (mode == Mode.CFB)
            {
                Checker.check(IV != null, "the iv for SM4 CFB can not be null or did not setIV");
                Checker.check(IV.Length == 16, "the length of iv for SM4 CFB must be 16 byte.");
                if (this.padding == Padding.OptionalZeroPadding)
                {
                    initPadding();
                    if (data.Length % 16 == 0 && encrypt)
                    {
                        blockCipherPadding = null;
                    }
                }

                return SM4.doFinalWithCFB(data, key, IV, encrypt, blockCipherPadding);
            }
            else if (mode == Mode.OFB)
            {
                Checker.check(IV != null, "the iv for SM4 OFB can not be null or did not setIV.");
                Checker.check(IV.Length == 16, "the length of iv for SM4 OFB must be 16 byte.");
                if (this.padding == Padding.OptionalZeroPadding)
                {
                    initPadding();
                    if (data.Length % 16 == 0 && encrypt)
                    {
                        blockCipherPadding = null;
                    }
                }

                return SM4.doFinalWithOFB(data, key, IV, encrypt, blockCipherPadding);
            }
            else if (mode == Mode.CTR)
            {
                if (this.padding == Padding.OptionalZeroPadding)
                {
                    initPadding();
                    if (data.Length % 16 == 0 && encrypt)
                    {
                        blockCipherPadding = null;
                    }
                }

                // With no IV set, CTR uses 16 zero bytes as its counter block.
                if (IV is null)
                {
                    return SM4.doFinalWithCTR(data, key, new byte[16], encrypt, blockCipherPadding);
                }
                else
                {
                    Checker.check(IV.Length == 16,
                        "the length of iv for SM4 CTR must be 16 bytes.");
                    return SM4.doFinalWithCTR(data, key, IV, encrypt, blockCipherPadding);
                }
            }
            else if (mode == Mode.GCM)
            {
                // GCM accepts an IV of 4 to 16 bytes and only NoPadding. Its own routine also
                // passes the additional data.
                Checker.check(IV != null, "the  iv for SM4 GCM can not be null or did not setIV.");
                Checker.check(IV.Length >= 4 && IV.Length <= 16,
                    "the length of iv for SM4 GCM must be between 4 byte and 16 byte.");
                Checker.check(this.padding == Padding.NoPadding, "the GCM mode only support NoPadding.");
                return SM4.doFinalWithGCM(data, key, IV, aad, encrypt);
            }
            else
            {
                // Any mode not handled above ends in an exception.
                var msg = "SM4 cipher does not support this mode:" + this.mode;
                throw new AlgorithmCallingException(msg);
            }
        }

        public override byte[] encrypt(byte[] key, byte[] data)
        {
            return doFinal(true, key, data);
        }

        public override byte[] decrypt(byte[] key, byte[] data)
        {
            return doFinal(false, key, data);
        }

        /// <summary>
        /// Buffers the whole input before transforming it, so memory use grows with the input size.
        /// Both streams are closed in the finally block even though the caller supplied them, and
        /// errors while closing are ignored.
        /// </summary>
        private void doFinalWithStream(bool encrypt, byte[] key, InputStream inputStream, OutputStream outStream)
        {
            var outb = new ByteArrayOutputStream();
            var buffer = new byte[4096];
            int len;
            try
            {
                // read returns -1 at end of stream. A read of 0 bytes does not end the loop.
                while ((len = inputStream.read(buffer)) >= 0)
                {
                    outb.write(buffer, 0, len);
                }

                // Empty input produces no output at all, not even a padding block. The output
                // stream is still flushed and closed.
                if (outb.size() > 0)
                {
                    byte[] outToByte;
                    if (encrypt)
                    {
                        outToByte = this.encrypt(key, outb.toByteArray());
                    }
                    else
                    {
                        outToByte = this.decrypt(key, outb.toByteArray());
                    }

                    outStream.write(outToByte);
                }

                outStream.flush();
            }
            catch (IOException e)
            {
                // I/O failures while reading or writing are wrapped. Failures from the cipher
                // itself pass through unchanged.
                throw new AlgorithmCallingException("SM4 cipher failed!", e);
            }
            finally
            {
                try
                {
                    if (inputStream != null)
                    {
                        inputStream.close();
                    }
                }
                catch (IOException)
                {
                }

                try
                {
                    if (outStream != null)
                    {
                        outStream.close();
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        public override void decrypt(byte[] key, InputStream cipherStream, OutputStream plainStream)
        {
            doFinalWithStream(false, key, cipherStream, plainStream);
        }

        public override void encrypt(byte[] key, InputStream plainStream, OutputStream cipherStream)
        {
            doFinalWithStream(true, key, plainStream, cipherStream);
        }

        /// <summary>
        /// The first file is always the input and the second is always the output, whatever the
        /// direction. The decrypt overload passes its ciphertext file in the first position.
        /// </summary>
        private void doFinalWithFile(bool encrypt, byte[] key, File plainFile, File cipherFile)
        {
            Checker.check(plainFile.exists(), "Path: %s is not exists.", plainFile);
            Checker.check(plainFile.isFile(), "Not Found file.Excepted file,actual directory. Path: %s", plainFile);
            Checker.check(plainFile.canRead(), "Path: %s can not be read.", plainFile);
            // A missing output file is created. An existing one must be a writable regular file.
            if (!cipherFile.exists())
            {
                try
                {
                    var isFile = cipherFile.createNewFile();
                    Checker.check(isFile, "Failed to create the file.Path:%s", cipherFile);
                }
                catch (IOException e)
                {
                    throw new AlgorithmCallingException("Failed to create the file.", e);
                }
            }

            Checker.check(cipherFile.isFile(), "Not Found file..Excepted file,actual directory. Path: %s", cipherFile);
            Checker.check(cipherFile.canWrite(), "Path: %s is not writable.", cipherFile);
            FileInputStream fis = null;
            FileOutputStream fos = null;
            try
            {
                fis = new FileInputStream(plainFile);
                // Opening the output stream overwrites any earlier contents of the output file.
                fos = new FileOutputStream(cipherFile);
                if (encrypt == false)
                {
                    this.decrypt(key, fis, fos);
                }
                else
                {
                    this.encrypt(key, fis, fos);
                }
            }
            catch (FileNotFoundException e)
            {
                // If both paths are still regular files after the open failed, the open most
                // likely failed for lack of permission. That case is reported with the access
                // message instead of the not-found one.
                Checker.check(!(plainFile.exists() && plainFile.isFile() && cipherFile.isFile()),
                    "Unauthorized access.");
                throw new AlgorithmCallingException("Not Found file.", e);
            }
            finally
            {
                // The stream path has already closed these streams. Closing them again here covers
                // failures before that point, and any error from closing is ignored.
                if (fis != null)
                {
                    try
                    {
                        fis.close();
                    }
                    catch (java.lang.Exception)
                    {
                    }
                }

                if (fos != null)
                {
                    try
                    {
                        fos.close();
                    }
                    catch (java.lang.Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Stores the given array itself and returns this so calls can be chained. The IV stays in
        /// use for every later call until it is replaced.
        /// </summary>
        public override Cipher setIv(byte[] iv)
        {
            IV = iv;
            return this;
        }

        /// <summary>
        /// Used only in GCM mode and kept for later calls, like the IV.
        /// </summary>
        public override Cipher setAad(byte[] aad)
        {
            this.aad = aad;
            return this;
        }

        public override void encrypt(byte[] key, File plainFile, File cipherFile)
        {
            doFinalWithFile(true, key, plainFile, cipherFile);
        }

        /// <summary>
        /// The ciphertext file is passed as the input and the plaintext file as the output.
        /// </summary>
        public override void decrypt(byte[] key, File cipherFile, File plainFile)
        {
            doFinalWithFile(false, key, cipherFile, plainFile);
        }
    }
}
