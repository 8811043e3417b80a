/*
 * Handles POS key functions on the open bill. These include rounding off small change through a
 * bill rebate, and paying with a stored-value or pickup card through an online card server backed
 * by a local vip_orders row. Other keys discount or rebate the last line, override a concession
 * line's price, close the shift, download data, query points and print reports. The methods share
 * this.Bill (id, lastrow, total, pay_total, paid), the typed input in this.iCommand, and the
 * parent window's SQL connection, grids and printer. Most return 1 on success and 0 on refusal or
 * failure, showing a message through uf_errorwait or uf_errornowait.
 */
namespace Jalmevik.Forest.Maxpos
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Text;
	using System.Threading;
	using System.Windows.Forms;
	using global::g;
	using Jalmevik.Forest;
	using Jalmevik.Forest.Shared;
	using Jalmevik.FWS;

	public partial class key_function
	{
		// 方法
		public int ue_key_cutchange()
		{
			string sql = string.Empty;
			int ll_count = 0;
			double ldb_cutchange = 0.0;
			double ldb_remain = 0.0;
			string fs = string.Empty;
			double dbfs = 0.0;
			// Rounding applies only to a saved bill with at least one line and a total above 0.5;
			// otherwise it returns 0 without a message.
			if (this.Bill.id <= 0L)
			{
				return 0;
			}
			if (this.Bill.total <= 0.5M)
			{
				return 0;
			}
			if (this.Bill.lastrow <= 0)
			{
				return 0;
			}
			// The rounding unit comes from PosConfig/CutChange and falls back to 0.5 when that
			// value is non-numeric or not positive.
			string cutchange = Program.Options.GetString("PosConfig", "CutChange", "0.5");
			if (base_function.IsNumber(cutchange))
				ldb_cutchange = double.Parse(cutchange);
			if (ldb_cutchange <= 0.0)
				ldb_cutchange = 0.5;
			// The remainder is the part of the total below the nearest lower multiple of the unit.
			// For example, total 23.37 with unit 0.5 gives floor(46.74)=46 units, so the remainder
			// is 23.37-23.00=0.37. An exact multiple leaves nothing to cut and returns 0.
			ll_count = (int) Math.Floor((double) (((double) this.Bill.total) / ldb_cutchange));
			ldb_remain = ((double) this.Bill.total) - (ldb_cutchange * ll_count);
			if (ldb_remain <= 0.0)
			{
				return 0;
			}
			// With CUTCHANGE_FS empty, the bill must be at least 100 times the remainder, so a
			// remainder of 0.37 needs a total of 37 or more. Otherwise CUTCHANGE_FS is a minimum
			// total, and a non-numeric or non-positive value refuses every rounding.
			switch (this.iw_parent.SYS.posetup["CUTCHANGE_FS"])
			{
				case "":
					if (this.Bill.total < ((decimal) (ldb_remain * 100.0)))
					{
						this.uf_errorwait("当前金额不允许" + ldb_remain.ToString("0.00") + "去零操作！");
						return 0;
					}
					break;

				default:
					fs = this.iw_parent.SYS.posetup["CUTCHANGE_FS"];
					if (base_function.IsNumber(fs))
					{
						dbfs = double.Parse(fs);
					}
					if ((dbfs <= 0.0) || (this.Bill.total < ((decimal) dbfs)))
					{
						this.uf_errorwait("当前金额不允许" + ldb_remain.ToString("0.00") + "去零操作！");
						return 0;
					}
					break;
			}
			// The typed amount may be empty or numeric; anything else is refused.
			if (!(base_function.IsNumber(this.iCommand) || (this.iCommand == string.Empty)))
			{
				this.uf_errorwait("无效的折让金额！");
				return 0;
			}
			// With no typed amount, the computed remainder is written into iCommand as a
			// two-decimal string before the rebate is called. A typed amount replaces the
			// remainder for the limit check below.
			if ((this.iCommand == string.Empty) || !base_function.IsNumber(this.iCommand))
			{
				this.iCommand = ldb_remain.ToString("0.00");
			}
			else
			{
				ldb_remain = double.Parse(this.iCommand);
			}
			// The amount must stay below one rounding unit, so with unit 0.5 a typed 0.5 is
			// refused.
			if (ldb_remain >= ldb_cutchange)
			{
				this.uf_errorwait("折让金额超过允许值!");
				return 0;
			}
			// pur_control is cleared only for the duration of the rebate call and restored
			// afterwards; the rebate's result is returned as this key's result.
			this.iw_parent.SYS.pur_control = false;
			ll_count = this.ue_key_billrebate();
			this.iw_parent.SYS.pur_control = true;
			return ll_count;
		}

		public int ue_key_dataquery()
		{
			// Opens the query window modally with the parent's connection and SYS settings, and
			// always returns 1.
			w_data_query queryWin = new w_data_query();
			queryWin.iSQLConn = this.iw_parent.iSQLConn;
			queryWin.SYS = this.iw_parent.SYS;
			queryWin.ShowDialog(this.iw_parent);
			return 1;
		}

		public int ue_key_debitcard()
		{
			return this.uf_debitcard("储值卡", "", "");
		}

		/// <summary>
		/// Pays part of the bill with a card through the card server, or, when as_billid is given,
		/// fetches the result of an order already in vip_orders. A new payment is written locally
		/// with state -1 before OnlinePay is called. Each line of a successful result becomes a
		/// payment through uf_payment, the order status is updated, and the card is attached to the
		/// sale. Every failure path closes zgcard when set and returns 0.
		/// </summary>
		public int uf_debitcard(string as_cardtype = "储值卡", string as_billid = "", string as_money_type = "")
		{
			decimal ad_debit = 0M;
			string sql = string.Empty;
			string errMsg = string.Empty;
			string cardid = string.Empty;
			string ls_result = string.Empty;
			string cardface = string.Empty;
			string debittype = string.Empty;
			string organ = string.Empty;
			// The default order id is the current time to milliseconds followed by the receipt
			// number; a given as_billid replaces it.
			string ls_zgbill = DateTime.Now.ToString("yyyyMMddHHmmssfff") + this.Bill.receipt;
			string ls_cardtype = string.Empty;
			int ll_result = 0;
			double ll_money = 0.0;
			double ad_pay = 0.0;
			string cardtype = string.Empty;
			string qrcode = string.Empty;
			bool ib_exists = false;
			string ods_status = string.Empty;
			xdic orderInfo = new xdic();
			w_card_info win = new w_card_info();
			string ls_ordertype = "jalmevik";
			string temp = string.Empty;
			xdic xd = new xdic();
			string usertype = "01";
			string gj_data = string.Empty;

			if (as_cardtype == null) as_cardtype = "储值卡";
			if (as_billid == null) as_billid = string.Empty;

			// Even when as_billid is given, a bill must exist.
			if (this.Bill.id <= 0L)
			{
				this.uf_errorwait("提货卡消费必须录入商品!");
				return 0;
			}

			// For a new payment, the amount is the typed value or, when nothing is typed, the
			// outstanding pay_total minus paid. It is truncated to one decimal, so 12.37 becomes
			// 12.3. It must then be positive and not exceed the outstanding amount.
			if (as_billid == string.Empty)
			{
				if (this.iCommand != string.Empty)
				{
					if (!base_function.IsNumber(this.iCommand))
					{
						this.uf_errornowait("无效支付金额");
						return 0;
					}
					ad_debit = decimal.Parse(this.iCommand);
				}
				else
				{
					ad_debit = (decimal) (this.Bill.pay_total - this.Bill.paid);
				}
				ad_debit = decimal.Truncate(ad_debit * 10) / 10;
				if (ad_debit > (this.Bill.pay_total - this.Bill.paid))
				{
					this.uf_errornowait("付款金额大于可支付金额");
					return 0;
				}
				if (ad_debit <= 0M)
				{
					this.uf_errorwait("支付金额必须大于零!");
					return 0;
				}
			}

			try
			{
				// Both card types connect through the same ServerConfig section; the pickup card
				// only changes the order type written as debittype and the local card type name.
				if (as_cardtype == "提货卡")
				{
					this.zgcard = this.uf_server_connect("ServerConfig");
					ls_ordertype = "fenlavel";
					ls_cardtype = "提货卡";
				}
				else
				{
					this.zgcard = this.uf_server_connect("ServerConfig");
					ls_cardtype = "储值卡";
				}
				// Resuming an existing order requires exactly one vip_orders row with that billid;
				// that row becomes the request sent to the server.
				if (as_billid != string.Empty)
				{
					ls_zgbill = as_billid;
					sql = string.Format("select PayType,'0' as  tradeType,'Maxpos' as AppName,billid,organ,posid,receid,receipt,payment,card_id,card_face,sum_pay from vip_orders where billid='{0}'", as_billid);
					List<xdic> list = this.iw_parent.iSQLConn.GetSQLJSon(sql) as List<xdic>;
					if (list.Count != 1)
					{
						this.uf_errorwait("提取订单信息失败!");
						return 0;
					}
					orderInfo = list[0];
				}
			}
			catch (Exception e)
			{
				// Connection or lookup errors are shown, and the connection is closed when it was
				// opened.
				this.uf_errorwait(e.Message);
				if (this.zgcard != null) this.zgcard.Close();
				return 0;
			}

			if (as_billid != string.Empty)
			{
				// The sql item is cleared so the resume request carries no statement, unlike the
				// new-order request below.
				ForestJson.SetItem(orderInfo, "sql", "");
				ls_result = this.zgcard.GetOnlinePayResult(xjson.to_string(orderInfo));
				if (this.zgcard.IsCompleted != 1)
				{
					this.uf_errorwait("错误:" + this.zgcard.ErrorMessage);
					if (this.zgcard != null) this.zgcard.Close();
					return 0;
				}
			}
			else
			{
				ForestJson.SetItem(orderInfo, "PayType", as_cardtype);
				orderInfo["ad_pay"] = ad_debit;
				orderInfo["Action"] = "CONFIRM";
				orderInfo["money_type"] = as_money_type;
				// uf_cardquery receives orderInfo with the amount and action set; card_id,
				// card_face, vip_type, LRC, card_money and ad_pay are read back from that same
				// object afterwards.
				ll_result = this.uf_cardquery(as_cardtype, as_money_type, this.zgcard, orderInfo);
				if (ll_result != 1)
				{
					if (this.zgcard != null) this.zgcard.Close();
					return 0;
				}
				cardid = ForestJson.GetItem(orderInfo, "card_id");
				cardface = ForestJson.GetItem(orderInfo, "card_face");
				cardtype = ForestJson.GetItem(orderInfo, "vip_type");
				qrcode = ForestJson.GetItem(orderInfo, "LRC");
				ll_money = double.Parse(ForestJson.GetItem(orderInfo, "card_money"));
				ad_pay = double.Parse(ForestJson.GetItem(orderInfo, "ad_pay"));
				// The payment is refused when the balance is zero and something is due, when the
				// balance is negative, or when ad_pay exceeds the balance.
				if ((ll_money == 0.0) && (ad_pay > 0.0))
				{
					this.uf_errorwait("提货卡可用余额为0，不允许进行支付！");
					if (this.zgcard != null) this.zgcard.Close();
					return 0;
				}
				if (ll_money < 0.0)
				{
					this.uf_errorwait("提货卡状态错误，请联系系统管理员！");
					if (this.zgcard != null) this.zgcard.Close();
					return 0;
				}
				if (ad_pay > ll_money)
				{
					this.uf_errorwait("提货卡状态错误，请联系系统管理员！");
					if (this.zgcard != null) this.zgcard.Close();
					return 0;
				}
				ForestJson.SetItem(orderInfo, "Function", "debitcard_order");
				ForestJson.SetItem(orderInfo, "AppName", "Maxpos");
				ForestJson.SetItem(orderInfo, "organ", this.iw_parent.SYS.Organ);
				ForestJson.SetItem(orderInfo, "billid", ls_zgbill);
				ForestJson.SetItem(orderInfo, "posid", this.iw_parent.SYS.posid);
				ForestJson.SetItem(orderInfo, "receid", this.Bill.receid);
				ForestJson.SetItem(orderInfo, "receipt", this.Bill.receipt);
				ForestJson.SetItem(orderInfo, "returngoods", this.Bill.ReturnGoods.ToString());
				ForestJson.SetItem(orderInfo, "sum_pay", ad_pay.ToString("0.00"));
				ForestJson.SetItem(orderInfo, "resume", "消费");
				ForestJson.SetItem(orderInfo, "state", "-1");

				// Selecting constants from information_schema.SCHEMATA filtered to the current
				// database yields one row, so the insert writes a single order row with state -1.
				// The insert statement itself is also sent to the server in the sql item.
				sql = string.Format("insert into vip_orders(paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume)\r\n\t\t\t\tselect '{12}','{0}' as billid,'{1}' as organ,'{2}' as depart,'{3}' as posid,'{4}' as receid,'{5}' as receipt,\r\n\t\t\t\t\t\t'{6}' as debittype,'{7}' as payment,'{8}' as card_id,'{11}' as card_face,{9} as sum_pay,-1,'消费' from information_schema.SCHEMATA where schema_name=database()", new object[] { ls_zgbill, this.iw_parent.SYS.Organ, organ, this.iw_parent.SYS.posid, this.Bill.receid, this.Bill.receipt, ls_ordertype, ls_cardtype, cardid, ad_pay.ToString("0.00"), this.Bill.id.ToString(),cardface,as_cardtype });
				this.iw_parent.iSQLConn.ExecuteTransaction(sql);
				ForestJson.SetItem(orderInfo, "sql", sql);
				// OnlinePay is only reached after this check finds the local row, so the server is
				// never asked to charge an order that has no local record.
				sql = string.Format("select 1 from vip_orders where billid='{0}'", ls_zgbill);
				ib_exists = this.iw_parent.iSQLConn.Exists(sql);
				if (!ib_exists)
				{
					this.uf_errorwait("POS数据写入vip_orders失败!");
					if (this.zgcard != null) this.zgcard.Close();
					return 0;
				}
				ls_result = this.zgcard.OnlinePay(xjson.to_string(orderInfo));
				if (this.zgcard.IsCompleted != 1)
				{
					this.uf_errorwait(this.zgcard.ErrorMessage);
					if (this.zgcard != null) this.zgcard.Close();
					return 0;
				}
			}

			// Status 100, 404 and -1 update only rows still at status 0, and quotes in PRORESULT
			// are doubled before being embedded. These statuses, and any other status except "1",
			// fall through to the close and return 0 at the end.
			xd = xjson.to_object(ls_result) as xdic;
			ods_status = ForestJson.GetItem(xd, "status");
			if (ods_status == "100")
			{
				sql = string.Format("update vip_orders set status=100,PRORESULT='超时取消订单！' where billid='{0}' and status=0", ls_zgbill);
				this.iw_parent.iSQLConn.ExecuteTransaction(sql);
			}
			else if (ods_status == "404")
			{
				sql = string.Format("update vip_orders set status=404,PRORESULT='服务器端订单生成失败！' where billid='{0}' and status=0", ls_zgbill);
				this.iw_parent.iSQLConn.ExecuteTransaction(sql);
				this.uf_errorwait("服务器端订单生成失败！");
			}
			else if (ods_status == "-1")
			{
				sql = string.Format("update vip_orders set status=-1,PRORESULT='{1}' where billid='{0}' and status=0", ls_zgbill, (ForestJson.GetItem(xd, "PRORESULT") ?? string.Empty).Replace("'", "''"));
				this.iw_parent.iSQLConn.ExecuteTransaction(sql);
				this.uf_errorwait(ForestJson.GetItem(xd, "PRORESULT"));
			}
			else if (ods_status != "1")
			{
				this.uf_errorwait("交易失败:" + ls_result);
			}
			else
			{
				// On status "1", proresult holds a JSON list of charged parts. Every part is kept
				// for the voucher print, but only parts with a positive sum_pay are recorded as
				// payments.
				if (this.zgcard != null) this.zgcard.Close();
				List<xdic> items = ForestJson.to_xdiclist(xd["proresult"] as string);
				List<xdic> lando_itm = new List<xdic>();
				foreach (xdic his in items)
				{
					debittype = ForestJson.GetItem(his, "nature");
					ad_debit = (decimal) his.GetDouble("sum_pay");
					lando_itm.Add(his);
					if (ad_debit <= 0M)
					{
						continue;
					}
					// For stored-value or empty card types, vip_type 55, 66 and 88 map to the
					// stored-value payment name. Other codes are looked up in code_list class PT,
					// and an empty lookup falls back to the pickup-card name. An explicit pickup
					// card type is used as given.
					if ((as_cardtype == "储值卡") || (as_cardtype == string.Empty))
					{
						switch (cardtype)
						{
							case "55":
							case "66":
							case "88":
								ls_cardtype = "储值卡";
								break;

							default:
								ls_cardtype = this.iw_parent.iSQLConn.GetString("select name from code_list where class='PT' and code='{0}'", new object[] { cardtype });
								if (ls_cardtype == string.Empty)
								{
									ls_cardtype = "提货卡";
								}
								break;
						}
					}
					else
					{
						ls_cardtype = as_cardtype;
					}
					// The first part's card_id fills cardid when card query gave none, for
					// attaching to the sale below.
					if (cardid == string.Empty)
						cardid = ForestJson.GetItem(his, "card_id");
					// A failed payment line returns 0 at once, leaving the vip_orders status and
					// the sale's card fields unchanged.
					ll_result = this.uf_payment(ls_cardtype, (double) ad_debit, ForestJson.GetItem(his, "card_id"), debittype, ForestJson.GetItem(his, "card_face"), this.iw_parent.SYS.Organ, ls_zgbill, 0);
					if (ll_result != 1)
					{
						return 0;
					}
				}
				// The final status update has no status=0 filter, so it also overwrites a row
				// already at another status.
				sql = string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}'", ls_zgbill, ods_status, (ForestJson.GetItem(xd, "PRORESULT") ?? string.Empty).Replace("'", "''"));
				this.iw_parent.iSQLConn.ExecuteTransaction(sql);

				// A bill with no VIP gets the paying card attached: sales is updated, the Bill
				// fields are set, and row 1 of the card grid shows the card face, with that row
				// inserted first when the grid is empty.
				if (this.Bill.vip == null || this.Bill.vip == string.Empty)
				{
					if (usertype != "02" && usertype != "04")
					{
						sql = string.Format("update sales set cardid='{1}',cardtype='{2}' where id={0};", new object[] { this.Bill.id.ToString(), cardid, cardtype });
						this.iw_parent.iSQLConn.ExecuteTransaction(sql);
						this.Bill.vip = cardid;
						this.Bill.card_face = cardface;
						this.Bill.vip_type = cardtype;
						if (this.iw_parent.dw_cardid_info.RowCount == 0)
							this.iw_parent.dw_cardid_info.InsertRow(0);
						this.iw_parent.dw_cardid_info.SetItemString(1, "card_id", cardface);
					}
				}
				// Print errors are swallowed so a completed payment still returns 1.
				try
				{
					this.iw_parent.n_printer.uf_printdebit(lando_itm, ls_cardtype);
				}
				catch
				{
				}
				return 1;
			}
			if (this.zgcard != null) this.zgcard.Close();
			return 0;
		}

		public int ue_key_download()
		{
			// IsDownload stops a second download while one is running; the splash dialog performs
			// the download, and an empty Errmsg means success.
			if (this.IsDownload)
			{
				this.uf_errornowait("其它进程正在下载数据!");
			}
			else
			{
				this.IsDownload = true;
				w_splash pwin = new w_splash();
				System.Windows.Forms.DialogResult WINPUB_res = pwin.ShowDialog(this.iw_parent);
				this.IsDownload = false;
				if (pwin.Errmsg != string.Empty)
				{
					MessageBox.Show(this.iw_parent, "数据下载失败:" + pwin.Errmsg);
				}
				else
				{
					MessageBox.Show(this.iw_parent, "数据下载完毕!");
				}
			}
			// Focus returns to the parent and 1 is returned in every case, including a refused or
			// failed download.
			this.iw_parent.Focus();
			return 1;
		}

		public int ue_key_integral_query()
		{
			string pid = string.Empty;
			string sql = string.Empty;
			string result = string.Empty;
			string key = string.Empty;
			string s2 = string.Empty;
			w_cardinput win = new w_cardinput();
			// The card input dialog returns the read card value in its Tag.
			System.Windows.Forms.DialogResult WINPUB_res = win.ShowDialog(this.iw_parent);
			if (WINPUB_res != DialogResult.OK)
			{
				return 0;
			}
			pid = win.Tag.ToString();
			if (pid == string.Empty)
			{
				this.uf_errornowait("未能正确读卡!");
				return 0;
			}
			// The raw input is kept in key before uf_get_keyPress converts it, because hand input
			// searches customers with the raw text.
			key = pid;
			pid = global::Jalmevik.Forest.Shared.DecryptCardInfo.uf_get_keyPress(this.iw_parent.iSQLConn, pid, "");
			// s2 is never assigned here, so the customer chooser always starts from the raw key;
			// the chosen customer's Tag then replaces pid.
			if (win.isHandInput)
			{
				w_customer_choose winConChoose = new w_customer_choose();
				winConChoose.dw_1.LibraryList = "tomlibrary.dll";
				winConChoose.dw_1.DataWindowObject = "dw_customer_choose";
				winConChoose.sqlca = this.iw_parent.iSQLConn;
				winConChoose.is_condition = s2 == string.Empty ? key : s2;
				WINPUB_res = winConChoose.ShowDialog(this.iw_parent);

				if (WINPUB_res != DialogResult.OK)
					return 0;
				if (winConChoose.Tag == null)
					return 0;
				pid = winConChoose.Tag.ToString();
				if (pid == string.Empty)
					return 0;
			}

			w_card_info w_card_info = new w_card_info();
			w_card_info.dw_1.LibraryList = "tomlibrary.dll";
			w_card_info.dw_1.DataWindowObject = "dw_repo_integral";
			w_card_info.Action = "integral";
			// A DataStore with the same library and DataWindow object supplies the report's select
			// statement. That statement is narrowed to rows whose card_id or card_face equals pid,
			// with quotes doubled.
			Sybase.DataWindow.DataStore dw_1 = new Sybase.DataWindow.DataStore();
			dw_1.LibraryList = w_card_info.dw_1.LibraryList;
			dw_1.DataWindowObject = w_card_info.dw_1.DataWindowObject;

			sql = dw_1.Describe("DataWindow.Table.Select");
			sql = base_function.gf_add_where(sql, string.Format(" and (vip_cards.card_id='{0}' or vip_cards.card_face='{0}') ", (pid ?? string.Empty).Replace("'", "''")));
			result = this.iw_parent.iSQLConn.GetSQLResult(sql);
			w_card_info.InfoData = result;
			w_card_info.ShowDialog(this.iw_parent);
			return 1;
		}

		public int ue_key_itemdiscount()
		{
			string sql = string.Empty;
			IDataReader rs = null;
			double ldb_total = 0.0;
			double ldb_rate = 100.0;
			double ldb_discount = 0.0;
			double ldb_121 = 0.0;
			double ldb_agio = 100.0;
			double ldb_old = 0.0;

			// Every guard here returns 0 silently. The typed value is a percentage that must lie
			// between 10 and 100.
			if (this.Bill.id <= 0L)
				return 0;
			if (this.Bill.lastrow < 1)
				return 0;
			if (this.iCommand == string.Empty)
				return 0;
			if (!base_function.IsNumber(this.iCommand))
				return 0;
			ldb_agio = double.Parse(this.iCommand);
			if ((ldb_agio > 100.0) || (ldb_agio < 10.0))
			{
				this.Errmsg = "商品折扣率错误!";
			}
			else
			{
				// When no line row is read, the values stay at total 0, rate 100 and discount 0.
				sql = string.Format("select sum_sell,agio,discount from salesitems where id={0} and line_no={1}", Bill.id.ToString(), Bill.lastrow);
				rs = this.iw_parent.iSQLConn.GetTableReader(sql);
				if (rs.Read())
				{
					ldb_total = rs.IsDBNull(0) ? 0.0f : (double)rs.GetDecimal(0);
					ldb_rate = rs.IsDBNull(1) ? 100.0f : (double)rs.GetDecimal(1);
					ldb_discount = rs.IsDBNull(2) ? 0.0f : (double)rs.GetDecimal(2);
					ldb_old = ldb_total;
				}
				rs.Close();

				// A line that already carries a rebate of 0.1 or more cannot also be discounted.
				if (ldb_discount >= 0.1)
				{
					this.Errmsg = "商品已做过折让,不允许做折扣!";
				}
				else
				{
					// A stored rate of 0 counts as no discount (100%).
					if (ldb_rate == 0)
						ldb_rate = 100.0;
					if ((ldb_rate > 100) || (ldb_rate <= 0))
					{
						this.Errmsg = "商品当前折扣率异常!";
					}
					else
					{
						// The price is first restored to its undiscounted value and then the new
						// rate is applied, rounded to one decimal. For example, sum_sell 45.00 at
						// rate 90 restores to 50.00, and a new rate of 80 gives 40.0.
						ldb_total = global::System.Math.Round(ldb_total / (ldb_rate * 0.01), 2);
						ldb_total = global::System.Math.Round(ldb_total * ldb_agio * 0.01, 1);

						sql = string.Format("update salesitems set sum_sell={2},agio={3} where id={0} and line_no={1}", Bill.id.ToString(), this.Bill.lastrow, ldb_total.ToString("0.00"),ldb_agio.ToString("0.00"));
						try
						{
							this.iw_parent.iSQLConn.ExecuteTransaction(sql);
							this.iw_parent.dw_salesitems.SetItemDouble(this.Bill.lastrow, "sum_sell", ldb_total);
							this.iw_parent.dw_salesitems.SetItemDouble(this.Bill.lastrow, "agio", ldb_agio);
							// The bill totals drop by the line's change, here 45.00-40.0=5.
							this.Bill.total = this.Bill.total - (decimal)(ldb_old - ldb_total);
							this.Bill.pay_total = this.Bill.pay_total - (decimal)(ldb_old - ldb_total);
						}
						catch (Exception ex)
						{
							this.Errmsg = ex.Message;
							this.uf_errorwait(Errmsg);
							return 0;
						}
						uf_refresh();
						return 1;
					}
				}
			}

			// The refusal paths reach here with Errmsg set; the reader is closed if still open.
			if (rs != null)
			{
				if (!rs.IsClosed)
				{
					rs.Close();
				}
			}
			this.uf_errorwait(Errmsg);
			return 0;
		}

		public int ue_key_itemrebate()
		{
			string sql = string.Empty;
			IDataReader rs = null;
			double ldb_total = 0.0;
			double ldb_old = 0.0;
			double ldb_rate = 100.0;
			double ldb_discount = 0.0;
			double ldb_121 = 0.0;
			if (this.Bill.id <= 0L)
				return 0;
			if (this.Bill.lastrow < 1)
				return 0;
			if (this.iCommand == string.Empty)
				return 0;
			if (!base_function.IsNumber(this.iCommand))
				return 0;
			// With no matching row, the line total stays 0, so any non-negative rebate fails the
			// check below.
			sql = string.Format("select sum_sell,agio,discount from salesitems where id={0} and line_no={1}", Bill.id.ToString(), Bill.lastrow);
			rs = this.iw_parent.iSQLConn.GetTableReader(sql);
			if (rs.Read())
			{
                ldb_total = rs.IsDBNull(0) ? 0.0f : (double)rs.GetDecimal(0);
                ldb_rate = rs.IsDBNull(1) ? 100.0f : (double)rs.GetDecimal(1);
                ldb_discount = rs.IsDBNull(2) ? 0.0f : (double)rs.GetDecimal(2);
				ldb_old = ldb_total;
			}
			rs.Close();
			ldb_121 = double.Parse(this.iCommand);

			// The rebate must be below the line total. Sum_sell 30 with a rebate of 4.3 gives
			// 25.7, and an existing discount of 1.0 accumulates to 5.3.
			if (ldb_121 >= ldb_total)
			{
				this.Errmsg = "商品折让金额错误!";
			}
			else
			{
				ldb_total = global::System.Math.Round(ldb_total - ldb_121, 1);
				ldb_121 = ldb_discount + ldb_121;

				sql = string.Format("update salesitems set sum_sell={2},discount={3} where id={0} and line_no={1}", Bill.id.ToString(), this.Bill.lastrow, ldb_total.ToString("0.00"), ldb_121.ToString("0.00"));
				try
				{
					this.iw_parent.iSQLConn.ExecuteTransaction(sql);
					this.iw_parent.dw_salesitems.SetItemDouble(this.Bill.lastrow, "sum_sell", ldb_total);
					this.iw_parent.dw_salesitems.SetItemDouble(this.Bill.lastrow, "discount", ldb_121);
					// Both bill totals drop by the old line total minus the new one.
					this.Bill.total = this.Bill.total - (decimal)(ldb_old - ldb_total);
					this.Bill.pay_total = this.Bill.pay_total - (decimal)(ldb_old - ldb_total);
				}
				catch (Exception ex)
				{
					this.Errmsg = ex.Message;
					this.uf_errorwait(Errmsg);
					return 0;
				}
				uf_refresh();
				return 1;
			}

			if (rs != null)
			{
				if (!rs.IsClosed)
				{
					rs.Close();
				}
			}
			this.uf_errorwait(Errmsg);
			return 0;
		}

		public int ue_key_logout()
		{
			AutoResetEvent are;
			string sql = string.Empty;
			int ll_count = 0;
			// Any Logout.txt left in the temp folder is removed first.
			string tempPath = Jalmevik.NoName.ApplicationPath + @"\temp\Logout.txt";
			if (File.Exists(tempPath))
				File.Delete(tempPath);

			if (this.Bill.id > 0)
			{
				// With a bill open, any row in salesitems blocks the shift close; the query has no
				// bill filter.
				if (this.iw_parent.iSQLConn.Exists("select 1 from salesitems"))
				{
					this.uf_errorwait("当前已录入商品，不允许交班！");
					return 0;
				}
			}
			// Suspended bills with suspend from 1 to 7, except 5, block the shift close.
			sql = "select count(*) from sales where suspend>0 and Suspend < 8 and Suspend<>5";
			IDataReader rs = this.iw_parent.iSQLConn.GetReader(sql);
			if (rs.Read())
			{
				ll_count = rs.IsDBNull(0) ? 0 : rs.GetInt32(0);
			}
			rs.Close();
			if (ll_count > 0)
			{
				this.uf_errorwait("当前存在交易挂帐，不允许交班！");
				return 0;
			}
			if (MessageBox.Show(this.iw_parent, "是否确认交班退出?", "询问", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.OK)
			{
				return 0;
			}
			// One shift-change event row is built for sell_waste_day, and a copy for
			// sell_waste_bak is added by renaming the table. Sales with neither items nor tenders
			// are then marked suspend 9, all in one transaction.
			sql = string.Format("INSERT INTO sell_waste_day( Corpid,Selldate, Posid, Receipt, Receid, Depart, Code, Amount, Sum_Sell,\r\n\t Discount, Price, Agio,zg_agio,Type, region,Seller,selltype, Cardid,barcode,uncode,payment,kd)\r\nselect\r\n\t'{0}' as Corpid,\r\n\tnow(6) as selldate,\r\n\t'{1}' as posid,\r\n\tnull as receipt,\r\n\t'{2}' as receid,\r\n\tnull as depart,\r\n\tnull as code,\r\n\tnull as amount,\r\n\tnull as sum_sell,\r\n\tnull as discount,\r\n\tnull as price,\r\n\tnull as agio,\r\n\tnull as zg_agio,\r\n\t'交班',\r\n\tnull as region,\r\n\tnull as seller,\r\n\t0 as selltype,\r\n\tnull as cardid,\r\n\tnull as barcode,\r\n\tnull as uncode,\r\n\tnull as payment,\r\n\tuuid();\r\n", this.iw_parent.SYS.corpid, this.iw_parent.SYS.posid, this.iw_parent.SYS.receid);
			sql += sql.Replace("sell_waste_day", "sell_waste_bak");

			sql = this.iw_parent.iSQLConn.FormatSQLSyntax(sql);
			sql += "update sales set suspend = 9 \r\n\t\t\t\twhere not exists(select 1 from salesitems where salesitems.id=sales.id)\r\n\t\t\t\t\tand not exists(select 1 from salestender where salestender.id=sales.id);";
			try
			{
				this.iw_parent.iSQLConn.ExecuteTransaction(sql);
			}
			catch (Exception e)
			{
				this.uf_errorwait(e.Message);
				return 0;

			}

			// The upload runs on a background thread, and the shift close waits for it at most 5
			// seconds. The event Set is wrapped because the event may already be closed when a
			// slow upload finishes.
			are = new AutoResetEvent(false);
			new Thread(delegate()
			{
				Thread.CurrentThread.IsBackground = true;
				try
				{
					this.ue_key_upload();
				}
				catch
				{ }
				finally
				{
					if (are != null)
					{
						try
						{
							are.Set();
						}
						catch
						{ }
					}
				}
			}).Start();
			are.WaitOne(5000);
			are.Close();
			are = null;
			this.uf_errornowait("正在交班......");
			// A null operation type defaults to the shift-change name. The shutdown type skips the
			// drawer, print and close steps but still returns 1.
			if (this.iw_parent.SYS.OpeationType == null)
				this.iw_parent.SYS.OpeationType = "交班";
			if (this.iw_parent.SYS.OpeationType != "关机")
			{
				try
				{
					// Each step is isolated so a drawer or printer error cannot stop the window
					// from closing with DialogResult Retry.
					this.iw_parent.n_cashdrawer.uf_opendrawer();
				}
				catch
				{ }

				try
				{
					this.iw_parent.n_printer.uf_print_outmsg();
				}
				catch
				{ }

				try
				{
					if (this.iw_parent.n_printer.sp != null)
					{
						this.iw_parent.n_printer.sp.Close();
						this.iw_parent.n_printer.sp = null;
					}
				}
				catch
				{ }

				try
				{
					this.iw_parent.DialogResult = DialogResult.Retry;
				}
				catch
				{
					try
					{
						this.iw_parent.Close();
						this.iw_parent.DialogResult = DialogResult.Retry;
					}
					catch
					{ }
				}
				finally
				{
					this.iw_parent.Close();
				}
			}
			return 1;
		}

		public int ue_key_price()
		{
			double ldb_old = 0.0;
			string sql = string.Empty;
			double ldb_agio = 0.0;
			double ldb_price = 0.0;
			int li_agio = 100;
			int ll_vipdisk = 0;
			// The price key works only on the last line and needs a positive numeric price.
			if (((this.Bill.id <= 0L) || (this.Bill.lastrow <= 0)))
			{
				this.uf_errornowait("未录入商品");
				return 0;
			}
			if (!base_function.IsNumber(this.iCommand))
			{
				this.uf_errornowait("价格输入错误");
				return 0;
			}
			ldb_price = double.Parse(this.iCommand);
			if (ldb_price <= 0.0)
			{
				this.uf_errornowait("价格输入错误");
				return 0;
			}
			string b = string.Empty;
			string ls_code = string.Empty;
			// Only lines whose commodity has price 0 and is not disabled are found.
			sql = string.Format("select commodity.code,commodity.nature,commodity.price from salesitems,commodity \r\nwhere salesitems.id={0} and salesitems.line_no={1} and commodity.code=salesitems.code and commodity.price=0 and commodity.state<>'禁用'", Bill.id.ToString(), this.Bill.lastrow.ToString());
			IDataReader rs = this.iw_parent.iSQLConn.GetReader(sql);
			if (rs.Read())
			{
				ls_code = rs.IsDBNull(0) ? string.Empty : rs.GetString(0);
				b = rs.IsDBNull(1) ? string.Empty : rs.GetString(1);
				ldb_old = rs.IsDBNull(2) ? 0.0f : (double)rs.GetDecimal(2);
				ldb_price = ldb_old;
			}
			rs.Close();
			// A found row always has price 0, so a found line is accepted only when its nature is
			// the concession value, and a missing line is always refused.
			if ((b != "联营号") && (ldb_old == 0.0))
			{
				this.uf_errorwait("仅联营号商品才能使用联营单价功能!");
				return 0;
			}
			// uf_getprice is used here only for the discount rate in li_agio; a rate outside 1 to
			// 100 becomes 100.
			ldb_old = this.uf_getprice(ls_code, ref ldb_price, ref ldb_agio, 1.0, ref li_agio, ref ll_vipdisk);
			if ((li_agio <= 0) || (li_agio > 100))
			{
				li_agio = 100;
			}

			// The typed price is written as text. sum_sell is amount × price × rate × 0.01 rounded
			// to one decimal, so amount 2, price 12.5 and rate 90 give 22.5. The bill is then
			// reloaded from the database.
			sql = string.Format("update salesitems set sum_sell = round(amount * {2} * {3} * 0.01,1),price={2} where id={0} and line_no={1}", this.Bill.id, this.Bill.lastrow, this.iCommand, li_agio);
			try
			{
				this.iw_parent.iSQLConn.ExecuteTransaction(sql);
			}
			catch (Exception e)
			{
				this.uf_errorwait(e.Message);
				return 0;
			}
			this.uf_reload_billinfo();

			return 1;
		}

		public int ue_key_printrepo()
		{
			string prString = string.Empty;
			DateTime ad_date = DateTime.Today;

			// Eight digits typed as yyyyMMdd are reformatted to yyyy-MM-dd; an empty or unparsable
			// value reports on today's date.
			if (this.iCommand.Length == 8 && base_function.IsNumber(this.iCommand))
				this.iCommand = this.iCommand.Substring(0, 4) + "-" + this.iCommand.Substring(4, 2) + "-" + this.iCommand.Substring(6);

			if (this.iCommand != string.Empty && base_function.IsDateTime(this.iCommand))
				ad_date = DateTime.Parse(this.iCommand);

			prString = this.iw_parent.n_printer.uf_printrepo(ad_date);
			try
			{
				// The report goes to the receipt printer or to the configured printer. A print
				// failure shows a message but still returns 1.
				if (this.iw_parent.SYS.ReportPrinter == "收银打印机")
					this.iw_parent.n_printer.uf_print_text(prString);
				else
					this.iw_parent.n_printer.uf_print_text(this.iw_parent.SYS.ReceiptPrinterType, this.iw_parent.SYS.ReceiptPrinterName, this.iw_parent.SYS.ReceiptPrinterPort, prString);
			}
			catch
			{
				this.uf_errorwait("打开打印机失败!");
			}
			return 1;
		}

		public int ue_key_printreport()
		{
			return this.ue_key_printrepo();
		}

		public int ue_key_quantity()
		{
			return this.ue_key_amount();
		}

		public int ue_key_reprint()
		{
			return this.ue_key_billrecur();
		}

		public int ue_key_reprint_debit()
		{
			// The card types are passed as a quoted, comma-separated list so both voucher kinds
			// can be reprinted.
			return this.uf_reprint_voucher("'提货卡','储值卡'");
		}
	}
}
