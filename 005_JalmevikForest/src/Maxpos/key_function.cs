/*
 * Handles cashier function keys for the open sales bill: member card operations, member and
 * payment menus, random stock counts, item discounts, near-expiry pricing, salesperson entry,
 * top-up bonus and voucher reprint. Most handlers read the current bill (Bill.id, Bill.lastrow)
 * and the typed command text iCommand, query or update the sales and salesitems tables through
 * iw_parent.iSQLConn, and then call uf_reload_billinfo to refresh the display. Card operations
 * open a card-server connection with uf_server_connect and keep it in the zgcard field. The menu
 * keys read code_list rows of one class and dispatch on the chosen name to other handlers in this
 * class. Handlers return 1 when they finish and 0 when the cashier cancels or a check refuses the
 * action.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;
using Jalmevik.Data;
using Jalmevik.Forest;
using Jalmevik.FWS;
using Microsoft.VisualBasic;
using g;
using Sybase.DataWindow;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
		/// Win32 user32 import that moves the screen cursor to the given coordinates.
		/// </summary>
		[DllImport("user32.dll", CharSet=CharSet.Ansi)]
		internal static extern ulong SetCursorPos(int lx, int ly); 
        
		/// <summary>
		/// Win32 import that reads the current screen cursor position into pt.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern bool GetCursorPos(out Point pt);
		
		/// <summary>
		/// Makes a value fit inside a single-quoted SQL literal by doubling backslashes and then
		/// single quotes, so a\b'c becomes a\\b''c; null becomes an empty string. Every quoted
		/// value the handlers below put into SQL passes through here.
		/// </summary>
		private static string uf_sqlescape(string as_value)
		{
			if(as_value == null)return string.Empty;
			return as_value.Replace("\\","\\\\").Replace("'","''");
		}
		
		//			-3	功能键:分期到帐支付
		public int ue_key_cardfq_use()
		{
			// The same "09" code is passed by the installment query and installment top-up keys
			// below.
			return uf_debitcard("分期到帐", "","09");
		}

		//			-4	功能键:分期卡查询
		public int ue_key_cardfqquery()
		{
			return uf_cardquery("储值卡","09");
		}
		
		// 			-5	功能键:卡分期到帐
		public int ue_key_supplyfq()
		{
			// The fourth argument is -1 here, while the member-menu top-up passes 1 with an empty
			// code.
			int li_err = -1;
			return uf_debitcard_supply("储值卡","","09",li_err);
		}
		
		/// <summary>
		/// Asks for the old card number twice and the new number twice, each time through a
		/// w_invoice dialog whose Tag holds the typed text. A cancel or a null Tag at any prompt
		/// ends with 0 before anything is printed or sent. After the voucher preview is confirmed,
		/// the card server is asked to replace the card, and the voucher prints only on a success
		/// reply.
		/// </summary>
		public int ue_key_replacecard()
		{
			string ls_card_old = string.Empty;
			string ls_card_new = string.Empty;
			string ls_card = string.Empty;
			DialogResult ldr_ret = DialogResult.Cancel;
			string ls_printdata = string.Empty;
			string lsRet = string.Empty;
			xdic lst_ret = new xdic();
			w_invoice lw_inv = new w_invoice();
			
			lw_inv.Title = "请输入旧卡号:";
			ldr_ret = lw_inv.ShowDialog(this.iw_parent);
			if(ldr_ret != DialogResult.OK)return 0;
			if(lw_inv.Tag == null)return 0;
			ls_card_old = lw_inv.Tag.ToString();
			
			//输入两次检查;
			lw_inv = new w_invoice();
			lw_inv.Title = "请再输入一次旧卡号:";
			ldr_ret = lw_inv.ShowDialog(this.iw_parent);
			if(ldr_ret != DialogResult.OK)return 0;
			if(lw_inv.Tag == null)return 0;
			ls_card = lw_inv.Tag.ToString();
			// The second entry must match exactly, so a single mistyped digit refuses the whole
			// replacement.
			if(ls_card != ls_card_old)
			{
				uf_errorwait("两次输入的卡号不一致!");
				return 0;
			}
			
			// Each prompt gets a fresh dialog instance, so the Tag of an earlier entry cannot leak
			// into this one.
			lw_inv = new w_invoice();
			lw_inv.Title = "请输入换入新卡号:";
			ldr_ret = lw_inv.ShowDialog(this.iw_parent);
			if(ldr_ret != DialogResult.OK)return 0;
			if(lw_inv.Tag == null)return 0;
			ls_card_new = lw_inv.Tag.ToString();
			
			//输入两次检查;
			lw_inv = new w_invoice();
			lw_inv.Title = "请再输入一次新卡号:";
			ldr_ret = lw_inv.ShowDialog(this.iw_parent);
			if(ldr_ret != DialogResult.OK)return 0;
			if(lw_inv.Tag == null)return 0;
			ls_card = lw_inv.Tag.ToString();
			if(ls_card != ls_card_new)
			{
				uf_errorwait("两次输入的卡号不一致!");
				return 0;
			}
			
			// Cards of different lengths are refused; for example a 16-digit old card cannot be
			// swapped for a 15-digit new one.
			if(ls_card_new.Length != ls_card_old.Length)
			{
				uf_errorwait("新旧卡号长度不一致!");
				return 0;
			}
			
			//检查完成, 并打印换卡凭证;
			ls_printdata = @"

    会员卡换卡登记
原卡号:@旧卡号
新卡号:@新卡号
收银机:@收银机号
收银员:@收银员
换卡日期:@换卡时间
顾客签名:



";
			// Each @ marker in the template is replaced with literal text; the cashier line
			// becomes [receid]name and the time is local time to the second.
			ls_printdata = ls_printdata.Replace("@旧卡号",ls_card_old);
			ls_printdata = ls_printdata.Replace("@新卡号",ls_card_new);
			ls_printdata = ls_printdata.Replace("@收银机号",this.iw_parent.SYS.posid);
			ls_printdata = ls_printdata.Replace("@收银员","["+this.iw_parent.SYS.receid+"]"+this.iw_parent.SYS.name);
			ls_printdata = ls_printdata.Replace("@换卡时间",System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			
			// The preview dialog receives the text through Tag; any result other than OK stops
			// here, before the server is contacted.
			w_voucher_print lw_print = new w_voucher_print();
			lw_print.Tag = ls_printdata;
			ldr_ret = lw_print.ShowDialog();
			if(ldr_ret != System.Windows.Forms.DialogResult.OK)return 0;
			
			//通知服务器有会员卡换卡操作;
			lst_ret["func"] = "ReplaceVipCard";
			// func names the server operation; organ, cashier id and name and both card numbers
			// make up its payload.
			lst_ret["Server"] = "CardServerInfo";
			lst_ret["organ"] = this.iw_parent.SYS.Organ;
			lst_ret["receid"] = this.iw_parent.SYS.receid;
			lst_ret["name"] = this.iw_parent.SYS.name;
			lst_ret["card_old"] = ls_card_old;
			lst_ret["card_new"] = ls_card_new;
			
			try
			{
				// The connection is kept in zgcard and closed on both failure paths of this block.
				this.zgcard = this.uf_server_connect("ServerConfig");
				lsRet = this.zgcard.ServiceInvoke(lst_ret) as string;
				// The call counts as successful only when IsCompleted is 1; otherwise the server's
				// ErrorMessage is shown.
				if(zgcard.IsCompleted != 1)
				{
					uf_errorwait("错误:"+zgcard.ErrorMessage);
					zgcard.Close();
					return 0;
				}
				// The reply string is parsed into a dictionary; a parse exception is caught below
				// and ends the action with 0.
				lst_ret = lsRet.to_object() as xdic;
				
			}
			catch(System.Exception e)
			{
				uf_errorwait(e.Message);
				if(zgcard != null)zgcard.Close();
				return 0;
			}
			
			// The paper voucher prints and the success message is shown only when the server
			// answers code "0".
			if(lst_ret.GetItem("code")=="0")
			{
				//打印会员换卡凭证;
				iw_parent.n_printer.uf_print_text(ls_printdata);
			}
			else
			{
				uf_errorwait("换卡失败!");
				return 0;
			}
			System.Windows.Forms.MessageBox.Show(iw_parent,"换卡成功,旧卡已禁用!","提示",System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
			return 1;
		}
		
		//			-7	功能键:会员操作
		public int ue_key_vip_operation()
		{
			// Reads the member-operation entries of class MV in state 正常 and runs the handler
			// whose name the cashier picks.
			string ls_sql = string.Empty;
			string ls_code = string.Empty;
			string ls_name = string.Empty;
			string ls_amount = string.Empty;
			IDataReader ldb_reader = null;
			int Count = 0;
			
			try
			{
				// One aggregate row: the count of matching rows plus the code and name of the
				// lowest code. The count decides whether the chooser opens.
				ls_sql = @"select count(*),code,name from code_list where class='MV' and state='正常' order by code limit 1";
				ldb_reader = iw_parent.iSQLConn.GetTableReader(ls_sql);
				if(ldb_reader.Read())
				{
					Count =  (ldb_reader.IsDBNull(0) ? 0 :　ldb_reader.GetInt64(0).ToInt());
					ls_code = ldb_reader.IsDBNull(1) ? string.Empty : ldb_reader.GetString(1);
					ls_name = ldb_reader.IsDBNull(2) ? string.Empty : ldb_reader.GetString(2);
				}
				ldb_reader.Close();
				
				if(Count > 0)//弹出选择画面;
				{
					// When the chooser opens, its Tag and as_name replace the code and name read
					// above.
					w_code_list_choose lw_choose = new w_code_list_choose();
					lw_choose.as_data="";
					lw_choose.as_class="MV";
					lw_choose.sqlconn = iw_parent.iSQLConn;
					DialogResult ldr_ret = lw_choose.ShowDialog(iw_parent);
					if(ldr_ret != DialogResult.OK)return 0;
					ls_code = lw_choose.Tag == null ? string.Empty : lw_choose.Tag.ToString();
					ls_name = lw_choose.as_name;
				}
				
				// No configured rows, or a chooser that returns no code, both end with the setup
				// error.
				if(Count <= 0 || ls_code == string.Empty)
				{
					uf_errorwait("未正确设定会员操作类型");
					return 0;
				}
				
				uf_errornowait(ls_name);
				// Dispatch uses the name, not the code; a name that matches no case falls through
				// and returns 1 without doing anything.
				switch(ls_name)
				{
					case "消费":
						return ue_key_debitcard();
					case "查余额":
						return ue_key_cardquery();
					case "会员充值":
						return uf_debitcard_supply("储值卡","","",1);
					case "会员卡换卡":
						return ue_key_replacecard();
					case "充值分期到帐":
						return ue_key_supplyfq();//-5
					case "分期可用余额查询":
						return ue_key_cardfqquery();//-4
					case "分期到帐支付":
						return ue_key_cardfq_use();//-3
				}
			}
			catch
			{
				// Errors are passed on to the caller; the finally block still closes a reader that
				// an exception left open.
				throw;
			}
			finally
			{
				if(ldb_reader != null && ! ldb_reader.IsClosed)ldb_reader.Close();
			}
			return 1;
		}
		
		//		F9		-	功能键:随机盘点
		public int ue_key_randcheck()
		{
			string ls_itemsql = string.Empty;
			string ls_sales = string.Empty;
			string ls_code = string.Empty;
			List<xdic> lst_ret = new List<xdic> ();
			int li_row = 1;
			
			// The counting dialog hands back a List of xdic rows in Tag, each carrying code,
			// amount and barcode.
			w_maxpos_check lw_check = new w_maxpos_check();
			lw_check.sqlca = this.iw_parent.iSQLConn;
			DialogResult ldr_ret = lw_check.ShowDialog(this.iw_parent);
			if(ldr_ret != System.Windows.Forms.DialogResult.OK)return 0;
			if(lw_check.Tag == null) return 0;
			if(!(lw_check.Tag is List<xdic>)) return 0;
			
			//检查bill的ID是否存在,不存在则重取;
			if (!(Bill.id > 0)) uf_initial_bill();
			if (!(Bill.id > 0)) 
			{
				uf_errorwait("票据号生成失败!");
				return 0;
			}
			
			// Everything is built as one SQL batch: first the sales header is marked, then one
			// insert per counted row.
			ls_itemsql += $"update sales set region='抽盘',roomid='盘点' where id='{this.Bill.id}';";
			lst_ret = lw_check.Tag as List<xdic>;
			foreach(xdic li_i in lst_ret)
			{
				// The amount is parsed and printed with the invariant culture, so "1,234.5"
				// becomes 1234.5 with a dot in the SQL.
				string ls_amount = decimal.Parse(li_i.GetItem("amount"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture);
				// Insert-select takes price and department from commodity; sum_sell is amount
				// times price rounded to 2 places (2 × 3.335 = 6.67). An empty barcode falls back
				// to the code, and a code missing from commodity inserts nothing while the line
				// number still advances.
				ls_itemsql += $@"insert into salesitems(id,line_no,selldate,code,amount,sum_sell,depart,discount,price,agio,type,selltype,barcode)
	select {Bill.id},{li_row},now(),'{uf_sqlescape(li_i.GetItem("code"))}',{ls_amount},round({ls_amount}*commodity.price,2),commodity.depart,0,commodity.price,100,'单品销售',0,'{uf_sqlescape(li_i.GetItem("barcode") == string.Empty ? li_i.GetItem("code") : li_i.GetItem("barcode"))}' as barcode from commodity where code = '{uf_sqlescape(li_i.GetItem("code"))}';";
				li_row ++;
			}
			
			// The whole batch runs as one transaction; on failure, the connection's stored
			// exception is thrown to the caller.
			if(! this.iw_parent.iSQLConn.ExecuteSQLTransaction(ls_itemsql)) throw this.iw_parent.iSQLConn.ex;
			this.iw_parent.SYS.sys_status = "盘点";
			uf_reload_billinfo();
			return 1;
		}

		//		F10		-	功能键:商品折扣
		public int ue_key_commdiscount()
		{
			string ls_sql = string.Empty;
			IDataReader ldb_reader = null;
			
			double ldb_nousedisctmp = 100.0;
			double ldb_nousedaigiotmp = -1;
			string ls_itemcode = string.Empty;
			
			// Needs an open bill with at least one line and a numeric rate in the command text.
			if (!(Bill.id > 0)) return 0;
			if (!(Bill.lastrow > 0)) return 0;
			if(iCommand == string.Empty)return 0;
			if(! iCommand.IsNumber())return 0;
			
			// The rate must be between 10 and 100 inclusive: 85 passes, 5 or 120 sets Errmsg and
			// falls to the error at the end.
			ldb_nousedisctmp = Double.Parse(this.iCommand);
			if(ldb_nousedisctmp > 100.0 || ldb_nousedisctmp < 10.0)
			{
				this.Errmsg = "商品折扣率错误!";
			}
			else
			{
				// The discount applies to the last entered line only; an empty code ends without a
				// message.
				ls_sql = $"select code from salesitems where id={this.Bill.id} and line_no={this.Bill.lastrow}";
				ls_itemcode = this.iw_parent.iSQLConn.GetString(ls_sql);
				if(ls_itemcode == string.Empty) return 0;
				
				// Looks for a self-discount promotion on this item that is active by date and by
				// the HH:mm window of the current time.
				ls_sql = $@"select agio from pop_info where pop_info.code='{uf_sqlescape(ls_itemcode)}' 
					and pop_info.bill_type='商品自主打折促销'
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
					and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.starttime<=date_format(now(),'%H:%i')
					and pop_info.endtime>=date_format(now(),'%H:%i')";
				ldb_reader = this.iw_parent.iSQLConn.GetTableReader(ls_sql);
				if(ldb_reader.Read())
				{
					ldb_nousedaigiotmp = (ldb_reader.IsDBNull(0) ? -1 : ldb_reader.GetDouble(0));
					ldb_reader.Close();
					// A promotion agio above the requested rate needs permission: with agio 90, a
					// request of 85 asks for authorisation and 95 does not.
					if (ldb_nousedaigiotmp > ldb_nousedisctmp)
					{
						if (! uf_checkpur("ue_key_itemdiscount","")) return 0;
					}
				}
				else
				{
					// No active promotion means a warning plus a permission check; with permission
					// granted, the discount still goes through ue_key_itemdiscount.
					ldb_reader.Close();
					uf_errornowait("该商品不允许进行本项操作!");
					if (! uf_checkpur("ue_key_itemdiscount","")) return 0;
				}
				return ue_key_itemdiscount();
			}
			
			// Reached only when the rate is out of range.
			if (ldb_reader != null && !ldb_reader.IsClosed) {ldb_reader.Close();}
			uf_errorwait(this.Errmsg);
			return 0;
		}
		
		//		F4		-	功能键:进入盘点状态
		public int ue_key_maxposcheck()
		{
			string ls_sys_status = string.Empty;
			
			
			ls_sys_status = (this.iw_parent.SYS.sys_status == "盘点" ? "销售" : "盘点");
			
			// Toggles between 盘点 and 销售; any other status switches to 盘点.
			if(this.iw_parent.SYS.sys_status == "盘点")
			{
				this.uf_errorwait("已退出盘点状态!");
				this.iw_parent.SYS.sys_status = "销售";
			}
			else
			{
				this.uf_errorwait("已进入盘点状态,可以开始盘点了!");
				this.iw_parent.SYS.sys_status = "盘点";
			}
			return 1;
		}

		/// <summary>
		/// Alias that runs the same toggle as ue_key_maxposcheck.
		/// </summary>
		public int ue_key_winposcheck()
		{
			return this.ue_key_maxposcheck();
		}
		
		// -14 提货卡消费
		public int ue_key_storedcard()
		{
			string ls_sql = string.Empty;
			string ls_cardid = string.Empty;
			string ls_receipt;
			ls_receipt = System.DateTime.Now.ToString("yyyyMMddHHmmssfff")+Bill.receipt;
			decimal ld_pay=0;
			string ls_paytype= string.Empty;
			int li_ret = 0;
			double ldb_amt = 0;
			double ld_pay_amt = 0;
			string ls_cardface = string.Empty;
			string ls_chkphoto = string.Empty;
			string ls_oparate_id = string.Empty;
			string ls_type = "储值卡";
			string ls_pwd = string.Empty;
			string ls_LRC = string.Empty;
			xdic lst_query = new xdic();
			w_card_info lw_info = new w_card_info();
			string ls_msg = string.Empty;
			xdic lst_payment = new xdic();
			string ls_bt = string.Empty;   //会员卡类型；
			string ls_party_id = "01";
			string ls_crm_type = string.Empty;//会员CRM系统
			
			// A pickup-card payment needs a bill that already exists.
			if(Bill.id <= 0)
			{
				this.uf_errorwait("提货卡消费必须录入商品!");
				return 0;	
			}
			
			//获取待支付金额;	
			if(iCommand != string.Empty)
			{
				if(!iCommand.IsNumber())
				{
					uf_errornowait("无效支付金额");				
					return 0;				
				}
				
				ld_pay = decimal.Parse(iCommand);
				
			}else
			{
				ld_pay = Bill.pay_total - Bill.paid;
			}
			
			// The amount is cut down to one decimal before the range checks, so it never exceeds
			// the remaining amount and a value such as 0.04 is refused as zero.
			ld_pay = decimal.Truncate(ld_pay * 10) / 10;
			
			// Compares against the remaining balance after truncation, so typing 10.05 with 10.05
			// due pays 10.0.
			if(ld_pay > Bill.pay_total - Bill.paid)
			{
				uf_errornowait("付款金额大于可支付金额");				
				return 0;
			}
			
			if(ld_pay <= 0)
			{
				uf_errorwait("支付金额必须大于零!");
				return 0;		
			}
			
			//指派服务器;
			try
			{
				// A connection failure jumps to go_END, which closes any connection that was
				// opened.
				zgcard = this.uf_server_connect("ServerConfig");
				ls_type = "储值卡";
			}
			catch(System.Exception e)
			{
				uf_errorwait(e.Message);
				goto go_END;//这个不能进入finally块
			}
			
			// The same dictionary carries the requested amount and the CONFIRM action into
			// uf_cardquery and returns card_id, card_face, LRC, card_money and ad_pay.
			lst_payment["PayType"] = "储值卡";
			lst_payment["ad_pay"] = ld_pay;
			lst_payment["Action"] = "CONFIRM";
			
			li_ret = uf_cardquery("储值卡","",zgcard,lst_payment);

			//检查刷卡成功否;
			if(li_ret != 1)
			{
				//--用户自行取消,释放连接;				
			}
			else
			{
				ls_cardid = lst_payment.GetItem("card_id");
				ls_cardface = lst_payment.GetItem("card_face");
				ls_LRC = lst_payment.GetItem("LRC");
				// The balance and the granted amount from the card reply are parsed with the
				// current culture.
				ldb_amt = double.Parse(lst_payment.GetItem("card_money"));
				ld_pay_amt = double.Parse(lst_payment.GetItem("ad_pay"));
				
				// The payment is refused for a zero balance with a positive amount, a negative
				// balance, or an amount above the balance (balance 50, pay 60).
				if(ldb_amt == 0 && ld_pay_amt > 0)
				{
					uf_errorwait("提货卡可用余额为0，不允许进行支付！");
				}else if(ldb_amt < 0)
				{
					uf_errorwait("提货卡状态错误，请联系系统管理员！");
				}
				else if(ld_pay_amt > ldb_amt)
				{
					uf_errorwait("提货卡状态错误，请联系系统管理员！");
				}
				else
				{				
					//调用(厂内提货卡)付款处理;					
					li_ret = this.uf_payment("提货卡",(double)ld_pay_amt,ls_cardid,ls_oparate_id,ls_cardface,this.iw_parent.SYS.Organ,"待结帐",0);
					if(li_ret != 1) return 0;
					
					//检查是否已登记过VIP
					if((Bill.vip == null || Bill.vip == string.Empty)
					   && ls_party_id != "02" && ls_party_id != "04"
					  )
					{
						// ls_bt is never filled in this method, so cardtype is written as an empty
						// string.
						ls_sql = string.Format(@"update sales set cardid='{1}',cardtype='{2}' where id={0};",
								Bill.id.ToString(),uf_sqlescape(ls_cardid),uf_sqlescape(ls_bt));
						iw_parent.iSQLConn.ExecuteTransaction(ls_sql);
						Bill.vip = ls_cardid;
						Bill.card_face = ls_cardface;		
						Bill.vip_type = ls_bt;					
						// The info grid gets a row if it has none; row 1 then shows the card face.
						if(iw_parent.dw_cardid_info.RowCount == 0)iw_parent.dw_cardid_info.InsertRow(0);
						iw_parent.dw_cardid_info.SetItemString(1,"card_id",ls_cardface);
					}
					return 1;
				}
				
				
			}
			
			// Reached on cancel, on a failed balance check or after a connection error; closes the
			// card-server connection before returning 0.
			go_END:;
			if(zgcard != null)zgcard.Close();
			
			return 0;
		}
		
//		-	功能键:支付处理
		public int ue_key_payment()
		{
			// Same menu pattern as the member menu, over code_list class PC with no state filter,
			// dispatching to payment handlers by name.
			string ls_sql = string.Empty;
			string ls_code = string.Empty;
			string ls_name = string.Empty;
			string ls_amount = string.Empty;
			IDataReader ldb_reader = null;
			int Count = 0;
			
			try
			{
				ls_sql = @"select count(*),code,name from code_list where class='PC' order by code limit 1";
				ldb_reader = iw_parent.iSQLConn.GetTableReader(ls_sql);
				if(ldb_reader.Read())
				{
					Count =  (ldb_reader.IsDBNull(0) ? 0 :　ldb_reader.GetInt64(0).ToInt());
					ls_code = ldb_reader.IsDBNull(1) ? string.Empty : ldb_reader.GetString(1);
					ls_name = ldb_reader.IsDBNull(2) ? string.Empty : ldb_reader.GetString(2);
				}
				ldb_reader.Close();
				
				if(Count > 0)//弹出选择画面;
				{
					w_code_list_choose lw_choose = new w_code_list_choose();
					lw_choose.as_data="";
					lw_choose.as_class="PC";
					lw_choose.sqlconn = iw_parent.iSQLConn;
					DialogResult ldr_ret = lw_choose.ShowDialog(iw_parent);
					if(ldr_ret != DialogResult.OK)return 0;
					ls_code = lw_choose.Tag == null ? string.Empty : lw_choose.Tag.ToString();
					ls_name = lw_choose.as_name;
				}
				
				if(Count <= 0 || ls_code == string.Empty)
				{
					uf_errorwait("未正确设定付款方式类型");
					return 0;
				}
				
				uf_errornowait(ls_name);
				switch(ls_name)
				{
					case "支付宝":
						return ue_key_alipay();
						
					// Two names share the same handler.
					case "微信":
					case "微支付":
						return ue_key_weixin();
						
					case "支付宝付款":
						return ue_key_zfbfk();
						
					case "微信付款":
						return ue_key_wxzf();
						
					case "飞凡支付":
						return ue_key_ffzf();
					
					case "翼支付":
						return ue_key_bestpay();
						
					// The group-buying handler receives the menu name as its argument.
					case "美团":
						return uf_groupbuy("美团");
						
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				if(ldb_reader != null && ! ldb_reader.IsClosed)ldb_reader.Close();
			}
			return 1;
		}
		
		//便民服务
		public int ue_key_bmfw()
		{
			// Same menu pattern over class BM; the only listed service breaks out without action,
			// so every valid choice returns 1.
			string ls_sql = string.Empty;
			string ls_code = string.Empty;
			string ls_name = string.Empty;
			string ls_amount = string.Empty;
			IDataReader ldb_reader = null;
			int Count = 0;
			
			try
			{
				ls_sql = @"select count(*),code,name from code_list where class='BM' order by code limit 1";
				ldb_reader = iw_parent.iSQLConn.GetTableReader(ls_sql);
				if(ldb_reader.Read())
				{
					Count =  (ldb_reader.IsDBNull(0) ? 0 :　ldb_reader.GetInt64(0).ToInt());
					ls_code = ldb_reader.IsDBNull(1) ? string.Empty : ldb_reader.GetString(1);
					ls_name = ldb_reader.IsDBNull(2) ? string.Empty : ldb_reader.GetString(2);
				}
				ldb_reader.Close();
				
				if(Count > 0)//弹出选择画面;
				{
					w_code_list_choose lw_choose = new w_code_list_choose();
					lw_choose.as_data="";
					lw_choose.as_class="BM";
					lw_choose.sqlconn = iw_parent.iSQLConn;
					DialogResult ldr_ret = lw_choose.ShowDialog(iw_parent);
					if(ldr_ret != DialogResult.OK)return 0;
					ls_code = lw_choose.Tag == null ? string.Empty : lw_choose.Tag.ToString();
					ls_name = lw_choose.as_name;
				}
				
				if(Count <= 0 || ls_code == string.Empty)
				{
					uf_errorwait("未正确设定便民服务类型");
					return 0;
				}
				
				switch(ls_name)
				{
					case "话费充值":
						break;
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				if(ldb_reader != null && ! ldb_reader.IsClosed)ldb_reader.Close();
			}
			return 1;
		}
		
		//		功能键:临期售价处理
		public int ue_key_advent()
		{
			string ls_sql = string.Empty;
			
			//必须设置商品才能有效进行操作;
			if(Bill.id <= 0 || ! (Bill.lastrow > 0))
			{
				this.uf_errornowait("未录入商品");
				return 0;
			}
			
			string ls_code = string.Empty;
			decimal ld_midnumber = decimal.Zero;
			decimal ld_amount=decimal.Zero;
			decimal ld_sum_sell=decimal.Zero;
			IDataReader ldb_reader = null;
			int li_selltype=0;
			
			double ld_price = 0;
			double ld_memberprice = 0;
			
			double ldb_amount = 0;
			
			int li_err = 0;
			
			// If the line is not found, the code stays empty and selltype stays 0, so the
			// promotion branch runs with an empty code.
			ls_sql = string.Format(@"select code,amount,sum_sell,selltype from salesitems where id={0} and line_no={1}",
								Bill.id,Bill.lastrow);
					
			ldb_reader = this.iw_parent.iSQLConn.GetReader(ls_sql);
			if(ldb_reader.Read())
			{
				ls_code = (ldb_reader.IsDBNull(0)?string.Empty:ldb_reader.GetString(0));
				ld_amount = (ldb_reader.IsDBNull(1)?decimal.Zero:ldb_reader.GetDecimal(1));
				ld_sum_sell = (ldb_reader.IsDBNull(2)?decimal.Zero:ldb_reader.GetDecimal(2));
				li_selltype = (ldb_reader.IsDBNull(3)?0:ldb_reader.GetInt64(3).ToInt());
			}
			ldb_reader.Close();
			
			// selltype 4 is the value this method itself writes below, so a line already priced
			// here is recalculated through uf_getprice.
			if(li_selltype == 4)
			{
				ls_sql = string.Format(@"select price,memprice from commodity where code='{0}'", uf_sqlescape(ls_code));
				ldb_reader = this.iw_parent.iSQLConn.GetReader(ls_sql);
				if(ldb_reader.Read())
				{
					ld_price = (ldb_reader.IsDBNull(0) ? 0 : ldb_reader.GetDouble(0));
					ld_memberprice = (ldb_reader.IsDBNull(1) ? 0 : ldb_reader.GetDouble(1));
				}
				ldb_reader.Close();
				
				// Quantity is the total of this item across all lines of the bill, which feeds the
				// price lookup.
				ldb_amount = this.iw_parent.iSQLConn.GetDouble(@"select sum(amount) from salesitems where id={0} and code='{1}' ",
										Bill.id.ToString(),uf_sqlescape(ls_code));			
				
				//咨询价格;
				ld_midnumber = (decimal)this.uf_getprice(ls_code,ref ld_price, ref ld_memberprice ,ldb_amount , ref li_err ,ref li_selltype);
				
				// A positive price rewrites the line: sum_sell is amount times the new price, and
				// discount is the list total minus that.
				if(ld_midnumber > decimal.Zero)
				{
					ls_sql = string.Format(@"update salesitems set sum_sell = round(amount*{2},2),discount=round(amount*price - amount * {2},2),selltype={3}
						where salesitems.id={0} and salesitems.line_no={1}",
						Bill.id,Bill.lastrow,ld_midnumber,li_selltype);
					try
					{
						this.iw_parent.iSQLConn.ExecuteTransaction(ls_sql);
					}
					catch(System.Exception e)
					{
						this.uf_errorwait(e.Message);
						return 0;
					}
					uf_reload_billinfo();
				}
			}
			else
			{			
				// Otherwise the promotion ending soonest among those active today with a positive
				// spec_price is used.
				ls_sql = string.Format(@"select spec_price from pop_info where code='{0}' and enddate>=date_format(now(),'%Y-%m-%d')
				and startdate<=date_format(now(),'%Y-%m-%d') and spec_price>0 and bill_type='临期商品促销' order by enddate asc limit 1",uf_sqlescape(ls_code));
				ld_midnumber = this.iw_parent.iSQLConn.GetDecimal(ls_sql);	//can throw.
				
				// Applies only when it lowers the line: 3 at a line total of 12.00 with spec_price
				// 3.50 becomes 10.50, discount 1.50, selltype 4.
				if(ld_midnumber > decimal.Zero && ld_sum_sell > ld_amount * ld_midnumber)
				{
					ls_sql = string.Format(@"update salesitems set sum_sell=amount * {2},discount=amount * price - amount * {2},selltype=4
						where id={0} and line_no={1};", Bill.id, Bill.lastrow, ld_midnumber);
					
					try
					{
						this.iw_parent.iSQLConn.ExecuteTransaction(ls_sql);
					}
					catch(System.Exception e)
					{
						this.uf_errorwait(e.Message);
						return 0;
					}
					uf_reload_billinfo();
				}				
			}
			
			return 1;
		}
		
		//营业员	f0789	-	功能键:设置营业员
		public int ue_key_salesman()
		{
			string ls_sql = string.Empty;
			IDataReader ldb_reader = null;
			
			string ls_code = string.Empty;
			string ls_name = string.Empty;
			string ls_ret = string.Empty;
			
			// The command text is the salesperson code; an empty command ends at once.
			if(iCommand == string.Empty)return 0;
			
			//检查bill的ID是否存在,不存在则重取;
			uf_initial_bill();
			if (!(Bill.id > 0)) return 0;
			
			ls_sql = string.Format("select code,name from seller where code='{0}'",uf_sqlescape(iCommand));
			ldb_reader = iw_parent.iSQLConn.GetTableReader(ls_sql);
			if(ldb_reader.Read())
			{
				ls_code = (ldb_reader.IsDBNull(0)?string.Empty:ldb_reader.GetString(0));
				ls_name = (ldb_reader.IsDBNull(1)?string.Empty:ldb_reader.GetString(1));
				ls_ret = "["+ls_code+"]"+ls_name;
			}
			ldb_reader.Close();
			
			// An unknown code leaves ls_code empty and is refused.
			if(ls_code == string.Empty)
			{
				uf_errorwait("无效的营业员编号!");
				return 0;
			}
			
			//保存营业员;
			Bill.seller = ls_code;
			ls_sql = string.Format("update sales set seller='{0}' where id={1}",uf_sqlescape(ls_code),Bill.id);
			if(!iw_parent.iSQLConn.ExecuteSQLTransaction(ls_sql))
			{
				uf_errorwait("数据更新失败:"+iw_parent.iSQLConn.ErrorMessage);
				return 0;
			}
			
			//显示营业员到;
			if(iw_parent.dw_cardid_info.RowCount == 0)iw_parent.dw_cardid_info.InsertRow(0);
			// The grid shows the salesperson as [code]name.
			iw_parent.dw_cardid_info.SetItemString(1,"seller",ls_ret);
			
			return 1;
		}
		
		//充值赠送;
		public int ue_key_supplypre()
		{
			string ls_code = "28888888";
			string ls_sql = string.Empty;
			string ls_config = string.Empty;
			xdic lst_config = new xdic();
			string ls_type = string.Empty;
			
			if(!(Bill.id > 0)) return 0;
			if(!(Bill.lastrow > 0)) return 0;
			
			// Refused when the bill holds any item other than ls_code.
			ls_sql = $"select 1 from salesitems where id={Bill.id} and code<>'{ls_code}'";
			if(this.iw_parent.iSQLConn.Exists(ls_sql))
			{
				uf_errorwait("当状状态不允许进行此项操作!");
				return 0;
			}
			
			// The SupplyPre setting uses # in place of double quotes and is wrapped in braces to
			// form JSON, so #SupplyPre#:#百分比#,#Express#:#sum_sell*1.1# becomes an object with
			// those two keys.
			ls_config = this.iw_parent.SYS.posetup["SupplyPre"] ;
			if(ls_config == string.Empty)
			{
				uf_errorwait("未正确配置充值奖赠送方式");
				return 0;
			}
			ls_config = "{"+ls_config.Replace("#","\"")+"}";
			
			try
			{
				lst_config = ls_config.to_object() as xdic;
			}
			catch
			{
				uf_errorwait("未正确配置充值奖赠送方式1");
				return 0;
			}
			
			ls_type = lst_config.GetItem("SupplyPre");
			// Only the 百分比 type is accepted; any other value is a setup error.
			switch(ls_type)
			{
				case "百分比":
					ls_config = lst_config.GetItem("Express");
					if(ls_config == string.Empty)
					{
						uf_errorwait("未正确配置充值奖赠送方式2");
						return 0;
					}
					break;
				default:
					uf_errorwait("未正确配置充值奖赠送方式9");
					return 0;
			}
			
			
			// Express is inserted unchanged as an SQL expression on the row: with sum_sell*1.1 and
			// sum_sell 100, price and sum_price become 110 and discount 10.
			ls_sql = string.Format(@"update salesitems set price=round({2},2),sum_price=round({2},2),discount=round({2} - sum_sell,2) where id={0} and line_no={1}",
									Bill.id,Bill.lastrow,ls_config);
			if(!iw_parent.iSQLConn.ExecuteSQLTransaction(ls_sql))
			{
				uf_errorwait("赠送失败:"+iw_parent.iSQLConn.ErrorMessage);
				return 0;
			}
			uf_reload_billinfo();
			return 1;
		}
		
		public int ue_key_totalandstore()
		{
			// Sets the flag before the normal total is run.
			this.Bill.showstore = true;
			return this.ue_key_total();
		}
		
		//凭条补打;
		public int ue_key_voucher_reprint()
		{
			string ls_billid = string.Empty;
			DataStore lds_bill = new DataStore();
			string ls_sql = string.Empty;
			string ls_input = string.Empty;
			string ls_datestr = string.Empty;
			string ls_where = string.Empty;
			string ls_payment = string.Empty;
			string ls_proresult = string.Empty;
			string ls_amount = string.Empty;
			string ls_vipname = string.Empty;
			string ls_vipcard = string.Empty;
			string ls_prnstyle = string.Empty;
			
			// An 8-digit command in yyyyMMdd form limits the list to that single business day;
			// anything else lists orders from today on.
			ls_input = iCommand;
			if(ls_input.Length == 8 && ls_input.IsNumber())ls_datestr = ls_input.Substring(0,4)+"-"+ls_input.Substring(4,2)+"-"+ls_input.Substring(6,2);
			if(ls_datestr.IsDate())
			{
				ls_where = $" and vip_orders.busdate>='{ls_datestr}' and vip_orders.busdate<date_add('{ls_datestr}',interval 1 day) ";
			}
			if(ls_where == string.Empty)ls_where = " and vip_orders.busdate>=date_format(now(),'%Y-%m-%d') ";
			
			// The chooser fills the dw_voucher_list DataWindow with the built where clause, and
			// its Tag returns the chosen billid.
			w_item_choose lw_choose = new w_item_choose();
			lw_choose.dw_1.LibraryList = "tomlibrary.dll";
			lw_choose.dw_1.DataWindowObject = "dw_voucher_list";
			lw_choose.dw_1.ib_showonly = true;
			lw_choose.iAutoRetreive="YES";
			lw_choose.iSQLConn = this.iw_parent.iSQLConn;
			lw_choose.is_sql_where = ls_where;
			DialogResult ldr_ret = lw_choose.ShowDialog(this.iw_parent);
			if (ldr_ret != DialogResult.OK)return 0;
			ls_billid = lw_choose.Tag.ToString();
			
			ls_sql = $"select * from vip_orders where billid='{uf_sqlescape(ls_billid)}'";
			// Only the first order row supplies the payment type, the result text and the header
			// fields.
			List<xdic> lst_res = this.iw_parent.iSQLConn.GetSQLJSon(ls_sql) as List<xdic>;
			if(lst_res.Count == 0)
			{
				this.uf_errorwait("未能获取付款信息！");
				return 0;
			}
			ls_payment = lst_res[0].GetItem("payment");//获取打印付款方式
			ls_proresult = lst_res[0]["proresult"] as string;//获取付款结果信息
			
			List<xdic> lst_reslist = new List<xdic> ();
			// For these three payment names the result is a single JSON object; any other payment
			// stores a list.
			switch(ls_payment)
			{
				case "支付宝":
				case "微信":
				case "微支付":
					xdic lst_res2 = ls_proresult.to_object() as xdic;
					lst_reslist.Add(lst_res2);
					break;
				default:
					lst_reslist = ls_proresult.to_xdiclist();
					break;
			}
			
			// Every result row is marked as returngoods 1 and gets card face, cashier, POS id and
			// receipt copied from the order.
			for(int ii=0;ii<lst_reslist.Count;ii++)
			{
				lst_reslist[ii]["returngoods"] = "1";
				lst_reslist[ii]["card_face"] = lst_res[0]["card_face"];
				lst_reslist[ii]["receid"] = lst_res[0]["receid"];
				lst_reslist[ii]["posid"] = lst_res[0]["posid"];
				lst_reslist[ii]["receipt"] = lst_res[0]["receipt"];
				
				switch(ls_payment)
				{
					case "支付宝":
						ls_amount = lst_reslist[ii].GetItem("total_amount");
						ls_vipname = lst_reslist[ii].GetItem("buyer_logon_id");
						// The order's sum_pay replaces the amount just read from total_amount.
						ls_amount = lst_res[0].GetItem("sum_pay");
						ls_vipcard = ls_vipname;
						ls_prnstyle = Jalmevik.NoName.ApplicationPath+"\\PrnStyle\\支付宝凭条\\支付宝凭条.txt";//设置打印路径
						break;
					case "微信":
					case "微支付":
						ls_amount = lst_reslist[ii].GetItem("SaleMoney");
						ls_prnstyle = Jalmevik.NoName.ApplicationPath+"\\PrnStyle\\微支付凭条\\微支付凭条.txt";
						break;
					case "储值卡":
							ls_prnstyle = Jalmevik.NoName.ApplicationPath+"\\PrnStyle\\刷卡凭条\\刷卡凭条.txt";
						break;
				}
				
				// Online payments get card_face and sum_pay replaced with the values gathered
				// above.
				switch(ls_payment)
				{
					case "支付宝":
					case "微支付":
					case "微信":
						lst_reslist[ii].SetItem("card_face", ls_vipcard);
						lst_reslist[ii].SetItem("sum_pay", ls_amount);
						break;
				}
			}
			
			switch(ls_payment)
			{
				case "支付宝":
				case "微支付":
				case "微信":
					// Online vouchers print only if their template file exists; all other payments
					// go through uf_printdebit.
					if (System.IO.File.Exists(ls_prnstyle))this.iw_parent.n_printer.uf_print_onlinepay(lst_reslist,ls_prnstyle,ls_payment);//根据付款方式进行支付凭条打印
					break;
				default:
						this.iw_parent.n_printer.uf_printdebit(lst_reslist,ls_payment);
					break;
			}
			return 1;
		}
	}
}
