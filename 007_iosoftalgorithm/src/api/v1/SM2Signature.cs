/*
 * Signs and verifies data with SM2 through the SM2Algorithm helpers, using SM3 as the hash. The
 * byte-array overloads check inputs, hex-encode the key and call simpleSignWithSM3 or
 * simpleVerifyWithSM3. The stream overloads first reduce the input to an SM3 digest and pass that
 * digest on as the data. The file overloads check the path, open a stream and hand it to the
 * stream overloads. The user ID stored by setUserID goes into every sign and verify call, so the
 * same ID must be in place for both sides of a signature.
 */
using global::System;
using global::ikvm.runtime;
using global::io.soft.algorithm.crypto.asymmetric;
using global::io.soft.algorithm.exception;
using global::io.soft.algorithm.util;
using global::java.io;
using global::java.lang;

namespace io.soft.algorithm.api.v1
{
    internal sealed class SM2Signature : global::io.soft.algorithm.api.v1.Signature
    {
        internal SM2Signature()
        {
            // Null means no user ID is passed to the SM2 helpers until setUserID stores one.
            this.USER_ID = null;
        }

        public override byte[] sign(byte[] privateKeyBytes, byte[] data)
        {
            // Both arguments are checked for null before their lengths are read, so a null reaches
            // Checker rather than dereferencing data.Length.
            global::io.soft.algorithm.util.Checker.check(!(privateKeyBytes == null), "the private key for sm2 sign can not be null.", global::ikvm.runtime.Util.getEmptyObjectArray());
            global::io.soft.algorithm.util.Checker.check(!(data == null), "the data  for sm2 sign can not be null.", global::ikvm.runtime.Util.getEmptyObjectArray());
            global::io.soft.algorithm.util.Checker.check(data.Length > 0, "the length of sm2 sign data must be more than 0 byte.", global::ikvm.runtime.Util.getEmptyObjectArray());
            // SM2 private keys are 32-byte scalars; once hex-encoded they become a 64-character
            // string, the form simpleSignWithSM3 takes.
            global::io.soft.algorithm.util.Checker.check(privateKeyBytes.Length == 32, "the length of private key must be 32 bytes.", global::ikvm.runtime.Util.getEmptyObjectArray());
            string privateKeyHex = global::io.soft.algorithm.util.Hex.encode(privateKeyBytes);
            return global::io.soft.algorithm.crypto.asymmetric.SM2Algorithm.simpleSignWithSM3(data, privateKeyHex, this.USER_ID);
        }

        /// <summary>
        /// Key and signature sizes are fixed: a 64-byte public key and a 64-byte r||s signature.
        /// Any other length is rejected before the SM2 helper runs.
        /// </summary>
        public override bool verify(byte[] publicKeyBytes, byte[] data, byte[] signature)
        {
            global::io.soft.algorithm.util.Checker.check(!(publicKeyBytes == null), "the public key of sm2 signature verify can not be null.", global::ikvm.runtime.Util.getEmptyObjectArray());
            global::io.soft.algorithm.util.Checker.check(!(signature == null), "the sign of sm2 signature verify can not be null.", global::ikvm.runtime.Util.getEmptyObjectArray());
            global::io.soft.algorithm.util.Checker.check(!(data == null), "Illegal Argument: The data of sm2 signature can not be null.", global::ikvm.runtime.Util.getEmptyObjectArray());
            global::io.soft.algorithm.util.Checker.check(data.Length > 0, "Illegal Argument: The length of sm2 signature data must be more than 0 byte.", global::ikvm.runtime.Util.getEmptyObjectArray());
            global::io.soft.algorithm.util.Checker.check(publicKeyBytes.Length == 64, "Illegal Argument: SM2 public key error, must be 64 bytes.", global::ikvm.runtime.Util.getEmptyObjectArray());
            global::io.soft.algorithm.util.Checker.check(signature.Length == 64, "Illegal Argument: SM2 sign error, must be 64 bytes and in the format r||s.", global::ikvm.runtime.Util.getEmptyObjectArray());
            // 64 key bytes encode to 128 hex characters. Characters 0 to 63 hold the first 32
            // bytes and characters 64 to 127 hold the last 32 bytes, and each half is passed as a
            // separate argument.
            string publicKeyHex = global::io.soft.algorithm.util.Hex.encode(publicKeyBytes);
            return global::io.soft.algorithm.crypto.asymmetric.SM2Algorithm.simpleVerifyWithSM3(data, signature, global::java.lang.String.instancehelper_substring(publicKeyHex, 0, 64), global::java.lang.String.instancehelper_substring(publicKeyHex, 64, 128), this.USER_ID);
        }

