/*
 * An exception that carries an integer code, which is 0 when only a message is given.
 */
using System;
using System.Web;
using Open.Data;

namespace g {
	public class codeexception : Exception {
		public int Code { get; set; }
		public codeexception(string message) : this(0, message) { }
		public codeexception(int code, string message) : base(message) { Code = code; }
	}
}
