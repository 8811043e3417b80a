using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using g;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.OnlinePay;
using Velvovio.Net;

/// <summary>
/// The commands the clients (HttpConnection) and other servers call that no file held: the
/// card payments (through the 储值卡 provider), the server's files, settings and packages, and
/// SQL run for a client.
/// </summary>
internal partial class Action
{
	public void OnlinePay()
	{
		CardCall((payment, js) => payment.OnlinePay(payment is n_onlinepay_prinelix ? WithPurses(payment, js) : js));
	}

	/// <summary>
	/// The POS's card payment as the stored-value provider (储值卡) reads it: ReturnGoods (1, a sale, when the POS sends
	/// none) and, for each card tender without its purse (one card paid at once, or the card
	/// tenders settled at the total), the card's purses of the nature asked (00 and 01 when none)
	/// that cover its sum_pay, as GetCardMoney's vip_bags give them (region = nature, acceptid).
	/// </summary>
	private static xdic WithPurses(n_onlinepay payment, xdic js)
	{
		if (js.GetString("ReturnGoods") == string.Empty) js["ReturnGoods"] = 1;
		object[] tenders = js["parm"] as object[] ?? (js.GetString("parm").StartsWith("[") ? xjson.to_object(js.GetString("parm")) as object[] : null);
		if (tenders == null || tenders.Length == 0) tenders = js.GetString("card_id") == string.Empty ? new object[0] : new object[] { js };
		string[] natures = (js.GetString("nature") == string.Empty ? "00,01" : js.GetString("nature")).Split(',');
		var purses = new List<object>();
		foreach (xdic tender in tenders.OfType<xdic>())
		{
			if (tender.GetString("region") != string.Empty)
			{
				purses.Add(tender);
				continue;
			}
			var card = xjson.to_object(payment.GetCardMoney(new xdic("card_id", tender["card_id"], "card_face", tender["card_face"], "nature", string.Join(",", natures))) as string) as xdic;
			List<xdic> bags = ((card?["vip_bags"] as object[]) ?? new object[0]).OfType<xdic>().Where(bag => natures.Contains(bag.GetString("nature"))).ToList();
			decimal left = tender.GetDecimal("sum_pay");
			foreach (xdic bag in bags)
			{
				decimal pay = bag == bags.Last() ? left : Math.Min(left, bag.GetDecimal("card_money"));
				if (pay <= 0) continue;
				purses.Add(new xdic("card_id", bag["card_id"], "card_face", bag["card_face"], "nature", bag["nature"], "region", bag["region"], "acceptid", bag["acceptid"], "sum_pay", pay));
				left -= pay;
			}
		}
		js["parm"] = purses.ToArray();
		return js;
	}

	public void OnlinePayCancel()
	{
		CardCall((payment, js) => payment.OnlinePayCancel(js));
	}

	public void GetOnlinePayResult()
	{
		CardCall((payment, js) => payment.GetOnlinePayResult(js));
	}

	public void OnlineSupply()
	{
		CardCall((payment, js) => payment.OnlineSupply(js));
	}

	/// <summary>
	/// The card the POS reads; from the stored-value provider (储值卡) with the POS's purses 00
	/// and 01 when it asks for no nature, and the rows of the POS's own select (sql: its card
	/// DataWindow's) on the card server as Result, tab-separated text its card window imports.
	/// </summary>
	public void GetCardMoney()
	{
		CardCall((payment, js) =>
		{
			if (!(payment is n_onlinepay_prinelix)) return payment.GetCardMoney(js);
			if (js.GetString("nature") == string.Empty) js["nature"] = "00,01";
			object reply = payment.GetCardMoney(js);
			var card = reply is string ? xjson.to_object((string)reply) as xdic : null;
			if (card == null || js.GetString("sql") == string.Empty) return reply;
			using (HttpConnection server = ServerOf("CardServerInfo"))
			{
				card["Result"] = server.GetSQLResult(js.GetString("sql"));
				if (server.IsCompleted != 1) throw new ServerWarningException(server.ErrorMessage);
			}
			return card;
		});
	}

	public void CardinfoSure()
	{
		CardCall((payment, js) => payment.CardinfoSure(js));
	}

	/// <summary>A member card's password (table vip_cards, on the card server) or a cashier's (receiver, here).</summary>
	public void ChangePassword()
	{
		string table = Request.Json.GetString("table").ToLower(), id = Request.Json.GetString("id");
		string oldPassword = Request.Json.GetString("old"), newPassword = Request.Json.GetString("new");
		if (id == string.Empty) throw new ServerWarningException("无效的传入参数");
		switch (table)
		{
			case "vip_cards":
				// the POS sends the card as swiped (";track?"): the provider finds its face as it does for the balance
				n_onlinepay card = CardInterFace(new xdic());
				string face = (xjson.to_object(card.GetCardMoney(new xdic("sourceid", id, "nature", "00")) as string) as xdic)?.GetString("card_face") ?? id;
				WriteResult(card.VipCardChangePwd(new xdic("card_face", face, "old_pwd", oldPassword, "new_pwd", newPassword)));
				break;
			case "receiver":
				if (cnn.GetString(string.Format("select 1 from receiver where code='{0}' and ifnull(password,'')='{1}'", EscapeSql(id), EscapeSql(oldPassword))) == string.Empty)
					throw new WarningException("旧密码校验失败!");
				cnn.ExecuteTransaction(string.Format("update receiver set password='{1}' where code='{0}'", EscapeSql(id), EscapeSql(newPassword)));
				Write("True");
				break;
			default:
				throw new ServerWarningException("无效的传入参数:" + table);
		}
	}

