/*
 * Key handlers and helpers for the checkout screen. They reprint settled receipts, add card top-up
 * lines to the current bill, build card-account SQL, record an online top-up result, and build the
 * SQL batch that settles a bill. Most methods read the typed input from iCommand and the current
 * Bill and run SQL through iw_parent.iSQLConn. They report failure with a message and return 0,
 * and return 1 on success. The card paths open zgcard through uf_server_connect("CardServerInfo").
 * Two methods only return SQL text for the caller to run: uf_gettotal and the string overload of
 * uf_debitcard_supply.
 */
namespace Jalmevik.Forest.Maxpos
{
	using g;
	using Sybase.DataWindow;
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Drawing.Drawing2D;
	using System.Text;
	using System.Web;
	using System.Windows.Forms;
	using Jalmevik;
	using Jalmevik.Data;
	using Jalmevik.FWS;
	using Jalmevik.Net;

	public partial class key_function
	{
		/// <summary>
		/// Reprints settled receipts in one of three ways, chosen by the typed input: a whole day,
		/// one receipt number, or a bill picked from today's list. Returns 1 when something was
		/// sent to the printer or the dialog confirmed, else 0.
		/// </summary>
		public int ue_key_billrecur()
		{
			long ll_id = 0L;
			DataStore store = new DataStore();
			string commandText = string.Empty;
			string ls_input = string.Empty;
			string ls_date = string.Empty;
			IDataReader reader = null;
			string ls_where = string.Empty;
			ls_input = this.iCommand;
			// An 8-digit number starting with "20" is read as yyyyMMdd and rewritten with hyphens
			// after the fourth and sixth digits. If the result is not a valid date, the same input
			// is tried as a receipt number further down.
			if ((ls_input.Length == 8) && (base_function.IsNumber(ls_input) && ls_input.StartsWith("20")))
			{
				ls_date = ls_input.Substring(0, 4) + "-" + ls_input.Substring(4, 2) + "-" + ls_input.Substring(6, 2);
			}
			if (base_function.IsDate(ls_date))
			{
				if (MessageBox.Show(this.iw_parent, "确定重打" + ls_date + "当日的所有收银小票?", "提示", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
				{
					// Covers the whole day, from midnight up to the next midnight. Suspend=9 is
					// the settled mark that uf_gettotal writes, and ordering by id prints the
					// receipts in bill order.
					commandText = string.Format("select id from sales_bak where selldate>='{0}' and selldate<date_add('{0}',interval 1 day) and Suspend=9 order by id", ls_date);
					reader = (this.iw_parent.iSQLConn as TalderexDbConnection).GetTableReader(commandText);
					while (reader.Read())
					{
						// A null id becomes 0 and is still passed to the printer.
						ll_id = reader.IsDBNull(0) ? 0L : reader.GetInt32(0);
						// The ReprintPrinter setting picks the target. The "用户选择" value prints
						// nothing in this loop, and any value not listed goes to "票据打印机".
						switch (this.iw_parent.SYS.ReprintPrinter)
						{
							case "凭证打印机":
								this.iw_parent.n_printer.uf_printbill(ll_id, "ALL", "重打", "凭证打印机");
								break;

							case "用户选择":
								break;

							default:
								this.iw_parent.n_printer.uf_printbill(ll_id, "ALL", "重打", "票据打印机");
								break;
						}
					}
					// Returns 1 even when the day had no settled bills and nothing was printed.
					reader.Close();
					return 1;
				}
				return 0;
			}
			// A number that was not taken as a date is a receipt number. If no settled bill has
			// that receipt, the method returns 0 without a message.
			if ((ls_input.Length == 8) && base_function.IsNumber(ls_input))
			{
				commandText = string.Format("select id from sales where receipt='{0}' and sales.Suspend=9", ls_input);
				if (!(this.iw_parent.iSQLConn as TalderexDbConnectionBase).Exists(commandText))
				{
					return 0;
				}
				ls_where = string.Format(" and sales.receipt='{0}' and SALES.Suspend = 9 ", ls_input);
			}
			// With no receipt filter, the list shows settled bills whose selldate is today or
			// later.
			if (ls_where == string.Empty)
			{
				ls_where = " and sales.selldate>=date_format(now(),'%Y-%m-%d') and SALES.Suspend = 9 ";
			}
			// The chooser window lists dw_sales_list rows filtered by is_sql_where. On OK, its Tag
			// holds the chosen bill id.
			w_item_choose choose = new w_item_choose();
			(choose.dw_1 as DataWindowControl).LibraryList = "tomlibrary.dll";
			(choose.dw_1 as DataWindowControl).DataWindowObject = "dw_sales_list";
			choose.dw_1.ib_showonly = true;
			choose.iAutoRetreive = "YES";
			choose.iSQLConn = this.iw_parent.iSQLConn;
			choose.is_sql_where = ls_where;
			if (choose.ShowDialog(this.iw_parent) == DialogResult.OK)
			{
				// Tag is unboxed as long, so the chooser must store a boxed long there or this
				// cast throws.
				ll_id = (long) choose.Tag;
				switch (this.iw_parent.SYS.ReprintPrinter)
				{
					case "凭证打印机":
						this.iw_parent.n_printer.uf_printbill(ll_id, "ALL", "重打", "凭证打印机");
						break;

					case "用户选择":
						break;

					default:
						this.iw_parent.n_printer.uf_printbill(ll_id, "ALL", "重打", "票据打印机");
						break;
				}
				return 1;
			}
			return 0;
		}

		public int ue_key_changepassword()
		{
			return this.uf_changepwd(this.iw_parent.iSQLConn, this.iw_parent.SYS.receid, this.iw_parent.SYS.name);
		}

		public bool uf_debitcard_order(string as_organ, string as_posid, string as_receid, string as_receipt, string as_cardid, string as_billid, double as_pay)
		{
			xdic dPar = new xdic();
			ForestJson.SetItem(dPar, "Function", "debitcard_order");
			ForestJson.SetItem(dPar, "organ", as_organ);
			ForestJson.SetItem(dPar, "card_id", as_cardid);
			ForestJson.SetItem(dPar, "posid", as_posid);
			ForestJson.SetItem(dPar, "receid", as_receid);
			ForestJson.SetItem(dPar, "receipt", as_receipt);
			ForestJson.SetItem(dPar, "billid", as_billid);
			ForestJson.SetItem(dPar, "sum_pay", as_pay.ToString("0.00"));
			return true;
		}

		/// <summary>
		/// The top-up key uses stored-value cards with the default money type and one period.
		/// </summary>
		public int ue_key_debitcard_supply()
		{
			return this.uf_debitcard_supply("储值卡", "", "", 1);
		}

		/// <summary>
		/// Adds card top-up lines to the current bill, with the amount typed in iCommand. It
		/// validates the amount, makes sure the top-up commodity exists, connects to the card
		/// server, and collects the cards. Cards come from a batch window or a single card query.
		/// It then initialises the bill, writes all lines and optional tiered prices in one
		/// transaction, and reloads the bill.
		/// </summary>
		public int uf_debitcard_supply(string as_cardtype, string as_type = "", string as_money_type = "", int li_amount = 1)
		{
			string ls_card_id = string.Empty;
			string cmd = string.Empty;
			string s = string.Empty;
			decimal ld_supply = new decimal();
			string str4 = string.Empty;
			int li_ret = 0;
			double ad_card_money = 0.0;
			double ad_pay = 0.0;
			string str6 = string.Empty;
			string str7 = string.Empty;
			string str8 = string.Empty;
			string ls_card_face = string.Empty;
			string ls_lrc = string.Empty;
			string ls_depart = string.Empty;
			string cardType = string.Empty;
			double ldb_sum_price = 0.0;
			double ad_total_supply = 0.0;
			xdic dPar = new xdic();
			w_card_info info = new w_card_info();
			string str13 = string.Empty;
			xdic ldic_new_supply = new xdic();
			string ls_amount = string.Empty;
			DialogResult result = DialogResult.Cancel;
			List<xdic> list = new List<xdic>();
			int li_line = 0;
			// This is the default top-up commodity code and name. Money type "09" switches both at
			// the switch below.
			string ls_code = "28888888";
			string ls_name = "会员充值";
			string ls_check_sql = string.Empty;
			string sVipBundle = string.Empty;
			xdic ldic_supplypre = null;
			double ldb_threshold = 0.0;
			string supply_idpre = string.Empty;
			// The department is the smallest code among this organ's departments with grade '是'.
			// It is used for the new commodity and for every top-up line.
			cmd = string.Format("select min(code) from sys_depart where organ='{0}' and grade='是'", this.iw_parent.SYS.Organ);
			ls_depart = (this.iw_parent.iSQLConn as TalderexDbConnectionBase).GetString(cmd);
			if (this.iCommand == string.Empty)
			{
				return 0;
			}
			// A bill that already holds any item other than this code refuses a top-up. The check
			// uses the default code, because the money-type switch comes later.
			if (this.Bill.id > 0L)
			{
				cmd = string.Format("select 1 from salesitems where id={0} and code<>'{1}'", this.Bill.id, ls_code);
				if ((this.iw_parent.iSQLConn as TalderexDbConnectionBase).Exists(cmd))
				{
					this.uf_errorwait("已录入录入商品,不允许进行续款!");
					return 0;
				}
			}
			if (!base_function.IsNumber(this.iCommand))
			{
				this.uf_errornowait("无效支付金额");
				return 0;
			}
			// The amount is rounded to one decimal, so 100.26 becomes 100.3. Inputs below 0.05,
			// such as 0.04, round to 0 and are rejected next.
			ld_supply = decimal.Parse(this.iCommand);
			ld_supply = Math.Round(ld_supply, 1);
			if (ld_supply <= (decimal) 0M)
			{
				this.uf_errorwait("续款金额必须大于零!");
				return 0;
			}
			switch (as_money_type)
			{
				case "09":
					ls_code = "27777777";
					ls_name = "充值分期到帐";
					break;
			}
			cmd = string.Format("select 1 from commodity where code='{0}'", ls_code);
			if (!(this.iw_parent.iSQLConn as TalderexDbConnectionBase).Exists(cmd))
			{
				// The REPLACE copies the remaining columns from one existing commodity row (limit
				// 1). It sets the code, department and name, a unit of "元", cost 0, and price and
				// member price 1.
				cmd = string.Format("REPLACE INTO commodity(CORPID,CODE,DEPART,NAME,SPEC,SORT,UNIT,COSTPRICE,PRICE,MEMPRICE,BATCHPRICE,TRADEPRICE,PROVIDER,SPELL,NATURE,STATE,IFSALE,JJFS,SALEADD,MODITIME)\r\n\tselect CORPID,'{0}' as CODE,'{1}' as DEPART,'{2}' as NAME,'' as SPEC,'' as SORT,'元' as UNIT,0 as COSTPRICE,1 as PRICE,1 as MEMPRICE,BATCHPRICE,TRADEPRICE,PROVIDER,SPELL,NATURE,STATE,IFSALE,JJFS,SALEADD,MODITIME from commodity limit 1", ls_code, ls_depart, ls_name);
				if (!this.iw_parent.iSQLConn.ExecuteSQLTransaction(cmd))
				{
					this.uf_errorwait("生成商品资料失败!");
					return 0;
				}
			}
			if (as_cardtype == null)
			{
				as_cardtype = "储值卡";
			}
			// Both branches connect to the same server. Only Database ("default" or empty) and the
			// cardType label differ.
			try
			{
				if (as_cardtype == "提货卡")
				{
					this.zgcard = this.uf_server_connect("CardServerInfo");
					this.zgcard.Database = "default";
					cardType = "提货卡";
				}
				else
				{
					this.zgcard = this.uf_server_connect("CardServerInfo");
					this.zgcard.Database = string.Empty;
					cardType = "储值卡";
				}
			}
			catch (Exception exception)
			{
				this.uf_errorwait(exception.Message);
				if (this.zgcard != null)
				{
					this.zgcard.Close();
				}
				return 0;
			}
			// dPar carries the pay type, amount and action into uf_cardquery. That call fills
			// card_id, card_face, LRC, card_money and ad_pay, which are read back after the query.
			ForestJson.SetItem(dPar, "PayType", as_cardtype);
			dPar["ad_pay"] = ld_supply;
			dPar["Action"] = "CONFIRM";
			dPar["resume"] = "续款";
			switch (as_type)
			{
				// In batch mode, the w_supply window returns a List<xdic> in Tag. The loop below
				// reads card_face, card_id and sum_supply from each entry, and li_amount stays as
				// passed in.
				case "批量续款":
				{
					w_supply supply = new w_supply();
					supply.iSQLConn = this.iw_parent.iSQLConn;
					supply.hc = this.zgcard;
					supply.as_type = as_cardtype;
					supply.ad_supply = (double) ld_supply;
					supply.CardType = as_cardtype;
					result = supply.ShowDialog(this.iw_parent);
					if (result != DialogResult.OK)
					{
						return 0;
					}
					if (supply.Tag == null)
					{
						return 0;
					}
					list = supply.Tag as List<xdic>;
					if (list == null)
					{
						return 0;
					}
					break;
				}

				default:
				{
					// In single-card mode, uf_cardquery must return 1, otherwise the card
					// connection is closed and 0 is returned.
					li_ret = this.uf_cardquery(as_cardtype, as_money_type, this.zgcard, dPar);
					if (li_ret != 1)
					{
						if (this.zgcard != null)
						{
							this.zgcard.Close();
						}
						return 0;
					}
					// An installment top-up asks for the number of periods unless the caller
					// already passed more than one.
					if ((as_money_type == "09") && (li_amount <= 1))
					{
						w_invoice invoice = new w_invoice();
						invoice.Title = "请输入分期到帐期数";
						result = invoice.ShowDialog(this.iw_parent);
						if (result != DialogResult.OK)
						{
							return 0;
						}
						if (invoice.Tag == null)
						{
							return 0;
						}
						ls_amount = invoice.Tag.ToString();
						if (!base_function.IsNumber(ls_amount))
						{
							return 0;
						}
						li_amount = int.Parse(ls_amount);
						if (li_amount <= 0)
						{
							return 0;
						}
					}
					ls_card_id = ForestJson.GetItem(dPar, "card_id");
					ls_card_face = ForestJson.GetItem(dPar, "card_face");
					ls_lrc = ForestJson.GetItem(dPar, "LRC");
					// double.Parse throws if the query left card_money or ad_pay missing or
					// non-numeric. No handler here catches it.
					ad_card_money = double.Parse(ForestJson.GetItem(dPar, "card_money"));
					ad_pay = double.Parse(ForestJson.GetItem(dPar, "ad_pay"));
					// A negative card balance stops the top-up and closes the card connection.
					if (ad_card_money < 0.0)
					{
						this.uf_errorwait("提货卡状态错误，请联系系统管理员！");
						if (this.zgcard != null)
						{
							this.zgcard.Close();
						}
						return 0;
					}
					ldic_new_supply = new xdic();
					ldic_new_supply["card_id"] = ls_card_id;
					ldic_new_supply["card_face"] = ls_card_face;
					ldic_new_supply["sum_supply"] = ld_supply;
					ldic_new_supply["money_type"] = as_money_type;
					ldic_new_supply["amount"] = li_amount;
					list.Add(ldic_new_supply);
					break;
				}
			}
			// The bill is created or reset before lines are added, so that Bill.id and
			// Bill.lastrow are valid in the loop.
			li_ret = this.uf_initial_bill();
			if (li_ret != 1)
			{
				this.uf_errorwait("生成票据失败！");
				return 0;
			}
			// The SupplyPre setting is stored without braces and with # instead of double quotes.
			// For example, #AutoPre#:#YES# becomes {"AutoPre":"YES"} before parsing.
			sVipBundle = this.iw_parent.SYS.posetup["SupplyPre"];
			if (sVipBundle != string.Empty)
			{
				sVipBundle = "{" + sVipBundle + "}";
				sVipBundle = sVipBundle.Replace("#", "\"");
				ldic_supplypre = xjson.to_object(sVipBundle) as xdic;
			}
			cmd = string.Empty;
			// Statements accumulate in cmd and run as one transaction after the loop. A duplicate
			// card returns before anything is written, but the bill has already been initialised
			// by then.
			foreach (xdic ldic_supply in list)
			{
				// line_no comes from Bill.lastrow, which is increased once per card.
				this.Bill.lastrow++;
				li_line = this.Bill.lastrow;
				ls_card_face = ldic_supply.GetString("card_face");
				ls_card_id = ldic_supply.GetString("card_id");
				ls_check_sql = string.Format("select 1 from salesitems where id={0} and barcode='{1}'", this.Bill.id, ls_card_face);
				if ((this.iw_parent.iSQLConn as TalderexDbConnectionBase).Exists(ls_check_sql))
				{
					this.uf_errorwait("卡号" + ls_card_face + "已录入,不允许重复录入!");
					return 0;
				}
				ad_total_supply = ldic_supply.GetDouble("sum_supply");
				ldb_sum_price = ad_total_supply;
				// barcode holds the card face and uncode holds the card id. The unit price is the
				// total divided by the periods, so 300 over 3 periods gives a price of 100.00.
				cmd = cmd + string.Format("insert into salesitems(id,line_no,selldate,code,amount,sum_sell,sum_price,depart,price,type,selltype,barcode,uncode)\r\n\tvalues({0},{1},now(),'{2}',{3},{4},{5},'{6}',round({5}/{3},2),'单品销售',0,'{7}','{8}');", new object[] { this.Bill.id, li_line, ls_code, li_amount, ad_total_supply, ldb_sum_price, ls_depart, ls_card_face, ls_card_id });
				supply_idpre = string.Empty;
				ldb_threshold = 0.0;
				// Picks the tier with the largest sum_sell that does not exceed the top-up,
				// whatever the tier order. For example, with tiers 100 and 500 and a top-up of
				// 300, only the 100 tier qualifies, so its express value is used.
				if (((ldic_supplypre != null) && (ForestJson.GetItem(ldic_supplypre, "SupplyPre") == "分级百分比")) && (ForestJson.GetItem(ldic_supplypre, "AutoPre") == "YES"))
				{
					object[] la_express = ldic_supplypre["Express"] as object[];
					int index = 0;
					while (index < la_express.Length)
					{
						xdic ldic_tier = la_express[index] as xdic;
						if ((ldb_threshold <= ldic_tier.GetDouble("sum_sell")) && (ad_total_supply >= ldic_tier.GetDouble("sum_sell")))
						{
							ldb_threshold = ldic_tier.GetDouble("sum_sell");
							supply_idpre = ForestJson.GetItem(ldic_tier, "express");
						}
						index++;
					}
				}
				if (supply_idpre != string.Empty)
				{
					// The tier's express value replaces sum_price and price on this line, while
					// sum_sell keeps the top-up amount.
					cmd = cmd + string.Format("update salesitems set salesitems.sum_price={2},salesitems.price={2} where id={0} and line_no={1};", this.Bill.id, li_line, supply_idpre);
				}
			}
			// The bill header records the card type in region and the top-up mark in roomid.
			cmd = cmd + string.Format("update sales set region='{0}',roomid='会员充值' where id={1};", as_cardtype, this.Bill.id);
			if (!this.iw_parent.iSQLConn.ExecuteSQLTransaction(cmd))
			{
				this.uf_errorwait("更新失败:" + this.iw_parent.iSQLConn.ex.Message);
				return 0;
			}
			// Reloading brings the in-memory bill in line with the rows just written.
			this.uf_reload_billinfo(this.Bill.id);
			return 1;
		}

		/// <summary>
		/// Builds, but does not run, the SQL for a direct card credit. It returns "Error" when the
		/// card is not in vip_cards, so callers must check for that before executing. Empty posid,
		/// receipt or receid fall back to the terminal, the current bill and the current cashier.
		/// </summary>
		public string uf_debitcard_supply(string as_cardid, double ad_money, string as_resume = "续款", string as_posid = "", string as_receid = "", string as_receipt = "")
		{
			string ls_billid = string.Empty;
			string commandText = string.Empty;
			if (as_posid == string.Empty)
			{
				as_posid = this.iw_parent.SYS.posid;
			}
			if (as_receipt == string.Empty)
			{
				as_receipt = this.Bill.receipt;
			}
			if (as_receid == string.Empty)
			{
				as_receid = this.iw_parent.SYS.receid;
			}
			commandText = string.Format("select 1 from vip_cards where card_id='{0}'", as_cardid);
			if (!(this.iw_parent.iSQLConn as TalderexDbConnectionBase).Exists(commandText))
			{
				this.uf_errorwait("会员资料不存在!");
				return "Error";
			}
			// billid joins posid and receipt with one space, and is also used as acceptid and
			// orderid.
			ls_billid = as_posid + " " + as_receipt;
			commandText = string.Format("insert into account_card(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd)\r\n\t\t\t\t\tselect\r\n\t\t\t\t\t\tnow() as busdate,\r\n\t\t\t\t\t\tbook_id,\r\n\t\t\t\t\t\tcard_id,\r\n\t\t\t\t\t\tcard_face,\r\n\t\t\t\t\t\t'{1}' as billid,\r\n\t\t\t\t\t\t'{2}' as resume,\r\n\t\t\t\t\t\t'00' as nature,\r\n\t\t\t\t\t\t'{1}' as acceptid,\r\n\t\t\t\t\t\t0 as sum_sell,\r\n\t\t\t\t\t\t{3} as money,\r\n\t\t\t\t\t\t1 as state,\r\n\t\t\t\t\t\t'{4}' as organ,\r\n\t\t\t\t\t\t'' as depart,\r\n\t\t\t\t\t\t'{5}' as posid,\r\n\t\t\t\t\t\t'{6}' as receid,\r\n\t\t\t\t\t\t'{7}' as receipt,\r\n\t\t\t\t\t\t'{1}' as orderid,\r\n\t\t\t\t\t\tuuid() as kd\r\n\t\t\t\t\tfrom vip_cards\r\n\t\t\t\t\twhere vip_cards.card_id='{0}';\r\n\t\t\t\t", new object[] { as_cardid, ls_billid, as_resume, ad_money, this.iw_parent.SYS.Organ, as_posid, as_receid, as_receipt });
			// The copy has its table name replaced, so the same account row also goes into
			// account_card_bak. uuid() runs in each insert, so the two rows get different kd
			// values.
			commandText = commandText + commandText.Replace("account_card", "account_card_bak");
			// The balance update treats a null card_money as 0 before adding the amount.
			return (commandText + string.Format("update vip_cards set vip_cards.card_money = ifnull(vip_cards.card_money,0) + {1} where card_id='{0}';", as_cardid, ad_money));
		}

		/// <summary>
		/// Records the outcome of an online top-up order in vip_orders and returns 1 only when the
		/// status is "1". The result may be passed as a JSON string or an xdic. Otherwise, the
		/// order row is read by billid and the card server is asked for the result.
		/// </summary>
		public int GetSupplyResult(string as_billid, object ao_result = null)
		{
			string cmd = string.Empty;
			string json = string.Empty;
			string ls_status = string.Empty;
			string stext = string.Empty;
			xdic ldic_result = null;
			if (ao_result is string)
			{
				stext = ao_result as string;
				if (stext != string.Empty)
				{
					json = stext;
				}
			}
			else if (ao_result is xdic)
			{
				ldic_result = ao_result as xdic;
			}
			if ((json == string.Empty) && (ldic_result == null))
			{
				cmd = string.Format("select * from vip_orders where billid='{0}'", as_billid);
				// Only the first matching order row is sent to the card server.
				List<xdic> list = this.iw_parent.iSQLConn.GetSQLJSon(cmd) as List<xdic>;
				if (list.Count <= 0)
				{
					this.uf_errorwait("获取订单信息失败!");
					return 0;
				}
				try
				{
					this.zgcard = this.uf_server_connect("CardServerInfo");
				}
				catch (Exception exception)
				{
					this.uf_errorwait(exception.Message);
					return 0;
				}
				xdic dict = list[0];
				json = this.zgcard.GetOnlineSupplyResult(xjson.to_string(dict));
				// The server call counts only when IsCompleted is 1; otherwise its ErrorMessage is
				// shown.
				if (this.zgcard.IsCompleted != 1)
				{
					this.uf_errorwait(this.zgcard.ErrorMessage);
					return 0;
				}
			}
			try
			{
				if (ldic_result == null)
				{
					ldic_result = xjson.to_object(json) as xdic;
				}
				ls_status = ForestJson.GetItem(ldic_result, "status");
				// Status "100" records a timeout cancel and returns 0 without a message. Like the
				// other failure updates, it only touches orders still at status 0.
				if (ls_status == "100")
				{
					cmd = string.Format("update vip_orders set status=100,PRORESULT='超时取消订单！' where billid='{0}' and status=0", as_billid);
					(this.iw_parent.iSQLConn as TalderexDbConnectionBase).ExecuteTransaction(cmd);
					return 0;
				}
				if (ls_status == "404")
				{
					cmd = string.Format("update vip_orders set status=404,PRORESULT='服务器端订单生成失败！' where billid='{0}' and status=0", as_billid);
					(this.iw_parent.iSQLConn as TalderexDbConnectionBase).ExecuteTransaction(cmd);
					this.uf_errorwait("服务器端订单生成失败！");
					return 0;
				}
				if (ls_status != "1")
				{
					json = ldic_result.GetString("proresult");
					// Any other status that is not "1" is a failure, and status "0" is stored as
					// -1. Backslashes and single quotes in proresult are doubled so they fit
					// inside the SQL literal.
					cmd = string.Format("update vip_orders set status={1},PRORESULT='{2}' where billid='{0}' and status=0", as_billid, (ls_status == "0") ? "-1" : ls_status, (json ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''"));
					(this.iw_parent.iSQLConn as TalderexDbConnectionBase).ExecuteTransaction(cmd);
					this.uf_errorwait("交易失败:" + json);
					return 0;
				}
				// The card connection is closed on this success path only.
				if (this.zgcard != null)
				{
					this.zgcard.Close();
				}
				json = ldic_result.GetString("proresult");
				// The success update has no status=0 condition, so it overwrites whatever status
				// the order had.
				cmd = string.Format("update vip_orders set proresult='{2}',status={1} where billid='{0}'", as_billid, ls_status, (json ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''"));
				if (!this.iw_parent.iSQLConn.ExecuteSQLTransaction(cmd))
				{
					// A failed update rethrows the connection's exception, so the catch below logs
					// it with xerr and shows it.
					throw this.iw_parent.iSQLConn.ex;
				}
			}
			catch (Exception ex)
			{
				xerr.save_exception(ex);
				this.uf_errorwait(ex.Message);
				return 0;
			}
			return 1;
		}

		/// <summary>
		/// Builds the settlement SQL for the current bill and returns it without running it. It
		/// spreads any whole-bill discount over the lines and writes item, tender and change rows
		/// into sell_waste_day and sell_waste_bak. It then backs up sales, salesitems and
		/// salestender, marks the bill settled and deletes its item and tender rows. ad_tender
		/// receives the change from uf_get_tender, and an exception is thrown on discount or change
		/// errors.
		/// </summary>
		public string uf_gettotal(ref decimal ad_tender, string as_type = "")
		{
			string ls_sql = string.Empty;
			IDataReader reader = null;
			double ldb_discount = 0.0;
			int li_line = 0;
			double ldb_sumsell = 0.0;
			double ldb_newsell = 0.0;
			double ldb_rate = 0.0;
			string ls_items_sql = string.Empty;
			decimal ld_tender = new decimal();
			string ls_tender = string.Empty;
			if ((this.Bill.total > this.Bill.pay_total) && (this.Bill.total != 0M))
			{
				ldb_discount = (double) (this.Bill.total - this.Bill.pay_total);
				// Each line is scaled by pay_total/total. Lines are read in ascending sum_sell
				// order, so the largest line comes last and absorbs the rounding remainder.
				ldb_rate = (double) (this.Bill.pay_total / this.Bill.total);
				reader = (this.iw_parent.iSQLConn as TalderexDbConnection).GetTableReader("select line_no,sum_sell from salesitems where id={0} and selltype <> -1 order by sum_sell asc", new object[] { this.Bill.id.ToString() });
				while (reader.Read())
				{
					li_line = reader.GetInt32(0);
					ldb_sumsell = (double) reader.GetDecimal(1);
					ldb_newsell = Math.Round((double) (ldb_sumsell * ldb_rate), 2);
					ls_items_sql = ls_items_sql + string.Format("update salesitems set sum_sell = {2} where id={0} and line_no={1};", this.Bill.id.ToString(), li_line.ToString(), ldb_newsell.ToString("0.00"));
					// For example, with total 3, pay 2 and three lines of 1, each line becomes
					// 0.67. The remaining discount goes 1, 0.67, 0.34, 0.01, so the last line is
					// set to 0.66 and the lines sum to 2.00.
					ldb_discount = Math.Round(ldb_discount - (ldb_sumsell - ldb_newsell), 2);
				}
				reader.Close();
				if (ldb_discount != 0.0)
				{
					ldb_newsell -= ldb_discount;
					// The error is thrown if the remainder would make the last line negative, or
					// if no line was read.
					if ((ldb_newsell < 0.0) || (li_line <= 0))
					{
						throw new Exception("整单折扣折让分摊出错!");
					}
					ls_items_sql = ls_items_sql + string.Format("update salesitems set sum_sell = {2} where id={0} and line_no={1};", this.Bill.id.ToString(), li_line.ToString(), ldb_newsell.ToString("0.00"));
				}
			}
			// Quantities and amounts are multiplied by sales.returngoods. An as_type of "作废" or
			// "会员充值" replaces each line's type.
			ls_sql = ls_sql + string.Format("INSERT INTO sell_waste_day( Corpid,Selldate, Posid, Receipt, Receid, Depart, Code, Amount, Sum_Sell,\r\n\t Discount, Price, Agio,zg_agio,Type, region,Seller,selltype, Cardid,barcode,uncode,payment,kd)\r\nselect\r\n\t'{1}' as Corpid,\r\n\tsalesitems.selldate,\r\n\tsales.posid,\r\n\tsales.receipt,\r\n\tsales.receid,\r\n\tsalesitems.depart,\r\n\tsalesitems.code,\r\n\tsalesitems.amount * sales.returngoods,\r\n\tsalesitems.sum_sell * sales.returngoods,\r\n\tsalesitems.discount  * sales.returngoods,\r\n\tsalesitems.price,\r\n\tsalesitems.agio,\r\n\tsalesitems.zg_agio,\r\n\t(case when '{2}'='作废' or '{2}'='会员充值' then '{2}' else salesitems.type end) as type,\r\n\tnull as region,\r\n\t(case when ifnull(salesitems.seller,'')='' then sales.seller else salesitems.seller end) as seller,\r\n\tsalesitems.selltype,\r\n\tsales.cardid,\r\n\tsalesitems.barcode,\r\n\tsalesitems.uncode,\r\n\tnull as payment,\r\n\tuuid()\r\nfrom salesitems,sales\r\nwhere sales.id={0}\r\n\tand salesitems.id={0}\r\n\tand salesitems.id=sales.id;\r\n", this.Bill.id.ToString(), this.iw_parent.SYS.corpid, as_type);
			ld_tender = this.uf_get_tender(this.Bill.id, ref ls_tender);
			ad_tender = ld_tender;
			if (ls_tender != string.Empty)
			{
				ls_sql = ls_sql + ls_tender;
			}
			// Tender rows with a negative sum_sell are labelled "找钱", others "付款", unless the bill
			// is "作废".
			ls_sql = ls_sql + string.Format("INSERT INTO sell_waste_day( Corpid,Selldate, Posid, Receipt, Receid, Depart, Code, Amount, Sum_Sell,\r\n\t Discount, Price, Agio,zg_agio,Type, region,Seller,selltype, Cardid,barcode,uncode,payment,billid,kd)\r\nselect\r\n\t'{1}' as Corpid,\r\n\tsalestender.selldate,\r\n\tsales.posid,\r\n\tsales.receipt,\r\n\tsales.receid,\r\n\t(select max(salesitems.depart) from salesitems where salesitems.id=sales.id)  as depart,\r\n\tnull as code,\r\n\tnull as amount,\r\n\tsalestender.sum_sell  * sales.returngoods,\r\n\tnull as discount,\r\n\tnull as price,\r\n\tnull as agio,\r\n\tnull as zg_agio,\r\n\t(case when '{2}'='作废' then '{2}' when salestender.sum_sell < 0 then '找钱' else '付款' end),\r\n\tsalestender.cardtype as region,\r\n\tsales.seller,\r\n\t0 as selltype,\r\n\tsalestender.cardid,\r\n\tnull as barcode,\r\n\tnull as uncode,\r\n\tsalestender.payment,\r\n\tsalestender.billid,\r\n\tuuid()\r\nfrom salestender,sales\r\nwhere sales.id={0}\r\n\tand salestender.id={0}\r\n\tand salestender.id=sales.id;\r\n", this.Bill.id.ToString(), this.iw_parent.SYS.corpid, as_type);
			// Change above 1000 aborts the settlement.
			if (ld_tender > 1000M)
			{
				throw new Exception("付款金额错误！");
			}
			if (ld_tender > 0M)
			{
				// Positive change adds a cash row whose amount is the change negated and
				// multiplied by Bill.ReturnGoods. For example, change of 5 with ReturnGoods 1
				// gives -5.00.
				ls_sql = ls_sql + string.Format("INSERT INTO sell_waste_day( Corpid,Selldate, Posid, Receipt, Receid, Depart, Code, Amount, Sum_Sell,\r\n\t Discount, Price, Agio,zg_agio,Type, region,Seller,selltype, Cardid,barcode,uncode,payment,kd)\r\nselect\r\n\t'{3}' as Corpid,\r\n\t'{2}',\r\n\tsales.posid,\r\n\tsales.receipt,\r\n\tsales.receid,\r\n\t(select max(salesitems.depart) from salesitems where salesitems.id=sales.id) as depart,\r\n\tnull as code,\r\n\tnull as amount,\r\n\t{1} as sum_sell,\r\n\tnull as discount,\r\n\tnull as price,\r\n\tnull as agio,\r\n\tnull as zg_agio,\r\n\t(case when '{4}'='作废' then '{4}' else '找钱' end),\r\n\tnull as region,\r\n\tsales.seller,\r\n\t0 as selltype,\r\n\tnull as cardid,\r\n\tnull as barcode,\r\n\tnull as uncode,\r\n\t'现金',\r\n\tuuid()\r\nfrom sales\r\nwhere sales.id={0};\r\n", new object[] { this.Bill.id.ToString(), ((0M - ld_tender) * this.Bill.ReturnGoods).ToString("0.00"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), this.iw_parent.SYS.corpid, as_type });
			}
			// Every sell_waste_day row with this receipt is copied into sell_waste_bak.
			ls_sql = ls_sql + string.Format("replace INTO sell_waste_bak( Corpid,Selldate, Posid, Receipt, Receid, Depart, Code, Amount, Sum_Sell,\r\n\t Discount, Price, Agio,zg_agio,Type, region,Seller,selltype, Cardid,barcode,uncode,payment,kd)\r\n\t\t\t\tselect Corpid,Selldate, Posid, Receipt, Receid, Depart, Code, Amount, Sum_Sell,\r\n\t Discount, Price, Agio,zg_agio,Type, region,Seller,selltype, Cardid,barcode,uncode,payment,kd from sell_waste_day where receipt='{0}';", this.Bill.receipt, DateTime.Now.ToString("yyyy-MM-dd"));
			if (ls_items_sql != string.Empty)
			{
				// The line discount updates go first, so sell_waste_day copies the adjusted
				// sum_sell values.
				ls_sql = ls_items_sql + ls_sql;
			}
			// Order matters here: the bill is marked settled and copied to the backup tables
			// before its tender and item rows are deleted. The sales row itself is kept.
			ls_sql = ls_sql + string.Format("update sales set Suspend = 9 where id={0};", this.Bill.id.ToString());
			ls_sql = ls_sql + string.Format("replace into sales_bak select * from sales where id={0};", this.Bill.id.ToString());
			ls_sql = ls_sql + string.Format("replace into salesitems_bak select * from salesitems where id={0};", this.Bill.id.ToString());
			ls_sql = ls_sql + string.Format("replace into salestender_bak select * from salestender where id={0};", this.Bill.id.ToString());
			ls_sql = ls_sql + string.Format("delete from salestender where id={0};", this.Bill.id.ToString());
			return (ls_sql + string.Format("delete from salesitems where id={0};", this.Bill.id.ToString()));
		}

		public int ue_key_customerid()
		{
			return this.uf_customerid(true);
		}

		/// <summary>
		/// The log-off key runs the logout handler and returns its result.
		/// </summary>
		public int ue_key_logoff()
		{
			return this.ue_key_logout();
		}
	}
}
