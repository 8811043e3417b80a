using io.soft.algorithm.exception;
using io.soft.algorithm.api.v1;
using io.soft.algorithm.util;

namespace io.soft.algorithm.api {
	/// <summary>
	/// 3DES算法（Triple Data Encryption Algorithm，TDEA）的密钥 <br />
	/// ＊不支持GCM模式
	/// </summary>
	/// @since 1.0.4
	/// @implNote 2024-04-07
	public class DESedeSymmetricKey : SymmetricKey {

		/// <param name="alg">密钥算法</param>
		/// <param name="value">密钥数据</param>
		public DESedeSymmetricKey(SymmetricAlg alg, byte[] value):base(alg, value) {
		}

		/// <summary>
		/// ECB模式加密
		/// </summary>
		/// <param name="data">待加密数据</param>
		/// <param name="padding">填充方式</param>
		/// <returns>加密数据</returns>
		public override byte[] encryptECB(byte[] data, Padding padding) {
			// A null padding is rejected before a 3DES cipher is built; each padded mode below
			// repeats this check.
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.DESede, Mode.ECB, padding);
			return provider.encrypt(value, data);
		}

		/// <summary>
		/// ECB模式解密
		/// </summary>
		/// <param name="data">待解密数据</param>
		/// <param name="padding">填充方式</param>
		/// <returns>解密数据</returns>
		public override byte[] decryptECB(byte[] data, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.DESede, Mode.ECB, padding);
			return provider.decrypt(value, data);
		}


		/// <summary>
		/// CBC模式加密
		/// </summary>
		/// <param name="data">待加密数据</param>
		/// <param name="iv">初始化向量</param>
		/// <param name="padding">填充方式</param>
		/// <returns>加密数据</returns>
		public override byte[] encryptCBC(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.DESede, Mode.CBC, padding);
			// The IV goes to the cipher before encryption. For 3DES the IV matches the 8-byte
			// block size, and decryptCBC needs the same IV.
			provider.setIv(iv);
			return provider.encrypt(value, data);
		}

		/// <summary>
		/// CBC模式解密
		/// </summary>
		/// <param name="data">待解密数据</param>
		/// <param name="iv">初始化向量</param>
		/// <param name="padding">填充方式</param>
		/// <returns>解密数据</returns>
		public override byte[] decryptCBC(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.DESede, Mode.CBC, padding);
			provider.setIv(iv);
			return provider.decrypt(value, data);
		}

		/// <summary>
		/// OFB模式加密
		/// </summary>
		/// <param name="data">待加密数据</param>
		/// <param name="iv">初始化向量</param>
		/// <param name="padding">填充方式</param>
		/// <returns>加密数据</returns>
		public override byte[] encryptOFB(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			// OFB still passes the caller's padding to the cipher, so encrypt and decrypt must use
			// the same padding to round-trip.
			var provider = Cipher.getInstance(Algorithm.DESede, Mode.OFB, padding);
			provider.setIv(iv);
			return provider.encrypt(value, data);
		}

		/// <summary>
		/// OFB模式解密
		/// </summary>
		/// <param name="data">待解密数据</param>
		/// <param name="iv">初始化向量</param>
		/// <param name="padding">填充方式</param>
		/// <returns>解密数据</returns>
		public override byte[] decryptOFB(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.DESede, Mode.OFB, padding);
			provider.setIv(iv);
			return provider.decrypt(value, data);
		}

		/// <summary>
		/// CFB模式加密
		/// </summary>
		/// <param name="data">待加密数据</param>
		/// <param name="iv">初始化向量</param>
		/// <param name="padding">填充方式</param>
		/// <returns>加密数据</returns>
		public override byte[] encryptCFB(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			// As with OFB, the padding given here must match the one used to decrypt.
			var provider = Cipher.getInstance(Algorithm.DESede, Mode.CFB, padding);
			provider.setIv(iv);
			return provider.encrypt(value, data);
		}

		/// <summary>
		/// CFB模式解密
		/// </summary>
		/// <param name="data">待解密数据</param>
		/// <param name="iv">初始化向量</param>
		/// <param name="padding">填充方式</param>
		/// <returns>解密数据</returns>
		public override byte[] decryptCFB(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.DESede, Mode.CFB, padding);
			provider.setIv(iv);
			return provider.decrypt(value, data);
		}

		/// <summary>
		/// CTR模式加密
		/// </summary>
		/// <param name="data">待加密数据</param>
		/// <param name="iv">初始化向量</param>
		/// <param name="padding">填充方式</param>
		/// <returns>加密数据</returns>
		public override byte[] encryptCTR(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			// The caller's IV is the starting counter block. Reusing one IV with one key repeats
			// the keystream.
			var provider = Cipher.getInstance(Algorithm.DESede, Mode.CTR, padding);
			provider.setIv(iv);
			return provider.encrypt(value, data);
		}

		/// <summary>
		/// CTR解密
		/// </summary>
		/// <param name="data">待解密数据</param>
		/// <param name="iv">初始化向量</param>
		/// <param name="padding">填充方式</param>
		/// <returns>解密数据</returns>
		public override byte[] decryptCTR(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.DESede, Mode.CTR, padding);
			provider.setIv(iv);
			return provider.decrypt(value, data);
		}

		/// <summary>
		/// CTR模式加密
		///
		/// <para>使用缺省的IV作为初始化向量</para>
		/// </summary>
		/// <param name="data">待加密数据</param>
		/// <param name="padding">填充方式</param>
		/// <returns>加密数据</returns>
		public override byte[] encryptCTR(byte[] data, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.DESede, Mode.CTR, padding);
			// With no IV given, a fixed 8-byte zero IV (one 3DES block, half the SM4 size) is
			// used. Output only decrypts through decryptCTR(data, padding) or an explicit 8-byte
			// zero IV.
			provider.setIv(new byte[8]);
			return provider.encrypt(value, data);
		}

		/// <summary>
		/// CTR解密
		///
		/// <para>使用缺省的IV作为初始化向量</para>
		/// </summary>
		/// <param name="data">待解密数据</param>
		/// <param name="padding">填充方式</param>
		/// <returns>解密数据</returns>
		public override byte[] decryptCTR(byte[] data, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.DESede, Mode.CTR, padding);
			// Must stay the same 8 zero bytes as in encryptCTR(data, padding) so the counter
			// stream matches.
			provider.setIv(new byte[8]);
			return provider.decrypt(value, data);
		}

		/// <summary>
		/// GCM模式加密 - 不支持此方法！
		/// </summary>
		/// <param name="data">待加密数据</param>
		/// <param name="iv">初始化向量</param>
		/// <param name="aad">附加认证数据</param>
		/// <returns>加密数据</returns>
		/// <exception cref="AlgorithmCallingException">当使用3DES算法时调用GCM相关方法时抛出，表示算法调用错误</exception>
		public override byte[] encryptGCM(byte[] data, byte[] iv, byte[] aad) {
			// 3DES has no GCM here, so every GCM overload throws instead of returning data;
			// callers must choose another mode or an SM4 key.
			throw new AlgorithmCallingException("3DES algorithm does not support GCM mode.");
		}

		/// <summary>
		/// GCM解密 - 不支持此方法！
		/// </summary>
		/// <param name="data">待解密数据</param>
		/// <param name="iv">初始化向量</param>
		/// <param name="aad">附加认证数据</param>
		/// <returns>解密数据</returns>
		/// <exception cref="AlgorithmCallingException">当使用3DES算法时调用GCM相关方法时抛出，表示算法调用错误</exception>
		public override byte[] decryptGCM(byte[] data, byte[] iv, byte[] aad) {
			// Same rule as encryptGCM: the call always throws, and nothing is decrypted.
			throw new AlgorithmCallingException("3DES algorithm does not support GCM mode.");
		}

		/// <summary>
		/// GCM模式加密 - 不支持此方法！
		/// </summary>
		/// <param name="data">待加密数据</param>
		/// <param name="iv">初始化向量</param>
		/// <returns>加密数据</returns>
		/// <exception cref="AlgorithmCallingException">当使用3DES算法时调用GCM相关方法时抛出，表示算法调用错误</exception>
		public override byte[] encryptGCM(byte[] data, byte[] iv) {
			// The overload without AAD also throws, so neither GCM form can be used with a 3DES
			// key.
			throw new AlgorithmCallingException("3DES algorithm does not support GCM mode.");
		}

		/// <summary>
		/// GCM解密 - 不支持此方法！
		/// </summary>
		/// <param name="data">待解密数据</param>
		/// <param name="iv">初始化向量</param>
		/// <returns>解密数据</returns>
		/// <exception cref="AlgorithmCallingException">当使用3DES算法时调用GCM相关方法时抛出，表示算法调用错误</exception>
		public override byte[] decryptGCM(byte[] data, byte[] iv) {
			// Always throws, matching the other GCM overloads of this class.
			throw new AlgorithmCallingException("3DES algorithm does not support GCM mode.");
		}
	}
}
