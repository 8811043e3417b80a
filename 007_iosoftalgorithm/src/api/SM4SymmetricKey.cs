/*
 * SM4 keys that encrypt and decrypt byte arrays in ECB, CBC, OFB, CFB, CTR and GCM modes. Each
 * method builds a fresh provider from Cipher.getInstance with Algorithm.SM4, the mode and a
 * padding. It then hands the provider the IV and, for GCM, optional additional authenticated data,
 * and runs encrypt or decrypt with the key bytes held in the inherited value field. No provider
 * outlives a call, so the key bytes are the only state shared between calls.
 */
using io.soft.algorithm.api.v1;
using io.soft.algorithm.util;

namespace io.soft.algorithm.api {
	internal sealed class SM4SymmetricKey : SymmetricKey {

		/// <summary>
		/// Stores the algorithm and raw key bytes through the base constructor; every method below
		/// reads the key back from the inherited value.
		/// </summary>
		public SM4SymmetricKey(SymmetricAlg alg, byte[] value) : base(alg, value) {	}

		public override byte[] encryptECB(byte[] data, Padding padding) {
			// A null padding fails this check before any provider is built; the same check opens
			// each non-GCM method.
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.ECB, padding);
			return provider.encrypt(value, data);
		}

		public override byte[] decryptECB(byte[] data, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.ECB, padding);
			return provider.decrypt(value, data);
		}

		public override byte[] encryptCBC(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.CBC, padding);
			// Decryption recovers the data only when decryptCBC is given the same IV, padding and
			// key used here.
			provider.setIv(iv);
			return provider.encrypt(value, data);
		}

		public override byte[] decryptCBC(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.CBC, padding);
			provider.setIv(iv);
			return provider.decrypt(value, data);
		}

		public override byte[] encryptOFB(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.OFB, padding);
			provider.setIv(iv);
			return provider.encrypt(value, data);
		}

		public override byte[] decryptOFB(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.OFB, padding);
			provider.setIv(iv);
			return provider.decrypt(value, data);
		}

		public override byte[] encryptCFB(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.CFB, padding);
			provider.setIv(iv);
			return provider.encrypt(value, data);
		}

		public override byte[] decryptCFB(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.CFB, padding);
			provider.setIv(iv);
			return provider.decrypt(value, data);
		}

		public override byte[] encryptCTR(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.CTR, padding);
			provider.setIv(iv);
			return provider.encrypt(value, data);
		}

		public override byte[] decryptCTR(byte[] data, byte[] iv, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.CTR, padding);
			provider.setIv(iv);
			return provider.decrypt(value, data);
		}

		public override byte[] encryptCTR(byte[] data, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.CTR, padding);
			// The overload without an IV uses 16 zero bytes, one SM4 block. Its output decrypts
			// only through decryptCTR(data, padding), or through the IV overload given an all-zero
			// 16-byte IV.
			provider.setIv(new byte[16]);
			return provider.encrypt(value, data);
		}

		public override byte[] decryptCTR(byte[] data, Padding padding) {
			Checker.check(padding != null, "Illegal argument `padding`: padding must not be null.");
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.CTR, padding);
			provider.setIv(new byte[16]);
			return provider.decrypt(value, data);
		}

		public override byte[] encryptGCM(byte[] data, byte[] iv, byte[] aad) {
			// GCM takes no padding argument, so no padding check runs here and the provider is
			// always built with Padding.NoPadding.
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.GCM, Padding.NoPadding);
			provider.setIv(iv);
			// GCM authenticates this additional data without encrypting it, so decryptGCM must
			// receive the same aad for the data to be recovered.
			provider.setAad(aad);
			return provider.encrypt(value, data);
		}

		public override byte[] decryptGCM(byte[] data, byte[] iv, byte[] aad) {
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.GCM, Padding.NoPadding);
			provider.setIv(iv);
			provider.setAad(aad);
			return provider.decrypt(value, data);
		}

		public override byte[] encryptGCM(byte[] data, byte[] iv) {
			// This overload never calls setAad, so its output pairs with decryptGCM(data, iv).
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.GCM, Padding.NoPadding);
			provider.setIv(iv);
			return provider.encrypt(value, data);
		}

		public override byte[] decryptGCM(byte[] data, byte[] iv) {
			var provider = Cipher.getInstance(Algorithm.SM4, Mode.GCM, Padding.NoPadding);
			provider.setIv(iv);
			return provider.decrypt(value, data);
		}
	}
}
