// Stand-in for the vendor's cloud that Puma's timers call (xcfg.json vendor.api and
// vendor.apihost point Puma at it): an HTTP listener on 127.0.0.1 keeping its state in memory.
//   POST /v4_1/Service/CreateAppSecrect {corpid}         the corp's AppSecrect (made on first ask)
//   POST /lion/?Action=GetCustomerToken {corpid, .., sign}  the corp's sys_token rows and the
//        application list, when sign is the request's MD5 signature under the corp's AppSecrect
//        (AddProviders: a store's payment provider rows, enciphered as Puma's xsec.v3decrypt opens them)
//   POST /v4_1/Service/RegisterServiceInfo {guid, ..}    keeps the server's registration
//   POST /v4_1/lion/GetDBUpdateScript {version}          the update scripts newer than version
//   GET  /sqlupdate/<name>.suf                           a script package (AddScript)
//   POST /v4_1/Service/UpdateScriptVersion {corpid, version}  keeps the version a server reports
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using g;
using Ionic.Zip;
using Jalmevik.Forest;
using Stubs.Gateways;

namespace Stubs.Vendor
{
	public class VendorCloud : LoopbackGateway, IDisposable
	{
		readonly string _scripts = Path.Combine(Path.GetTempPath(), "vendor-" + Guid.NewGuid().ToString("N"));

		public ConcurrentDictionary<string, string> Secrets { get; } = new ConcurrentDictionary<string, string>();
		/// <summary>The sys_token rows (corpid, organ, type, parm) GetCustomerToken hands to each corp.</summary>
		public ConcurrentDictionary<string, List<xdic>> Tokens { get; } = new ConcurrentDictionary<string, List<xdic>>();
		public List<xdic> ApplicationList { get; } = new List<xdic>();
		public ConcurrentDictionary<string, xdic> Services { get; } = new ConcurrentDictionary<string, xdic>();
		public ConcurrentDictionary<string, string> ScriptVersions { get; } = new ConcurrentDictionary<string, string>();

		public VendorCloud()
		{
			Directory.CreateDirectory(_scripts);
		}

		/// <summary>Publishes update&lt;version&gt;.suf: a zip (under password) holding sqlupdate/&lt;version&gt;.sql.</summary>
		public void AddScript(string version, string sql, string password)
		{
			using (var zip = new ZipFile())
			{
				zip.Password = password;
				zip.AddEntry("sqlupdate/" + version + ".sql", sql);
				zip.Save(Path.Combine(_scripts, "update" + version + ".suf"));
			}
		}

		/// <summary>
		/// Hands the store organ of the corp its payment providers' rows (type, AppID, SecretKey, ..):
		/// one sys_token row of type SYSTEM whose parm is their JSON array enciphered under the corp's
		/// secret (first, as Puma takes the first row of its organ).
		/// </summary>
		public void AddProviders(string corpid, string organ, params xdic[] rows)
		{
			Tokens.GetOrAdd(corpid, c => new List<xdic>()).Insert(0, new xdic("corpid", corpid, "organ", organ, "type", "SYSTEM",
				"parm", Encipher(xjson.to_string(rows), Secrets.GetOrAdd(corpid, c => Guid.NewGuid().ToString("N")))));
		}

		/// <summary>The v3 text: base64 of a random IV and the AES-256-CBC cipher text, under the SHA-256 of the secret.</summary>
		static string Encipher(string text, string secret)
		{
			using (var aes = Aes.Create())
			using (var sha = SHA256.Create())
			using (ICryptoTransform encryptor = aes.CreateEncryptor(sha.ComputeHash(Encoding.UTF8.GetBytes(secret)), aes.IV))
			{
				byte[] data = Encoding.UTF8.GetBytes(text);
				return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(data, 0, data.Length)).ToArray());
			}
		}

		protected override byte[] AnswerFile(HttpListenerRequest request, string body)
		{
			string path = request.Url.AbsolutePath;
			if (!path.StartsWith("/sqlupdate/")) return null;
			string file = Path.Combine(_scripts, Path.GetFileName(path));
			return File.Exists(file) ? File.ReadAllBytes(file) : null;
		}

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			xdic form = xjson.to_object(body) as xdic ?? new xdic();
			string corpid = form.GetString("corpid");
			switch (request.Url.AbsolutePath + (request.QueryString["Action"] ?? ""))
			{
				case "/v4_1/Service/CreateAppSecrect":
					if (corpid.Length == 0) return Fail("no corpid");
					return Ok("AppSecrect", Secrets.GetOrAdd(corpid, c => Guid.NewGuid().ToString("N")));
				case "/lion/GetCustomerToken":
					string secret, sign = form.GetString("sign");
					if (!Secrets.TryGetValue(corpid, out secret) || sign != ForestJson.GenerateSign(form, secret)) return Fail("签名错误");
					List<xdic> tokens;
					Tokens.TryGetValue(corpid, out tokens);
					return Ok("sys_token", (tokens ?? new List<xdic>()).ToArray(), "ApplicationList", ApplicationList.ToArray(),
						"corpid", corpid, "organ_code", form.GetString("organ_code"));
				case "/v4_1/Service/RegisterServiceInfo":
					if (form.GetString("guid").Length == 0) return Fail("no guid");
					Services[form.GetString("guid")] = form;
					return Ok();
				case "/v4_1/lion/GetDBUpdateScript":
					string version = form.GetString("version");
					return Ok("data", string.Join(";", Directory.GetFiles(_scripts, "update*.suf").Select(Path.GetFileNameWithoutExtension)
						.Where(n => string.CompareOrdinal(n.Substring(6), version) > 0).OrderBy(n => n, StringComparer.Ordinal)));
				case "/v4_1/Service/UpdateScriptVersion":
					ScriptVersions[corpid] = form.GetString("version");
					return Ok();
				default:
					status = 404;
					return Fail("unknown call " + request.Url.PathAndQuery);
			}
		}

		static string Ok(params object[] items) => xjson.to_string(new xdic(new object[] { "ReturnCode", "OK" }.Concat(items).ToArray()));

		static string Fail(string message) => xjson.to_string(new xdic("ReturnCode", "FAIL", "Message", message));

		public new void Dispose()
		{
			base.Dispose();
			try { Directory.Delete(_scripts, true); } catch { }
		}
	}
}
