/*
 * Key handlers for a POS bill's tenders, plus saving a stock-check bill. The two scan-to-pay keys
 * check the amount, take a scanned payment code and pass a request dictionary to uf_onlinepay. The
 * group-buy key picks a GP type from code_list and records it through uf_payment. uf_mlgpay
 * queries the card over the shared zgcard connection, writes a vip_orders row, submits the payment
 * and polls for its outcome. It then records the tender, prints a slip and may reprice promotion
 * items. ue_key_check_save uploads the bill to the server's datachange tables, then archives it
 * locally and resets the screen.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;

using Sybase.DataWindow;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
		/// Takes a 微支付 payment for part or all of the unpaid balance and returns whatever
		/// uf_onlinepay returns; every early exit returns 0.
		/// </summary>
		public int ue_key_weixin()
		{
			decimal ld_pay_zero;
			
			string ls_card_id = string.Empty;
			string ls_subject = string.Empty;
			DialogResult li_Result;
			g.xdic li_req = new g.xdic();
			string ls_billid = string.Empty;
			
			ld_pay_zero = 0;
			
//			自动生成SubDate+收银机号+小票号,微支付必须为20位,支付宝必须低于20位
			ls_billid = DateTime.Now.Ticks.ToString();
			// The id is 6 date digits, then the last 6 digits of the tick count, then
			// Bill.receipt; with an 8-character receipt it is exactly 20 characters long.
			ls_billid = DateTime.Now.ToString("yyMMdd") + ls_billid.Substring(ls_billid.Length - 6) + Bill.receipt;
			
			if (Bill.id <= 0)
			{
				uf_errorwait("平台支付消费必须录入商品!");
				return 0;
			}
			
			// A typed amount must be numeric; with nothing typed, the whole remaining balance is
			// charged.
			if (iCommand != string.Empty)
			{
				if (!base_function.IsNumber(iCommand))
				{
					uf_errornowait("无效支付金额");
					return 0;
				}
				ld_pay_zero = decimal.Parse(iCommand);
			}
			else
				ld_pay_zero = Bill.pay_total - Bill.paid;

			
			// Example: pay_total 100 and paid 30 allow at most 70, so a typed 80 is rejected.
			if (ld_pay_zero > Bill.pay_total - Bill.paid)
			{
				uf_errornowait("付款金额大于可支付金额");
				return 0;
			}

			// This also stops a fully paid bill, whose default amount is 0.
			if (ld_pay_zero <= 0)
			{
				uf_errorwait("支付金额必须大于零!");
				return 0;
			}
			
			// The scanned code comes back in the dialog's Tag; a cancelled dialog or an empty Tag
			// ends the key without a message.
			w_invoice inv = new w_invoice();
			inv.Title = "请扫描付款码";
			li_Result = inv.ShowDialog(iw_parent);
			if (li_Result != DialogResult.OK)
				return 0;
			if (inv.Tag == null)
				return 0;
			ls_card_id = inv.Tag.ToString();
			// Codes shorter than 10 characters are rejected before anything is sent.
			if (ls_card_id.Length < 10)
			{
				uf_errorwait("支付付款码不正确!");
				return 0;
			}
			
			// Keeps the last 20 characters, dropping leading date digits when the id is longer;
			// Bill.receipt must be at least 8 characters or Substring gets a negative start and
			// throws.
			ls_billid = ls_billid.Substring(ls_billid.Length - 20);
			ForestJson.SetItem(li_req, "Func", "createandpay");
			ForestJson.SetItem(li_req, "product_code", "BARCODE_PAY_OFFLINE");
			ForestJson.SetItem(li_req, "dynamic_id_type", "bar_code");
			ForestJson.SetItem(li_req, "dynamic_id", ls_card_id);
			ForestJson.SetItem(li_req, "ScanPayNo", ls_card_id);
			ForestJson.SetItem(li_req, "subject", ls_subject);
			ForestJson.SetItem(li_req, "out_trade_no", ls_billid);
			ForestJson.SetItem(li_req, "total_fee", ld_pay_zero.ToString("0.00"));
			ForestJson.SetItem(li_req, "sum_pay", ld_pay_zero.ToString("0.00"));
			
			ForestJson.SetItem(li_req, "PayType", "微支付");
			ForestJson.SetItem(li_req, "payment", "微支付");
			ForestJson.SetItem(li_req, "name", iw_parent.SYS.name);
			ForestJson.SetItem(li_req, "AppName", "Maxpos");
			ForestJson.SetItem(li_req, "organ", iw_parent.SYS.Organ);
			
			// billid and order_sn carry the same 20-character id already sent as out_trade_no.
			ForestJson.SetItem(li_req, "billid", ls_billid);
			ForestJson.SetItem(li_req, "order_sn", ls_billid);
			ForestJson.SetItem(li_req, "posid", iw_parent.SYS.posid);
			ForestJson.SetItem(li_req, "receid", Bill.receid);
			ForestJson.SetItem(li_req, "receipt", Bill.receipt);
			ForestJson.SetItem(li_req, "card_id", ls_card_id);
			ForestJson.SetItem(li_req, "card_face", ls_card_id);
			ForestJson.SetItem(li_req, "returngoods", Bill.ReturnGoods.ToString());
			ForestJson.SetItem(li_req, "sum_pay", ld_pay_zero.ToString("0.00"));
			ForestJson.SetItem(li_req, "resume", "消费");
			ForestJson.SetItem(li_req, "state", "-1");

			// The empty second argument is passed unchanged to uf_onlinepay.
			return uf_onlinepay(li_req, "");
		}
		
		/// <summary>
		/// Batch top-up of a 储值卡 card through the shared supply routine.
		/// </summary>
		public int ue_key_batch_supply()
		{
			return uf_debitcard_supply("储值卡", "批量续款", "", 1);
		}
		
		public int ue_key_groupbuy()
		{
			return uf_groupbuy();
		}

		/// <summary>
		/// as_region, when given, narrows the GP types to names that start with it; empty matches
		/// every GP name.
		/// </summary>
		public int uf_groupbuy(string as_region = "")
		{
//			支付
			int		Result = 0;
			double	amount = 0;
			string 	ls_sql = string.Empty;
			string 	ls_gp_type = string.Empty;
			string 	ls_gp_name = string.Empty;
			IDataReader idr = null;
			int	ai_count = 0;
			
			// Unlike the scan-to-pay keys, a non-numeric typed value is not rejected here but
			// falls back to the remaining balance.
			if (iCommand == string.Empty || !base_function.IsNumber(iCommand))
			{
				amount = (double)(Bill.pay_total - Bill.paid);
			}
			else
			{
				amount = double.Parse(iCommand);
			}
			
			if (Bill.paid >= Bill.pay_total)
			{
				uf_errornowait("付款已完成!");
				return 0;
			}
			
			// The tendered group-buy amount is cut down to 1 decimal place, for example 12.36
			// becomes 12.3, before the limit check.
			amount = (double)(decimal.Truncate((decimal)amount * 10) / 10);
			
			// The balance is rounded to 2 places before comparing; e.g. a balance of 12.35 and a
			// typed 12.36 truncates to 12.3 and passes.
			if (amount > Math.Round((double)Bill.pay_total - (double)Bill.paid, 2))
			{
				uf_errornowait("团购不允许大于可付款金额!");
				return 0;
			}
			
			//	在code_list中查找团购类型,
			//	如指定了region,则查找是否有指定的团购类型编码
			//	查到则弹出窗口让人选择,查不到则提示错误
			try
			{
				// One row comes back: the count of matching GP codes, with the code and name of
				// the lowest code. The region is escaped with uf_sqlquote before being placed in
				// the LIKE pattern.
				ls_sql = string.Format("select count(*),code,name from code_list where class='GP' and name like '{0}%' order by code limit 1", uf_sqlquote(as_region));
				idr = iw_parent.iSQLConn.GetTableReader(ls_sql);
				if (idr.Read())
				{
					// The count is read as a 64-bit integer and narrowed to int.
					ai_count = idr.IsDBNull(0) ? 0 : (int)idr.GetInt64(0);
					ls_gp_type = idr.IsDBNull(1) ? string.Empty : idr.GetString(1);
					ls_gp_name = idr.IsDBNull(2) ? string.Empty : idr.GetString(2);
				}
				idr.Close();
				// When any type matches, the cashier chooses in w_code_list_choose; its Tag
				// supplies the code and as_name the name, replacing the first-row values.
				// Cancelling ends the key.
				if (ai_count > 0)
				{
					DialogResult resulting;
					w_code_list_choose temp = new w_code_list_choose();
					temp.as_data = "";
					temp.as_class = "GP";
					temp.sqlconn = iw_parent.iSQLConn;
					resulting = temp.ShowDialog(iw_parent);
					if (resulting != DialogResult.OK)
						return 0;
					ls_gp_type = (temp.Tag == null) ? string.Empty : temp.Tag.ToString();
					ls_gp_name = temp.as_name;
				}
				// Reached with an empty code when nothing matched, or when the chooser returned no
				// Tag.
				if (ls_gp_type == string.Empty)
				{
					uf_errorwait("未正确设定团购类型");
					return 0;
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				// The reader is normally closed already; this covers an exception thrown between
				// opening and closing it.
				if (idr != null && !idr.IsClosed)
					idr.Close();
			}
			
			// The group-buy code and name go to uf_payment with the truncated amount, and its
			// result is returned as is.
			Result = uf_payment("团购", amount, ls_gp_name, ls_gp_type, "", "");
			
			return Result;

		}
		
		/// <summary>
		/// Saves the current bill as a stock check. It needs a bill id and at least one line, and
		/// returns 1 only after the server and local steps all succeed.
		/// </summary>
		public int ue_key_check_save()
		{
			string ls_sql = string.Empty;
			string as_Sql = string.Empty;
			string ls_id = string.Empty;
			
			if (!(Bill.id > 0))
				return 0;
			
			if (!(Bill.lastrow > 0))
				return 0;
			

			// This id matches concat(sales.posid, sales.receipt) in the queries below, so the
			// deletes hit the same rows that are re-inserted.
			ls_id = iw_parent.SYS.posid + Bill.receipt;
			
			// zgcard is a shared field, also used by uf_mlgpay; its Database is cleared before the
			// batch is sent.
			zgcard = uf_server_connect("ServerConfig");
			
			zgcard.Database = string.Empty;
			// Deleting first lets a repeated save replace earlier rows for this bill instead of
			// adding to them.
			as_Sql += String.Format("delete from datachange_fath where id='{0}';" +
			                        "delete from datachange_chi where id='{0}';" ,
			                        ls_id);
			
			// Header row: command is 抽盘 when the bill's region is 抽盘, otherwise 盘点; depart and
			// export are fixed to 卖场.
			ls_sql = String.Format("select\r\n" +
			                       "		'{0}' as corpid,\r\n" +
			                       "		concat(sales.posid, sales.receipt) as id,\r\n" +
			                       "		(case when ifnull(sales.region,'')='抽盘' then '抽盘' else '盘点' end) as command,\r\n" +
			                       "		sales.receipt as billid,\r\n" +
			                       "		'{1}' as organ,\r\n" +
			                       "		'卖场' as depart,\r\n" +
			                       "		'卖场' as export,\r\n" +
			                       "		sales.receid as operator,\r\n" +
			                       "		now() as moditime\r\n" +
			                       "	from sales\r\n" +
			                       "	where sales.id ={2}",
			                       iw_parent.SYS.corpid, iw_parent.SYS.Organ, Bill.id);
			// The local query result is turned into SQL text for the MariaDB table
			// datachange_fath, keyed on id, and appended to the batch.
			as_Sql += iw_parent.iSQLConn.SQLToDeleteAndInsertIntoTable(ls_sql, "MariaDB", "datachange_fath", "id");
			
			// One detail row per bill line in line_no order. Price is sum_sell divided by amount,
			// rounded to 2 places; e.g. 10 over 3 gives 3.33.
			ls_sql = String.Format("select\r\n" +
			                       "	'{0}' as corpid,\r\n" +
			                       "	concat(sales.posid,sales.receipt) as id,\r\n" +
			                       "	salesitems.code as code,\r\n" +
			                       "	salesitems.barcode as barcode,\r\n" +
			                       "	salesitems.amount as amount,\r\n" +
			                       "	commodity.costprice as costprice,\r\n" +
			                       "	round(salesitems.sum_sell / salesitems.amount,2) as price,\r\n" +
			                       "	salesitems.selldate as moditime\r\n" +
			                       "from salesitems,sales,commodity\r\n" +
			                       "where sales.id={1} and salesitems.id=sales.id and commodity.code=salesitems.code\r\n" +
			                       "	order by salesitems.line_no;" ,
			                       iw_parent.SYS.corpid, Bill.id);
			as_Sql += iw_parent.iSQLConn.SQLToDeleteAndInsertIntoTable(ls_sql, "MariaDB", "datachange_chi", "");
			
			// The batch is uploaded first, then DataExchangeProcess runs for this id; either
			// failure shows the server error and leaves the local bill untouched.
			if (!zgcard.UpdataToServer(as_Sql))
			{
				uf_errorwait(zgcard.ErrorMessage);
				return 0;
			}
			if (!zgcard.DataExchangeProcess(ls_id))
			{
				uf_errorwait(zgcard.ErrorMessage);
				return 0;
			}
			
			// Local archive: the bill is marked Suspend = 5 and copied to the _bak tables. Its
			// tenders and items are then deleted, while the sales row itself stays.
			ls_sql = string.Empty;
			ls_sql += string.Format("update sales set Suspend = 5 where id={0};", Bill.id.ToString());
			ls_sql += string.Format("replace into sales_bak select * from sales where id={0};", Bill.id.ToString());
			ls_sql += string.Format("replace into salesitems_bak select * from salesitems where id={0};", Bill.id.ToString());
			ls_sql += string.Format("replace into salestender_bak select * from salestender where id={0};", Bill.id.ToString());
			ls_sql += string.Format("delete from salestender where id={0};", Bill.id.ToString());
			ls_sql += string.Format("delete from salesitems where id={0};", Bill.id.ToString());
			// All six statements go to the local database in one ExecuteSQLTransaction call.
			if (!iw_parent.iSQLConn.ExecuteSQLTransaction(ls_sql))
			{
				uf_errorwait(iw_parent.iSQLConn.ErrorMessage);
				return 0;
			}
			
			// Printing is opt-in through posetup check_print, compared case-insensitively. A print
			// error is only logged, so the save still completes.
			if (iw_parent.SYS.posetup["check_print"].ToUpper() == "YES")
			{
				try{
					iw_parent.n_printer.uf_printbill(Bill.id, "盘点表", "", "票据打印机");
				}
				catch(Exception ex){
					g.xerr.save_exception(ex);
				}
			}
			
			// Every DataWindow is reset, ignoring errors, and Bill is replaced so the screen
			// starts a new sale.
			foreach (n_local_datawindow dw in iw_parent.dw_ctrl)
			{
				try{
					dw.Reset();
				}catch{}
			}
			Bill = new bill_status();

			return 1;
		}
		
		/// <summary>
		/// Same handler as ue_key_check_save.
		/// </summary>
		public int ue_key_winposcheck_save()
		{
			return ue_key_check_save();
		}
		
		/// <summary>
		/// Batch top-up for 每乐购 cards.
		/// </summary>
		public int ue_key_batch_mlgsupply()
		{
			return uf_debitcard_supply("每乐购", "批量续款", "", 1);
		}
		
		public int ue_key_mlgsupply()
		{
			return uf_debitcard_supply("每乐购", "", "", 1);
		}
		
		/// <summary>
		/// Card query only; no connection or request dictionary is passed.
		/// </summary>
		public int ue_key_mlgquery()
		{
			return uf_cardquery("每乐购", "", null, null);
		}
		
		public int ue_key_mlgpay()
		{
			return uf_mlgpay();
		}
		
		/// <summary>
		/// Card payment for 每乐购. With an empty as_billid it starts a new order. With a billid it
		/// resumes that vip_orders order: the amount checks, card query and submission are skipped,
		/// and it goes straight to polling for the result.
		/// </summary>
		public int uf_mlgpay(string as_billid = "")
		{
			string ls_card_id = string.Empty;
			string ls_sql = string.Empty;
			string ls_voucherno = string.Empty;
			// A 17-digit timestamp followed by the receipt number.
			string ls_billid = DateTime.Now.ToString("yyyyMMddHHmmssfff") + Bill.receipt;
			decimal ld_pay_zero = 0;
			double ld_frequency = 0;
			string ls_lrc = string.Empty;
			double ld_cash;
			double ld_money;
			string ls_card_face = string.Empty;
			string ls_tendercode = string.Empty;
			string ls_payment = "平台支付";
			string ls_passwd = string.Empty;
			bool isExist = false;
			string ls_branchinfo = string.Empty;
			int li_count = 0;
			int result = 0;
			
			g.xdic req = new g.xdic();
			g.xdic req_response = new g.xdic();
			w_vip_card_info li_window = new w_vip_card_info();
			
			string ls_tradetype = "jalmevik";
			string ls_rtn = string.Empty;
			string message = string.Empty;
			string RespCode = string.Empty;
			// DebitType is fixed to "0", so the card binding further down depends only on whether
			// the bill already has a vip.
			string DebitType = "0";
			
			double ldec_sum_sell = 0;
			double ldec_sum_cxje = 0;
			double ldec_sum_skyh = 0;
			
			//	未登账金额
			if (as_billid == null)
				as_billid = string.Empty;
			// The resume path performs no amount checks; its amount comes from the stored order
			// instead.
			if (as_billid != string.Empty)
			{
				
			}
			else
			{
				if (!(Bill.id > 0))
				{
					uf_errorwait("平台支付消费必须录入商品!");
					return 0;
				}

				if (iCommand != string.Empty)
				{
					if (!base_function.IsNumber(iCommand))
					{
						uf_errornowait("无效支付金额");
						return 0;
					}
					ld_pay_zero = decimal.Parse(iCommand);
				}
				else
					ld_pay_zero = Bill.pay_total - Bill.paid;
				
				if (ld_pay_zero > Bill.pay_total - Bill.paid)
				{
					uf_errornowait("付款金额大于可支付金额");
					return 0;
				}

				if (ld_pay_zero <= 0)
				{
					uf_errorwait("支付金额必须大于零!");
					return 0;
				}

			}
			IDataReader rdr;
			try
			{
				// A failed connect shows the exception message and goes to lbl_end.
				zgcard = uf_server_connect("ServerConfig");
			}catch(Exception ex){uf_errorwait(ex.Message);goto lbl_end;}

			// sum_sell totals the bill. sum_cxje totals lines with an active 刷卡优惠促销 promotion
			// (spec_price above 0, end date today or later). sum_skyh totals how far those lines
			// sell above spec_price × amount; e.g. 2 units selling for 20 at spec_price 8 add 20
			// to sum_cxje and 4 to sum_skyh.
			ls_sql = String.Format("SELECT \r\n" +
			                       "						sum(salesitems.sum_sell) as sum_sell,\r\n" +
			                       "						sum(case when exists(select 1 from pop_info where pop_info.code=salesitems.code and pop_info.bill_type='刷卡优惠促销' and pop_info.spec_price>0 and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.enddate>=pop_info.startdate) then salesitems.sum_sell else 0 end) as sum_cxje,\r\n" +
			                       "						sum(case when salesitems.sum_sell > ifnull((select pop_info.spec_price from pop_info where pop_info.code=salesitems.code and pop_info.bill_type='刷卡优惠促销' and pop_info.spec_price>0 and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.enddate>=pop_info.startdate limit 1),99999) * salesitems.amount \r\n" +
			                       "								 then salesitems.sum_sell - (select pop_info.spec_price from pop_info where pop_info.code=salesitems.code and pop_info.bill_type='刷卡优惠促销' and pop_info.spec_price>0 and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.enddate>=pop_info.startdate limit 1) * salesitems.amount\r\n" +
			                       "								 else 0 end) as sum_skyh\r\n" +
			                       "					FROM salesitems  \r\n" +
			                       "				WHERE salesitems.id={0}",Bill.id);
			
			// If no row is read, all three sums stay 0.
			using (rdr = iw_parent.iSQLConn.GetReader(ls_sql))
			{
				if (rdr.Read())
				{
					ldec_sum_sell = (double)rdr.GetDecimal(0);
					ldec_sum_cxje = (double)rdr.GetDecimal(1);
					ldec_sum_skyh = (double)rdr.GetDecimal(2);
				}
			}
			
			
			if (as_billid != string.Empty)
			{
				// The order must already exist in vip_orders, since the first row is taken without
				// a count check. It supplies the amount, payment name, card and the request for
				// polling.
				ls_sql = string.Format("select '每乐购' as PayType,'0' as  tradeType,'Maxpos' as AppName,billid,organ,posid,receid,receipt,payment,card_id,card_face,sum_pay from vip_orders where billid='{0}'", uf_sqlquote(as_billid));
				List<g.xdic> dics = iw_parent.iSQLConn.GetSQLJSon(ls_sql) as List<g.xdic>;
				req = dics[0];
				
				ld_money = double.Parse(ForestJson.GetItem(req, "sum_pay"));
				ls_payment = ForestJson.GetItem(req, "payment");
				ls_billid = as_billid;
				ls_card_id = ForestJson.GetItem(req, "card_id");
				ls_card_face = ForestJson.GetItem(req, "card_face");
			}
			else
			{
				// uf_cardquery gets the promotion sums, the CONFIRM action and the wanted amount
				// in req. Card id, face, LRC, balance and ad_pay are read back from req
				// afterwards.
				req["sum_sell"] = ldec_sum_sell;
				req["sum_cxje"] = ldec_sum_cxje;
				req["sum_skyh"] = ldec_sum_skyh;
				
				req["Action"] = "CONFIRM";
				
				req["ad_pay"] = ld_pay_zero;
				if (uf_cardquery("每乐购", "", zgcard, req) != 1)
					goto lbl_end;
				ls_card_id = ForestJson.GetItem(req, "card_id");
				ls_card_face = ForestJson.GetItem(req, "card_face");
				ls_lrc = ForestJson.GetItem(req, "LRC");
				ld_frequency = double.Parse(ForestJson.GetItem(req, "card_money"));
				// The amount charged is read back from ad_pay rather than taken from ld_pay_zero.
				ld_money = double.Parse(ForestJson.GetItem(req, "ad_pay"));
				
				// Example: a balance of 50 with a charge of 60 is rejected by the third check; a
				// balance of 0 rejects any positive charge.
				if (ld_frequency == 0 && ld_money > 0)
				{
					uf_errorwait("提货卡可用余额为0，不允许进行支付！");
					goto lbl_end;
				}

				if (ld_frequency < 0)
				{
					uf_errorwait("提货卡状态错误，请联系系统管理员！");
					goto lbl_end;
				}

				if (ld_money > ld_frequency)
				{
					uf_errorwait("提货卡状态错误，请联系系统管理员！");
					goto lbl_end;
				}

				ForestJson.SetItem(req, "PayType", "每乐购");
				ForestJson.SetItem(req, "tradeType", DebitType);
				ForestJson.SetItem(req, "name", iw_parent.SYS.name);
				ForestJson.SetItem(req, "AppName", "Maxpos");
				ForestJson.SetItem(req, "organ", iw_parent.SYS.Organ);
				
				ForestJson.SetItem(req, "billid", ls_billid);
				ForestJson.SetItem(req, "posid", iw_parent.SYS.posid);
				ForestJson.SetItem(req, "receid", Bill.receid);
				ForestJson.SetItem(req, "receipt", Bill.receipt);
				ForestJson.SetItem(req, "card_id", ls_card_id);
				ForestJson.SetItem(req, "card_face", ls_card_face);
				ForestJson.SetItem(req, "LRC", ls_lrc);
				ForestJson.SetItem(req, "returngoods", Bill.ReturnGoods.ToString());
				ForestJson.SetItem(req, "sum_pay", ld_money.ToString("0.00"));
				ForestJson.SetItem(req, "resume", "消费");
				ForestJson.SetItem(req, "state", "-1");
				
				// The local order row is written before anything is sent. It is selected from
				// sales, so no row appears if the sales row is missing, and the existence check
				// below catches that.
				ls_sql = string.Format("insert into vip_orders(paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume)\r\n" +
				                       "				select '每乐购','{0}' as billid,'{1}' as organ,'{2}' as depart,'{3}' as posid,'{4}' as receid,'{5}' as receipt,\r\n" +
				                       "						'{6}' as debittype,'{7}' as payment,'{8}' as card_id,'{11}' as card_face,{9} as sum_pay,-1,'消费' from sales where id={10}",
				                       ls_billid,iw_parent.SYS.Organ,ls_branchinfo,iw_parent.SYS.posid,Bill.receid,Bill.receipt,
				                       ls_tradetype,ls_payment,uf_sqlquote(ls_card_id),ld_money.ToString("0.00"),Bill.id.ToString(),uf_sqlquote(ls_card_face)
				                      );
				iw_parent.iSQLConn.ExecuteTransaction(ls_sql);
				ls_sql = string.Format("select 1 from vip_orders where billid='{0}'",ls_billid);
				isExist = iw_parent.iSQLConn.Exists(ls_sql);
				
				if (!isExist)
				{
					uf_errorwait("POS数据写入vip_orders失败!");
					goto lbl_end;
				}
				
				// On a failed submission, the server error is also placed on the clipboard.
				message = global::g.xjson.to_string(req);
				ls_rtn = zgcard.OnlinePay(message);
				if (zgcard.IsCompleted != 1)
				{
					Clipboard.SetData(DataFormats.Text,zgcard.ErrorMessage);
					uf_errorwait(zgcard.ErrorMessage);
					goto lbl_end;
				}
			}

			// Clearing ls_rtn forces at least one GetOnlinePayResult call; a pending reply is
			// cleared again so the next pass queries the result anew.
			ls_rtn = string.Empty;
			while (true)
			{
				// A reply shorter than 20 characters counts as no reply, and the result is queried
				// again.
				if (ls_rtn.Length < 20)
				{
					try{
						message = global::g.xjson.to_string(req);
						ls_rtn = zgcard.GetOnlinePayResult(message);
						if (zgcard.IsCompleted != 1)
						{
							uf_errorwait(zgcard.ErrorMessage);
							goto lbl_end;
						}
					}catch{
						uf_errorwait(zgcard.ErrorMessage);
						goto lbl_end;
					}
				}
				
				req_response = new g.xdic();
				req_response = global::g.xjson.to_object(ls_rtn) as g.xdic;
				RespCode = ForestJson.GetItem(req_response, "code");
				
				// M1008 and L1003 are handled as still pending: wait 2 s and ask again. The 6th
				// pending reply, after about 12 s of waiting, triggers a cancel instead.
				if (RespCode == "M1008" || RespCode == "L1003")
				{
					System.Threading.Thread.Sleep(2000);
					ls_rtn = string.Empty;
					++li_count;
					if(li_count > 5)
					{
						{
							// The cancel reuses the last result-query message.
							ls_rtn = zgcard.OnlinePayCancel(message);
							req_response = new g.xdic();
							req_response = global::g.xjson.to_object(ls_rtn) as g.xdic;
							RespCode = ForestJson.GetItem(req_response, "code");
						}
						
						if (RespCode != "SUCCESS")
						{
							ls_rtn = ForestJson.GetItem(req_response, "msg");
							uf_errorwait("支付超时取消订单失败:" + ls_rtn);
							goto lbl_end;
						}
						// A successful cancel is turned into code 100 so the switch below records
						// a timeout.
						RespCode = "100";
						break;
					}
				}
				else
				{
					// Any other code ends polling and is judged by the switch.
					break;
				}
			}
			switch(RespCode)
			{
				// Only an order still at status 0 is moved to 100.
				case "100":
					//	超时，重试查询超过5次，自动cancel
					ls_sql = string.Format("update vip_orders set status=100,PRORESULT='超时取消订单！' where billid='{0}' and status=0",uf_sqlquote(ls_billid));
					iw_parent.iSQLConn.ExecuteTransaction(ls_sql);
					goto lbl_end;
				// Every other code marks the order status 1 with the raw reply. M10005 is the only
				// code that carries on; the rest show the reply's mark, or msg when mark is empty.
				default:
					ls_sql = string.Format("update vip_orders set status=1,PRORESULT='{1}' where billid='{0}'", uf_sqlquote(ls_billid), uf_sqlquote(ls_rtn));
					iw_parent.iSQLConn.ExecuteTransaction(ls_sql);
					if (RespCode != "M10005")
					{
						uf_errorwait("支付失败(" + RespCode + "):"
						             + ((ForestJson.GetItem(req_response, "mark") == string.Empty)  ? ForestJson.GetItem(req_response, "msg")  : ForestJson.GetItem(req_response, "mark")));
						goto lbl_end;
					}
					break;
			}
			
			// The paying card in the reply, trimmed, must equal the card that was queried or
			// loaded.
			if (ls_card_id != ForestJson.GetItem(req_response, "card_id").Trim())
			{
				uf_errorwait("支付卡号与请求卡号不符!");
				goto lbl_end;
			}
			// ls_passwd holds the reply's paid amount, not a password.
			ls_passwd = ForestJson.GetItem(req_response, "sum_pay");
			
			if (ls_passwd == string.Empty || !base_function.IsNumber(ls_passwd))
			{
				uf_errorwait("错误的支付金额:" + ls_passwd);
				goto lbl_end;
			}
			ld_cash = double.Parse(ls_passwd);
			// Differences below 0.02 are accepted; e.g. 10.01 paid on a 10.00 request passes,
			// 10.03 is rejected.
			if (Math.Abs(ld_money - ld_cash) >= 0.02)
			{
				uf_errorwait("支付金额(" + ls_passwd + ")与请求金额(" + ld_money.ToString("0.00") + ")不符");
				goto lbl_end;
			}

			// A bill without a member takes the paying card as its member. The card is written to
			// sales, Bill and row 1 of the card-info DataWindow, which gets a row if it is empty;
			// cardtype is set from the empty ls_voucherno.
			if ((Bill.vip == null || Bill.vip == string.Empty) && DebitType == "0")
			{
				ls_sql = string.Format("update sales set cardid='{1}',cardtype='{2}' where id={0};", Bill.id.ToString(), uf_sqlquote(ls_card_id), ls_voucherno);
				iw_parent.iSQLConn.ExecuteTransaction(ls_sql);
				Bill.vip = ls_card_id;
				Bill.card_face = ls_card_face;
				Bill.vip_type = ls_voucherno;
				
				if (iw_parent.dw_cardid_info.RowCount == 0)
					iw_parent.dw_cardid_info.InsertRow(0);
				iw_parent.dw_cardid_info.SetItemString(1, "card_id", ls_card_face);
			}
			
			{
				// The tender uses the reply's card id and amount with an empty tender code. This
				// path returns 1 whatever uf_payment returns.
				result = uf_payment(ls_payment, (double)ld_cash, ForestJson.GetItem(req_response, "card_id"), ls_tendercode, ls_card_face, iw_parent.SYS.Organ, ls_billid);
				
				// The reply is extended for the slip: card_money takes rest_balance, with the face
				// value, returngoods and card_xffl 0. A print error is only shown.
				ForestJson.SetItem(req_response, "card_face", ls_card_face);
				ForestJson.SetItem(req_response, "card_money", ForestJson.GetItem(req_response, "rest_balance"));
				ForestJson.SetItem(req_response, "card_xffl", "0");
				ForestJson.SetItem(req_response, "returngoods", Bill.ReturnGoods.ToString());
				
				try{
					List<g.xdic> reqs = new List<g.xdic>();
					reqs.Add(req_response);
					iw_parent.n_printer.uf_printdebit(reqs, ls_payment);
				}catch(Exception ex){uf_errorwait(ex.Message);}
				// Repricing runs only when there is a discount and the card paid at least the
				// promotion lines' discounted total minus 0.01; e.g. sum_cxje 20 and sum_skyh 4
				// need ld_cash of 15.99 or more.
				if(ldec_sum_skyh != 0 && ld_cash >= ldec_sum_cxje - ldec_sum_skyh - 0.01)
				{
					//	更新salesitems中符合刷卡优惠促销的单品优惠金额
					ls_sql = string.Format(
						"update salesitems set salesitems.sum_price = ifnull((select pop_info.spec_price from pop_info where pop_info.code=salesitems.code and pop_info.bill_type='刷卡优惠促销' \r\n" +
						"								and pop_info.spec_price>0 and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.enddate>=pop_info.startdate limit 1) * salesitems.amount,salesitems.sum_sell),\r\n" +
						"							salesitems.selltype=7\r\n" +
						"						where id={0} and exists(select 1 from pop_info where pop_info.code=salesitems.code and pop_info.bill_type='刷卡优惠促销' and pop_info.spec_price>0 and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.enddate>=pop_info.startdate);\r\n"+
						"update salesitems set salesitems.sum_sell = salesitems.sum_price\r\n" +
						"	where salesitems.id={0} and salesitems.selltype=7 and salesitems.sum_sell > salesitems.sum_price;",Bill.id);
						// Promotion lines get sum_price = spec_price × amount and selltype 7;
						// sum_sell then drops to sum_price where it was higher, and the bill is
						// reloaded.
						iw_parent.iSQLConn.ExecuteTransaction(ls_sql);
						uf_reload_billinfo();
				}
				
				// The success path closes the shared connection itself, since it returns before
				// lbl_end.
				if (this.zgcard != null)
					this.zgcard.Close();
				return 1;
			}
			
			// Every failure path after the server connect jumps here so the connection is closed,
			// as the success path above closes it too.
			lbl_end:
			if (this.zgcard != null)
				this.zgcard.Close();
			return 0;
		}
		
		/// <summary>
		/// Same flow as ue_key_weixin for 支付宝. Here the id is not cut to 20 characters, a Total
		/// field carries the full bill total, and no order_sn is set.
		/// </summary>
		public int ue_key_alipay()
		{
//			支付宝支付,需根据单号生成条码
//			自动生成SubDate+收银机号+小票号,微支付必须为20位,支付宝必须低于20位
			
			decimal ld_pay_zero;
			
			string ls_card_id = string.Empty;
			string ls_subject = string.Empty;
			DialogResult li_Result;
			g.xdic li_req = new g.xdic();
			string ls_billid = string.Empty;
			
			ld_pay_zero = 0;
			
			ls_billid = DateTime.Now.Ticks.ToString();
			// 6 date digits, 6 tick digits and the receipt, so the length is 12 plus the receipt's
			// length.
			ls_billid = DateTime.Now.ToString("yyMMdd") + ls_billid.Substring(ls_billid.Length - 6) + Bill.receipt;
			
			if (Bill.id <= 0)
			{
				uf_errorwait("平台支付消费必须录入商品!");
				return 0;
			}
			
			if (iCommand != string.Empty)
			{
				if (!base_function.IsNumber(iCommand))
				{
					uf_errornowait("无效支付金额");
					return 0;
				}
				ld_pay_zero = decimal.Parse(iCommand);
			}
			else
				ld_pay_zero = Bill.pay_total - Bill.paid;

			
			if (ld_pay_zero > Bill.pay_total - Bill.paid)
			{
				uf_errornowait("付款金额大于可支付金额");
				return 0;
			}

			if (ld_pay_zero <= 0)
			{
				uf_errorwait("支付金额必须大于零!");
				return 0;
			}
			
			w_invoice inv = new w_invoice();
			inv.Title = "请扫描付款码";
			li_Result = inv.ShowDialog(iw_parent);
			if (li_Result != DialogResult.OK)
				return 0;
			if (inv.Tag == null)
				return 0;
			ls_card_id = inv.Tag.ToString();
			if (ls_card_id.Length < 10)
			{
				uf_errorwait("支付付款码不正确!");
				return 0;
			}
			
			ForestJson.SetItem(li_req, "Func", "createandpay");
			ForestJson.SetItem(li_req, "product_code", "BARCODE_PAY_OFFLINE");
			ForestJson.SetItem(li_req, "dynamic_id_type", "bar_code");
			ForestJson.SetItem(li_req, "dynamic_id", ls_card_id);
			ForestJson.SetItem(li_req, "ScanPayNo", ls_card_id);
			ForestJson.SetItem(li_req, "subject", ls_subject);
			ForestJson.SetItem(li_req, "out_trade_no", ls_billid);
			ForestJson.SetItem(li_req, "Total", Bill.pay_total.ToString());
			ForestJson.SetItem(li_req, "total_fee", ld_pay_zero.ToString("0.00"));
			ForestJson.SetItem(li_req, "sum_pay", ld_pay_zero.ToString("0.00"));
			
			ForestJson.SetItem(li_req, "PayType", "支付宝");
			ForestJson.SetItem(li_req, "payment", "支付宝");
			ForestJson.SetItem(li_req, "name", iw_parent.SYS.name);
			ForestJson.SetItem(li_req, "AppName", "Maxpos");
			ForestJson.SetItem(li_req, "organ", iw_parent.SYS.Organ);
			
			ForestJson.SetItem(li_req, "billid", ls_billid);
			ForestJson.SetItem(li_req, "posid", iw_parent.SYS.posid);
			ForestJson.SetItem(li_req, "receid", Bill.receid);
			ForestJson.SetItem(li_req, "receipt", Bill.receipt);
			ForestJson.SetItem(li_req, "card_id", ls_card_id);
			ForestJson.SetItem(li_req, "card_face", ls_card_id);
			ForestJson.SetItem(li_req, "returngoods", Bill.ReturnGoods.ToString());
			ForestJson.SetItem(li_req, "sum_pay", ld_pay_zero.ToString("0.00"));
			ForestJson.SetItem(li_req, "resume", "消费");
			ForestJson.SetItem(li_req, "state", "-1");

			return uf_onlinepay(li_req, "");
		}
		
		//	转义SQL字符串中的引号和反斜杠
		private static string uf_sqlquote(string as_value)
		{
			// Null becomes empty. Backslashes are doubled and single quotes doubled, so a'b\c
			// becomes a''b\\c inside a quoted SQL literal.
			if (as_value == null)
				return string.Empty;
			return as_value.Replace("\\", "\\\\").Replace("'", "''");
		}
		
	}

}
