// Stand-in for the Aliyun DNS API that g.aliyun.AliyunApi calls: checks the HMAC-SHA1 signature
// of the GET request with the secret of its one access key, keeps the records in memory and
// answers AddDomainRecord, DeleteDomainRecord and DescribeDomainRecords in JSON or XML (Format).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using g;

namespace Stubs.Gateways
{
	public class AliyunDnsGateway : LoopbackGateway
	{
		readonly string _keyId, _secret;
		readonly Dictionary<string, xdic> _records = new Dictionary<string, xdic>();
		int _next = 1000;

		public AliyunDnsGateway(string accessKeyId, string accessKeySecret)
		{
			_keyId = accessKeyId;
			_secret = accessKeySecret;
		}

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			var q = request.QueryString;
			string canonical = string.Join("&", q.AllKeys.Where(k => k != "Signature").OrderBy(k => k, StringComparer.Ordinal).Select(k => encode(k) + "=" + encode(q[k])));
			string signature;
			using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(_secret + "&")))
				signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("GET&%2F&" + encode(canonical))));

			string action = q["Action"];
			xdic result = new xdic("RequestId", Guid.NewGuid().ToString().ToUpper());
			// Only the key and signature are checked; Timestamp and SignatureNonce are not,
			// whereas the real API refuses stale timestamps and reused nonces.
			if (q["AccessKeyId"] != _keyId || q["Signature"] != signature)
			{
				status = 400;
				result.add("Code", "SignatureDoesNotMatch", true).add("Message", "Specified signature is not matched with our calculation.", true);
				action = "Error";
			}
			else if (action == "AddDomainRecord")
			{
				string id = (_next++).ToString();
				_records[id] = new xdic("RecordId", id, "DomainName", q["DomainName"], "RR", q["RR"], "Type", q["Type"], "Value", q["Value"], "Status", "ENABLE");
				result["RecordId"] = id;
			}
			else if (action == "DeleteDomainRecord" && _records.Remove(q["RecordId"] ?? ""))
				result["RecordId"] = q["RecordId"];
			else if (action == "DescribeDomainRecords")
			{
				// Returns all matching records at once and ignores paging, unlike the real
				// DescribeDomainRecords, which pages its results and reports PageNumber and
				// PageSize.
				var list = _records.Values.Where(r => r.str("DomainName") == q["DomainName"]).ToArray();
				result.add("TotalCount", list.Length, true).add("DomainRecords", new xdic("Record", list), true);
			}
			else
			{
				status = 400;
				result.add("Code", action == "DeleteDomainRecord" ? "DomainRecordNotBelongToUser" : "InvalidAction.NotFound", true);
			}

			if (q["Format"] == "JSON")
				return xjson.to_string(result);
			contentType = "text/xml";
			return "<?xml version='1.0' encoding='UTF-8'?>" + xml(action + "Response", result);
		}

		static string xml(string name, object value)
		{
			string inner = value is xdic d ? string.Concat(d.Select(p => xml(p.Key, p.Value)))
				: value is object[] list ? string.Concat(list.Select(o => xml(name, o))) : System.Security.SecurityElement.Escape(value.ToString());
			return value is object[] ? inner : "<" + name + ">" + inner + "</" + name + ">";
		}

		/// <summary>Percent-encoding of the signature scheme: all but A-Z a-z 0-9 - _ . ~, upper-case hex.</summary>
		static string encode(string s) =>
			string.Concat(Encoding.UTF8.GetBytes(s).Select(b => char.IsLetterOrDigit((char)b) && b < 0x80 || "-_.~".IndexOf((char)b) >= 0 ? ((char)b).ToString() : "%" + b.ToString("X2")));
	}
}