        public override byte[] sign(byte[] privateKeyBytes, global::java.io.InputStream inputStream)
        {
            // Only the SM3 digest is passed on, so the SM2 step signs those 32-byte digest bytes
            // and not the stream contents. A matching check must go through verify with a stream
            // or file, or pass the same digest.
            MessageDigest messageDigest = MessageDigest.getInstance(Algorithm.SM3);
            // The stream is read here, not closed; closing it is left to the caller or to the file
            // overloads.
            byte[] digest = messageDigest.digest(inputStream);
            return this.sign(privateKeyBytes, digest);
        }

        public override bool verify(byte[] publicKeyBytes, global::java.io.InputStream inputStream, byte[] signature)
        {
            // This repeats the digest step of the stream sign overload, so a signature made there
            // is checked against the same digest bytes.
            MessageDigest messageDigest = MessageDigest.getInstance(Algorithm.SM3);
            byte[] digest = messageDigest.digest(inputStream);
            return this.verify(publicKeyBytes, digest, signature);
        }

        public override global::io.soft.algorithm.api.v1.Signature setUserID(byte[] userID)
        {
            // A null ID is rejected so that USER_ID stays either unset or a real array.
            global::io.soft.algorithm.util.Checker.check(!(userID == null), "the userID for SM2 signature can not be set as null", global::ikvm.runtime.Util.getEmptyObjectArray());
            this.USER_ID = userID;
            // The value is kept here for the SM2 calls and also handed to the base class, whose
            // result is returned to the caller.
            return base.setUserID(userID);
        }

        public override byte[] sign(byte[] privateKeyBytes, global::java.io.File file)
        {
            // Missing paths, directories and unreadable files are reported with the path before
            // any stream is opened.
            global::io.soft.algorithm.util.Checker.check(file.exists(), "Path: %s is not exists.", new object[]
            {
                file
            });
            global::io.soft.algorithm.util.Checker.check(file.isFile(), "Not Found file.Excepted file,actual directory. Path: %s", new object[]
            {
                file
            });
            global::io.soft.algorithm.util.Checker.check(file.canRead(), "Path: %s can not be read.", new object[]
            {
                file
            });
            global::java.io.FileInputStream fileInputStream = null;
            try
            {
                fileInputStream = new global::java.io.FileInputStream(file);
                return this.sign(privateKeyBytes, (global::java.io.InputStream)fileInputStream);
            }
            catch (global::java.io.FileNotFoundException cause)
            {
                // If the open fails while the path still exists as a regular file, the cause is
                // reported as an access problem. Otherwise the file has vanished and it is wrapped
                // as "Not Found file.".
                global::io.soft.algorithm.util.Checker.check(!(file.isFile() && file.exists()), "Unauthorized access.", global::ikvm.runtime.Util.getEmptyObjectArray());
                string message = "Not Found file.";
                throw new global::io.soft.algorithm.exception.AlgorithmCallingException(message, cause);
            }
            finally
            {
                // The stream is closed on every exit, and close errors are discarded so they
                // cannot replace the signing result or the original exception.
                if (fileInputStream != null)
                {
                    try
                    {
                        fileInputStream.close();
                    }
                    catch (global::java.lang.Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// This mirrors the file sign overload: the same path checks, the same error mapping and
        /// the same close-and-ignore cleanup, and it delegates to the stream verify overload.
        /// </summary>
        public override bool verify(byte[] publicKeyBytes, global::java.io.File file, byte[] signature)
        {
            global::io.soft.algorithm.util.Checker.check(file.exists(), "Path: %s is not exists.", new object[]
            {
                file
            });
            global::io.soft.algorithm.util.Checker.check(file.isFile(), "Not Found file.Excepted file,actual directory. Path: %s", new object[]
            {
                file
            });
            global::io.soft.algorithm.util.Checker.check(file.canRead(), "Path: %s can not be read.", new object[]
            {
                file
            });
            global::java.io.FileInputStream fileInputStream = null;
            try
            {
                fileInputStream = new global::java.io.FileInputStream(file);
                return this.verify(publicKeyBytes, (global::java.io.InputStream)fileInputStream, signature);
            }
            catch (global::java.io.FileNotFoundException cause)
            {
                // This uses the same exists-and-is-file test as in sign, with the operands
                // swapped, to tell a denied read from a file that disappeared.
                global::io.soft.algorithm.util.Checker.check(!(file.exists() && file.isFile()), "Unauthorized access.", global::ikvm.runtime.Util.getEmptyObjectArray());
                string message = "Not Found file.";
                throw new global::io.soft.algorithm.exception.AlgorithmCallingException(message, cause);
            }
            finally
            {
                if (fileInputStream != null)
                {
                    try
                    {
                        fileInputStream.close();
                    }
                    catch (global::java.lang.Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Raw user ID bytes, or null when none has been set; they are passed unchanged to both SM2
        /// helpers.
        /// </summary>
        private byte[] USER_ID;
    }
}
