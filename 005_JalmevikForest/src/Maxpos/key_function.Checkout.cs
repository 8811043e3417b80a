/*
 * Handles the checkout function keys of the POS window: whole-receipt return, screen lock, daily
 * report printing, shutdown, suspending and resuming bills, final settlement, data upload and
 * member entry. The handlers share the current Bill, the typed-in iCommand text and the parent
 * window's SQL connection and data windows. Several handlers gather SQL text into one string and
 * run it as a single batch, so a failure leaves none of those statements applied. Each handler
 * returns 1 when it finishes and 0 when it stops early, usually after showing a message through
 * uf_errorwait.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Sybase.DataWindow;
using Jalmevik.Data;
using cwber.Forest;
using Maxshop.Forest;
using Maxpos.Forest;
using g;

namespace Jalmevik.Forest.Maxpos
{
	//	商务按钮功能（共用）
	public partial class key_function {

		//	功能键：整单退货
		public int ue_key_returngoods() {
			int li_ret = 0;
			String sql = string.Empty;
			string updateSql=string.Empty;
			string date = string.Empty;
			string receid=string.Empty;
			string roomid = string.Empty;
			// iCommand is either an 8-digit receipt id, searched from today, or 16 digits where
			// characters 0–3, 4–5 and 6–7 become a yyyy-MM-dd start date and characters 8–15 the
			// receipt id.
			if((iCommand.Length ==16 || iCommand.Length == 8)  && base_function.IsNumber(iCommand) ) { //整单退货
				if(iCommand.Length == 8) {
					receid=iCommand;
					date= DateTime.Today.ToString("yyyy-MM-dd");
				}else {
					date= iCommand.Substring(0,4) + "-" + iCommand.Substring(4,2)+ "-" + iCommand.Substring(6,2);
					if(!base_function.IsDate(date)) {
						this.uf_errorwait("无效输入！");
						return 0;
					}
					receid=iCommand.Substring(8,8);
					// The extra IndexOf test rejects any id that contains a dot, even if IsNumber
					// accepts it.
					if(!base_function.IsNumber(receid) || receid.IndexOf(".")>=0) {
						this.uf_errorwait("无效输入！");
						return 0;
					}
				}
				// The return is built on a freshly initialised bill, so a bill that already has
				// lines must be refused before anything is copied into it.
				li_ret = this.uf_initial_bill();
				if(li_ret != 1) {
					this.uf_errorwait("生成票据失败！");
					return 0;
				}
				if(Bill.lastrow >0) {
					this.uf_errorwait("已录入商品,不允许进行本项操作!");
					return 0;
				}
				// An empty roomid is read back as '00000000', so an empty result here can only
				// mean that no sales row has that id.
				sql = string.Format("select (case when ifnull(roomid,'')='' then '00000000' else roomid end) from sales where id={1}", date, receid);
				roomid = iw_parent.iSQLConn.GetString(sql);
				if(roomid == string.Empty) {
					this.uf_errorwait("未找到对应的小票信息!");
					return 0;
				}
				// The roomid read above is used as a sales id here, and a match with suspend=9
				// dated on or after the start date counts as an earlier return.
				sql = string.Format("select id from sales where id={0} and suspend=9 and selldate>='{1}'",roomid,date);
				if(iw_parent.iSQLConn.Exists(sql)) {
					this.uf_errorwait("小票已经进行过退货,不允许重复退货!");
					return 0;
				}
				if(MessageBox.Show(iw_parent,"是否确定整张小票商品全部退货?","询问",MessageBoxButtons.OKCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1) != DialogResult.OK) {
					return 0;
				}
				// Nothing runs yet; this batch copies every line of the original receipt from
				// salesitems_bak under the new bill id with the current time, then stamps the new
				// receipt number into roomid of the original in both sales and sales_bak.
				updateSql += string.Format(@"insert into salesitems(id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,agio,zg_agio,type,selltype,barcode,uncode,seller,pay_info)
                    select {0} as id,line_no,now(),code,amount,sum_sell,sum_price,depart,discount,price,agio,zg_agio,type,selltype,barcode,uncode,seller,pay_info from salesitems_bak where id={1};"
					,Bill.id.ToString(),receid);
				updateSql += string.Format("update sales set roomid='{0}' where id={1};", Bill.receipt, receid);
				updateSql += string.Format("update sales_bak set roomid='{0}' where id={1};", Bill.receipt, receid);
			} else if(Bill.id > 0) {
				if(Bill.total <= 0) {
					this.uf_errorwait("未录入商品或商品总金额为0,不允许退货!");
					return 0;
				}
			} else {
				return 0;
			}
			if(Bill.paid > 0) {
				this.uf_errorwait("已进入付款状态,不允许更改销售状态!");
				return 0;
			}
			li_ret = this.uf_salesitems_verify();
			if(li_ret != 1) {
				this.uf_errorwait(Errmsg);
				return 0;
			}
			// These flags go into the same batch as any copy statements, so the copied lines and
			// the return marks are applied together or not at all.
			updateSql += "update sales set returngoods = -1 where id=" + Bill.id.ToString() + ";";
			updateSql += "update salesitems set type='退货' where id = " + Bill.id.ToString() + ";" ;
			try{
				iw_parent.iSQLConn.ExecuteTransaction(updateSql);
				Bill.pay_total = Math.Round(Bill.pay_total,1);
			} catch(Exception e) {
				this.uf_errorwait(e.Message);
				return 0;
			}
			// The copied lines exist only in the database, so line count and total are read back
			// from it; lastrow becomes max(line_no), and total and pay_total become the sum of
			// sum_sell.
			sql = "select max(line_no),sum(sum_sell) from salesitems where id=" + Bill.id.ToString();
			IDataReader row = iw_parent.iSQLConn.GetReader(sql);
			if(row.Read()) {	
				Bill.lastrow = row.IsDBNull(0) ? 0 : (int)row.GetInt64(0);
				Bill.total = row.IsDBNull(0) ? 0 : row.GetDecimal(1);
				Bill.pay_total = Bill.total;
			}
			row.Close();
			// ReturnGoods -1 marks the bill as a return, and state 4 puts the screen into the
			// no-sale state before it is redrawn.
			Bill.ReturnGoods = -1;
			Bill.state = 4;	//	状态至【无销售】
			uf_refresh();
			this.uf_reload_billinfo();
			return 1;
		}

		// 锁屏
		public int ue_key_screenlock() {
			// The main window stays hidden while the login dialog is shown again and again for the
			// current user; the loop ends only when a login returns OK.
			iw_parent.Hide();
			while(true){
				w_login  w = new w_login();
				w.CurrentUser = iw_parent.SYS.receid;
				if(w.ShowDialog(iw_parent)== DialogResult.OK) break;
			}
			iw_parent.Show();
			return 1;
		}

		//	功能键：报表打印
		public int ue_key_showrepo() {
			string sql = string.Empty;
			string d1 = DateTime.Today.ToString("yyyy-MM-dd");
			string d2 = string.Empty;
			string rpt = string.Empty;
			// An 8-digit command is read as yyyyMMdd and replaces today only if it forms a valid
			// date.
			if(iCommand != string.Empty && iCommand.Length == 8) {
				string sd = iCommand.Substring(0,4) + "-" + iCommand.Substring(4,2) + "-" + iCommand.Substring(6);
				if(base_function.IsDateTime(sd))
					d1 = sd;
			}
			// d2 is the day after d1, so the report range is from d1 up to but not including d2.
			DateTime d = DateTime.Parse(d1);
			d = d.AddDays(1);
			d2 = d.ToString("yyyy-MM-dd");
			sql = string.Format(@"select 
	sales.receid,receiver.name,salestender.payment,sum(salestender.sum_sell) as sum_sell,0 as sort 
from sales_bak sales,receiver,salestender_bak salestender
where 
	sales.selldate>='{0}' and sales.selldate<'{1}' 
	and sales.receid=receiver.code and salestender.id=sales.id
group 
	by sales.receid,receiver.name,salestender.payment
union all
select 
	'','小计','',sum(salestender.sum_sell),1 as sort 
from sales_bak sales,receiver,salestender_bak salestender
where 
	sales.selldate>='{0}' and sales.selldate<'{1}' 
	and sales.receid=receiver.code and salestender.id=sales.id
group by sales.receid
order by sort,sales.receid",d1,d2);
			DateTime bd = DateTime.Parse(d1);
			// The report text comes from the printer object for the chosen day and is printed only
			// if the user presses OK and the text is not empty; a printer failure shows a message
			// but still returns 1.
			rpt= iw_parent.n_printer.uf_printrepo(bd);
			w_show_result sr = new w_show_result();
			sr.stinfo.Text = rpt;
			DialogResult result = sr.ShowDialog(iw_parent);
			if(result != DialogResult.OK)
				return 0;
			if(rpt == string.Empty)
				return 0;
			try{
				iw_parent.n_printer.uf_print_text(rpt);
			} catch {
				iw_parent.Fun.uf_errorwait("打开打印机失败！");
			}
			return 1;
		}

		//	功能键：关机
		public int ue_key_shutdown() {
			int li_ret = 0;
			// The operation type is set before logout runs, and the machine is shut down only if
			// logout returns 1; Shutdown.exe with -s -t 0 powers off at once.
			iw_parent.SYS.OpeationType = "关机";
			li_ret = this.ue_key_logout();
			if(li_ret != 1) return 0;
			try{
				System.Diagnostics.Process.Start("Shutdown.exe"," -s -t 0");
			}catch(Exception e) {
				MessageBox.Show(iw_parent,e.Message);
			}
			return 1;
		}
		
		//	功能键： 小票分单
		public int ue_key_splitsale() {
			return 1;
		}

		//	挂账功能
		public int ue_key_suspend() {
			String sql = String.Empty;
			int li_suspend_rowx = 0;
			long li_suspend_id = 0;
			IDataReader reader =null;
			// With no open bill this key resumes a suspended bill; with an open bill it suspends
			// that bill.
			if(Bill.id == 0 ) { //	若当前无单据
				sql = "select count(*) as rowx,max(id) as id from sales where suspend=1" ;
				reader = iw_parent.iSQLConn.GetReader(sql);
				if(reader.Read()) {
					li_suspend_rowx = reader.IsDBNull(0)?0:reader.GetInt32(0);
					li_suspend_id = reader.IsDBNull(1)?0:reader.GetInt64(1);
				}
				reader.Close();
				// If no bill is suspended nothing is cleared and the key returns 0.
				if(li_suspend_rowx == 0) {
					return 0;
				}
				iw_parent.dw_salesitems.Reset();
				iw_parent.dw_total.Reset();
				iw_parent.dw_curitem_info.Reset();
				iw_parent.dw_cardid_info.Reset();
				iw_parent.dw_disinfo.Reset();
				iw_parent.dw_payinfo.Reset();
				// A single suspended bill is reloaded straight away; with several, a chooser lists
				// them and the chosen id is read from the window's Tag.
				if(li_suspend_rowx == 1) {
					Bill.id = li_suspend_id;
					this.uf_reload_billinfo(li_suspend_id);
				} else {
					w_item_choose win = new w_item_choose();
					win.dw_1.LibraryList = "tomlibrary.dll";
					win.dw_1.DataWindowObject = "dw_sales_suspends";
					win.dw_1.ib_showonly = true;
					win.iAutoRetreive = "YES";
					win.iSQLConn = iw_parent.iSQLConn;
					DialogResult ret = win.ShowDialog(iw_parent);
					if(ret != DialogResult.OK) return 0;
					Bill.id = (long)win.Tag;
					this.uf_reload_billinfo(Bill.id);
				}
				// Clearing the suspend flag after reloading takes the bill off the suspended list.
				sql = string.Format("update sales set sales.suspend=0 where id={0}", Bill.id.ToString());
				iw_parent.iSQLConn.ExecuteTransaction(sql);
			}else {
				sql = string.Format("update sales set sales.suspend=1 where id={0}", Bill.id.ToString());
				try{
					iw_parent.iSQLConn.ExecuteTransaction(sql);
				} catch(Exception e){
					uf_errorwait(e.Message);
					return 0;
				}
				iw_parent.dw_salesitems.Reset();
				iw_parent.dw_total.Reset();
				iw_parent.dw_curitem_info.Reset();
				iw_parent.dw_cardid_info.Reset();
				iw_parent.dw_disinfo.Reset();
				iw_parent.dw_payinfo.Reset();
				// The flag is written before the screen is cleared, so a failed update leaves the
				// bill open on screen.
				Bill = new bill_status();
			}
			this.uf_show_suspend();
			return 1;
		}

		//	功能键：总计
		public int ue_key_total() {
			string sql = String.Empty;
			int li_ret = 0;
			double add_id = 0;
			string add_head = string.Empty;
			decimal changed = 0;
			string sommit = string.Empty;
			string json = string.Empty;
			string c2= string.Empty;
			string c5= string.Empty;
			string c6= string.Empty;
			string c7= string.Empty;
			string c8 = string.Empty;
			bool b = false;
			string fx_info = string.Empty;
			string rcode = string.Empty;
			int line_no = 0;
			decimal amount;
			decimal sum_amount=0;
			decimal sum_sell=0;
			decimal sum_sold =0;
			IDataReader reader = null;
			Console.WriteLine("1    "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			// Settlement needs an open bill with at least one line and a positive total, except
			// that a gift sale (赠送) may total zero.
			if(Bill.id <= 0 ) {
				return 0;	//	无单据
			}
			if(Bill.lastrow <= 0) {
				return 0;	//	无行号,未录入商品
			}
			if(Bill.total <= 0 && Bill.selltype!="赠送") {
				return 0;
			}

			if(iw_parent.SYS.sys_status != "销售") {
				uf_errorwait("当前处理" + iw_parent.SYS.sys_status + "状态,不允许进行本项操作!");
				return 0;
			}
			// If any code nets to a negative quantity across all its lines, the bill cannot be
			// settled.
			if (iw_parent.iSQLConn.Exists("select 1 from salesitems where id={0} group by code having sum(amount)<0 ",Bill.id.ToString()))
			{
				uf_errorwait("商品数量错误!");
				return 0; 
			}
			Console.WriteLine("2    "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			// For each negative line of a code listed in sh_tld, positive lines of that code are
			// marked 更正 until the running quantity reaches zero. Lines whose sum_sell equals the
			// negative line's come first, then smaller amounts. Example: a -3 line with positive
			// lines of 2 and 5 gives -1 and then 4, so both lines are marked.
			sql = string.Format(@"select line_no,code,amount,sum_sell from salesitems where id={0} and amount<0 and code in (select code from sh_tld)",Bill.id);
			reader = iw_parent.iSQLConn.GetTableReader(sql);
			while (reader.Read()) 
			{
				line_no=reader.IsDBNull(0)?0:reader.GetInt32(0);
				rcode = reader.IsDBNull(1)?string.Empty:reader.GetString(1);
				sum_amount = reader.IsDBNull(2)?0:reader.GetDecimal(2);
				sum_sold = reader.IsDBNull(3)?0:reader.GetDecimal(3);
				sql = string.Format(@"select line_no,amount,sum_sell from salesitems where id={0} and code='{1}' and amount>0 and ifnull(specflag,'')<>'更正' 
					order by (case when sum_sell={2} then 0 else 1 end),amount asc",Bill.id,rcode,sum_sold);
				IDataReader reader1 = iw_parent.iSQLConn.GetTableReader(sql);
				while (reader1.Read())
				{
					line_no=reader1.IsDBNull(0)?0:reader1.GetInt32(0);
					amount = reader1.IsDBNull(1)?0:reader1.GetDecimal(1);
					sum_sell = reader1.IsDBNull(2)?0:reader1.GetDecimal(2);
					sql=string.Format("update salesitems set specflag='更正' where id={0} and line_no={1}",Bill.id,line_no);
					// Each marking runs as its own transaction, so marks already written stay even
					// if a later step fails.
					iw_parent.iSQLConn.ExecuteTransaction(sql);
					sum_amount=sum_amount+amount;
					if (sum_amount>=0)
					{
						break;
					}
				}
				reader1.Close();
			}
			reader.Close();

			Console.WriteLine("3    "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			// uf_setCents returns 0 on failure and leaves the reason in Errmsg.
			li_ret = this.uf_setCents();
			if(li_ret == 0) {
				this.uf_errorwait(this.Errmsg);
				return 0;
			}
			Console.WriteLine("4    "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			// If nothing has been paid, the sale is not a gift and mast_pay is not YES, the bill
			// is paid in cash for pay_total rounded to one decimal, for example 12.34 gives 12.3
			// and the command text "12.30".
			if(Bill.paid == 0 && Bill.selltype !="赠送" && iw_parent.SYS.posetup["mast_pay"] != "YES") {
				Bill.pay_total = Math.Round(Bill.pay_total,1);
				iCommand = Bill.pay_total.ToString("0.00");
				li_ret = this.ue_key_cash();
				if(li_ret != 1) return 0;
			}
			// Settlement stops only when the amount paid is below both pay_total and total.
			if(Bill.paid < Bill.pay_total && Bill.paid < Bill.total) {
				this.uf_errorwait("付款金额小于收银金额1!");
				return 0;
			}
			// These are the card tenders (提货卡 and 储值卡) still marked 待结帐, one row per card with its
			// summed amount.
			sql = string.Format("select payment,cardid as card_id,card_face,sum(sum_sell) as sum_pay from salestender \r\n" +
				"				where id={0} and payment in ('提货卡','储值卡') and billid='待结帐' group by payment,cardid,card_face", Bill.id);
			List<xdic> rows  = iw_parent.iSQLConn.GetSQLJSon(sql) as List<xdic>;
			if(rows != null && rows.Count > 0) {
				try{
					zgcard = this.uf_server_connect("CardServerInfo");
				} catch (Exception e) {
					uf_errorwait(e.Message);
					return 0;
				}
				json = xjson.to_string(rows);
				// The order key is the current time to the millisecond followed by the receipt
				// number.
				c2 = System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + Bill.receipt;
				c5 = "储值卡";
				// Selecting from information_schema.SCHEMATA filtered on database() yields one
				// row, so exactly one vip_orders row is inserted. sommit keeps this insert alone
				// to pass to the card server.
				sql = string.Format(@"insert into vip_orders(paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume)
						select
							'{0}' as debittype,
							'{1}' as billid,
							'{2}' as organ,
							'{3}' as depart,
							'{4}' as posid,
							'{5}' as receid,	
							'{6}' as receipt,
							'{7}' as debittype,
							'{8}' as payment,
							'' as card_id,
							'' as card_face,
							'{9}' as parm,
							0 as sum_pay,
							-1 as state,
							'消费' as resume
						 from information_schema.SCHEMATA where schema_name=database();",c5,c2,iw_parent.SYS.Organ,c6,iw_parent.SYS.posid,Bill.receid,Bill.receipt
				,c5,"提货卡",json);
				sommit=sql;
				// With one card the order row gets that card and its amount; with several it keeps
				// empty card fields, and all card rows are sent as BatchPayInfo.
				if(rows.Count == 1) {
					sql += string.Format("update vip_orders set card_id='{1}',card_face='{2}',sum_pay={3} where billid='{0}';",c2
					,rows[0].GetString("card_id"),rows[0].GetString("card_face"),rows[0].GetDouble("sum_pay"));
				}
				if(!iw_parent.iSQLConn.ExecuteSQLTransaction(sql)) {
					uf_errorwait(iw_parent.iSQLConn.ex.Message);
					return 0;
				}
				sql = string.Format("select * from vip_orders where billid='{0}'",c2);
				List<xdic> orders  = iw_parent.iSQLConn.GetSQLJSon(sql) as List<xdic>;
				if(orders == null || orders.Count < 1 ) {
					uf_errorwait("获取会员充值信息失败!");
					return 0;
				}
				xdic so  = orders[0] as xdic;
				so["sql"] = sommit;
				so["BatchPayInfo"] = rows;
				so["Name"] = iw_parent.SYS.name;
				// The stored order row, the insert text, the card rows and the operator name are
				// sent as one JSON request, and the server must report IsCompleted 1.
				json = zgcard.OnlinePay(xjson.to_string(so));
				if(zgcard.IsCompleted != 1){
					uf_errorwait(zgcard.ErrorMessage);
					return 0;
				}
				xdic dic = xjson.to_object(json) as xdic;
				li_ret = this.GetSupplyResult(c2,dic);
				if(li_ret != 1) return 0;
				json = ForestJson.GetItem(dic,"proresult");
				List<xdic> dicrows = ForestJson.to_xdiclist(json);
				c5 = "提货卡";
				// The debit slip is printed from the server's proresult list, and print errors are
				// ignored.
				try{
					iw_parent.n_printer.uf_printdebit(dicrows,c5);
				} catch{}
			}
			//	判断是否存在会员充值,即商品代码在(28888888或27777777)
			add_head = String.Empty;
			// A recharge sale is recognised either by roomid 会员充值 on the bill or by one of the two
			// recharge item codes among its lines.
			sql = string.Format(@"select 1 from sales where id={0} and roomid='会员充值'
union all
select 1 from salesitems where id={0} and code in ('28888888','27777777')
				",Bill.id);
			if(iw_parent.iSQLConn.Exists(sql) ) {	//	是销售会员充值业务
				sql = string.Format(@"select region,cardid from sales where id={0}",Bill.id);
				rows  = iw_parent.iSQLConn.GetSQLJSon(sql) as List<xdic>;
				// rows[0] is read without a count check; the id from the branch test above
				// identifies the sales row.
				c2 = rows[0].GetString("cardid");	//	会员卡号
				c5 = rows[0].GetString("region");	//	会员卡类型
				// A new recharge order is built when the bill has no cardid, or when no vip_orders
				// row with that billid has status 1; otherwise the branch goes straight to the
				// totals.
				if(c2 == String.Empty || !iw_parent.iSQLConn.Exists(string.Format("select 1 from vip_orders where billid='{0}' and status=1",c2))) {//	无会员卡号,需要新建会员账户
					// A recharge bill may contain only the two recharge codes.
					sql = string.Format("select 1 from salesitems where id={0} and code not in ('28888888','27777777')",Bill.id);
					if(iw_parent.iSQLConn.Exists(sql)) {
						uf_errorwait("会员充值状态不能录入商品!");
						return 0;
					}
					sql = string.Format("select code,uncode as card_id,barcode as card_face,amount,sum_sell,sum_price from salesitems where id={0} and code in ('28888888','27777777')",Bill.id);
					List<xdic> rows1  = iw_parent.iSQLConn.GetSQLJSon(sql) as List<xdic>;
					if(rows1 == null || rows1.Count < 1 ) {
						uf_errorwait("获取会员充值信息失败!");
						return 0;
					}
					try{
						zgcard = this.uf_server_connect("CardServerInfo");
					} catch (Exception e) {
						uf_errorwait(e.Message);
						return 0;
					}
					c2 = System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + Bill.receipt;
					c8 = c5;
					// The order is written with state 1 and resume 续款, again using SCHEMATA to
					// produce exactly one row.
					sql = string.Format(@"insert into vip_orders(paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume)
						select
							'{0}' as debittype,
							'{1}' as billid,
							'{2}' as organ,
							'{3}' as depart,
							'{4}' as posid,
							'{5}' as receid,	
							'{6}' as receipt,
							'{7}' as debittype,
							'{8}' as payment,
							'' as card_id,
							'' as card_face,
							0 as sum_pay,
							1 as state,
							'续款' as resume
						 from information_schema.SCHEMATA where schema_name=database();",c5,c2,iw_parent.SYS.Organ,c6,iw_parent.SYS.posid,Bill.receid,Bill.receipt
							,c5,c8);
					sommit=sql;
					// The new order key is stored in sales.cardid, the value the check at the top
					// of this branch reads.
					sql += string.Format("update sales set cardid='{1}' where id={0};",Bill.id,c2);
					// A single recharge line fills in its card and sum_price; otherwise the lines
					// are sent as SupplyInfo only.
					if(rows1.Count == 1) {
						sql += string.Format("update vip_orders set card_id='{1}',card_face='{2}',sum_pay={3} where billid='{0}';",c2
						,rows1[0].GetString("card_id"),rows1[0].GetString("card_face"),rows1[0].GetDouble("sum_price"));
					}
					if(!iw_parent.iSQLConn.ExecuteSQLTransaction(sql)) {
						uf_errorwait(iw_parent.iSQLConn.ex.Message);
						return 0;
					}
					sql = string.Format("select * from vip_orders where billid='{0}'",c2);
					rows  = iw_parent.iSQLConn.GetSQLJSon(sql) as List<xdic>;
					if(rows == null || rows.Count < 1 ) {
						uf_errorwait("获取会员充值信息失败!");
						return 0;
					}
					xdic so  = rows[0] as xdic;
					so["sql"] = sommit;
					so["SupplyInfo"] = rows1;
					so["Name"] = iw_parent.SYS.name;
					json = zgcard.OnlineSupply(xjson.to_string(so));
					if(zgcard.IsCompleted != 1){
						uf_errorwait(zgcard.ErrorMessage);
						return 0;
					}
					li_ret = this.GetSupplyResult(c2,json);
					if(li_ret != 1) return 0;
				}
				try{
					// uf_gettotal returns SQL text that is appended to the settlement batch and
					// sets the change through the ref argument.
					add_head += this.uf_gettotal(ref changed,"会员充值");
				} catch (Exception e) {
					uf_errorwait(e.Message);
					return 0;
				}
			} else {
				//	找零含小数或需显示存零时，提示是否存零
				if(iw_parent.SYS.VIP_STORE=="YES" && Bill.vip!=null && Bill.vip!=String.Empty || Bill.showstore == true) {
					// b is set when the change has a fraction, for example paid 50 against 47.5
					// leaves 2.5, which differs from its whole part 2.
					if(Bill.paid - Bill.pay_total != Math.Truncate(Bill.paid - Bill.pay_total)) b = true;
					if(Bill.showstore) b= true;
					if(b) {
						if(Bill.vip==null || Bill.vip==String.Empty) {
							li_ret=this.uf_customerid(false);
							if(li_ret !=1) return 0;
						}
						// The window returns the amount to store in Tag. Cancel or a negative
						// amount aborts, zero stores nothing, and a positive amount adds a
						// negative 收银存零 payment plus the card top-up SQL. Results other than OK
						// and Cancel go on without storing.
						w_cashstore win = new w_cashstore();
						win.total = (double)Bill.pay_total;
						win.paid = (double)Bill.paid;
						win.posid = iw_parent.SYS.posid;
						win.card_id = Bill.vip;
						win.card_face = Bill.card_face;
						win.sqlconn = iw_parent.iSQLConn;
						DialogResult result = win.ShowDialog(iw_parent);
						if(result == DialogResult.Cancel) return 0;
						if(result == DialogResult.OK) {
							if(win.Tag == null) return 0;
							sql=win.Tag.ToString();
							if(sql!=String.Empty) {
								if(double.Parse(sql)<0) return 0;
								if(double.Parse(sql)>0) {
									li_ret = this.uf_payment("收银存零", -double.Parse(sql),win.card_id, "",win.card_face, iw_parent.SYS.Organ, "收银存零", 0);
									if(li_ret != 1) return 0;
									c7 = this.uf_debitcard_supply(win.card_id, double.Parse(sql), "收银存零",iw_parent.SYS.posid,Bill.receid,Bill.receipt);
									if(c7=="Error")return 0;
									add_head +=c7;
								}
							}
						}
					}
				}
				//	自动累计积分
				if(Bill.vip != string.Empty) {
					// Points for the member are added as SQL to the same batch.
					add_head += this.uf_autointegral();
				}
				try{
					add_head += this.uf_gettotal(ref changed,"");
				} catch (Exception e) {
					uf_errorwait(e.Message);
					return 0;
				}
			}
			Console.WriteLine("5    "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			//	需要自动生成反向
			try{
				// On a bill marked for automatic reversal, its SQL joins the batch; an exception
				// with 用户取消 aborts without a message.
				if(this.Bill.ReturnGoods == 1) {
					fx_info = this.uf_get_autofx();
					add_head += fx_info;
				}
			} catch (Exception e) {
				if(e.Message != "用户取消") this.uf_errorwait(e.Message);
				return 0;
			}
			Console.WriteLine("6    "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			try{
				// The whole add_head batch runs as one command in a single transaction, so
				// settlement lines, points and payments commit together.
				var transaction = iw_parent.iSQLConn.BaseConnection.BeginTransaction();
				try {
					var cmd = iw_parent.iSQLConn.BaseConnection.CreateCommand();
					cmd.Transaction = transaction;
					cmd.CommandType = CommandType.Text;
					cmd.CommandText = add_head;
					cmd.CommandTimeout = 99999999;
					int i = cmd.ExecuteNonQuery();
					try {
						// add_head is reused for this balance query, so the error handlers below
						// see the batch text only if the failure happens before this point.
						// Payments and change (付款, 找钱) count as negative, so a balanced receipt
						// sums to zero; otherwise the batch is rolled back.
						add_head = string.Format("select sum(case when type in ('付款','找钱') then 0 - sum_sell else sum_sell end) from sell_waste_day where receipt='{0}';",Bill.receipt);
						add_id = iw_parent.iSQLConn.GetDouble(add_head);
						if(add_id != 0) {
							transaction.Rollback();
							uf_errorwait("商品销售与付款金额不平！");
							return 0;
						}
					} catch {}
					transaction.Commit();
					
					cmd.Dispose();
					// A background thread uploads when reversal entries were made or account_card
					// has rows whose statu is not 1; the 200 ms sleep gives it time to start.
					if(fx_info!=string.Empty || iw_parent.iSQLConn.Exists("select 1 from account_card where statu<>1 or statu is null")) {
						System.Threading.Thread trd1 = new System.Threading.Thread(uf_upload_autofx);
						trd1.IsBackground = true;
						trd1.Start();
						System.Threading.Thread.Sleep(200);
					}
				} catch (Exception e) {
					this.uf_errorwait(e.Message);
					transaction.Rollback();
					base_function.AppendFile("err.log",add_head);
					base_function.AppendFile("err.log",e.StackTrace);
					// The inner handler rolls back, logs to err.log and rethrows; the outer
					// handler copies add_head to the clipboard and returns 0.
					throw e;
				} finally {
					transaction.Dispose();
				}
			} catch (Exception e) {
				Clipboard.SetData(DataFormats.Text, add_head);
				this.uf_errorwait(e.Message);
				return 0;
			}
			Console.WriteLine("7    "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			try {
				// Line display, cash drawer and printing come after the commit, and their failures
				// are logged or ignored without undoing the sale.
				iw_parent.n_linedisplay.DisplayText("找钱",(double)changed);
			} catch {}
			Console.WriteLine("8    "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			try{
				iw_parent.n_cashdrawer.uf_opendrawer();
			}catch (Exception e){
				xerr.save_exception(e);
			}
			System.Threading.Thread.Sleep(300);
			try {
				// c2 stays empty only when neither the card payment step nor the recharge branch
				// assigned it; only then does the realtimeprint setting decide between printing
				// 总计信息 and printing ALL.
				if(c2 == string.Empty) {
					if(this.iw_parent.SYS.posetup["realtimeprint"]=="在线打印") {
						iw_parent.n_printer.uf_printbill(this.Bill.id, "总计信息", "", "票据打印机");
					} else {
						iw_parent.n_printer.uf_printbill(this.Bill.id, "ALL", "", "票据打印机");
					}
				} else {
					iw_parent.n_printer.uf_printbill(this.Bill.id, "ALL", "", "票据打印机");
				}
			} catch(Exception e) {
				xerr.save_exception(e);
			}
			//清空界面
			foreach(Control c in iw_parent.dw_ctrl) {
				try {
					if(c.Name == "dw_salesitems" && iw_parent.SYS.ScreenClear.ToUpper() == "NO") {
						continue;
					}
					((DataWindowControl)c).Reset();
				} catch {}
			}
			//字符串界面还原
			iw_parent.ResetSurface();
			// A new bill_status closes the settled bill, so the next key press starts with no open
			// bill.
			Bill = new bill_status();
			return 1;
		}

		//	功能键：上传
		public int ue_key_upload() {
			iw_parent.dw_status.Modify("t_message.text='正在上传数据......'");
			// Errmsg is set to "up" before uf_updown runs and is read back afterwards; any
			// non-empty text left in it is shown as the result.
			Errmsg = "up";
			this.uf_updown(null,null);
			//	显示上传结果
			try {
				if(Errmsg != string.Empty) {
					// Quotes are removed because the message is placed inside a quoted Modify
					// expression.
					iw_parent.dw_status.Modify("t_message.text='" + Errmsg.Replace("'","").Replace("\"","") + "'");
				} else {
					iw_parent.dw_status.Modify("t_message.text='数据上传完毕!'");
				}
			} catch {}
			return 1;
		}
		
		//	进入会员
		public int ue_key_vipcard() {
			// Passing true to uf_customerid is the only difference from the member lookup that
			// settlement makes with false.
			return this.uf_customerid(true);
		}
		//	查询积分
		public int ue_key_vipintegeral() {
			return ue_key_integral_query();
		}
	}
}
