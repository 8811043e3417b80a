/*
 * Provides SM2 signing and verification plus a digital envelope built from SM2 and SM4, all driven
 * by integer flags; a bad flag prints a message and returns null or false. Signing and
 * verification build an SM2 object from a private or a public key and move signatures as hex.
 * Encryption makes or takes a hex SM4 session key, encrypts it under an SM2 public key, then
 * SM4-encrypts the data whole or segment by segment, and returns both hex ciphertexts in an
 * EnvelopeContainer. Decryption recovers the session key with the SM2 private key, then
 * SM4-decrypts with it.
 */
namespace io.soft.algorithm.custom.calviro
{
	using Padding = io.soft.algorithm.api.Padding;
	using SM2 = io.soft.algorithm.api.SM2;
	using Algorithm = io.soft.algorithm.api.v1.Algorithm;
	using Cipher = io.soft.algorithm.api.v1.Cipher;
	using Mode = io.soft.algorithm.api.v1.Mode;
	using AlgorithmCallingException = io.soft.algorithm.exception.AlgorithmCallingException;
	using Checker = io.soft.algorithm.util.Checker;
	using Hex = io.soft.algorithm.util.Hex;
	using NoSuchAlgorithmException = java.security.NoSuchAlgorithmException;
	using SecureRandom = java.security.SecureRandom;

	public class AlgorithmAPI : java.lang.Object
	{
		public AlgorithmAPI() : base()
		{
		}

		/// <summary>
		/// Signs with the private key alone and returns the signature as hex; a non-empty userID is
		/// passed to sign as its bytes, otherwise the overload without it is used.
		/// </summary>
		public virtual string unionSign(int algFlag, byte[] signVkValue, string hashID, string userID, byte[] data)
		{
			if (algFlag != 1)
			{
				java.lang.System.@out.println("algorithm flag must be 1.");
				return null;
			}
			// hashID may only be null, empty or "03"; any other value makes Checker.check fail
			// before any key is used.
			Checker.check(hashID == null || "03".Equals(hashID) || hashID.Length == 0, new java.lang.StringBuilder().append("the hash id for sm2 signature can not be ").append(hashID).toString(), new object[0]);
			SM2 sM2 = SM2.newInstance(null, signVkValue);
			if (userID == null || userID.Length == 0)
			{
				return Hex.encode(sM2.sign(data));
			}
			return Hex.encode(sM2.sign(data, java.lang.String.instancehelper_getBytes(userID)));
		}

		/// <summary>
		/// Mirrors unionSign using the public key alone; sign must be the hex text unionSign
		/// returned, and the same userID must be given for the check to match.
		/// </summary>
		public virtual bool unionVerifySign(int algFlag, byte[] verifySignPkValue, string hashID, string userID, byte[] data, string sign)
		{
			if (algFlag != 1)
			{
				java.lang.System.@out.println("algorithm flag must be 1.");
				return false;
			}
			Checker.check(hashID == null || "03".Equals(hashID) || hashID.Length == 0, new java.lang.StringBuilder().append("the hash id for sm2 signature can not be ").append(hashID).toString(), new object[0]);
			SM2 sM2 = SM2.newInstance(verifySignPkValue, null);
			if (userID == null || userID.Length == 0)
			{
				return sM2.verify(Hex.decode(sign), data);
			}
			return sM2.verify(Hex.decode(sign), data, java.lang.String.instancehelper_getBytes(userID));
		}

