/*
 * Exceptions that carry an HTTP status in Code. The subclasses fix it at 404, 400 or 405.
 */
namespace g.Web {
	
	class http_ex : System.Exception {
		
		public int Code { get; set; }
		
		public http_ex(int code) : base() { Code = code; }
	}
	
	class http_not_found_ex : http_ex {
		public http_not_found_ex() : base(404) { }
	}
	
	class http_bad_request_ex : http_ex {
		public http_bad_request_ex() : base(400) { }
	}
	
	class http_method_not_allowed : http_ex {
		public http_method_not_allowed() : base(405) {}
	}
	
}
