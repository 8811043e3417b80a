/*
 * Computes a cipher-based MAC over a byte array, a stream or a file with SM4, AES or triple DES.
 * The constructor picks the block cipher and the tag size. Byte, stream and file inputs all end in
 * cmac, which checks the key length, keys a new CMac and returns the tag. The stream path buffers
 * the whole input in memory, and the file path opens a stream and hands it to the stream path.
 */
using System;

using io.soft.algorithm.crypto;
using io.soft.algorithm.crypto.engines;
using io.soft.algorithm.crypto.macs;
using io.soft.algorithm.crypto.@params;
using io.soft.algorithm.exception;
using io.soft.algorithm.util;
using java.io;

namespace io.soft.algorithm.api.v1
{
  internal sealed class Cmac : MAC
  {
    /// <summary>
    /// Tag length in bits: 128, unless the constructor picks triple DES, which sets 64.
    /// </summary>
    private int macSize;
    private Algorithm alg;
    private BlockCipher blockCipher;

    public Cmac(Algorithm a) // 构造函数
    {
      macSize = 128;
      alg = a;
      // Codes come from AlgorithmOrdinalMap. An ordinal it leaves unmapped falls to default and
      // throws, so blockCipher is set whenever construction succeeds.
      switch (AlgorithmOrdinalMap.OrdinalMap[a.ordinal()])
      {
        default:
          string str = "Algorithm for mac may be not initialized or illegal.";
          throw new AlgorithmCallingException(str);
        case 1:
          blockCipher = new SM4Engine();
          break;
        case 2:
          DESedeEngine.zu();
          blockCipher = new DESedeEngine();
          macSize = 64;
          break;
        case 3:
          AESEngine.zv();
          blockCipher = new AESEngine();
          break;
      }
    }

    public byte[] cmac(byte[] key, byte[] data)
    {
      Checker.check(blockCipher != null, "Algorithm for mac must be initialized before mac cipher");
      Checker.check(key != null, "the key for cmac can not be null.");
      // Keys that match the block size pass. Otherwise AES and SM4 fail, while triple DES, with
      // its 8-byte block, also accepts 16 or 24 bytes. For example, a 32-byte AES key fails
      // because 32 != 16.
      if (key.Length != blockCipher.getBlockSize())
      {
        if (alg == Algorithm.AES || alg == Algorithm.SM4)
        {
          string str = "the length of key for cmac not block size aligned.";
          throw new AlgorithmCallingException(str);
        }
        if (key.Length != 16 && key.Length != 24)
        {
          string str = "the length of key for cmac not block size aligned.";
          throw new AlgorithmCallingException(str);
        }
      }
      Checker.check(data != null, "the data for cmac can not be null.");
      Checker.check(data.Length != 0, "the data for cmac must be more than 0 byte.");
      CMac cmac = new CMac(blockCipher, macSize);
      KeyParameter keyParameter = new KeyParameter(key);
      cmac.init(keyParameter);
      cmac.update(data, 0, data.Length);
      // Sized to the tag: 16 bytes, or 8 for triple DES.
      byte[] numArray = new byte[macSize / 8];
      cmac.doFinal(numArray, 0);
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
        // Each read of up to 4096 bytes is appended, and the CMAC is recomputed over everything
        // read so far, so the last pass covers the whole stream. An empty stream skips the loop
        // and returns null.
        while ((num = inputStream.read(b)) >= 0)
        {
          arrayOutputStream.write(b, 0, num);
          byte[] data = arrayOutputStream.toByteArray();
          result = this.cmac(key, data);
        }
        return result;
      }
      catch (IOException ex)
      {
        throw new AlgorithmCallingException(ex);
      }
      finally
      {
        // The stream is closed here even on success, so callers cannot read from it afterwards.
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

    public override byte[] mac(byte[] key, byte[] data) => this.cmac(key, data);

    public override byte[] mac(byte[] key, File file)
    {
      Checker.check(file.exists(), "Path: %s is not exists.", file);
      Checker.check(file.isFile(), "Not Found file.Excepted file,actual directory. Path: %s", file);
      Checker.check(file.canRead(), "Path: %s can not be read.", file);
      FileInputStream fileInputStream = null;
      try
      {
        fileInputStream = new FileInputStream(file);
        // The inner mac closes the stream; the finally below closes it again and ignores any
        // error.
        return this.mac(key, fileInputStream);
      }
      catch (FileNotFoundException notFoundException)
      {
        Checker.check(!(file.exists() && file.isFile() && file.isFile()), "Unauthorized access.");
        string msg = "Not Found file.";
        throw new AlgorithmCallingException(msg, notFoundException);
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
