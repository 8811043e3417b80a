/*
 * Converts between raw bytes and uppercase hexadecimal ASCII text, pads strings, joins byte
 * arrays, encodes ASN.1 DER length prefixes, hashes strings to hex with SHA-1 or MD5, and reads
 * keys and certificates from a Java keystore through IKVM. Every hex conversion is built on the
 * nibble helpers hexHighToAsc, hexLowToAsc and ascToHex, and xor and the hash methods reuse the
 * string-level converters. The methods keep no state. The keystore and digest methods write the
 * exceptions they catch to standard error and then return null.
 */
using System;

using Runtime = IKVM.Runtime;


#pragma warning disable 1591

namespace io.soft.algorithm.util
{
	public class UnionUtils : java.lang.Object
	{
		/// <summary>
		/// ISO-8859-1 maps each character from U+0000 to U+00FF to one byte, so the hash input
		/// matches the string's characters one for one.
		/// </summary>
		protected internal const string DEFAUTL_CHARTSET = "ISO-8859-1";

		// HEX BCD(16进制) 转ASC(2进制) byte[] string 
		public static string bcdhex_to_aschex(byte[] bcdhex)
		{
			// The high digit goes first, so byte 0x3C becomes "3C". Each input byte adds two
			// characters, and an empty array gives "".
			byte[] tenchar	= new Byte[] {0, 0};
			string  ret		= "";
			int	  i		=0;

			while(i < bcdhex.Length)
			{
				//针对每个byte 数值
				tenchar[1] = hexLowToAsc(bcdhex[i]);
				tenchar[0] = hexHighToAsc(bcdhex[i]);
				string s = new System.Text.ASCIIEncoding().GetString(tenchar);
				ret+=s;
				i++;
			}
			return ret;
		}

		// ASC码转HEX码1字节 
		public static byte ascToHex(byte ch1,byte ch2)
		{
			// Expects the digits 0-9 and uppercase A-F. Lowercase letters are not mapped to 10-15.
			// Example ('3','C'): (0x33-0x30)<<4 = 0x30, then 0x43-0x41+10 = 12, giving 0x3C.
			int u8Tmp1 = (sbyte)ch1;
			int u8Tmp2 = (sbyte)ch2;

			if (u8Tmp1 >= 'A')
			{
				u8Tmp1 = (u8Tmp1 - 'A' + (byte)10) << 4;
			}
			else
			{
				u8Tmp1 = (u8Tmp1 - '0') << 4;
			}

			if (u8Tmp2 >= 'A')
			{
				u8Tmp1 = u8Tmp1 | (u8Tmp2 - 'A' + 10);
			}
			else
			{
				u8Tmp1 = u8Tmp1 | (u8Tmp2 - '0');
			}
			return (byte)u8Tmp1;
		}

		// HEX低半字节码转ASC码 
		public static byte hexLowToAsc(byte xxc)
		{
			int x = xxc;
			// 0 <= x <= 0X0F 
			x &= (byte)0x0F;
			// Values 0-9 become '0'-'9' and 10-15 become 'A'-'F'. For example, 0x0C gives 12+65-10
			// = 67, which is 'C'.
			if (x < 10)
			{
				x = x + '0';
			}
			else
			{
				x = x + (byte)'A' - (byte)10;
			}
			return (byte)x;
		}

		// HEX高半字节码转ASC码

		public static byte hexHighToAsc(int xxc)
		{
			// The value is masked before it is shifted, so only the upper four bits stay. 0x3C
			// becomes 0x30, then 3, then '3'.
			xxc &= (byte)0xF0;
			xxc >>= 4;
			if ((byte)xxc < 10)
			{
				xxc += '0';
			}
			else
			{
				xxc += (byte)'A' - (byte)10;
			}
			return (byte)xxc;
		}


		// ASC(2进制) 转HEX BCD(16进制) string byte[]
		public static byte[] aschex_to_bcdhex(string aschex)
		{
			byte[]  bcdhex  	= null;
			byte[]  aschex1 	;
			int	 len     	;

			aschex1=System.Text.Encoding.ASCII.GetBytes(aschex);
			int i;

			// For odd-length input the last digit is paired with '0' on its right, so "ABC"
			// becomes 0xAB, 0xC0.
			if (aschex1.Length % 2 == 0)
			{
				len = aschex1.Length / 2;
				bcdhex = new byte[len];

				for (i = 0;i < len;i++)
				{
					bcdhex[i] = ascToHex(aschex1[2 * i], aschex1[2 * i + 1]);
				}
			}
			else
			{
				len = aschex1.Length / 2 + 1;
				bcdhex = new byte[len];

				for (i = 0;i < len - 1;i++)
				{
					bcdhex[i] = ascToHex(aschex1[2 * i], aschex1[2 * i + 1]);
				}
				bcdhex[len - 1] = ascToHex(aschex1[2 * (len - 1)], (byte)'0');
			}

			return bcdhex;
		}

