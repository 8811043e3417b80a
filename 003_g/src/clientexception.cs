/*
 * Exception carrying an integer code; the string-code constructor appends the code to the message
 * and parses it into Code.
 */
using System;
using Open.Data;
using System.Web;


using Open.Object;
using Open.Text;

namespace g {
	public class clientexception:Exception  {

		public int Code {get;set;}
		public clientexception():this(null,0) {}
		public clientexception(string message):this(message,0) { }
		public clientexception(string message,int code):base(message) { Code=code; }
		[Obsolete("instead of clientexception(string message, int code) 'HHmmYMMdd'")]
		public clientexception(string errcode, string errmsg):
			base(errmsg+"("+errcode+")") {
			// Ten-digit codes drop their fifth character, e.g. "1234567890" becomes "123467890",
			// so nine digits always fit an int.
			if(xapi.match(errcode,@"^\d{10}$")) 
				errcode=errcode.Substring(0,4)+errcode.Substring(5);
			int intcode;
			// Codes that are non-numeric or too large for an int fall back to -1540.
			if(!int.TryParse(errcode,out intcode)) intcode=-1540;
			Code=intcode;
		}
		
	}
	
}
