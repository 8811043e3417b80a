/*
 * Computes an HMAC over a byte array, a stream or a file, using one of seven hash functions chosen
 * by the constructor. Byte, stream and file inputs all end in hmac, which builds a new HMac around
 * the chosen digest, keys it and returns a tag as long as the digest output. The stream path
 * buffers all input in memory, and the file path opens a stream and passes it on. No key length
 * check is made, and empty data is accepted, unlike in Cmac.
 */
using System;
using io.soft.algorithm.crypto;
using io.soft.algorithm.crypto.digests;
using io.soft.algorithm.crypto.macs;
using io.soft.algorithm.crypto.@params;
using io.soft.algorithm.exception;
using io.soft.algorithm.util;
using java.io;

namespace io.soft.algorithm.api.v1
{
  internal sealed class Hmac : MAC
  {
    private Algorithm alg;

    public Hmac(Algorithm algorithm) // 构造函数
    {
      alg = algorithm;
      // Codes 1 to 7 select SHA-1, MD5, SHA-224, SHA-256, SHA-384, SHA-512 and SM3. Any other code
      // throws, so digest is set whenever construction succeeds.
      switch (DigestKindMap.aau[algorithm.ordinal()])
      {
        default:
          string msg = "Algorithm for mac initial is illegal.";
          throw new AlgorithmCallingException(msg);
        case 1:
          digest = new SHA1Digest();
          break;
        case 2:
          digest = new MD5Digest();
          break;
        case 3:
          SHA224Digest.aag();
          digest = new SHA224Digest();
          break;
        case 4:
          SHA256Digest.aah();
          digest = new SHA256Digest();
          break;
        case 5:
          SHA384Digest.aaj();
          digest = new SHA384Digest();
          break;
        case 6:
          SHA512Digest.aak();
          digest = new SHA512Digest();
          break;
        case 7:
          SM3Digest.aaf();
          digest = new SM3Digest();
          break;
      }
    }

    private byte[] hmac(byte[] key, byte[] data)
    {
      Checker.check(data != null, "the data for hmac can not be null.");
      Checker.check(key != null, "the key for hmac can not be null.");
      Checker.check(digest != null, "Algorithm for mac must be initialized before mac cipher");
      HMac.aaw();
      HMac hmac = new HMac(digest);
      // The tag length is the digest's output size, for example 32 bytes for SHA-256 or 64 for
      // SHA-512.
      byte[] numArray = new byte[hmac.getMacSize()];
      hmac.init(new KeyParameter(key));
      hmac.update(data, 0, data.Length);
      hmac.doFinal(numArray, 0);
      hmac.reset();
      return numArray;
    }

    public override byte[] mac(byte[] key, InputStream inputStream)
    {
      ByteArrayOutputStream arrayOutputStream = new ByteArrayOutputStream();
      byte[] b = new byte[4096];
      byte[] result = null;
      try
      {
        int num;
        // Each pass recomputes the HMAC over all bytes read so far, so the last pass covers the
        // whole stream; an empty stream gives the HMAC of empty data.
        while ((num = inputStream.read(b)) >= 0)
        {
          arrayOutputStream.write(b, 0, num);
          byte[] data = arrayOutputStream.toByteArray();
          result = this.hmac(key, data);
        }
        return result ?? this.hmac(key, arrayOutputStream.toByteArray());
      }
      catch (IOException ex)
      {
        // Only the message is kept: the cause's message when there is one, else the IOException's
        // own. The exception itself is not attached, unlike Cmac, which wraps it.
        Exception cause = ex.getCause();
        string msg = cause != null ? cause.Message : ex.Message;
        throw new AlgorithmCallingException(msg);
      }
      finally
      {
        if (inputStream != null)
        {
          try
          {
            inputStream.close();
          }
          catch (IOException)
          {
          }
        }
      }
    }

    public override byte[] mac(byte[] key, byte[] data) => this.hmac(key, data);

    public override byte[] mac(byte[] key, File file)
    {
      Checker.check(file.exists(), "Path: %s is not exists.", file);
      Checker.check(file.isFile(), "Not Found file.Excepted file,actual directory. Path: %s", file);
      Checker.check(file.canRead(), "Path: %s can not be read.", file);
      FileInputStream fileInputStream = null;
      try
      {
        fileInputStream = new FileInputStream(file);
        // The inner mac closes the stream; the finally below closes it again and swallows any
        // error.
        return this.mac(key, fileInputStream);
      }
      catch (FileNotFoundException notFoundException)
      {
        Checker.check(!file.exists() || !file.isFile() || !file.isFile(), "Unauthorized access.");
        Exception cause = notFoundException.getCause();
        // The text is "Not Found file." followed directly by the cause's message, or by the
        // exception's own message when there is no cause.
        string msg = new java.lang.StringBuilder().append("Not Found file.")
          .append(cause != null ? cause.Message : notFoundException.Message).toString();
        throw new AlgorithmCallingException(msg);
      }
      finally
      {
        try
        {
          fileInputStream?.close();
        }
        catch (java.lang.Exception)
        {
        }
      }
    }
  }
}