		public UnionUtils()
		{
		}

		public static java.security.Key getKey(string storeType, string storePath, string keyTyep, string password)
		{
			java.security.Key    key = null;
			java.io.FileInputStream fis = null;
			try
			{
				// The same password unlocks the store and the entry named by keyTyep.
				java.security.KeyStore ks = java.security.KeyStore.getInstance(storeType);

				try
				{
					fis = new java.io.FileInputStream(storePath);
					ks.load(fis, password.ToCharArray());
				}
				catch (java.io.IOException ex)
				{
					Console.Error.WriteLine(ex);
				}
				// 关闭文件流
				finally
				{
					fis.close();
				}

				key = ks.getKey(keyTyep, password.ToCharArray());
			}
			catch (System.Exception e)
			{
				Console.Error.WriteLine(e);
			}
			return key;
		}

		public static java.security.cert.Certificate getCertificate(string storeType, string storePath, string name, string password)
		{
			java.security.cert.Certificate cert = null;

			java.io.FileInputStream fis = null;
			try
			{
				java.security.KeyStore ks = java.security.KeyStore.getInstance(storeType);

				try
				{
					fis = new java.io.FileInputStream(storePath);
					ks.load(fis, password.ToCharArray());
				}
				catch (java.io.IOException ex)
				{
					Console.Error.WriteLine(ex);
				}
				finally
				{
					fis.close();
				}

				cert = ks.getCertificate(name);
			}
			catch (System.Exception e)
			{
				Console.Error.WriteLine(e);
			}
			return cert;
		}

		public static byte[] toAsn1Len(int len)
		{
			byte[] tmp = new byte[10];

			// Lengths above 65535 cannot be encoded and return null.
			if (len > 65535)
			{
				return null;
			}

			int offLen;
			// Lengths from 256 to 65535 use 0x82 followed by two big-endian bytes, so 300 (0x012C)
			// encodes as 82 01 2C. Lengths from 128 to 255 use 0x81 and one byte. Lengths below
			// 128 use a single short-form byte.
			if (len > 255)
			{
				tmp[0] = unchecked((byte)0x82);
				tmp[1] = (byte)((len & 0xFF00) >> 8);
				tmp[2] = (byte)(len & 0xFF);
				offLen = 3;
			}
			else if ((len & 0x80) != 0)
			{
				tmp[0] = unchecked((byte)0x81);
				tmp[1] = (byte)len;
				offLen = 2;
			}
			else
			{
				tmp[0] = (byte)len;
				offLen = 1;
			}

			// Copies only the bytes in use out of the ten-byte scratch buffer.
			byte[] ret = new byte[offLen];
			Runtime.ByteCodeHelper.arraycopy_primitive_1(tmp, 0, ret, 0, offLen);

			return ret;
		}

		/* HEX 转ASCII码 */
		public static byte[] bcdhex_to_aschex(byte[] bcdhex, int len)
		{
			// Converts only the first len bytes and returns the ASCII digits as a byte array, with
			// the high nibble first.
			byte[] ascChar = new byte[len * 2];

			for (int i = 0; i < len; i++)
			{
				ascChar[2 * i] = hexHighToAsc(bcdhex[i]);
				ascChar[2 * i + 1] = hexLowToAsc(bcdhex[i]);
			}

			return ascChar;
		}

		/* ASCII字符串转为HEX */
		public static byte[] aschex_to_bcdhex(byte[] aschex, int len)
		{
			int ascLen = len;
			if (len % 2 == 0)
			{
				len /= 2;
			}
			else
			{
				len = len / 2 + 1;
			}

			byte[] bcdhex = new byte[len];

			int i;
			for (i = 0; i < len; ++i)
			{
				// When the digit count is odd, the missing final digit is taken as '0'.
				bcdhex[i] = (byte)ascToHex(aschex[2 * i], (2 * i + 1 < ascLen) ? aschex[2 * i + 1] : (byte)'0');
			}

			return bcdhex;
		}

		/* 按位异或两个asc码 */
		public static string xor(string a, string b)
		{
			// Both inputs must be hex strings of equal length, or the result is null. For example,
			// "0F" xor "F0" gives "FF".
			if (a.Length != b.Length)
			{
				return null;
			}

			byte[] bcdA = aschex_to_bcdhex(a);
			byte[] bcdB = aschex_to_bcdhex(b);

			byte[] rslt = new byte[bcdA.Length];

			for (int i = 0; i < bcdA.Length; ++i)
			{
				rslt[i] = (byte)(bcdA[i] ^ bcdB[i]);
			}

			return bcdhex_to_aschex(rslt);
		}

