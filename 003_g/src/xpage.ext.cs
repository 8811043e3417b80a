/*
 * Adds HttpRequest extensions that read query, form and header values through xapi converters,
 * rebuild the raw request head, read the body as text or JSON, and save a whole request to a log
 * file. save names the file and delegates to _save_as, which writes the head, the raw body bytes
 * and optional extra text. _save_as then restores the input stream position, so later readers are
 * unaffected.
 */
using Open.Coder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace g {
	public static class web_ext {
		static public string qstr(this HttpRequest req, string name, string defval = "") => xapi.sstr(req.QueryString[name], defval);
		static public int qint(this HttpRequest req, string name, int defval = 0) => xapi.sint(req.QueryString[name], defval);
		static public decimal qdec(this HttpRequest req, string name, decimal defval = 0) => xapi.sdec(req.QueryString[name], defval);
		static public bool qbool(this HttpRequest req, string name, bool defval = false) => xapi.sbool(req.QueryString[name], defval);

		static public string fstr(this HttpRequest req, string name, string defval = "") => xapi.sstr(req.Form[name], defval);
		static public int fint(this HttpRequest req, string name, int defval = 0) => xapi.sint(req.Form[name], defval);
		static public decimal fdec(this HttpRequest req, string name, decimal defval = 0) => xapi.sdec(req.Form[name], defval);
		static public bool fbool(this HttpRequest req, string name, bool defval = false) => xapi.sbool(req.Form[name], defval);

		static public string hstr(this HttpRequest req, string name, string defval = "") => xapi.sstr(req.Headers[name], defval);

		static public string head(this HttpRequest req) {
			StringBuilder bd = new StringBuilder();
			// Rebuilds the request line, then appends the raw header block from ALL_RAW and a
			// closing line break.
			bd.Append(req.HttpMethod + " " + req.RawUrl + " " + req.ServerVariables["SERVER_PROTOCOL"] + "\r\n");
			bd.Append(req.ServerVariables["ALL_RAW"]);
			bd.Append("\r\n");
			return bd.ToString();
		}

		static public string body(this HttpRequest req) => body(req, Encoding.UTF8);
		static public string body(this HttpRequest req, Encoding encoding) {
			byte[] bytes = new byte[req.ContentLength];
			// A single Read call is made, and only the bytes it returned are decoded, starting
			// from the stream's current position.
			int length = req.InputStream.Read(bytes, 0, bytes.Length);
			return encoding.GetString(bytes, 0, length);
		}

		static public xdic json(this HttpRequest req) => json(req, Encoding.UTF8);
		static public xdic json(this HttpRequest req, Encoding encoding) => xjson.dictify(body(req, encoding));

		static public string save(this HttpRequest req, string type, string contents = null, Encoding encoding = null) {
			string fname, ret;
			try {
				// Colons in the client address are replaced because Windows file names cannot
				// contain them, so "::1" becomes "__1".
				fname = req.MapPath("~/App_Data/" + type + "-" + xapi.timestamp() + "-" + (req.UserHostAddress.IndexOf(':') == -1 ? req.UserHostAddress : req.UserHostAddress.Replace(':', '_')) + ".log");
				ret = xapi.writeUntil(fname, (file) => _save_as(req, file, contents, encoding ?? Encoding.UTF8));
			} catch (Exception e) {
				xerr.save_exception(e, true);
				ret = null;
			}
			return ret;
		}

		static void _save_as(HttpRequest req, string path, string contents, Encoding encoding) {
			// CreateNew throws if the file already exists, so an existing log is never
			// overwritten.
			using (FileStream fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
				using (StreamWriter sw = new StreamWriter(fs, encoding)) {
					sw.Write(req.head());
					// The flush makes the head text reach the file before the body bytes are
					// copied straight to the underlying stream.
					sw.Flush();

					Stream stream = req.InputStream;
					long position = stream.Position;
					stream.Seek(0, SeekOrigin.Begin);
					stream.CopyTo(fs);
					stream.Position = position;
					if (contents.valid()) {
						 // The separator is "=" padded with dashes to 31 characters and closed
						 // with ">".
						 sw.Write("\r\n" + "=".PadRight(31, '-') + ">\r\n");
						 sw.Write(contents);
					}
				}
			}
		}
	}
}
