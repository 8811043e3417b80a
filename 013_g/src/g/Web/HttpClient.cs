/*
 * Sends GET requests or form-encoded POST requests and keeps the outcome of the most recent call
 * in its properties. Every Perform overload builds its URL, and any form body, through http_helper
 * and ends in PerformRequest(method, url, dicform). That method writes the body, reads the reply
 * through read_response_stream and read_body, and sets Status, StatusCode, StatusDescription,
 * Headers and Body. Each call overwrites these values, so read them before sending the next
 * request. Subclasses can change the raw bytes in OnEncodeBody and OnDecodeBody.
 */
using System.Text;
using System.IO;
using System.Collections.Specialized;
using System.Net;

namespace g.Web {
	class HttpClient {
		
		public WebExceptionStatus Status { get; protected set; }
		public HttpStatusCode StatusCode { get; protected set; }
		public string StatusDescription { get; protected set; }
		public NameValueCollection Headers { get; private set; }
		public string Body { get; protected set; }
		
		/// <summary>
		/// These ServicePointManager settings apply to the whole process and are set again each
		/// time an instance is built: POST bodies go out without waiting for a 100-Continue reply,
		/// and idle connections are kept for 1800000 ms (30 minutes).
		/// </summary>
		public HttpClient() {
			ServicePointManager.Expect100Continue = false;
			ServicePointManager.DefaultConnectionLimit = 100;
			ServicePointManager.MaxServicePointIdleTime = 1800000;
			Headers = new NameValueCollection();
			Body = string.Empty;
		}
		
		public bool PerformGetRequest(string url) {
			return PerformRequest("GET", url);
		}
		
		/// <summary>
		/// The query string is appended with '?' only when dicqs is non-empty, so the path must not
		/// already carry a query: "/a" with {x:"1"} becomes "/a?x=1".
		/// </summary>
		public bool PerformGetRequest(string path, xdicstring dicqs) {
			return PerformGetRequest(http_helper.dic_to_url(path, dicqs));
		}
		
		public bool PerformPostRequest(string url, xdicstring dicform) {
			return PerformRequest("POST", url, dicform);
		}
		
		public bool PerformPostRequest(string path, xdicstring dicqs, xdicstring dicform) {
			return PerformPostRequest(http_helper.dic_to_url(path, dicqs), dicform);
		}
		
		public virtual bool PerformRequest(string method, string url) {
			return PerformRequest(method, url, null);
		}
		
		/// <summary>
		/// Returns true only when no exception was raised. A 4xx or 5xx reply (ProtocolError)
		/// returns false but still fills StatusCode, Headers and Body from the error response. Any
		/// other WebException sets StatusCode to Gone and clears the rest. A non-web exception sets
		/// Status to SecureChannelFailure as a marker and puts the exception text in Body.
		/// </summary>
		public virtual bool PerformRequest(string method, string url, xdicstring dicform) {
			HttpWebRequest req;
			string sBody;
			byte[] data;
			
			try {
				req = WebRequest.Create(url) as HttpWebRequest;
				req.Method = method;
				if (dicform != null) {
					req.ContentType = "application/x-www-form-urlencoded";
					sBody = http_helper.dic_to_form(dicform);
					// The form is UTF-8 encoded before OnEncodeBody sees it, so an override
					// receives bytes, not the dictionary.
					data = OnEncodeBody(req, Encoding.UTF8.GetBytes(sBody));
					using (Stream stm = req.GetRequestStream()) {
						stm.Write(data, 0, data.Length);
					}
				}
				using (HttpWebResponse res = req.GetResponse() as HttpWebResponse) {
					read_response_stream(res);
				}
				Status = WebExceptionStatus.Success;
				return true;
			} catch (WebException ex) {
				Status = ex.Status;
				if (ex.Status == WebExceptionStatus.ProtocolError) {
					// The error response is disposed here after its body has been read.
					using (HttpWebResponse res = ex.Response as HttpWebResponse) {
						read_response_stream(res);
					}
				} else {
					StatusCode = HttpStatusCode.Gone;
					StatusDescription = string.Empty;
					Headers.Clear();
					
					Body = string.Empty;
				}
				return false;
			} catch (System.Exception ex) {
				Status = WebExceptionStatus.SecureChannelFailure;
				StatusCode = HttpStatusCode.Gone;
				StatusDescription = string.Empty;
				Headers.Clear();
				
				Body = xerr.get_ex_text(ex);
				return false;
			}
		}
		
		protected virtual byte[] OnEncodeBody(HttpWebRequest req, byte[] data) {
			return data;
		}
		
		protected virtual byte[] OnDecodeBody(HttpWebResponse res, byte[] data) {
			return data;
		}
		
		/// <summary>
		/// StatusCode 0 is not a named HttpStatusCode. Headers and Body are left unchanged.
		/// </summary>
		protected virtual void Reset() {
			Status = WebExceptionStatus.Success;
			StatusCode = (HttpStatusCode)0;
			StatusDescription = string.Empty;
		}
		
		/// <summary>
		/// Headers are replaced, not merged. The body is always decoded as UTF-8, whatever charset
		/// the response declares.
		/// </summary>
		private void read_response_stream(HttpWebResponse res) {
			StatusCode = res.StatusCode;
			StatusDescription = res.StatusDescription;
			
			Headers.Clear();
			Headers.Add(res.Headers);
			
			long lenData = res.ContentLength;
			// Responses without a Content-Length (reported as -1) are read to the end of the stream.
			if (lenData != 0) {
				using (Stream stm = res.GetResponseStream()) {
					byte[] dat = read_body(stm, lenData);
					dat = OnDecodeBody(res, dat);
					Body = xapi.GetString(Encoding.UTF8, dat);
				}
			} else {
				Body = string.Empty;
			}
		}
		
		/// <summary>
		/// With lenData 20000, the loop reads chunks of at most 8192, 8192 and 3616 bytes. The cast
		/// to int is safe because each read size is capped at buf.Length.
		/// </summary>
		private static byte[] read_body(Stream stm, long lenData) {
			using (MemoryStream ms = new MemoryStream()) {
				byte[] buf = new byte[8192];
				long remaining = lenData < 0 ? long.MaxValue : lenData;
				int n;
				// Reads at most lenData bytes (all of it when negative) and stops early if the stream ends first.
				while (remaining > 0 && (n = stm.Read(buf, 0, (int)System.Math.Min(buf.Length, remaining))) > 0) {
					ms.Write(buf, 0, n);
					remaining -= n;
				}
				return ms.ToArray();
			}
		}
	}
	
}
