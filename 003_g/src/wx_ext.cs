/*
 * Adds extension checks on an xdic: errcode compared with zero, and return_code or result_code
 * compared with SUCCESS.
 */
using System.Security.Cryptography;
using Open.Data;
using Open.Coder;

namespace g {
	public static class wx_ext {
		public static bool wxok(this xdic dic) => dic.int32("errcode") == 0;
		public static bool wxfail(this xdic dic) => dic.int32("errcode") != 0;
		public static bool returnok(this xdic dic) => dic.str("return_code") == "SUCCESS";
		public static bool resultok(this xdic dic) => dic.str("result_code") == "SUCCESS";
	}
}
