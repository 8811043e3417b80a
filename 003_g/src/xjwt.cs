/*
 * Makes and checks HS256 tokens. encode writes a fixed header and the xjson text of the claims,
 * then signs the base64url pair with HMAC-SHA256 keyed by the UTF-8 secret. decode signs the first
 * two parts again and compares the result with the third before it reads the claims.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace g
{
	/// <summary>JSON Web Tokens signed with HMAC-SHA256 (HS256).</summary>
	public static class xjwt
	{
		/// <summary>The token's claims; throws when the token is malformed or its signature does not match secret.</summary>
		public static xdic decode(string token, string secret)
		{
			string[] parts = (token ?? string.Empty).Split('.');
			if (parts.Length != 3) throw new ArgumentException("invalid token");
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
			{
				// The check compares text, so the third part must be in the unpadded form that
				// base64url produces.
				string sign = base64url(hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
				if (sign != parts[2]) throw new CryptographicException("token signature mismatch");
			}
			// decode reads only the payload; payload JSON that is not an object also throws.
			return xjson.to_object(Encoding.UTF8.GetString(unbase64url(parts[1]))) as xdic ?? throw new ArgumentException("invalid token");
		}

		public static string encode(xdic claims, string secret)
		{
			string body = base64url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + base64url(Encoding.UTF8.GetBytes(xjson.to_string(claims)));
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
				return body + "." + base64url(hmac.ComputeHash(Encoding.ASCII.GetBytes(body)));
		}

		static string base64url(byte[] data)
		{
			return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		static byte[] unbase64url(string text)
		{
			text = text.Replace('-', '+').Replace('_', '/');
			// Restores the padding that base64url strips: a 10-character text gets "==", a
			// 12-character text gets none.
			return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
		}
	}
}