		/// <summary>
		/// Builds an envelope: the session key is SM2-encrypted into keyCipher and the data is
		/// SM4-encrypted with it into dataCipher, both as hex.
		/// </summary>
		public virtual EnvelopeContainer unionEncDataWithByEnv(int algFlag, string pkValue, int keyMode, string keyType, string keyValue, byte[] data, int dataType, string separator, int paddingFlag, int algorithmID, string iv)
		{
			if (algFlag != 1)
			{
				java.lang.System.@out.println("algFlag必须为1");
				return null;
			}
			// keyMode 0 generates a fresh key and keyMode 2 uses keyValue; no other mode is
			// accepted.
			if (keyMode != 0 && keyMode != 2)
			{
				java.lang.System.@out.println("keyMode必须为0或2");
				return null;
			}
			if (keyType == null || "".Equals(keyType))
			{
				java.lang.System.@out.println("keyType为空");
				return null;
			}
			if (!"S".Equals(keyType))
			{
				java.lang.System.@out.println("keyType必须为S");
				return null;
			}
			Algorithm algorithm = Algorithm.SM4;
			if (keyMode == 2)
			{
				if (keyValue == null || "".Equals(keyValue))
				{
					java.lang.System.@out.println("keyValue为空");
					return null;
				}
			}
			if (algorithmID != 0 && algorithmID != 1)
			{
				java.lang.System.@out.println("algorithmID必须为0或则1");
				return null;
			}
			string text;
			// Sixteen random bytes become a 32-character hex key, so text always holds hex; with
			// keyMode 2, keyValue must also be hex, because it is decoded before use.
			if (keyMode == 0)
			{
				byte[] array = new byte[16];
				try
				{
					SecureRandom secureRandom = SecureRandom.getInstance("SHA1PRNG");
					secureRandom.nextBytes(array);
					text = Hex.encode(array);
				}
				catch (NoSuchAlgorithmException nsae)
				{
					throw new AlgorithmCallingException("Generate random key failed.", nsae);
				}
			}
			else
			{
				text = keyValue;
			}
			byte[] array2 = java.lang.String.instancehelper_getBytes("");
			if (algFlag == 1)
			{
				byte[] array3 = Hex.decode(pkValue);
				// pkValue is decoded from hex and used to encrypt the decoded session key bytes,
				// not its hex text.
				Cipher instance = Cipher.getInstance(Algorithm.SM2, Mode.NONE, Padding.NoPadding);
				array2 = instance.encrypt(array3, Hex.decode(text));
			}
			EnvelopeContainer obj = new EnvelopeContainer();
			obj.setKeyCipher(Hex.encode(array2));
			// This check runs after the key has already been SM2-encrypted, so a bad paddingFlag
			// discards that work and returns null.
			if (paddingFlag != 0 && paddingFlag != 1)
			{
				java.lang.System.@out.println("paddingFlag必须为0或1");
				return null;
			}
			Padding padding;
			if (paddingFlag == 0)
			{
				padding = Padding.NoPadding;
			}
			else
			{
				padding = Padding.PKCS5Padding;
			}
			Mode mode;
			if (algorithmID == 0)
			{
				mode = Mode.ECB;
			}
			else
			{
				mode = Mode.CBC;
			}
			// With CBC and no IV, 32 hex zeros decode to a 16-byte IV; the decrypt side applies
			// the same default, so both must agree.
			if (algorithmID == 1 && (keyType.Equals("S") || keyMode == 3) && (iv == null || "".Equals(iv)))
			{
				iv = "00000000000000000000000000000000";
			}
			string[] array4 = null;
			if (separator != null && separator.Length != 0)
			{
				// The separator is prefixed with a backslash because split takes a regular
				// expression; for "|" the pattern becomes "\|" and splits on a literal bar.
				string text3 = new java.lang.StringBuilder().append("\\").append(separator).toString();
				if (dataType != 0 && dataType != 1)
				{
					java.lang.System.@out.println("dataType 必须为0或者1");
					return null;
				}
				// The raw data bytes are read as a string before splitting; dataType is only
				// checked when a separator is given.
				array4 = java.lang.String.instancehelper_split(java.lang.String.newhelper(data), text3);
			}
			string text4 = "";
			Cipher instance2 = Cipher.getInstance(algorithm, mode, padding);
			if ((object)mode == (object)Mode.CBC)
			{
				instance2.setIv(Hex.decode(iv));
			}
			if (separator != null && separator.Length != 0)
			{
				// Each segment is encrypted on its own and the hex results are rejoined with the
				// original separator, e.g. "aa|bb" gives "C1|C2"; dataType 1 hex-decodes each
				// segment first, while 0 encrypts its string bytes.
				for (int i = 0; i < array4.Length; i++)
				{
					if (dataType == 1)
					{
						text4 = new java.lang.StringBuilder().append(text4).append(Hex.encode(instance2.encrypt(Hex.decode(text), Hex.decode(array4[i]))))
							.toString();
						if (i < array4.Length - 1)
						{
							text4 = new java.lang.StringBuilder().append(text4).append(separator).toString();
						}
					}
					else
					{
						text4 = new java.lang.StringBuilder().append(text4).append(Hex.encode(instance2.encrypt(Hex.decode(text), java.lang.String.instancehelper_getBytes(array4[i]))))
							.toString();
						if (i < array4.Length - 1)
						{
							text4 = new java.lang.StringBuilder().append(text4).append(separator).toString();
						}
					}
				}
			}
			else
			{
				text4 = Hex.encode(instance2.encrypt(Hex.decode(text), data));
			}
			obj.setDataCipher(text4);
			return obj;
		}