		// 系统sha1java对汉字支持不足够 需要指定汉字编码为"ISO-8859-1"
		public static string sha1String(string inStr)
		{
			string rslt = null;

			try
			{
				java.security.MessageDigest md = java.security.MessageDigest.getInstance("SHA-1");

				byte[] filed;
				// If the platform rejects the charset, the platform default encoding is used
				// instead.
				try
				{
					filed = java.lang.String.instancehelper_getBytes(inStr, DEFAUTL_CHARTSET);
				}
				catch (java.lang.Exception)
				{
					filed = java.lang.String.instancehelper_getBytes(inStr);
				}

				byte[] hashed = md.digest(filed);

				// A SHA-1 digest is 20 bytes, which gives 40 hex characters.
				rslt = bcdhex_to_aschex(hashed);
			}
			catch (java.security.NoSuchAlgorithmException ex)
			{
				Console.Error.WriteLine(ex);
			}

			return rslt;
		}

		public static string md5String(string inStr)
		{
			string rslt = null;

			try
			{
				java.security.MessageDigest md = java.security.MessageDigest.getInstance("MD5");

				byte[] filed;
				try
				{
					filed = java.lang.String.instancehelper_getBytes(inStr, DEFAUTL_CHARTSET);
				}
				catch (java.lang.Exception)
				{
					filed = java.lang.String.instancehelper_getBytes(inStr);
				}

				byte[] hashed = md.digest(filed);

				// An MD5 digest is 16 bytes, which gives 32 hex characters.
				rslt = bcdhex_to_aschex(hashed);
			}
			catch (java.security.NoSuchAlgorithmException ex)
			{
				Console.Error.WriteLine(ex);
			}

			return rslt;
		}

		public static string byte2hex(byte[] b)
		{
			string hs = "";
			string stmp;
			int n = 0;

			while (n < b.Length)
			{
				// Masking with 0xFF keeps negative bytes in the range 0-255. toHexString drops the
				// leading zero, so single digits are padded to two.
				stmp = java.lang.Integer.toHexString((int)b[n] & 0xFF);
				if (stmp.Length == 1)
				{
					hs = hs + "0" + stmp;
				}
				else
				{
					hs = hs + stmp;
				}
				if (n < b.Length - 1)
				{
					hs = hs + "";
				}
				n++;
			}
			return hs.ToUpper();
		}

		public static byte[] hex2byte(string str)
		{
			int  l = str.Length;
			int  i;
			// Each pair of characters becomes one byte, and a trailing odd character is ignored.
			// parseInt accepts either case, so "3c" gives 0x3C.
			byte[] b  = new byte[l / 2];
			for (i = 0; i < l / 2; i++)
			{
				string st = str.Substring(i * 2, 2);
				b[i] = (byte)java.lang.Integer.parseInt(st, 16);
			}
			return b;
		}

		public static string paddingRightStr(string str, char padc, int length)
		{
			int padChar = padc;
			// Longer strings are cut to length and equal-length strings come back unchanged. For
			// example, ("12", '0', 5) gives "12000".
			if (str.Length > length)
			{
				return str.Substring(0, length);
			}

			int pad = length - str.Length;

			string appendStr = "";
			for (int i = 0; i < pad; i++)
			{
				appendStr += (char)padChar;
			}
			string sb = str + appendStr;
			return sb;
		}

		public static string paddingLeftStr(string str, char padc, int length)
		{
			int padChar = padc;
			// Shares the truncation rule with paddingRightStr but puts the padding first, so
			// ("12", '0', 5) gives "00012".
			if (str.Length > length)
			{
				return str.Substring(0, length);
			}

			int pad = length - str.Length;

			string insertStr = "";
			for (int i = 0; i < pad; i++)
			{
				insertStr += (char)padChar;
			}
			string sb = insertStr + str;
			return sb;
		}

		// 添加方法
		public static byte[] addByteArray(byte[] bytes1, byte[] bytes2)
		{
			byte[] newBytes;
			// A null argument counts as empty. The result is always a new array, so neither input
			// is shared with it.
			if (bytes1 == null)
			{
				newBytes = new byte[bytes2.Length];
				Runtime.ByteCodeHelper.arraycopy_primitive_1(bytes2,0,newBytes,0,bytes2.Length);
			}
			else if (bytes2 == null)
			{
				newBytes = new byte[bytes1.Length];
				Runtime.ByteCodeHelper.arraycopy_primitive_1(bytes1,0,newBytes,0,bytes1.Length);
			}
			else
			{
				newBytes = new byte[bytes1.Length + bytes2.Length];
				Runtime.ByteCodeHelper.arraycopy_primitive_1(bytes1, 0, newBytes, 0, bytes1.Length);
				Runtime.ByteCodeHelper.arraycopy_primitive_1(bytes2, 0, newBytes, bytes1.Length, bytes2.Length);
			}
			return newBytes;
		}
	}
}