	/// <summary>Rows of sql; with ReturnType File, a file of Temp holding them, as [{"File":name}] (GetFile "Temp" fetches it).</summary>
	public void GetSQLJSon()
	{
		List<xdic> rows = cnn.GetSQLJSon(Request.Json.GetString("sql"));
		if (!Request.Json.GetString("ReturnType").Equals("File", StringComparison.OrdinalIgnoreCase))
		{
			WriteResult(rows);
			return;
		}
		string name = "json_" + Guid.NewGuid().ToString("N") + ".txt";
		Directory.CreateDirectory(Path.Combine(ApplicationPath, "Temp"));
		File.WriteAllText(Path.Combine(ApplicationPath, "Temp", name), xjson.to_string(rows));
		WriteResult(new object[] { new xdic("File", name) });
	}

	/// <summary>
	/// The rows of sql as SQL for a client's own database (dbms SQLITE or another): a delete of
	/// the rows' key values (when a key column is named), then their insert.
	/// </summary>
	public void SQLToDeleteAndInsertIntoTable()
	{
		string table = Request.Json.GetString("table"), key = Request.Json.GetString("key");
		if (table == string.Empty) throw new ServerWarningException("无效的传入参数");
		List<xdic> rows = cnn.GetSQLJSon(Request.Json.GetString("sql"));
		if (rows.Count == 0) return;
		var sql = new System.Text.StringBuilder();
		bool sqlite = Request.Json.GetString("dbms").Equals("SQLITE", StringComparison.OrdinalIgnoreCase);
		if (key != string.Empty)
			sql.AppendLine(string.Format("delete from {0} where {1} in ('{2}');", table, key,
				string.Join("','", rows.Select(r => r.GetString(key).Replace("'", "''")).Distinct())));
		sql.AppendLine(ForestJson.to_sql(rows, table, sqlite ? "insert or replace" : "insert", ""));
		Write(sql.ToString());
	}

	/// <summary>A value of the server's ini (file "" is Puma.ini; other files of its folder).</summary>
	public void ServerProFileString()
	{
		string file = Request.Json.GetString("file");
		file = file == string.Empty ? ServerIni : Path.GetFullPath(Path.Combine(ApplicationPath, file));
		if (!file.StartsWith(ApplicationPath, StringComparison.OrdinalIgnoreCase)) throw new Exception("未被授权的文件！(" + file + ")");
		Write(new OptionCarry(file).GetString(Request.Json.GetString("section"), Request.Json.GetString("key"), Request.Json.GetString("default")));
	}

	/// <summary>A file's moditime (or size) under the server's folder type, "" when there is none.</summary>
	public void GetServerFileInfo()
	{
		var file = new FileInfo(Path.Combine(ApplicationPath, Request.Json.GetString("type"), Request.Json.GetString("name")));
		if (!file.FullName.StartsWith(ApplicationPath, StringComparison.OrdinalIgnoreCase)) throw new Exception("未被授权的文件！(" + file.FullName + ")");
		if (!file.Exists) return;
		Write(Request.Json.GetString("item").ToLower() == "size" ? file.Length.ToString() : file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
	}

	/// <summary>Package\&lt;folder&gt; as a zip.</summary>
	private void WritePackage(string folder)
	{
		string dir = Path.GetFullPath(Path.Combine(ApplicationPath, "Package", folder));
		if (folder == string.Empty || !dir.StartsWith(Path.Combine(ApplicationPath, "Package")) || !Directory.Exists(dir))
			throw new ServerWarningException("更新包不存在:" + folder);
		string zip = Path.Combine(ApplicationPath, "Temp", folder + "_" + DateTime.Now.Ticks + ".zip");
		Directory.CreateDirectory(Path.GetDirectoryName(zip));
		using (var z = new Ionic.Zip.ZipFile())
		{
			z.AddDirectory(dir);
			z.Save(zip);
		}
		Response.WriteFile(zip);
	}

	/// <summary>The update package of a client program (item: Maxpos, Smart, ...).</summary>
	[PublicCommand]
	public void GetUpdatePackage()
	{
		WritePackage(Request.Json.GetString("item"));
	}

	/// <summary>A folder of files for the clients (PrnStyle: the print styles).</summary>
	public void GetPackageFolder()
	{
		WritePackage(Request.Json.GetString("folder"));
	}

	/// <summary>Answers at once: the update check times the servers by it.</summary>
	[PublicCommand]
	public void TestHome()
	{
		Write("OK");
	}

	/// <summary>
	/// The card platform another server's 正禾刷卡 provider calls: ?appid=..&amp;action=
	/// VipCardPay | GetOrderStatus | card_info, with the order as the body.
	/// </summary>
	public void PlatformAPI()
	{
		xdic js = Request.Json;
		// The caller's pay type (正禾刷卡) names its own provider: the platform pays from its cards.
		js["PayType"] = "储值卡";
		switch (Request.Form["action"])
		{
			case "VipCardPay":
				// The order locked on the cards, answered as the caller reads it (it throws when refused).
				WriteResult((CardInterFace(js).VipCardPay(js) as xdic).add("ReturnCode", "OK", true));
				break;
			case "GetOrderStatus":
				WriteResult(CardInterFace(js).GetOnlinePayResult(js));
				break;
			case "card_info":
				WriteResult(CardInterFace(js).GetCardMoney(js));
				break;
			default:
				throw new ServerWarningException("无效的接口:" + Request.Form["action"]);
		}
	}
}
