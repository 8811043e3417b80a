/*
 * Loads this terminal's settings into the shared SYS state and uses them to take an online payment
 * and record it against the open bill. uf_initial_system merges pos_config and posetup rows into
 * SYS.posetup and then derives the printer, drawer, line display, bank and member settings from
 * them. uf_onlinepay writes or reuses a vip_orders row and sends the request through zgcard. It
 * then polls the trade status until it succeeds, fails or is cancelled on timeout, and hands a
 * confirmed amount to uf_payment. uf_payment writes the salestender row and updates the payinfo
 * and total grids, and uf_refresh rebuilds every grid for Bill.id from the database.
 */
using System;
using System.Collections.Generic;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		public int uf_initial_system()
		{
			string sql = string.Empty;
			string ls_shopname = string.Empty;
			System.Data.IDataReader reader = null;
			iw_parent.SYS.posid = base_function.GetLocalComputerName();
			// Removes posetup and keymap rows that belong to any other posid, so the queries below
			// only see rows for this computer's name.
			sql = string.Format("delete from posetup where posid<>'{0}';delete from keymap where posid<>'{0}';", iw_parent.SYS.posid);
			iw_parent.iSQLConn.Execute(sql);
			sql = string.Format("select name from sys_organ where corpid='{0}' and code='{1}'", Program.CorpID, Program.Organ);
			ls_shopname = iw_parent.iSQLConn.GetString(sql);
			iw_parent.SYS.posetup["ShopName"] = ls_shopname;
			// Precedence is organ-specific pos_config first, then 'ALL' rows this organ does not
			// override, then this terminal's posetup items that appear in no pos_config row. Each
			// item therefore comes from exactly one source. For example, a code present for both
			// the organ and 'ALL' takes the organ's message.
			sql = string.Format(
@"select code as item,message as value from pos_config where organ='{0}'
			union all
			select code as item,message as value from pos_config where organ='ALL' and code not in (select code from pos_config p1 where p1.organ='{0}')
			union all
			select item,value from posetup where posid='{1}' and item not in (select code from pos_config where organ='{0}' or organ='ALL')"
										, iw_parent.SYS.Organ, iw_parent.SYS.posid);
			reader = iw_parent.iSQLConn.GetReader(sql);
			while (reader.Read())
			{
				ls_shopname = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
				// Rows with a null or empty item name are skipped so they never become a posetup
				// key.
				if (ls_shopname == string.Empty) { continue; }
				iw_parent.SYS.posetup[ls_shopname] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
			}
			reader.Close();
			try
			{
				// Any failure while reading MAC addresses is swallowed and leaves the MAC entry as
				// it was.
				iw_parent.SYS.posetup["MAC"] = string.Join(",", base_function.GetLocalMacList());
			}
			catch { }
			if (iw_parent.SYS.posetup["MAXPOS_PRNCHK"] == string.Empty) iw_parent.SYS.posetup["MAXPOS_PRNCHK"] = iw_parent.SYS.posetup["check_print"];
			// Scale settings are fixed here: only the touch build turns the scale on, and type and
			// port are constant.
			iw_parent.SYS.posetup["UseWeigthScale"] = Program.IsTouchApplication ? "YES" : "NO";
			iw_parent.SYS.posetup["ScaleType"] = "VTOP";
			iw_parent.SYS.posetup["ScalePort"] = "COM1";
			iw_parent.SYS.receid = Program.User;
			reader = iw_parent.iSQLConn.GetReader("select name from receiver where code='{0}'", iw_parent.SYS.receid);
			if (reader.Read())
			{
				iw_parent.SYS.name = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
			}
			reader.Close();
			ls_shopname = iw_parent.SYS.posetup["sys_hjtm"];
			// Only a non-empty value other than "YES" forces "NO"; an empty value keeps whatever
			// sys_hjtm already held.
			if (ls_shopname != "YES" && ls_shopname != string.Empty) iw_parent.SYS.sys_hjtm = "NO";
			iw_parent.SYS.hjtm_fs = iw_parent.SYS.posetup["price_barcode_plu"];
			// A value of "NO" in any case selects "商品编号"; anything else, empty included, selects
			// "PLU".
			iw_parent.SYS.hjtm_fs = iw_parent.SYS.hjtm_fs.ToUpper() == "NO" ? "商品编号" : "PLU";
			ls_shopname = iw_parent.SYS.posetup["sys_hjtm6"];
			// Only 0, 1 or 2 are accepted as precision, so int.Parse cannot throw here; other
			// values keep the current hjtm_prec.
			if (ls_shopname == "0" || ls_shopname == "1" || ls_shopname == "2")
				iw_parent.SYS.hjtm_prec = int.Parse(ls_shopname);
			iw_parent.SYS.BankPrinter = iw_parent.SYS.posetup["printer_debit"];
			// "DEBIT" in any case selects "凭证打印机"; every other value, empty included, selects
			// "收银打印机".
			if (iw_parent.SYS.BankPrinter.ToUpper() != "DEBIT") iw_parent.SYS.BankPrinter = "收银打印机";
			else iw_parent.SYS.BankPrinter = "凭证打印机";
			iw_parent.SYS.corpid = Program.CorpID;
			iw_parent.SYS.Organ = Program.Organ;
			//收银打印机
			iw_parent.SYS.PrinterType = iw_parent.SYS.posetup["Printer_Mode"];
			iw_parent.SYS.PrinterPort = iw_parent.SYS.posetup["Printer_Dev"];
			// When posetup gives no printer mode, type, name and port all come from the DevConfig
			// options instead, with the port defaulting to LPT1.
			if (iw_parent.SYS.PrinterType == string.Empty)
			{
				iw_parent.SYS.PrinterType = Program.Options.GetString("DevConfig", "PrinterType", "");
				iw_parent.SYS.PrinterName = Program.Options.GetString("DevConfig", "PrinterName", "");  
				iw_parent.SYS.PrinterPort = Program.Options.GetString("DevConfig", "PrinterPort", "LPT1");
			}
			// Final defaults so PrinterType and PrinterPort are never empty after this point.
			if (iw_parent.SYS.PrinterType == string.Empty) iw_parent.SYS.PrinterType = "通用驱动";
			if (iw_parent.SYS.PrinterPort == string.Empty) iw_parent.SYS.PrinterPort = "LPT1";

			ls_shopname = iw_parent.SYS.posetup["printer_dev"];
			// A non-empty printer_dev entry overrides the port chosen above, including one taken
			// from the options.
			if (ls_shopname != string.Empty)
				iw_parent.SYS.PrinterPort = ls_shopname;
            
			//凭单打印机
			ls_shopname = iw_parent.SYS.posetup["report_printer"];
			// Every value except exactly "收银打印机" selects "凭证打印机"; that value leaves ReportPrinter
			// unchanged.
			if (ls_shopname != "收银打印机") iw_parent.SYS.ReportPrinter = "凭证打印机";

			//抬头打印机
			ls_shopname = iw_parent.SYS.posetup["printer_dev_debit"];
			iw_parent.SYS.ReceiptPrinterPort = ls_shopname;
			// An empty, "NULL" or "NUL" port makes the receipt printer copy the main printer. The
			// copy happens before the default Windows printer lookup below, so ReceiptPrinterName
			// takes PrinterName as it stands here.
			if (iw_parent.SYS.ReceiptPrinterPort == string.Empty || iw_parent.SYS.ReceiptPrinterPort == "NULL" || iw_parent.SYS.ReceiptPrinterPort == "NUL")
			{
				iw_parent.SYS.ReceiptPrinterName = iw_parent.SYS.PrinterName;
				iw_parent.SYS.ReceiptPrinterType = iw_parent.SYS.PrinterType;
				iw_parent.SYS.ReceiptPrinterPort = iw_parent.SYS.PrinterPort;
			}

			//钱箱
			iw_parent.SYS.DrawerType = Program.Options.GetString("DevConfig", "DrawerType", "打印机开钱箱");
			iw_parent.SYS.DrawerName = Program.Options.GetString("DevConfig", "DrawerName");
			// The drawer name falls back to the posetup PRINTER_TYPE entry when the options give
			// none.
			if (iw_parent.SYS.DrawerName == string.Empty) iw_parent.SYS.DrawerName = iw_parent.SYS.posetup["PRINTER_TYPE"];

			if (iw_parent.SYS.PrinterType == "WINDOWS驱动" && iw_parent.SYS.PrinterName == string.Empty)
			{
				// A new PrintDocument's PrinterSettings name the system default printer, which
				// fills the gap for the Windows driver.
				iw_parent.SYS.PrinterName = new System.Drawing.Printing.PrintDocument().PrinterSettings.PrinterName;
			}

			//客显
			ls_shopname = iw_parent.SYS.posetup["linedisplay_type"];
			// posetup wins over the DevConfig options; both type and port are stored upper-cased,
			// with PDVF8N and COM2 as option defaults.
			if (ls_shopname != string.Empty) iw_parent.SYS.LineDisplayType = ls_shopname.ToUpper();
			else iw_parent.SYS.LineDisplayType = Program.Options.GetString("DevConfig", "LineDisplay_Type", "PDVF8N").ToUpper();
			ls_shopname = iw_parent.SYS.posetup["linedisplay_dev"];
			if (ls_shopname != string.Empty) iw_parent.SYS.LineDisplayPort = ls_shopname.ToUpper();
			else iw_parent.SYS.LineDisplayPort = Program.Options.GetString("DevConfig", "LineDisplay_Port", "COM2").ToUpper();
            
			//会员价
			ls_shopname = iw_parent.SYS.posetup["MempriceON"];
			// An explicit YES or NO is taken as is. Otherwise member_manage_type "2" turns member
			// prices on, and any other value leaves MempriceON unchanged.
			if (ls_shopname != "YES" && ls_shopname != "NO")
			{
				ls_shopname = iw_parent.SYS.posetup["member_manage_type"];
				if (ls_shopname == "2") iw_parent.SYS.MempriceON = "YES";
			}
			else
			{
				iw_parent.SYS.MempriceON = ls_shopname;
			}
			// 银联参数
			sql = string.Format("select value from posetup where posid='{0}' and item='creditcard_type' limit 1 ", iw_parent.SYS.posid);
			// A posetup row for this posid wins. Otherwise the ORDER BY ranks the organ's own
			// pos_config row ahead of the 'ALL' row, and LIMIT 1 keeps the first one.
			if (iw_parent.iSQLConn.Exists(sql))
			{
				iw_parent.SYS.BankType = iw_parent.iSQLConn.GetString(sql);
			}
			else
			{
				sql = string.Format("select message from pos_config where code='BankType' and (organ='{0}' or organ='ALL') order by (case when organ='{0}' then 0 else 1 end) limit 1", iw_parent.SYS.Organ);
				iw_parent.SYS.BankType = iw_parent.iSQLConn.GetString(sql);
			}
			sql = string.Format("select value from posetup where posid='{0}' and item='printcredit' limit 1 ", iw_parent.SYS.posid);
			// Same two-step lookup as BankType: terminal row first, then the organ row before the
			// 'ALL' row.
			if (iw_parent.iSQLConn.Exists(sql))
			{
				iw_parent.SYS.PrintCredit = iw_parent.iSQLConn.GetString(sql);
			}
			else
			{
				sql = string.Format("select message from pos_config where code='PrintCredit' and (organ='{0}' or organ='ALL') order by (case when organ='{0}' then 0 else 1 end) limit 1", iw_parent.SYS.Organ);
				iw_parent.SYS.PrintCredit = iw_parent.iSQLConn.GetString(sql);
			}
			// Uses Program.Organ, which is the same value SYS.Organ was given above.
			sql = string.Format("select message from pos_config where code='VNT_MESSAGE' and (organ='{0}' or organ='ALL') order by (case when organ='{0}' then 0 else 1 end) limit 1 ", Program.Organ);
			iw_parent.SYS.VNT_MESSAGE = iw_parent.iSQLConn.GetString(sql);
			sql = string.Format("select message from pos_config where code='AUTOFX_FS' and (organ='{0}' or organ='ALL') order by (case when organ='{0}' then 0 else 1 end) limit 1", iw_parent.SYS.Organ);
			iw_parent.SYS.AUTOFX_FS = iw_parent.iSQLConn.GetString(sql);
			sql = string.Format("select message from pos_config where code='SUPERVIP' and (organ='{0}' or organ='ALL') order by (case when organ='{0}' then 0 else 1 end) limit 1", iw_parent.SYS.Organ);
			iw_parent.SYS.SUPER_VIP = iw_parent.iSQLConn.GetString(sql);
			sql = string.Format("select message from pos_config where code='SpecsVip' and (organ='{0}' or organ='ALL') order by (case when organ='{0}' then 0 else 1 end) limit 1", iw_parent.SYS.Organ);
			iw_parent.SYS.SpecsVip = iw_parent.iSQLConn.GetString(sql);
			sql = string.Format("select message from pos_config where code='VIP_STORE' and (organ='{0}' or organ='ALL') order by (case when organ='{0}' then 0 else 1 end) limit 1", iw_parent.SYS.Organ);
			// Stored upper-cased so later comparisons against upper-case words match regardless of
			// configured case.
			iw_parent.SYS.VIP_STORE = iw_parent.iSQLConn.GetString(sql).ToUpper();
			sql = string.Format("select message from pos_config where code='ScreenClear' and (organ='{0}' or organ='ALL') order by (case when organ='{0}' then 0 else 1 end) limit 1", iw_parent.SYS.Organ);
			iw_parent.SYS.ScreenClear = iw_parent.iSQLConn.GetString(sql).ToUpper();
			iw_parent.SYS.ReadWebOrder = Program.Options.GetString("Main", "ReadWebOrder", "NO");
			
			ls_shopname = iw_parent.SYS.posetup["nfc_type"];
			// Only the listed reader model changes the VIP device type; any other nfc_type leaves
			// it as it was.
			switch (ls_shopname)
			{
			case "明华澳汉RF-EYE-U010":
				Maxvip.VipDevice.DeviceType = "Maxvip.DeviceBabyU010";
				break;
			}
			// Every path through initialisation returns 1.
			return 1;
		}
		
		/// <summary>
		/// 发起在线支付
		/// </summary>
		public int uf_onlinepay(g.xdic js, string as_billid = "")
		{
			string ls_cardid = string.Empty;
			string sql = string.Empty;
			string ls_prnfile = string.Empty;
			string ls_result = string.Empty;
			double ld_sum_pay = 0;
			string ls_payment = string.Empty;
			double ld_amount = 0;
			string ls_amount = string.Empty;
			int li_times = 0;
			int value = 0;
			g.xdic res = new g.xdic();
			string ls_sign = string.Empty;
			string ls_state = string.Empty;
			string ls_status = string.Empty;
			string ls_ret = string.Empty;
			string ls_ordNo = string.Empty;
			string ls_mesg = string.Empty;
			bool lb_reloadP4 = false;
			bool lb_busying = false;
			bool lb_failed = false;

			// Null arguments become empty values, so the checks below only need to compare against
			// string.Empty.
			if ((object)as_billid == null) as_billid = string.Empty;
			if ((object)js == null) js = new g.xdic();
			try
			{
				// The connection is opened before anything else; if it fails, the message is shown
				// and 0 is returned after closing.
				zgcard = uf_server_connect("ServerConfig");
			}
			catch (System.Exception e)
			{
				uf_errorwait(e.Message);
				return uf_onlinepay_close();
			}
			// With a billid, the method resumes an existing order. It reloads the vip_orders row
			// and never calls OnlinePay, so ls_result stays empty and the loop below goes straight
			// to GetOnlinePayResult.
			if (as_billid != string.Empty)
			{
				sql = string.Format("select * from vip_orders where billid='{0}'", uf_sqltext(as_billid));

				var sqlq = iw_parent.iSQLConn.GetSQLJSon(sql) as List<g.xdic>;
				// No stored order means 0 is returned at once.
				if (sqlq.Count <= 0)
				{
					uf_errorwait("未能正确查找订单信息");
					return 0;
				}
				js = sqlq[0];
				ls_payment = ForestJson.GetItem(js, "payment");
				ls_amount = ForestJson.GetItem(js, "sum_pay");
				if (!base_function.IsNumber(ls_amount))
				{
					uf_errorwait("无效的付金额金额!");
					return 0;
				}
				ld_amount = double.Parse(ls_amount);
				// The whole stored row, serialised, is the request text used for later status and
				// cancel calls.
				ls_sign = g.xjson.to_string((object)js);
			}
			else
			{
				// A new payment takes payment, sum_pay, card_id and billid from the caller's js
				// object.
				ls_payment = ForestJson.GetItem(js, "payment");
				ls_amount = ForestJson.GetItem(js, "sum_pay");
				ls_ret = ForestJson.GetItem(js, "card_id");
				as_billid = ForestJson.GetItem(js, "billid");
				ls_cardid = ls_ret;

				if (!base_function.IsNumber(ls_amount))
				{
					uf_errorwait("无效的付金额金额!");
					return 0;
				}
				ld_amount = double.Parse(ls_amount);
				sql = string.Format("select 1 from vip_orders where billid='{0}'", uf_sqltext(as_billid));
				// An existing vip_orders row for this billid is reused rather than inserted again.
				lb_busying = iw_parent.iSQLConn.Exists(sql);
				if (!lb_busying)
				{
					// The row is copied from sales where id is Bill.id, with state -1. If that
					// sales row is missing nothing is inserted, which the existence check after it
					// catches. Depart and debittype are written empty, and paytype and payment
					// both take ls_payment.
					sql = string.Format(
@"insert into vip_orders(paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume)
				select '{7}' as paytype,'{0}' as billid,'{1}' as organ,'{2}' as depart,'{3}' as posid,'{4}' as receid,'{5}' as receipt,
						'{6}' as debittype,'{7}' as payment,'{8}' as card_id,'{11}' as card_face,{9} as sum_pay,-1,'消费' from sales where id={10}"
						, uf_sqltext(as_billid), iw_parent.SYS.Organ, ls_ordNo, iw_parent.SYS.posid, Bill.receid, Bill.receipt,
						"", uf_sqltext(ls_payment), uf_sqltext(ls_ret), ld_amount.ToString("0.00"), Bill.id.ToString(), uf_sqltext(ls_cardid));
					iw_parent.iSQLConn.ExecuteTransaction(sql);
					sql = string.Format("select 1 from vip_orders where billid='{0}'", uf_sqltext(as_billid));
					lb_busying = iw_parent.iSQLConn.Exists(sql);
					if (!lb_busying)
					{
						uf_errorwait("POS数据写入vip_orders失败!");
						return uf_onlinepay_close();
					}
				}
				// The serialised js object is both the request sent to OnlinePay and the key
				// passed to the later status and cancel calls.
				ls_sign = g.xjson.to_string((object)js);
				try
				{
					u_infobox.setinfo("正在支付,请等待......");
					ls_result = zgcard.OnlinePay(ls_sign);
				}
				catch { throw; }
				finally
				{
					u_infobox.setinfo("");
				}
				if (zgcard.IsCompleted != 1)
				{
					// The error text is copied to the clipboard as well as shown, then the
					// connection is closed and 0 returned.
					System.Windows.Forms.Clipboard.SetData(System.Windows.Forms.DataFormats.Text, zgcard.ErrorMessage);
					uf_errorwait(zgcard.ErrorMessage);
					return uf_onlinepay_close();
				}
			}
			// Polling loop. It ends by break once ls_status is set, or returns on any failure.
			while (true)
			{
				// Replies of 20 characters or fewer are treated as carrying no status; a parse
				// error is swallowed and leads to a fresh status query.
				if (ls_result.Length > 20)
				{
					res = new g.xdic();
					try
					{
						res = g.xjson.to_object(ls_result) as g.xdic;
						ls_state = ForestJson.GetItem(res, "trade_status");
					}
					catch { }
				}
				// Asks the server for the current result. An exception or IsCompleted other than 1
				// ends the payment with the error shown.
				if (ls_result.Length <= 20 || ls_state == string.Empty)
				{
					lb_failed = false;
					try
					{
						ls_result = zgcard.GetOnlinePayResult(ls_sign);
						if (zgcard.IsCompleted != 1) lb_failed = true;
					}
					catch
					{
						lb_failed = true;
					}
					if (lb_failed)
					{
						System.Windows.Forms.Clipboard.SetData(System.Windows.Forms.DataFormats.Text, zgcard.ErrorMessage);
						uf_errorwait(zgcard.ErrorMessage);
						return uf_onlinepay_close();
					}
					res = new g.xdic();
					// This parse is not guarded, so malformed status text throws out of the
					// method.
					res = g.xjson.to_object(ls_result) as g.xdic;
					ls_state = ForestJson.GetItem(res, "trade_status");
				}
				ls_mesg = ForestJson.GetItem(res, "sub_msg");
				switch (ls_state)
				{
				// The waiting dialog is shown modally only on the first WAIT_BUYER_PAY. Each later
				// pass sleeps 200 ms.
				case "WAIT_BUYER_PAY":
					if (!lb_reloadP4)
					{
						(new w_maxpos_waiting()).ShowDialog(iw_parent);
						lb_reloadP4 = true;
					}
                    System.Threading.Thread.Sleep(200);
					li_times++;
					// On the 21st wait, which is at least about 4.2 seconds of sleeping plus query
					// time, the order is cancelled. Only code "SUCCESS" or "10000" counts as a
					// successful cancel, which leaves ls_status "100".
					if (li_times > 20)
					{
						ls_result = zgcard.OnlinePayCancel(ls_sign);
						if (zgcard.IsCompleted != 1)
						{
							System.Windows.Forms.Clipboard.SetData(System.Windows.Forms.DataFormats.Text, zgcard.ErrorMessage);
							uf_errorwait(zgcard.ErrorMessage);
							return uf_onlinepay_close();
						}
						res = new g.xdic();
						res = g.xjson.to_object(ls_result) as g.xdic;
						ls_state = ForestJson.GetItem(res, "code");
						if (ls_state != "SUCCESS" && ls_state != "10000")
						{
							ls_result = ForestJson.GetItem(res, "msg");
							uf_errorwait("支付超时取消订单失败:" + ls_result);
							return uf_onlinepay_close();
						}
						ls_status = "100";
						break;
					}
					// Clearing the result forces a fresh GetOnlinePayResult call on the next pass.
					ls_result = string.Empty;
					continue;
				case "TRADE_CLOSED":
					ls_status = "FAIL";
					// TRADE_CLOSED replaces the server message with a fixed one.
					ls_mesg = "余额不足或其它原因，交易关闭！";
					break;
				case "TRADE_PENDING":
					ls_status = "FAIL";
					break;
				case "FAIL":
					ls_status = "FAIL";
					break;
				case "TRADE_SUCCESS":
				case "TRADE_FINISHED":
					ls_status = "SUCCESS";
					break;
				// An empty status copies sub_msg from the request object but leaves ls_status
				// empty, so it ends in the failure branch below.
				case "":
					ls_state = ForestJson.GetItem(js, "sub_msg");
					break;
				}
				// Any unrecognised or empty status reaches the update below. It only marks rows
				// whose status is still 0 with status 100 and the message, then shows the failure.
				if (ls_status != string.Empty) break;
				sql = string.Format("update vip_orders set status=100,PRORESULT='{1}' where billid='{0}' and status=0", uf_sqltext(as_billid), uf_sqltext(ls_mesg));
				iw_parent.iSQLConn.ExecuteTransaction(sql);
				uf_errorwait("支付失败:" + (ls_mesg == string.Empty ? ls_state : ls_mesg));
				return uf_onlinepay_close();
			}
			switch (ls_status)
			{
			// Cancelled on timeout: only rows still at status 0 get status 100 and the timeout
			// note, and 0 is returned.
			case "100":
				sql = string.Format("update vip_orders set status=100,PRORESULT='超时取消订单！' where billid='{0}' and status=0", uf_sqltext(as_billid));
				iw_parent.iSQLConn.ExecuteTransaction(sql);
				return uf_onlinepay_close();
			default:
				// Every other outcome stores the raw reply text in PRORESULT before checking for
				// success.
				sql = string.Format("update vip_orders set PRORESULT='{1}' where billid='{0}'", uf_sqltext(as_billid), uf_sqltext(ls_result));
				iw_parent.iSQLConn.ExecuteTransaction(sql);
				if (ls_status != "SUCCESS")
				{
					uf_errorwait("支付失败(" + ls_state + "):" + ls_mesg);
					return uf_onlinepay_close();
				}
				break;
			}
			// Each payment type reads its own amount field and receipt template. Any other payment
			// keeps the sum_pay read earlier and has no template, so nothing is printed.
			switch (ls_payment)
			{
			case "支付宝":
				ls_amount = ForestJson.GetItem(res, "total_amount");
				ls_cardid = ForestJson.GetItem(res, "buyer_logon_id");
				ls_ret = ls_cardid;
				ls_prnfile = Jalmevik.NoName.ApplicationPath + "\\PrnStyle\\支付宝凭条\\支付宝凭条.txt";
				break;
			case "微支付":
				ls_amount = ForestJson.GetItem(res, "SaleMoney");
				ls_prnfile = Jalmevik.NoName.ApplicationPath + "\\PrnStyle\\微支付凭条\\微支付凭条.txt";
				break;
			}
			if (ls_amount == string.Empty || !base_function.IsNumber(ls_amount))
			{
				uf_errorwait("错误的支付金额:" + ls_amount);
				return uf_onlinepay_close();
			}
			ld_sum_pay = double.Parse(ls_amount);
			// Exact comparison of parsed values. For example, a request of "12.50" and a reply of
			// "12.5" both parse to 12.5 and pass.
			if (ld_amount != ld_sum_pay)
			{
				uf_errorwait("支付金额(" + ls_amount + ")与请求金额(" + ld_amount.ToString("0.00") + ")不符");
				return uf_onlinepay_close();
			}
			// Records the tender against this billid with status 0. Its result becomes this
			// method's return value: 1 when recorded, 0 when uf_payment refuses.
			value = uf_payment(ls_payment, (double)ld_amount, ls_cardid, "", "", iw_parent.SYS.Organ, as_billid, 0);
			sql = string.Format("update vip_orders set status=1 where billid='{0}'", uf_sqltext(as_billid));
			iw_parent.iSQLConn.ExecuteTransaction(sql);
			// Extra fields are added to the reply only so the receipt template can print them.
			ForestJson.SetItem(res, "card_face", ls_ret);
			ForestJson.SetItem(res, "returngoods", Bill.ReturnGoods.ToString());
			ForestJson.SetItem(res, "sum_pay", ld_amount.ToString("0.00"));
			ForestJson.SetItem(res, "receid", iw_parent.SYS.receid);
			ForestJson.SetItem(res, "posid", iw_parent.SYS.posid);
			ForestJson.SetItem(res, "receipt", Bill.receipt);
			try
			{
				List<g.xdic> l_print = new List<g.xdic>();
				l_print.Add(res);
	            // Printing happens only when the template file exists; print errors are shown but
	            // do not change the return value.
	            if (System.IO.File.Exists(ls_prnfile))
	                iw_parent.n_printer.uf_print_onlinepay(l_print, ls_prnfile, ls_payment);			
	        }
			catch (System.Exception e)
			{
				uf_errorwait(e.Message);
			}
			uf_onlinepay_close();
			return value;
		}

		private int uf_onlinepay_close()
		{
			// Closes the connection when one exists. It always returns 0, so failure paths can
			// return its result directly.
			if (zgcard != null) zgcard.Close();
			return 0;
		}

		private static string uf_sqltext(string as_value)
		{
			// Doubles every single quote for use inside SQL literals, and null becomes empty. For
			// example, a'b becomes a''b.
			return as_value == null ? string.Empty : as_value.Replace("'", "''");
		}
	
		public int uf_payment(string as_payment, double ad_pay, string as_cardid, string as_cardtype, string as_cardface, string as_organ_code)
		{
			// Convenience overload with no billid and status 0.
			return uf_payment(as_payment, ad_pay, as_cardid, as_cardtype, as_cardface, as_organ_code, "");
		}
	
		public int uf_payment(string as_payment, double ad_pay, string as_cardid, string as_cardtype, string as_cardface, string as_organ_code, string as_billid, int ai_status = 0)
		{
			string sql = string.Empty;
			int li_line = 0;
			int li_row = 0;
			double ld_data = 0;
			System.Data.IDataReader reader = null;
			string ls_tender = string.Empty;
			double ld_linno2 = 0; //之前已付款金额
			decimal d;
			d = default(decimal);
			// Nothing is recorded without a bill id and at least one line. A pay amount of zero or
			// less is accepted only with the billid "收银存零".
			if (Bill.id <= 0) return 0;
			if (Bill.lastrow < 1) return 0;
			if (ad_pay <= 0 && as_billid != "收银存零") return 0;
			if (as_payment == "提货卡" || as_payment == "储值卡" || as_payment == "平台支付")
			{
				// A member top-up sale, or one holding either of the listed item codes, cannot be
				// paid with these three payment types.
				sql = string.Format("select 1 from sales where id={0} and roomid='会员充值'\r\n" +
					"union all\r\n" +
					"select 1 from salesitems where id={0} and code in ('28888888','27777777')", Bill.id);
				if (iw_parent.iSQLConn.Exists(sql)) { uf_errorwait("会员充值不允许用当前付款方式支付！"); return 0; }
			}
			if (as_payment == "现金")
			{
				// Cash is kept on a single tender line. The existing line number and the amount
				// already paid are read so the line can be replaced instead of duplicated.
				sql = string.Format("select max(line_no),sum(sum_sell) from salestender where id={0} and payment='{1}'", Bill.id.ToString(), uf_sqltext(as_payment));
				reader = iw_parent.iSQLConn.GetTableReader(sql);
				if (reader.Read())
				{
					li_line = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
					ld_linno2 = reader.IsDBNull(1) ? 0 : (double)reader.GetDecimal(1);
				}
				reader.Close();
			}
			else if (as_payment == "储值卡" && as_billid == "待结帐")
			{
				// A "待结帐" stored-value payment is likewise merged per card id.
				sql = string.Format("select max(line_no),sum(sum_sell) from salestender where id={0} and payment='{1}' and cardid='{2}'", Bill.id.ToString(), uf_sqltext(as_payment), uf_sqltext(as_cardid));
				reader = iw_parent.iSQLConn.GetTableReader(sql);
				if (reader.Read())
				{
					li_line = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
					ld_linno2 = reader.IsDBNull(1) ? 0 : (double)reader.GetDecimal(1);
				}
				reader.Close();
			}
			if (li_line == 0)
			{
				sql = "select max(line_no) from salestender where id=" + Bill.id.ToString();
				reader = iw_parent.iSQLConn.GetReader(sql);
				if (reader.Read())
				{
					li_line = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
					li_line++;
				}
				reader.Close();

				sql = string.Format("insert into salestender(id,line_no,selldate,payment,sum_sell,cardType,cardid,card_face,organ,billid,status)\r\n" + "values({0},{1},'{2}','{3}',{4},'{5}','{6}','{7}','{8}','{9}',{10});", Bill.id.ToString(), li_line.ToString(), System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), uf_sqltext(as_payment), ad_pay.ToString("0.00"), uf_sqltext(as_cardtype), uf_sqltext(as_cardid), uf_sqltext(as_cardface), uf_sqltext(as_organ_code), uf_sqltext(as_billid), ai_status.ToString());
			}
			else
			{
				// Replaces, not adds to, the line's amount. For example, cash of 50 followed by
				// cash of 80 leaves the line at 80, and the totals below grow by 30.
				sql = string.Format("update salestender set sum_sell = {1} where id={0} and line_no={2}", Bill.id.ToString(), ad_pay.ToString("0.00"), li_line.ToString());
			}
			try
			{
				iw_parent.iSQLConn.ExecuteTransaction(sql);
			}
			catch (System.Exception e)
			{
				// When the database write fails, the grids and totals are left untouched and 0 is
				// returned.
				uf_errorwait(e.Message);
				return 0;
			}
			li_row = 0;
			switch (as_payment)
			{
			case "现金":
				// Only cash reuses an existing payinfo row; every other payment appends a new row.
				li_row = iw_parent.dw_payinfo.FindRow("payment='" + as_payment + "'", 1, iw_parent.dw_payinfo.RowCount);
				break;
			}
			if (li_row == 0) li_row = iw_parent.dw_payinfo.InsertRow(0);
			iw_parent.dw_payinfo.SetItemString(li_row, "payment", as_payment);
			iw_parent.dw_payinfo.SetItemString(li_row, "card_face", as_cardface);
			iw_parent.dw_payinfo.SetItemString(li_row, "cardid", as_cardid);
			iw_parent.dw_payinfo.SetItemString(li_row, "cardType", as_cardtype);
			iw_parent.dw_payinfo.SetItemString(li_row, "organ", as_organ_code);
			iw_parent.dw_payinfo.SetItemDouble(li_row, "sum_sell", ad_pay);
			// line_no in the grid is the grid row number, which need not match the salestender
			// line_no.
			iw_parent.dw_payinfo.SetItemDouble(li_row, "line_no", li_row);
			// Adds only the difference from the amount already on the merged line, so replacing a
			// cash line does not count it twice.
			Bill.paid += (decimal)ad_pay - (decimal)ld_linno2;
			iw_parent.dw_total.SetRedrawOff();
			if (iw_parent.dw_total.RowCount == 0) iw_parent.dw_total.InsertRow(0);
			ld_data = iw_parent.dw_total.IsItemNull(1, "tender") ? 0 : iw_parent.dw_total.GetItemDouble(1, "tender");
			// Negative stored-value card amounts change Bill.paid but are kept out of the tender
			// total.
			if (!(as_payment == "储值卡" && ad_pay < 0)) iw_parent.dw_total.SetItemDouble(1, "tender", ld_data + ad_pay - ld_linno2);
			// uf_get_tender works out the change from the saved tenders; it is shown as sum_zq.
			d = uf_get_tender(Bill.id, ref ls_tender);
			iw_parent.n_linedisplay.DisplayText("总计", System.Math.Round((double)Bill.pay_total, 2));
			iw_parent.dw_total.SetItemDecimal(1, "sum_zq", d);
			// Redraw is off while the total row is changed and turned back on only after every
			// value is set.
			iw_parent.dw_total.SetRedrawOn();
			var q = iw_parent.dw_payinfo.GetJson(li_row);
			iw_parent.ShowSalesTenderInfo(q);
			if (iw_parent.dw_total.RowCount > 0)
			{
				q = iw_parent.dw_total.GetJson(1);
				if (q.Count > 0)
				{
					iw_parent.SetPayTotalInfo(q[0]);
				}
			}
			// State 4 marks the bill as having payments.
			Bill.state = 4;
			return 1;
		}
		
		public int uf_refresh()
		{
			string ls_tender = string.Empty;
			decimal ld_zq;
			ld_zq = default(decimal);
			// Without a bill there is nothing to reload, and 1 is still returned.
			if (Bill.id <= 0) return 1;
			// Every grid is reloaded for the current bill only, and the item list scrolls to its
			// last row.
			iw_parent.dw_salesitems.RetrieveData(iw_parent.iSQLConn, " and sales.id=" + Bill.id.ToString());
			if (iw_parent.dw_salesitems.RowCount > 0) iw_parent.dw_salesitems.ScrollToRow(iw_parent.dw_salesitems.RowCount);
			iw_parent.dw_cardid_info.RetrieveData(iw_parent.iSQLConn, " and sales.id=" + Bill.id.ToString());
			if (iw_parent.dw_cardid_info.RowCount > 0)
			{
				// Null item count or amount is stored as 0.
				Bill.CurrentInfo["itemnum"] = iw_parent.dw_cardid_info.IsItemNull(1, "itemnum") ? 0 : iw_parent.dw_cardid_info.GetItemDouble(1, "itemnum");
				Bill.CurrentInfo["amount"] = iw_parent.dw_cardid_info.IsItemNull(1, "amount") ? 0 : iw_parent.dw_cardid_info.GetItemDouble(1, "amount");
			}
			iw_parent.dw_disinfo.RetrieveData(iw_parent.iSQLConn, " and sales.id=" + Bill.id.ToString());
			if (iw_parent.dw_disinfo.RowCount > 0)
			{
				// The checks run in order and later ones win: a discount strictly between 0 and
				// 100 gives state 2, a positive rebate gives 3, and any payment rows give 4.
				if (iw_parent.dw_disinfo.GetItemDouble(1, "discount") > 0 && iw_parent.dw_disinfo.GetItemDouble(1, "discount") < 100) Bill.state = 2;
				if (iw_parent.dw_disinfo.GetItemDouble(1, "rebate") > 0) Bill.state = 3;
			}
			iw_parent.dw_payinfo.RetrieveData(iw_parent.iSQLConn, " and sales.id=" + Bill.id.ToString());
			iw_parent.dw_total.SetRedrawOff();
			iw_parent.dw_total.RetrieveData(iw_parent.iSQLConn, " and sales.id=" + Bill.id.ToString());
			// The change is recomputed from the saved tenders but written only when a total row
			// exists.
			ld_zq = uf_get_tender(Bill.id, ref ls_tender);
			if (iw_parent.dw_total.RowCount > 0)
			{
				iw_parent.dw_total.SetItemDecimal(1, "sum_zq", ld_zq);
				Bill.CurrentInfo["sum_zq"] = ld_zq;
			}
			iw_parent.dw_total.SetRedrawOn();
			if (iw_parent.dw_payinfo.RowCount > 0) Bill.state = 4;
			return 1;
		}
		
	}
}
