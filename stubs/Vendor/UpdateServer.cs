// Stand-in for the vendor's update servers that Puma's GetUpdatePackage timer times and
// downloads from (xcfg.json vendor.update lists them): the suite's command protocol
// (POST /Server/Token/<command>, parameters as JSON) on 127.0.0.1 for the three commands it
// calls: GetServiceStatus (the time), TestHome (OK) and GetUpdatePackage {item}, which answers
// the package of the program the item names (a path ending in <program>.exe) as a zip of its files.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using g;
using Ionic.Zip;
using Stubs.Gateways;

namespace Stubs.Vendor
{
	public class UpdateServer : LoopbackGateway
	{
		/// <summary>Each program's package: file name to content.</summary>
		public ConcurrentDictionary<string, Dictionary<string, byte[]>> Packages { get; } = new ConcurrentDictionary<string, Dictionary<string, byte[]>>(StringComparer.OrdinalIgnoreCase);

		/// <summary>The host:port Puma's setting names.</summary>
		public string HostPort => Url.Substring("http://".Length);

		static string Program(string item) => Path.GetFileNameWithoutExtension(item.Substring(item.LastIndexOfAny(new[] { '\\', '/' }) + 1));

		protected override byte[] AnswerFile(HttpListenerRequest request, string body)
		{
			if (request.Url.AbsolutePath != "/Server/Token/GetUpdatePackage") return null;
			Dictionary<string, byte[]> files;
			if (!Packages.TryGetValue(Program((xjson.to_object(body) as xdic)?.GetString("item") ?? ""), out files)) return null;
			using (var zip = new ZipFile())
			using (var stream = new MemoryStream())
			{
				foreach (var file in files) zip.AddEntry(file.Key, file.Value);
				zip.Save(stream);
				return stream.ToArray();
			}
		}

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			contentType = "text/plain";
			switch (request.Url.AbsolutePath)
			{
				case "/Server/Token/GetServiceStatus":
					return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
				case "/Server/Token/TestHome":
					return "OK";
				default:
					status = request.Url.AbsolutePath == "/Server/Token/GetUpdatePackage" ? 500 : 404;
					return "更新包不存在";
			}
		}
	}
}