		/// <summary>
		/// Reverses unionEncDataWithByEnv: keyBy is the hex keyCipher and encryptData the hex
		/// dataCipher. paddingFlag, algorithmID, IV and separator must match the values used for
		/// encryption.
		/// </summary>
		public virtual string unionDecDataWithByEnv(int algFlag, string encryptVkValue, string keyBy, string encryptData, string separator, int paddingFlag, int exportFlag, int algorithmID, string iv)
		{
			if (algFlag != 1)
			{
				java.lang.System.@out.println("algorithm flag must be 1.");
				return null;
			}
			if (exportFlag != 0 && exportFlag != 1)
			{
				java.lang.System.@out.println("export flag must be 0 or 1.");
				return null;
			}
			if (algorithmID != 0 && algorithmID != 1)
			{
				java.lang.System.@out.println("algorithmID必须为0或则1");
				return null;
			}
			Algorithm algorithm = null;
			string text = "";
			if (algFlag == 1)
			{
				text = "S";
				algorithm = Algorithm.SM4;
			}
			byte[] array2;
			if (algFlag == 1)
			{
				byte[] array3 = Hex.decode(encryptVkValue);
				Cipher instance = Cipher.getInstance(Algorithm.SM2, Mode.NONE, Padding.NoPadding);
				// The SM2 private key recovers the raw SM4 session key bytes, which are used
				// directly as the key below.
				array2 = instance.decrypt(array3, Hex.decode(keyBy));
			}
			else
			{
				array2 = null;
			}
			if (paddingFlag != 0 && paddingFlag != 1)
			{
				java.lang.System.@out.println("paddingFlag必须为0或1");
				return null;
			}
			Padding padding;
			if (paddingFlag == 0)
			{
				padding = Padding.NoPadding;
			}
			else
			{
				padding = Padding.PKCS5Padding;
			}
			Mode mode;
			if (algorithmID == 0)
			{
				mode = Mode.ECB;
			}
			else
			{
				mode = Mode.CBC;
			}
			// The same default zero IV as on encryption is used when none is given for CBC.
			if (algorithmID == 1 && text.Equals("S") && (iv == null || "".Equals(iv)))
			{
				iv = "00000000000000000000000000000000";
			}
			Cipher instance2 = Cipher.getInstance(algorithm, mode, padding);
			if ((object)mode == (object)Mode.CBC)
			{
				instance2.setIv(Hex.decode(iv));
			}
			string[] array4 = null;
			if (separator != null && separator.Length != 0)
			{
				string regex = new java.lang.StringBuilder().append("\\").append(separator).toString();
				// The separator is escaped as in encryption; each hex segment is decrypted
				// separately and rejoined with the separator.
				array4 = java.lang.String.instancehelper_split(encryptData, regex);
			}
			string text2 = "";
			if (separator != null && separator.Length != 0)
			{
				for (int i = 0; i < array4.Length; i++)
				{
					if (exportFlag == 0)
					{
						text2 = new java.lang.StringBuilder().append(text2).append(java.lang.String.newhelper(instance2.decrypt(array2, Hex.decode(array4[i]))))
							.toString();
						if (i < array4.Length - 1)
						{
							text2 = new java.lang.StringBuilder().append(text2).append(separator).toString();
						}
					}
					else
					{
						if (exportFlag != 1)
						{
							continue;
						}
						text2 = new java.lang.StringBuilder().append(text2).append(Hex.encode(instance2.decrypt(array2, Hex.decode(array4[i]))))
							.toString();
						if (i < array4.Length - 1)
						{
							text2 = new java.lang.StringBuilder().append(text2).append(separator).toString();
						}
					}
				}
			}
			else
			{
				// exportFlag 0 returns the plaintext as a string and 1 returns it as hex; both
				// flags were checked at entry.
				if (exportFlag == 0)
				{
					return java.lang.String.newhelper(instance2.decrypt(array2, Hex.decode(encryptData)));
				}
				if (exportFlag == 1)
				{
					return Hex.encode(instance2.decrypt(array2, Hex.decode(encryptData)));
				}
			}
			return text2;
		}
	}
}
