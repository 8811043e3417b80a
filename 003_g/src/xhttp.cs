using System.Net;
using System.Text;
using g.Web;

namespace g
{
	public class xhttpresult
	{
		public HttpStatusCode StatusCode { get; set; }
		public string Body { get; set; }
	}

	public static class xhttp
	{
		/// <summary>
		/// A GET; an error status comes back in the result, not as an exception.
		/// </summary>
		public static xhttpresult get3(string url)
		{
			var c = new HttpClient();
			c.PerformGetRequest(url);
			return new xhttpresult { StatusCode = c.StatusCode, Body = c.Body };
		}

		/// <summary>
		/// POSTs body as JSON text and returns the reply text.
		/// </summary>
		public static string postText(string url, string body)
		{
			using (var wc = new WebClient { Encoding = Encoding.UTF8 })
			{
				wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
				return wc.UploadString(url, body);
			}
		}
	}
}
