/*
 * Converts key/value data to and from URL-encoded text, and compresses streams. The encoders
 * (arr_to_qs, arr_to_pair_qs, dic_to_urlencoded and its wrappers) join pairs with '&' through
 * urlencode. qs_to_nvc splits text and urldecodes it. HttpClient builds its URLs and form bodies
 * through dic_to_url and dic_to_form. compress and decompress rewrite a MemoryStream in place
 * using deflate.
 */
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace g.Web {
	static partial class http_helper {
		
		/// <summary>
		/// Requires one or more digits and nothing else, so the empty string fails.
		/// </summary>
		public static bool IsNumeric(this string s) { return xapi.regex_match(s, @"^\d+$"); }
		
		/// <summary>
		/// "a=1&amp;&amp;b=x%26y" gives a="1" and b="x&amp;y", and the empty segment is skipped.
		/// "a" or "a=b=c" throws http_bad_request_ex, and pairs added before that point stay in
		/// nvc. A repeated key adds another value under the same name.
		/// </summary>
		public static void qs_to_nvc(NameValueCollection nvc, string src) {
			string path;
			string[] a;
			string s;
			string[] pair;
			string k;
			string v;
			
			path = src;
			a = path.Split(new char[]{'&'});
			for (int i=0; i<a.Length; i++) {
				s = a[i];
				if (string.IsNullOrEmpty(s)) continue;
				pair = s.Split(new char[]{'='});
				if (pair.Length != 2) throw new http_bad_request_ex();
				k = urldecode(pair[0]);
				v = urldecode(pair[1]);
				nvc.Add(k, v);
			}
		}
		
		/// <summary>
		/// Keys are positional: arr_to_qs("x", 5) yields "p0=x&amp;p1=5".
		/// </summary>
		public static string arr_to_qs(params object[] args) {
			StringBuilder sb;
			
			sb = new StringBuilder();
			for (int i=0; i<args.Length; i++) {
				if (sb.Length > 0) {
					sb.Append('&');
				}
				xapi.AppendFormat(sb, "{0}={1}", "p"+i, urlencode(args[i].ToString()));
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// Arguments alternate key, value: ("a", "b c") yields "a=b+c". An odd count throws.
		/// </summary>
		public static string arr_to_pair_qs(params object[] args) {
			StringBuilder sb;
			
			if (args.Length % 2 != 0) throw new System.ArgumentOutOfRangeException();
			
			sb = new StringBuilder();
			for (int i=0; i<args.Length;) {
				if (sb.Length > 0) {
					sb.Append('&');
				}
			
				xapi.AppendFormat(sb, "{0}={1}", urlencode(args[i].ToString()), urlencode(args[i+1].ToString()));
				
				i+=2;
			}
			return sb.ToString();
		}
		
		public static string dic_to_urlencoded(xdicstring dic) {
			StringBuilder sb;
			
			sb = new StringBuilder();
			foreach (KeyValuePair<string, string> kvp in dic) {
				if (sb.Length > 0) {
					sb.Append('&');
				}
				
				xapi.AppendFormat(sb, "{0}={1}", urlencode(kvp.Key), urlencode(kvp.Value));
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// The '?' is added only for a non-empty result, so an empty dictionary leaves the URL
		/// unchanged.
		/// </summary>
		public static string dic_to_qs(xdicstring dic) {
			string sNext;
			
			sNext = dic_to_urlencoded(dic);
			if (sNext.Length > 0) return '?' + sNext;
			return sNext;
		}
		
		public static string dic_to_url(string path, xdicstring dic) {
			return path + dic_to_qs(dic);
		}
		
		public static string dic_to_form(xdicstring dic) {
			return dic_to_urlencoded(dic);
		}
		
		/// <summary>
		/// Example: "a+b c%" becomes "a%2Bb+c%25". Note that '=' is written as lowercase "%3d".
		/// </summary>
		public static string urlencode(string str) {
			StringBuilder sb;
			
			sb = new StringBuilder(str);
			// '%' is escaped first, then a literal '+' (so urldecode does not read it as a space),
			// and only then do spaces become '+'; only these few characters are escaped.
			sb.Replace("%", "%25");
			sb.Replace("+", "%2B");
			sb.Replace(" ", "+");
			
			sb.Replace("&", "%26");
			sb.Replace("=", "%3d");
			sb.Replace("<", "%3C");
			sb.Replace(">", "%3E");
			
			return sb.ToString();
		}
		
		/// <summary>
		/// The steps run in reverse of urlencode. '+' becomes a space before "%2B" becomes '+', and
		/// "%25" is decoded last, so "%2526" gives "%26", not "&amp;". Only these exact escape
		/// spellings are recognised.
		/// </summary>
		public static string urldecode(string str) {
			StringBuilder sb;
			
			sb = new StringBuilder(str);
			sb.Replace("+", " ");
			sb.Replace("%2B", "+");
			
			sb.Replace("%26", "&");
			sb.Replace("%3d", "=");
			sb.Replace("%3C", "<");
			sb.Replace("%3E", ">");
			sb.Replace("%25", "%");
			
			return sb.ToString();
		}
		
		/// <summary>
		/// Returns the name of the scheme it applied, which is currently only "deflate".
		/// </summary>
		public static string compress(string schemas, MemoryStream msin) {
			string sNext;
			MemoryStream msout;
			
			sNext = null;
			msout = new MemoryStream();
			if (xapi.Contains(schemas, "deflate")) {
				deflate(msin, msout);
				sNext = "deflate";
				// The input stream is overwritten with the result; with no "deflate" in schemas
				// it is left as it is and the return is null.
				msin.SetLength(0);
				xapi.write(msin, msout);
			}
			
			return sNext;
		}
		
		/// <summary>
		/// Any schema other than "deflate", including null, throws NotSupportedException before
		/// msin is touched.
		/// </summary>
		public static void decompress(string schema, MemoryStream msin) {
			MemoryStream msout;
			
			msout = new MemoryStream();
			switch (schema) {
				case "deflate":
					undeflate(msin, msout);
					break;
				default:
					throw new System.NotSupportedException();
			}
			
			msin.SetLength(0);
			xapi.write(msin, msout);
		}
	
	}
	
}
