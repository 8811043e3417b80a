using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using g;

namespace Jalmevik.Forest
{
	/// <summary>
	/// HTTP calls to outside services (payment gateways, update servers).
	/// </summary>
	public static class n_httpobject
	{
		static readonly string[][] Gateways = xcfg.Default.GetString("gateways", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
			.Select(item => item.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2).OrderBy(pair => pair[0] == "*").ToArray();

		/// <summary>
		/// The address a request to url goes to. The setting "gateways" of xcfg.json
		/// ("host=base;host=base;*=base") sends a request to a host it names, or with * to any
		/// host but this machine, to base followed by the request's path and query: it points the
		/// gateways the code names at other hosts. Unset, every url stays as given.
		/// </summary>
		public static string GatewayUrl(string url)
		{
			Uri uri;
			if (Gateways.Length == 0 || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.IsLoopback) return url;
			string[] to = Gateways.FirstOrDefault(pair => pair[0] == "*" || pair[0].Equals(uri.Host, StringComparison.OrdinalIgnoreCase));
			return to == null ? url : to[1].TrimEnd('/') + uri.PathAndQuery;
		}

		public static string urlencode(this string s)
		{
			return s == null ? string.Empty : Uri.EscapeDataString(s);
		}

		public static string GetWebMethodResult(string url, string method, string query = null, string body = null, object headers = null,
			string contentType = null, int protocol = 0, Encoding encoding = null, X509Certificate certificate = null)
		{
			string value;
			return GetWebMethodResult(url, method, query, body, headers, contentType, protocol, encoding, certificate, null, out value);
		}

		/// <summary>
		/// Sends the request and returns the reply body (also for an error status that has a
		/// body). query is added to the URL; headers is an xdic, "Name: value" lines, or a bare
		/// value sent as Authorization; protocol is 1 (TLS 1.0), 2 (TLS 1.2) or a
		/// SecurityProtocolType value (3072); encoding is that of body and reply (UTF-8 if
		/// null); certificate is a client certificate. The reply header named responseHeader
		/// comes back in responseHeaderValue.
		/// </summary>
		public static string GetWebMethodResult(string url, string method, string query, string body, object headers,
			string contentType, int protocol, Encoding encoding, X509Certificate certificate, string responseHeader, out string responseHeaderValue)
		{
			responseHeaderValue = null;
			url = GatewayUrl(url);
			encoding = encoding ?? Encoding.UTF8;
			if (!string.IsNullOrEmpty(query)) url += (url.IndexOf('?') < 0 ? "?" : "&") + query;
			if (protocol == 1) ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
			else if (protocol == 2) ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			else if (protocol > 2) ServicePointManager.SecurityProtocol = (SecurityProtocolType)protocol;

			var request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = string.IsNullOrEmpty(method) ? "GET" : method.ToUpper();
			if (certificate != null) request.ClientCertificates.Add(certificate);
			if (headers is xdic)
			{
				foreach (var kv in (xdic)headers)
					if (kv.Key.Equals("Accept", StringComparison.OrdinalIgnoreCase)) request.Accept = Convert.ToString(kv.Value);
					else request.Headers[kv.Key] = Convert.ToString(kv.Value);
			}
			else if (headers is string && ((string)headers).Length > 0)
			{
				string text = (string)headers;
				if (text.IndexOf(':') < 0) request.Headers[HttpRequestHeader.Authorization] = text;
				else
					foreach (string line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
						request.Headers[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
			}
			if (body != null && request.Method != "GET")
			{
				byte[] data = encoding.GetBytes(body);
				request.ContentType = contentType ?? "application/x-www-form-urlencoded";
				request.ContentLength = data.Length;
				using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
			}
			else if (contentType != null) request.ContentType = contentType;

			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException ex) when (ex.Response != null)
			{
				response = (HttpWebResponse)ex.Response;
			}
			using (response)
			using (var reader = new StreamReader(response.GetResponseStream(), encoding))
			{
				if (responseHeader != null) responseHeaderValue = response.Headers[responseHeader];
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// The request's fields as a query string (k=v, values URL-encoded), leaving out the
		/// field named skip (it travels in the body).
		/// </summary>
		public static string BuildRequest(xdic fields, string skip)
		{
			var text = new StringBuilder();
			foreach (var kv in fields)
			{
				if (string.Equals(kv.Key, skip, StringComparison.OrdinalIgnoreCase)) continue;
				if (text.Length > 0) text.Append('&');
				text.Append(kv.Key).Append('=').Append(fields.GetString(kv.Key).urlencode());
			}
			return text.ToString();
		}

		public static bool DownloadFile(string url, string file)
		{
			using (var client = new WebClient())
			{
				client.DownloadFile(url, file);
			}
			return File.Exists(file);
		}
	}
}
