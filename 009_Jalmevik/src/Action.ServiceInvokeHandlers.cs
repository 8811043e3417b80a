using System;
using System.Collections.Generic;
using System.Linq;
using g;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.OnlinePay;

/// <summary>
/// The handlers ServiceInvoke and AuthenDevice hand on to. Each reads the request's "parm" (a
/// JSON object) and writes its reply: the member functions go to the stored-value card provider
/// (储值卡, which opens the card server itself when handed no connection), the pushes to the card
/// server ([CardServerInfo]), the web orders and POS states to the store's database, the devices
/// to the head office ([ServerConfig]).
/// </summary>
internal partial class Action
{
	private static string ServerIni
	{
		get { return UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"]; }
	}

	/// <summary>The request's parm as an object; an empty or invalid one is refused.</summary>
	private xdic Parm()
	{
		var js = xjson.to_object(Request.Json.GetString("parm")) as xdic;
		if (js == null) throw new ServerWarningException("无效的传入参数");
		return js;
	}

	private void WriteResult(object result)
	{
		Write(result == null ? string.Empty : result as string ?? xjson.to_string(result));
	}

	/// <summary>The payment provider of js's PayType (储值卡 when none) and debittype, set up for this corp.</summary>
	private n_onlinepay CardInterFace(xdic js)
	{
		string payType = js.GetString("PayType") == string.Empty ? "储值卡" : js.GetString("PayType");
		string provider = js.GetString("debittype") == string.Empty ? n_onlinepay.GetInterProvider(sys_config, payType) : js.GetString("debittype");
		n_onlinepay payment = n_onlinepay.GetInterFace(payType, provider, sys_token, system_config);
		if (payment == null) throw new ServerWarningException("无效的支付方式:" + payType);
		payment.iniFile = ServerIni;
		payment.corpid = corpid;
		payment.Options = UnimassService<ForestServer<Server.Token>>.Options;
		// GetInterFace gave it its row and the corp's configuration; with no token rows, an empty row.
		if (payment.sys_config == null) payment.sys_config = new xdic();
		// The store's row of the provider (type "<provider>门店" of this organ, as Service.InitToken reads it).
		xdic store = sys_token?.FirstOrDefault(row => (row as xdic)?.GetString("type") == payment.sys_config.GetString("type") + "门店" && (row as xdic).GetString("organ") == organ) as xdic;
		if (store != null) payment.store_config = store;
		// The POS sends no business date: the providers that need one get the server's.
		if (js.GetString("busdate") == string.Empty) js["busdate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		return payment;
	}

	/// <summary>Runs call on the request's parm and its provider, and writes what it gives.</summary>
	private void CardCall(Func<n_onlinepay, xdic, object> call)
	{
		xdic js = Parm();
		WriteResult(call(CardInterFace(js), js));
	}

	/// <summary>A server of Puma's ini by section, with its database.</summary>
	private static HttpConnection ServerOf(string section)
	{
		var hc = new HttpConnection();
		hc.Open(ServerIni, section);
		return hc;
	}

	private void VipInfoTraffic(xdic parm)
	{
		using (HttpConnection remote = ServerOf("CardServerInfo"))
			WriteResult(CardInterFace(parm ?? new xdic()).VipInfoTraffic(cnn, remote, (parm ?? new xdic()).GetString("lastdate")));
	}

	private void PushReceiptInfo()
	{
		CardCall((payment, js) => payment.PushReceiptInfo(js));
	}

	private void WkqProcess()
	{
		CardCall((payment, js) => payment.WkqProcess(null, js));
	}

	private void UpdateOrAddCustomerInfo()
	{
		CardCall((payment, js) => payment.UpdateOrAddCustomerInfo(null, js));
	}

	private void UpdateCustomerInfo()
	{
		CardCall((payment, js) => payment.UpdateCustomerInfo(null, js));
	}

	/// <summary>
	/// A member card replaced on the card server itself (a store Puma hands the POS's request on
	/// to its [CardServerInfo]): the POS's card_old and card_new (card faces) are the provider's
	/// sourceid and targetid; code 0 tells the POS to print its voucher.
	/// </summary>
	private void ReplaceVipCard()
	{
		CardCall((payment, js) =>
		{
			js["sourceid"] = js["card_old"];
			js["targetid"] = js["card_new"];
			var reply = payment.ReplaceCard(js) as xdic;
			reply["code"] = "0";
			return reply;
		});
	}

	/// <summary>A web order (parm billid/orderid) or the orders of a day (busdate) with their lines.</summary>
	private void GetWebOrderInfo()
	{
		xdic js = Parm();
		string where = js.GetString("orderid") != string.Empty ? string.Format("orderid='{0}'", EscapeSql(js["orderid"]))
			: js.GetString("id") != string.Empty ? string.Format("id='{0}'", EscapeSql(js["id"]))
			: string.Format("busdate>='{0}' and busdate<date_add('{0}',interval 1 day)", js.GetDateTime("busdate").ToString("yyyy-MM-dd"));
		List<xdic> orders = cnn.GetSQLJSon("select * from weborder_fath where " + where + " order by id");
		foreach (xdic order in orders)
			order["detail"] = cnn.GetSQLJSon(string.Format("select * from weborder_chi where id='{0}'", EscapeSql(order["id"])));
		WriteResult(orders);
	}

	/// <summary>Rows (parm data, or parm itself) replaced into a card-server table.</summary>
	private void PushToCardServer(string table)
	{
		xdic js = Parm();
		object[] rows = js["data"] as object[] ?? new object[] { js };
		using (HttpConnection card = ServerOf("CardServerInfo"))
		{
			if (!card.ExecuteSQLTransaction(ForestJson.to_sql(rows, table, "replace", "", "data"))) throw new ServerWarningException(card.ErrorMessage);
		}
		Write(rows.Length.ToString());
	}

	private void PushIntegralInfo()
	{
		PushToCardServer("account_integral");
	}

	private void PushAccountCardInfo()
	{
		PushToCardServer("account_card");
	}

	/// <summary>Runs parm's sql, or replaces parm's data rows into its Item table, on the card server.</summary>
	private void UpdataToCardServer()
	{
		xdic js = Parm();
		if (js.GetString("sql") == string.Empty && js.GetString("Item") == string.Empty) throw new ServerWarningException("无效的传入参数");
		var sh = new Jalmevik.Forest.Tools.ShopExchange.ShopExchange();
		using (HttpConnection card = ServerOf("CardServerInfo"))
		{
			bool ok = js.GetString("sql") != string.Empty ? sh.UpdataToServer(card, js.GetString("sql"))
				: sh.UpdataToServer(card, js.GetString("Item"), js["data"] as object[] ?? new object[0]);
			if (!ok) throw new ServerWarningException(sh.Errmsg);
		}
		Write("True");
	}

	/// <summary>A POS's state (its poslist row: posid, ipaddress, mac, ...) into u_poslist.</summary>
	private void UpPosProcess()
	{
		xdic js = Parm();
		if (js.GetString("posid") == string.Empty) throw new ServerWarningException("无效的传入参数");
		js["corpid"] = corpid;
		js["nowdate"] = DateTime.Now;
		cnn.ExecuteTransaction(ForestJson.to_sql(js, "u_poslist", "replace", "corpid,posid,ipaddress,mac,guid,code,area,serverid,type,dbname,lastdate,nowdate,remark"));
		Write("True");
	}

	/// <summary>
	/// A device (devid, appname, ... from the body or headers) signs in at the head office's
	/// sys_device: a new one is registered as 待审核, a known one has its last login set. A
	/// device in use (正常) gets an access_token signed with the corp's AppSecrect.
	/// </summary>
	private void RegisterDeviceInfo()
	{
		xdic js = Request.Json;
		string devid = js.GetString("devid") == string.Empty ? Request.Headers["devid"] ?? string.Empty : js.GetString("devid");
		string appname = js.GetString("appname") == string.Empty ? Request.Headers["appname"] ?? string.Empty : js.GetString("appname");
		if (devid == string.Empty) throw new ServerWarningException("设备编号不能为空!");
		var reply = new xdic("devid", devid, "appname", appname);
		using (HttpConnection hq = ServerOf("ServerConfig"))
		{
			hq.Database = "db" + corpid;
			string where = string.Format(" where corpid='{0}' and devid='{1}' and appname='{2}'", EscapeSql(corpid), EscapeSql(devid), EscapeSql(appname));
			string sql = hq.GetString("select 1 from sys_device" + where) == string.Empty
				? ForestJson.to_sql(new xdic("corpid", corpid, "appname", appname, "devid", devid, "devface", js["devface"], "model", js["model"], "imei", js["imei"],
					"phone", js["phone"], "mac", js["mac"], "ipaddress", Request.RemoteUserAddress, "state", "待审核", "firstregist_time", DateTime.Now, "lastlogin_time", DateTime.Now), "sys_device", "insert", "")
				: "update sys_device set lastlogin_time=now(),ipaddress='" + EscapeSql(Request.RemoteUserAddress) + "'" + where;
			if (!hq.ExecuteSQLTransaction(sql)) throw new ServerWarningException(hq.ErrorMessage);
			reply["state"] = hq.GetString("select state from sys_device" + where);
		}
		string secret = cfg?.GetString("AppSecrect") ?? string.Empty;
		if (reply.GetString("state") == "正常" && secret != string.Empty)
			reply["access_token"] = xjwt.encode(new xdic("corpid", corpid, "devid", devid, "appname", appname), secret);
		reply["ReturnCode"] = "OK";
		WriteResult(reply);
	}
}
