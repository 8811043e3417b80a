using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using g;
using Jalmevik;
using Jalmevik.Forest;
using Veldavio;

namespace Velvovio.Net
{
	/// <summary>Where a request comes from: this machine, a private network, the internet.</summary>
	public enum RequestFrom
	{
		Local,
		IntranetIP,
		InternetIP,
	}

	/// <summary>A command anyone may call: the server skips its authentication check.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class PublicCommandAttribute : Attribute
	{
	}

	/// <summary>A command whose reply is JSON.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class ReturnJsonAttribute : Attribute
	{
	}

	/// <summary>
	/// One command request, over HTTP (ForestServer) or Veldavio: its action, body, headers,
	/// the body's parameters (Form, and Json: a JSON object or a=b&amp;.. form) and the caller.
	/// </summary>
	public class BrokerRequest
	{
		private xdic _json;

		public string Action { get; set; } = string.Empty;
		public string Body { get; set; } = string.Empty;
		public NameValueCollection Headers { get; set; } = new NameValueCollection();
		public NameValueCollection ServerVariables { get; } = new NameValueCollection();
		public NameValueCollection Form { get; } = new NameValueCollection();
		public string RemoteUserAddress { get; set; } = string.Empty;

		public xdic Json
		{
			get
			{
				if (_json == null)
				{
					string body = Body.TrimStart();
					_json = (body.StartsWith("{") ? xjson.to_object(body) as xdic : null)
						?? (body.Length > 0 ? ForestJson.FromQueryString(body) as xdic : null) ?? new xdic();
				}
				return _json;
			}
		}

		public RequestFrom From
		{
			get
			{
				IPAddress ip;
				if (!IPAddress.TryParse(RemoteUserAddress, out ip) || IPAddress.IsLoopback(ip)) return RequestFrom.Local;
				byte[] b = ip.GetAddressBytes();
				bool intranet = ip.AddressFamily == AddressFamily.InterNetwork
					? b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168)
					: ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (b[0] & 0xFE) == 0xFC;
				return intranet ? RequestFrom.IntranetIP : RequestFrom.InternetIP;
			}
		}

		/// <summary>Fills Form from the body and the query string, and HTTP_HOST.</summary>
		internal void Parse(string query)
		{
			ServerVariables["HTTP_HOST"] = Headers["Host"] ?? string.Empty;
			foreach (var kv in Json) Form[kv.Key] = kv.Value is string || kv.Value == null ? (string)kv.Value : xjson.to_string(kv.Value);
			if (!string.IsNullOrEmpty(query)) Form.Add(HttpUtility.ParseQueryString(query));
		}

		internal static BrokerRequest Of(VeldavioContext context)
		{
			var request = new BrokerRequest { Action = context.Request.Action, Headers = context.Request.Headers, Body = context.Request.Body };
			var remote = context.Request.BaseSocket?.RemoteEndPoint as IPEndPoint;
			if (remote != null) request.RemoteUserAddress = remote.Address.ToString();
			request.Parse(null);
			return request;
		}
	}

	/// <summary>
	/// The reply of a command: text, or a file. Over Veldavio it goes to the Veldavio response.
	/// </summary>
	public class BrokerResponse
	{
		private readonly VeldavioResponse _veldavio;
		internal readonly StringBuilder Text = new StringBuilder();
		/// <summary>The file a command sent, read when it was sent (commands may delete it right after).</summary>
		internal byte[] File;
		public string ContentType { get; set; } = "text/plain; charset=utf-8";

		public BrokerResponse()
		{
		}

		internal BrokerResponse(VeldavioResponse veldavio)
		{
			_veldavio = veldavio;
		}

		public void Write(string text)
		{
			if (_veldavio != null) _veldavio.Write(text);
			else Text.Append(text);
		}

		public void WriteFile(string file)
		{
			if (_veldavio != null) _veldavio.WriteFile(file);
			else File = System.IO.File.ReadAllBytes(file);
		}
	}

	/// <summary>
	/// The base of the server's command classes: each public parameterless void method is a
	/// command, reached over HTTP by ForestServer (/Server/Token/&lt;method&gt;) or, since a
	/// Broker is a VeldavioHandler, over Veldavio and Tuno ("&lt;class&gt;/&lt;method&gt;").
	/// </summary>
	public abstract class Broker : VeldavioHandler
	{
		private BrokerRequest _request;
		private BrokerResponse _response;

		public new BrokerRequest Request
		{
			get { return _request ?? (_request = BrokerRequest.Of(Context)); }
		}

		public new BrokerResponse Response
		{
			get { return _response ?? (_response = new BrokerResponse(Context.Response)); }
		}

		public string ApplicationPath { get { return NoName.ApplicationPath; } }
		public string ModuleFileName { get { return NoName.ModuleFileName; } }

		internal void Init(BrokerRequest request, BrokerResponse response)
		{
			_request = request;
			_response = response;
		}
	}
}
