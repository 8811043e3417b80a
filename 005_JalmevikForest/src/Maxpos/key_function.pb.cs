/*
 * Key handlers for a point-of-sale sales screen, each driven by the typed text in iCommand and the
 * open bill held in Bill. Item handlers (quantity, price change, correction) work on the bill's
 * last entered line, Bill.lastrow, and write it to salesitems. After a change they reload the bill
 * totals through uf_reload_billinfo, or recompute them and call uf_refresh. Payment handlers
 * default the amount to pay_total minus paid, check it against what is still owed and hand it to
 * uf_payment under a tender name. Bank card payment goes through an n_bankmis object, and falls
 * back to the plain credit card handler when no bank interface is set up; clear and void handlers
 * reset the bill and the screen. Handlers return 0 when they reject input or the database write
 * fails.
 */
#region Using directives

using System;
using System.Data;
using System.Windows.Forms;
using Sybase.DataWindow;
using Jalmevik.Data;
using Jalmevik.Extensibility;
using Jalmevik.ExternalInterface;

using System.Linq;
using System.Collections.Generic;

using System.Text;
using System.Security.Cryptography;

#endregion

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		//mt:*.PB.Func:x_key_amount
		public int ue_key_amount()
		{
			String baseno, barcode, code, plu;
            double m_count = 0, m_total = 0, yf_count = 0;
            double price1 = 0, yh_sum = 0;
            double memprice = 0;
            decimal decPrice;
			Int32 sell_type = 0;
            Int32 price_type = 0;
            Int32 specnum = 0;
            Int32 jjfs;
			Double dPrice;
            IDataReader dr;

			// With no open bill, no entered line or no typed text the key does nothing and reports
			// nothing.
			if (Bill.id <= 0) return(0) ;
			if (Bill.lastrow <= 0) return(0) ;

			if (iCommand == string.Empty) return(0) ;

			if (!iCommand.IsNumber())
			{
				uf_errorwait("无效的数量!") ;
				return(0) ;
			}
			
			if (Double.Parse(iCommand) <= 0)
			{
				uf_errorwait("无效的数量!") ;
				return(0) ;
			}
			
			// States above 1 block quantity changes; uf_get_staname turns the state number into
			// the name shown in the message.
			if (Bill.state > 1)
			{
				String stat_name = uf_get_staname(Bill.state) ;
				uf_errorwait("当前处于" + stat_name + "状态,不允许进行此项操作") ;
				return(0) ;
			}
			
			// Reads the last entered line; a missing row gives empty code and barcode, which the
			// next check rejects as no item entered.
			baseno = string.Format("select code,barcode from salesitems where id={0} and line_no={1}", Bill.id, Bill.lastrow) ;
			dr = iw_parent.iSQLConn.GetReader(baseno) ;
			if (dr.Read())
			{
				code = dr.IsDBNull(0) ? string.Empty : dr.GetString(0) ;			
				barcode = dr.IsDBNull(1) ? string.Empty : dr.GetString(1) ;
			}else
			{
				code = string.Empty ;
				barcode = string.Empty ;
			}
			dr.Close() ;
			if (code == string.Empty)
			{
				uf_errornowait("未录入商品");
				return(0) ;
			}
			// 含价条码不允许修改数量
			if (barcode.Length == 13)	// EAN13 码
			{
				// The hjtm_fs setting picks how a 13-digit price-embedded barcode is recognised:
				// by its first 7 characters matching the item code, or by a PLU found in sh_tld.
				if (iw_parent.SYS.hjtm_fs == "商品编号")
				{
					if (code.Length >= 7 && barcode.Substring(0,7) == code.Substring(0,7))
					{
						uf_errorwait("含价条码不允许修改数量!") ;
						return(0) ;
					}
				}else if (iw_parent.SYS.hjtm_fs == "PLU")
				{
					if (barcode.IsNumber())
					{
						// Characters 3 to 7 of the barcode are taken as the PLU, e.g.
						// "2012345xxxxxx" gives "12345".
						plu = barcode.Substring(2,5) ;
						if (iw_parent.iSQLConn.Exists("select 1 from sh_tld where code='{0}' and plu={1}",code,plu))
						{
							uf_errorwait("含价条码不允许修改数量!") ;
							return(0) ;
						}
					}
				}
			}
			
			// jjfs defaults to 1, so a missing commodity row or a NULL value forbids fractional
			// quantities; only jjfs = 0 allows them.
			jjfs = 1;
			
			if (Double.Parse(iCommand) != Math.Floor(Double.Parse(iCommand)))
			{
				baseno =string.Format("select jjfs from commodity where code='{0}'", code) ;
				dr = iw_parent.iSQLConn.GetReader(baseno) ;
				if (dr.Read())
				{
					jjfs = dr.IsDBNull(0) ? 1 : dr.GetInt32(0) ;
				}
				dr.Close() ;
				
				if (jjfs != 0)
				{
					uf_errornowait("该商品数量不允许存在小数!") ;
					return(0) ;
				}
			}	
		
			// Quantity must lie between 0.0001 and 10000 inclusive.
			if (Double.Parse(iCommand) < 0.0001 || Double.Parse(iCommand) > 10000)
			{
				uf_errornowait("商品数量错误!");
				return(0) ;
			}

			// Items in an active promotion of the listed bill type with a positive amount cannot
			// have their quantity typed in.
			baseno =string.Format(@"select 1 from pop_info where code='{0}' and bill_type='商品二次打折' and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
                        and pop_info.enddate >= date_format(now(), '%Y-%m-%d') and ifnull(pop_info.amount,0)>0", code);
			if (iw_parent.iSQLConn.Exists(baseno))
			{
				uf_errorwait("商品为二次打折商品,不允许输入数量!");
				return(0) ;
			}

            // Column 1 is the line's current unit price (sum_sell / amount, 0 when amount is 0),
            // later used as m_count; because the WHERE clause already limits rows to the last
            // line, columns 2 and 3 come out as 0 and the line's own amount.
            baseno =string.Format(@"select sum(case when line_no={2} and amount<>0 then sum_sell / amount else 0 end),
						sum(case when line_no={2} then 0 else amount end) ,
						sum(case when line_no={2} then amount else 0 end),
						sum(case when line_no={2} then price else 0 end)
					from salesitems where id={1} and line_no={2}", Double.Parse(iCommand).ToString("0.0000"), Bill.id.ToString(), Bill.lastrow.ToString());
			dr = iw_parent.iSQLConn.GetReader(baseno) ;
			if (dr.Read())
			{
				m_count = dr.IsDBNull(0) ? 0 : (Double) dr.GetDecimal(0) ;
				yf_count = dr.IsDBNull(1) ? 0 : (Double) dr.GetDecimal(1) ;
				// With column 2 being 0 here, yf_count ends up equal to the new quantity and is
				// what uf_getprice prices against.
				yf_count += Double.Parse(iCommand);
				yh_sum = dr.IsDBNull(2) ? 0 : (Double) dr.GetDecimal(2) ;
				price1 = dr.IsDBNull(3) ? 0 : (Double) dr.GetDecimal(3) ;
			}
			dr.Close() ;
			
			// Counts active package specs for the item and fetches the price and member price of a
			// spec whose amount equals the typed quantity; with specs present but none matching,
			// max() returns -1, so price1 is not positive and normal pricing is used.
			baseno = string.Format("select count(*),max(case when amount={1} then price else -1 end),max(case when amount={1} then memprice else -1 end) from commodity_spec where code='{0}' and state='正常'",code,Double.Parse(iCommand).ToString()) ;
			dr = iw_parent.iSQLConn.GetReader(baseno) ;
			if (dr.Read())
			{
				specnum = dr.IsDBNull(0) ? 0 : (Int32) dr.GetInt64(0) ;
				price1 = dr.IsDBNull(1) ? 0 : (Double) dr.GetDecimal(1) ;
				memprice = dr.IsDBNull(2) ? 0 : (Double) dr.GetDecimal(2) ;
			}
			dr.Close() ;
			
			baseno = string.Empty ;
			// A matching spec price is written as the line total as it stands, not multiplied by
			// the quantity, and the line is flagged through specflag.
			if (specnum > 0)
			{
				if (price1 > 0)
				{
					decPrice =(Decimal) price1 ;
					sell_type = 0 ;
					dPrice = price1 ;
					baseno += string.Format(@"update salesitems set specflag = '{1}' where id={0} and line_no={1};",Bill.id.ToString(),Bill.lastrow.ToString()) ;
				}else
				{
					decPrice = (decimal)uf_getprice(code, ref m_count, ref m_total, yf_count, ref price_type, ref sell_type) ;
					if (decPrice > 0M)
						dPrice = Math.Round((Double) decPrice * Double.Parse(iCommand),2) ;
					else
						dPrice = Math.Round(Double.Parse(iCommand) * m_count,2) ;
				}
			}else
			{
				decPrice = (decimal)uf_getprice(code, ref m_count, ref m_total, yf_count, ref price_type, ref sell_type) ;
				if (decPrice > 0M)
					dPrice = Math.Round((Double) decPrice * Double.Parse(iCommand),2) ;
				else
					dPrice = Math.Round(Double.Parse(iCommand) * m_count,2) ;
			}
			// The optional specflag update and the amount, total and sell type update are joined
			// into one SQL batch so ExecuteTransaction applies them together.
			baseno += string.Format("update salesitems set sum_sell = {3},amount = {0},selltype={4} where id={1} and line_no={2};",
				Double.Parse(iCommand).ToString("0.0000"),
				Bill.id.ToString(), 
				Bill.lastrow.ToString(),
				dPrice.ToString("0.00"),
				sell_type.ToString("0")) ;
				
			try
			{
				iw_parent.iSQLConn.ExecuteTransaction(baseno);
			}catch(Exception e)
			{
				uf_errorwait(e.Message) ;
				return 0;
			}
			// On success the bill header and screen are rebuilt from the database.
			uf_reload_billinfo();
			return (1);
		}

		// mt:*.PB.Func:x_key_bankmis
		public Int32 ue_key_bankmis()
		{
            String cardid, cardbank, ss;
			Double money;
			Int32 rtn;
			
			// With no typed amount or a non-numeric one, the whole outstanding balance is charged.
			if ((iCommand == string.Empty) || (!iCommand.IsNumber()))
			{
				money = Decimal.ToDouble(Bill.pay_total - Bill.paid);
			}else
			{
				money = Double.Parse(iCommand);
			}
			// The amount is cut, not rounded, to one decimal place, e.g. 12.37 becomes 12.3.
			money = (double)(decimal.Truncate((decimal)money * 10) / 10);
			if (Bill.id > 0)
			{
				if (Bill.paid >= Bill.pay_total)
				{
					uf_errornowait("付款已完成!");
					return 0;
				}
				// The checks against the balance only run once a bill exists; without one the card
				// flow can still run for operations that need no bill.
				if (money > Math.Round(Decimal.ToDouble(Bill.pay_total) - Decimal.ToDouble(Bill.paid), 2))
				{
					uf_errornowait("信用卡不允许大于可付款金额!");
					return 0;
				}
			}
			
			n_bankmis bankmis = n_bankmis.GetBankmis(iw_parent.SYS.BankType) ;
			// An empty bank type, no matching n_bankmis implementation or the plain credit card
			// setting all go to ue_key_creditcard, which reads iCommand again itself.
			if ((iw_parent.SYS.BankType == string.Empty) || (bankmis == null) || iw_parent.SYS.BankType =="信用卡")
				return ue_key_creditcard();

			// The terminal must know the parent form, POS id, cashier and receipt before
			// SetOperationType and the later steps use them.
			bankmis.iw_parent = iw_parent;
			bankmis.BankType = iw_parent.SYS.BankType ;
			bankmis.Posid = iw_parent.SYS.posid ;
			bankmis.Receid = iw_parent.SYS.receid ;
			bankmis.Receipt = Bill.receipt ;
			bankmis.DefaultType = string.Empty ;
			
			// SetOperationType returning false exits quietly with 0, without the shared error
			// message.
			if (bankmis.SetOperationType() == false)
				return 0 ;


            bankmis.ad_pay = money;
			if (bankmis.CheckOperationEnabled(this,"") == false)
				goto LabelSetJsonError;
			
			//进入建立交易报文过程

			if (bankmis.SetOrderid() == false) goto LabelSetJsonError ;
			// The request is built step by step in this order, and any step returning false jumps
			// to the shared error exit so Errmsg is shown.
			if (bankmis.SetCreditcardType()==false) goto LabelSetJsonError ;
			if (bankmis.SetMoney() == false) goto LabelSetJsonError;
			if (bankmis.ReadCreditcard() == false) goto LabelSetJsonError;
			if ( bankmis.SetSerialNo() == false) goto LabelSetJsonError;
			if (bankmis.SetOldDate() == false) goto LabelSetJsonError;
			if (bankmis.SetAuthorize() ==false) goto LabelSetJsonError;
			if (bankmis.SetReferenceNumber()==false) goto LabelSetJsonError;
			if(bankmis.SetLRC()==false) goto LabelSetJsonError;
			if (bankmis.SetOtherInfo() == false) goto LabelSetJsonError;



			// StartExecProcess returns 0 on success; the result and its LRC are checked before any
			// reply field is trusted.
			if (bankmis.StartExecProcess() != 0) goto LabelSetJsonError;
			if (bankmis.CheckProcessResult("") == false) goto LabelSetJsonError;
			if (bankmis.CheckLRC() == false) goto LabelSetJsonError;

            money = 0;
            // The reply amount is in cents, e.g. "1230" becomes 12.30; a non-numeric reply leaves
            // money at 0, so no tender is recorded though slips may still print.
            ss = ForestJson.GetItem(bankmis.jout, "交易金额");
            if (ss.IsNumber())
            {
                money = ForestJson.GetItemDouble(bankmis.jout, "交易金额");
                money = (Double)((Decimal)(money) / 100);
            }

            cardid = ForestJson.GetItem(bankmis.jout, "卡号");
            cardbank = ForestJson.GetItem(bankmis.jout, "发卡行代码"); 

			// Sales, voids, refunds, instalments and reprints record the tender when money is
			// positive and then print slips; sign-in and sign-out record nothing, and any other
			// operation type also falls through and returns 1.
			switch (bankmis.OperationType)
			{
				case "消费":
                case "撤销":
                case "退货":
                case "隔日退货":
				case "分期付款":
				case "分期付款撤销":
				case "分期付款退货":
				case "快速消费":
				case "重打印":
				case "重打小票":
					case "重打":
                    // If uf_payment does not return 1, the method returns 0 before any slip is
                    // printed.
                    if (money > 0)
                    {
                        rtn = uf_payment("信用卡", money, cardid, cardbank, "", iw_parent.SYS.Organ);
                        if (rtn != 1) return 0;
                    }

                    if (iw_parent.SYS.PrintCredit == "YES" || iw_parent.SYS.posetup["PrintCredit"] == "YES")
                    {
                        // Printing is enabled by either the system setting or the posetup entry;
                        // empty slips in the list are skipped.
                        List<string> lst = bankmis.uf_bankpay_print();
                        for (Int32 iPrint = 0; iPrint < lst.Count; iPrint++)
                        {
                            ss = lst[iPrint];

                            if (ss == string.Empty)
                                continue;
                            // From the second slip on, the cashier confirms before each print so
                            // the paper can be torn off between copies.
                            if (iPrint > 0)
                                MessageBox.Show(iw_parent, "请按确定键打印存根联!");

                            try
                            {
                                switch (iw_parent.SYS.BankPrinter)
                                {
                                    case "凭证打印机":
                                        iw_parent.n_printer.uf_print_text(iw_parent.SYS.ReceiptPrinterType,
                                            iw_parent.SYS.ReceiptPrinterName, iw_parent.SYS.ReceiptPrinterPort, ss);
                                        break;
                                    default:
                                        iw_parent.n_printer.uf_print_text(ss);
                                        break;
                                }
                            }
                            catch
                            {
                                // A print failure shows a message and stops printing the remaining
                                // slips, but the transaction still counts as done and the method
                                // returns 1.
                                uf_errorwait("刷卡凭条打印失败!");
                                break;
                            }
                        }
                    }
                    break;
				case "签到":
				case "签退":

					break;
			}
			
			return 1 ;

		// Shared failure exit for the card request steps; an empty Errmsg is replaced by a generic
		// message before it is shown.
		LabelSetJsonError:
			if (bankmis.Errmsg == string.Empty)
				bankmis.Errmsg = "交易失败，请联系系统管理员！";
            uf_errorwait(bankmis.Errmsg);
			return(0) ;
		}
		
		
		// mt:*.PB.Func:x_key_campus
		public Int32 ue_key_campus()
		{
			//校园卡
			Int32 re;
			Double desmoney;
						
			// Campus card tender: defaults to the outstanding balance, refuses a bill already
			// fully paid and any amount above the balance rounded to 2 decimals.
			if ((iCommand == string.Empty) || !iCommand.IsNumber())
			{
				desmoney = Decimal.ToDouble(Bill.pay_total - Bill.paid) ;
			}else
			{
				desmoney = Double.Parse(iCommand) ;
			}
			if (Bill.paid >= Bill.pay_total)
			{
				uf_errornowait("付款已完成!") ;
				return 0;
			}
			// Math.Round to 2 decimals keeps double rounding noise from rejecting an amount equal
			// to the balance.
			if (desmoney > Math.Round(Decimal.ToDouble(Bill.pay_total) - Decimal.ToDouble(Bill.paid),2))
			{
				uf_errornowait("校园卡不允许大于可付款金额!") ;
				return 0;
			}
			
			re = uf_payment("校园卡",desmoney,string.Empty, string.Empty, string.Empty, string.Empty) ;
			
			return(re) ;
		}
		
		// mt:*.PB.Func:key30
		public Int32 ue_key_dzq()
		{
			//电子券
			Int32 re;
			Double desmoney;
						
			// Same flow as the campus card, for the electronic coupon tender.
			if ((iCommand == string.Empty) || !iCommand.IsNumber())
			{
				desmoney = Decimal.ToDouble(Bill.pay_total - Bill.paid) ;
			}else
			{
				desmoney = Double.Parse(iCommand) ;
			}
			if (Bill.paid >= Bill.pay_total)
			{
				uf_errornowait("付款已完成!") ;
				return 0;
			}
			if (desmoney > Math.Round(Decimal.ToDouble(Bill.pay_total) - Decimal.ToDouble(Bill.paid),2))
			{
				uf_errornowait("电子券不允许大于可付款金额!") ;
				return 0;
			}
			
			re = uf_payment("电子券",desmoney,string.Empty, string.Empty, string.Empty, string.Empty) ;
			
			return(re) ;
		}

        public int ue_key_ffzf()
        {
            //飞凡支付
            Int32 re;
            Double desmoney;

            // This tender needs an explicit typed amount; an empty command is refused before the
            // defaulting below, so only non-numeric text still falls back to the balance.
            if (iCommand == string.Empty)
            {
                uf_errornowait("未输入支付金额,不允许继续!");
                return 0;
            }

            if ((iCommand == string.Empty) || !iCommand.IsNumber())
            {
                desmoney = Decimal.ToDouble(Bill.pay_total - Bill.paid);
            }
            else
            {
                desmoney = Double.Parse(iCommand);
            }
            if (Bill.paid >= Bill.pay_total)
            {
                uf_errornowait("付款已完成!");
                return 0;
            }
            if (desmoney > Math.Round(Decimal.ToDouble(Bill.pay_total) - Decimal.ToDouble(Bill.paid), 2))
            {
                uf_errornowait("飞凡支付不允许大于可付款金额!");
                return 0;
            }

            re = uf_payment("飞凡支付", desmoney, string.Empty, string.Empty, string.Empty, string.Empty);

            return (re);
        }

        public int ue_key_wxzf()
        {
            //微支付
            Int32 re;
            Double desmoney;

            // As with the previous tender, an empty command is refused here, so the balance
            // default below applies only to non-numeric text.
            if (iCommand == string.Empty)
            {
                uf_errornowait("未输入支付金额,不允许继续!");
                return 0;
            }

            if ((iCommand == string.Empty) || !iCommand.IsNumber())
            {
                desmoney = Decimal.ToDouble(Bill.pay_total - Bill.paid);
            }
            else
            {
                desmoney = Double.Parse(iCommand);
            }
            if (Bill.paid >= Bill.pay_total)
            {
                uf_errornowait("付款已完成!");
                return 0;
            }
            if (desmoney > Math.Round(Decimal.ToDouble(Bill.pay_total) - Decimal.ToDouble(Bill.paid), 2))
            {
                uf_errornowait("微支付不允许大于可付款金额!");
                return 0;
            }

            re = uf_payment("微支付", desmoney, string.Empty, string.Empty, string.Empty, string.Empty);

            return (re);
        }

		// mt:*.PB.Func:x_key_billdiscount
		public Int32 ue_key_billdiscount()
		{
			Double disrate;
            String baseno;
            String status;
			
			if (iCommand == string.Empty)
				return(0) ;
			
			if (!iCommand.IsNumber())
				return(0) ;
			
			// Whole-bill discount is allowed up to state 2, one state later than quantity changes.
			if (Bill.state > 2)
			{
				status = uf_get_staname(Bill.state) ;
				uf_errorwait("当前处于" + status + "状态,不允许进行此项操作") ;
				return(0) ;
			}
			
			disrate = Double.Parse(iCommand) ;
			// The rate is a percentage kept from 10 up to but not including 100, so 85 means 85
			// percent of the total is charged.
			if (disrate < 10 || disrate >= 100)
			{
				uf_errorwait("整单折扣扣率错误！") ;
				return(0) ;
			}
			
		// The typed text itself, not the parsed number, is written into the SQL.
		baseno = string.Format("update sales set discount = {0} where id={1}",iCommand, Bill.id.ToString()) ;
			
			try
			{
				iw_parent.iSQLConn.ExecuteTransaction(baseno);
			}catch(Exception e)
			{
				uf_errorwait(e.Message) ;
				return 0;
			}
			Bill.discount = (Decimal) disrate ;
			// Payable is total times rate percent minus rebate, rounded to 1 decimal, e.g. 200 at
			// 85 with rebate 5 gives 165.0.
			Bill.pay_total = Math.Round(Bill.total * Bill.discount * 0.01M - Bill.rebate,1);
			uf_refresh() ;
			return (1);
		}

		// mt:*.PB.Func:x_key_billrebate
		public Int32 ue_key_billrebate()
		{
			Double rebate;
            String baseno,status;
			
			if (iCommand == string.Empty)
				return(0) ;
			
			if (!iCommand.IsNumber())
				return(0) ;
			
			// Rebates are allowed up to state 3; the amount may not exceed the bill total.
			if (Bill.state > 3)
			{
				status= uf_get_staname(Bill.state) ;
				uf_errorwait("当前处于" + status + "状态,不允许进行此项操作") ;
				return(0) ;
			}
			
			rebate = Double.Parse(iCommand) ;
			if (rebate > Decimal.ToDouble(Bill.total))
			{
				uf_errorwait("折让金额错误！") ;
				return(0) ;
			}
			
			baseno = string.Format("update sales set rebate = {0} where id={1}",iCommand, Bill.id.ToString()) ;
			
			try
			{
				iw_parent.iSQLConn.ExecuteTransaction(baseno);
			}catch(Exception e)
			{
				uf_errorwait(e.Message) ;
				return 0;
			}
			Bill.rebate = (Decimal) rebate ;
			// Same formula as the discount key but rounded to 2 decimals.
			Bill.pay_total = Math.Round(Bill.total * Bill.discount * 0.01M - Bill.rebate,2) ;
			uf_refresh() ;
			return (1);
		}

        // mt:*.PB.Func:x_key_cash
        public Int32 ue_key_cash()
        {
            //现金
            Int32 re;
            Double desmoney;

            if ((iCommand == string.Empty) || !iCommand.IsNumber())
            {
                desmoney = Decimal.ToDouble(Bill.pay_total - Bill.paid);
            }
            else
            {
                desmoney = Double.Parse(iCommand);
            }
            // Cash has no check against the balance or a finished payment here; a zero or negative
            // amount, such as a defaulted balance of 0, is dropped quietly.
            if (desmoney <= 0)
            {
                return (0);
            }
            re = uf_payment("现金", desmoney, string.Empty, string.Empty, string.Empty, string.Empty);

            return (re);
        }

        // mt:*.PB.Func:x_key_changeprice
        public Int32 ue_key_changeprice()
        {
            String baseno;

            // Price change works on the last entered line and needs a positive numeric price.
            if ((Bill.id <= 0) || (Bill.lastrow <= 0))
            {
                uf_errornowait("未录入商品");
                return (0);
            }

            if (!iCommand.IsNumber())
            {
                uf_errornowait("价格输入错误");
                return 0;
            }

            if (Double.Parse(iCommand) <= 0)
            {
                uf_errornowait("价格输入错误");
                return 0;
            }
            // The new line total is the existing quantity times the typed unit price, e.g. 3 units
            // at 4.5 gives 13.5, and selltype 21 marks the line.
            baseno = "update salesitems set sum_sell = amount * " + iCommand + ",selltype=21 where id=" + Bill.id.ToString() + " and line_no = " + Bill.lastrow.ToString();
            try
            {
                iw_parent.iSQLConn.ExecuteTransaction(baseno);
            }
            catch (Exception e)
            {
                uf_errorwait(e.Message);
                return 0;
            }

            uf_reload_billinfo();
            return (1);
        }

        // mt:*.PB.Func:x_key_changepwd
        public Int32 ue_key_changepwd()
        {
            // Changes the password of the cashier logged in at this POS.
            return uf_changepwd(iw_parent.iSQLConn, iw_parent.SYS.receid, iw_parent.SYS.name);
        }

		// mt:*.PB.Func:uf_changepwd
		public Int32 uf_changepwd(SQLDbConnection sqlconn, String UserID, String UserName)
		{
            String oldpwd, newpwd, pwd, baseno;
			
			DialogResult rt = DialogResult.Cancel;
			w_change_pwd changepwd_form = new w_change_pwd();

			// With a known user the dialog shows the id in brackets followed by the name; with an
			// empty id the dialog's code field supplies it after OK.
			if (UserID != string.Empty)
			{
				changepwd_form.UserID = "[" + UserID + "]" + UserName ;
			}
			rt = changepwd_form.ShowDialog(iw_parent) ;
			if (rt != DialogResult.OK)
				return(0);
			
			if(UserID == string.Empty)
				UserID = changepwd_form.txtCode.Text ;
			
			oldpwd = changepwd_form.pwdOld.Text;
			newpwd = changepwd_form.pwdNew.Text;
			// The stored password is compared as plain text with what was typed as the old
			// password.
			baseno = string.Format("select password from receiver where code='{0}'", uf_sqlquote(UserID)) ;
			IDataReader dr = sqlconn.GetTableReader(baseno) ;
			if (dr.Read())
			{
				pwd = dr.IsDBNull(0) ? "" : dr.GetString(0) ;
			}else
			{
				dr.Close() ;
				uf_errorwait("无效的收银员工号!");
				return (0);
			}
			dr.Close() ;
			
			if (pwd != oldpwd)
			{
				uf_errorwait("旧密码校验失败!");
				return(0) ;
			}
			
			baseno = string.Format("update receiver set password='{1}' where code='{0}';", uf_sqlquote(UserID), uf_sqlquote(newpwd));
			try
			{
				// The server change runs first; if it fails the local receiver row is left
				// unchanged, and the error is shown both in a message box and on the error line.
				zgcard = (HttpConnection)uf_server_connect("ServerConfig");
				if (!zgcard.ChangePassword("receiver",UserID,oldpwd,newpwd))
					throw new Exception(zgcard.ErrorMessage);

				sqlconn.ExecuteTransaction(baseno);
			}catch(Exception e)
			{
				MessageBox.Show(iw_parent, e.Message) ;
				uf_errorwait(e.Message) ;
				return 0;
			}
			
			MessageBox.Show(iw_parent, "密码修改成功!", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
			
			return(1) ;	
		}

        // mt:*.PB.Func:x_key_clear
        public int ue_key_clear()
        {
            String baseno;
            Decimal dPaid = 0;
            String pay_type;

            // 清屏,放弃刚录入的内容
            baseno = string.Format(@"select payment from salestender 
				where id={0} 
				and ((payment='提货卡' and ifnull(billid,'')<>'待结帐')
						or (payment='储值卡' and ifnull(billid,'')<>'待结帐')
						or (payment='平台支付' and ifnull(billid,'')<>'待结帐')
						or (payment in ('支付宝','微支付') and ifnull(billid,'')<>'')
						or (payment='信用卡' and ifnull(cardtype,'')<>'')
				) limit 1", Bill.id.ToString());
            // The bill cannot be cleared once a tender has gone through an external card, platform
            // or mobile payment, judged by its billid or cardtype.
            pay_type = iw_parent.iSQLConn.GetString(baseno);
            if (pay_type != string.Empty)
            {
                uf_errorwait("存在" + pay_type + "消费,不允许清除!");
                return 0;
            }

            // Open or finished member orders tied to this receipt also block clearing.
            if (Bill.id > 0 && Bill.receipt != string.Empty)
            {
                baseno = string.Format(@"select 1 from vip_orders where receipt='{0}' and status in (0,1)", Bill.receipt);
                if (iw_parent.iSQLConn.Exists(baseno))
                {
                    uf_errorwait("当前状态不允许清除!");
                    return 0;
                }
            }

            // For a member top-up bill, cardid holds the order id; a completed order blocks
            // clearing.
            baseno = string.Format("select cardid from sales where id={0} and roomid='会员充值'", Bill.id.ToString());
            pay_type = iw_parent.iSQLConn.GetString(baseno);
            if (pay_type != string.Empty)
            {
                baseno = string.Format(@"select 1 from vip_orders where billid='{0}' and status=1", pay_type);
                if (iw_parent.iSQLConn.Exists(baseno))
                {
                    uf_errorwait("会员充值已完成,不允许清除!");
                    return 0;
                }
            }

            // A bill holding a continuation payment line cannot be cleared.
            baseno = string.Format("select 1 from salesitems where id={0} and code='收银续款'", Bill.id.ToString());
            if (iw_parent.iSQLConn.Exists(baseno))
            {
                uf_errorwait("收银续款不允许清除!");
                return 0;
            }

			if (Bill.id > 0)	// 已经生成流水号
			{
				// With items entered, uf_gettotal builds the void SQL and reports the paid amount
				// through dPaid, the waste log rows are retyped as void and the bill is marked
				// Suspend = 8 in both sales tables.
				if (Bill.lastrow > 0)		// 已经录入商品了
				{
					baseno = uf_gettotal(ref dPaid,"作废") ;
					baseno += string.Format(@"update sell_waste_day set type='作废' where receipt='{0}' and type<>'授权操作';
						update sales set Suspend = 8 where id={1};update sales_bak set Suspend = 8 where id={1};",Bill.receipt,Bill.id.ToString());
				}else
				{
					// With no items, the lines and tenders are deleted and the bill is marked
					// Suspend = 8 in both tables, in one transaction.
					baseno = string.Format(@"delete from salesitems where id={0};delete from salestender where id={0};update sales set Suspend = 8 where id={0};update sales_bak set Suspend = 8 where id={0};", Bill.id.ToString()) ;
				}
				try
				{
					iw_parent.iSQLConn.ExecuteTransaction(baseno);
				}catch(Exception e)
				{
					uf_errorwait(e.Message) ;
					return 0;
				}
                // A void slip is printed only when print_clearmsg is YES, and only after the
                // database change succeeds.
                if (iw_parent.SYS.posetup["print_clearmsg"] == "YES")
                {
                    iw_parent.n_printer.uf_printbill(Bill.id, "ALL", "作废", "票据打印机");
                }
			}
			
			// A fresh bill_status replaces the old one, so the next key starts with no bill.
			Bill = new bill_status();
			
			//清除屏幕数据
			iw_parent.ClearMessage();
			// Each data window is reset with redraw off to avoid flicker while clearing.
			foreach(n_local_datawindow ldw in iw_parent.dw_ctrl)
			{
				ldw.SetRedrawOff() ;
				ldw.Reset() ;
				ldw.SetRedrawOn() ;
			}
			
			return(1) ;
		}
		
		// mt:*.PB.Func:x_key_clearbalance 
		public Int32 ue_key_clearbalance()
		{
            String baseno, pay_type;
			
            // With no bill there is nothing to remove and the key reports success.
            if (Bill.id==0) return 1;

			if (Bill.id > 0 && Bill.receipt != string.Empty)
			{
                baseno = string.Format(@"select 1 from vip_orders where receipt='{0}' and status=0;", Bill.receipt) ;
				if (iw_parent.iSQLConn.Exists(baseno))
				{
					uf_errorwait("前一笔提货卡消费未完成，不允许清除！");
					return 0;
				}
				
				baseno = string.Format(@"select 1 from vip_orders where receipt='{0}' and status=1", Bill.receipt) ;
				if (iw_parent.iSQLConn.Exists(baseno))
				{
					uf_errorwait("当前状态不允许清除!");
					return 0;
				}
			}

			// SQL fragment matching tenders that went through an external card or payment service;
			// it is used once to warn and once, negated, to choose what to delete.
			pay_type = "  ((payment='提货卡' and ifnull(billid,'')<>'待结帐')\r\n"
					+ "						or (payment='储值卡' and ifnull(billid,'')<>'待结帐')\r\n"
					+ "						or (payment='信用卡' and ifnull(cardtype,'')<>'')\r\n"
                    + "                        or (payment='平台支付' and ifnull(billid,'')<>'待结帐')\r\n"
                    + "						or (payment='支付宝' and ifnull(cardid,'')<>'')\r\n"
					+ "						or (payment='微支付' and ifnull(cardid,'')<>'')) ";
			baseno = string.Format(@"select 1 from salestender
				where id={0} and ", Bill.id.ToString());
			baseno += pay_type;
			// If any such tender exists, the cashier must confirm that only the other tenders will
			// be removed.
			if (iw_parent.iSQLConn.Exists(baseno))
			{
				if (MessageBox.Show(iw_parent, "当前操作只能清除可以清除付款方式,是否继续?", "询问", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
					return 0 ;
			}
			// Uses Execute rather than ExecuteTransaction, then reloads the bill so paid reflects
			// the tenders left.
			baseno = string.Format("delete from salestender where id={0} and not {1} ", Bill.id,pay_type);
			iw_parent.iSQLConn.Execute(baseno) ;
			uf_reload_billinfo(Bill.id);
			// State 4 marks a bill that still has paid tenders; with nothing paid it goes back to
			// 0.
			Bill.state = (Bill.paid != 0) ? 4 : 0 ;
			
			
			return(1);
		}
		
		// mt:*.PB.Func:x_key_correct 
		public int ue_key_correct()
		{
			String goodscode = string.Empty, barcode = string.Empty, baseno, updatesql ;
			Double qty = 0, qty_day, sumprice = 0, price ;
			IDataReader dr = null ;
			
			if (Bill.lastrow < 2)
			{
				uf_errorwait("未正确录入商品信息,不允许更正!") ;
				return 0 ;
			}
			
			baseno = string.Format("select code,amount,sum_sell,barcode from salesitems where id={0} and line_no={1}",Bill.id.ToString(),Bill.lastrow.ToString()) ;
			dr = iw_parent.iSQLConn.GetReader(baseno) ;
			
			if (dr.Read())
			{
				goodscode = dr.IsDBNull(0) ? string.Empty : dr.GetString(0) ;
				qty = dr.IsDBNull(1) ? 0 : (Double) dr.GetDecimal(1) ;
				sumprice = dr.IsDBNull(2) ? 0 : (Double) dr.GetDecimal(2) ;
				barcode = dr.IsDBNull(3) ? string.Empty : dr.GetString(3) ;
			}
			dr.Close() ;
			// A zero quantity, including the case where no row was found, is refused before
			// dividing.
			if (qty == 0)
			{
				uf_errorwait("商品数量错误!") ;
				return(0) ;
			}
			
			// Unit price is rounded to 2 decimals so it can match earlier lines priced the same
			// way in SQL.
			price= Math.Round(sumprice / qty,2);

			// Sums the quantities of earlier lines with the same code, barcode and unit price.
			baseno = string.Format(@"select sum(amount) from salesitems where id={0} and line_no<{1} and code='{3}' and barcode='{4}' and round(sum_sell / amount,2) = {2}",
				Bill.id.ToString(),Bill.lastrow.ToString(),price.ToString("0.00"),goodscode,barcode) ;
			qty_day = iw_parent.iSQLConn.GetDouble(baseno) ;
			// The correction may only remove what was sold before, e.g. 5 earlier units at 3.00
			// and a last line of 2 gives 3, which passes.
			if (qty_day - qty < 0)
			{
				uf_errorwait("商品录入不正确,不允许更正!") ;
				return(0) ;
			}
			
			// The last line's amount and total are negated, then its type is set from the new
			// sign, so a line already negative turns back into a plain sale.
			updatesql = string.Format(@"update salesitems set amount = 0 - amount,sum_sell = 0 - sum_sell where id={0} and line_no={1};
update salesitems set type=(case when amount<0 then '更正' else '单品销售' end) where id={0} and line_no={1};",Bill.id.ToString(),Bill.lastrow.ToString()) ;
			try
			{ 
				if (dr != null && !dr.IsClosed)
					dr.Close() ;
			}catch{}
			
			if (updatesql != string.Empty)
			{
				try
				{
					iw_parent.iSQLConn.ExecuteTransaction(updatesql) ;
				}catch(Exception e)
				{
					uf_errorwait(e.Message);
					return 0;
				}
			}
			uf_reload_billinfo();
			return 1 ;
		}
		

        // mt:*.PB.Func:x_key_coupons
        public Int32 ue_key_coupons()
        {
            //代金券
            Int32 re;
            Double desmoney;

            if ((iCommand == string.Empty) || !iCommand.IsNumber())
            {
                desmoney = Decimal.ToDouble(Bill.pay_total - Bill.paid);
            }
            else
            {
                desmoney = Double.Parse(iCommand);
            }
            // Coupons refuse a fully paid bill but, unlike the card tenders, are not capped at the
            // balance.
            if (Bill.paid >= Bill.pay_total)
            {
                uf_errornowait("付款已完成!");
                return (0);
            }
            re = uf_payment("代金券", desmoney, string.Empty, string.Empty, string.Empty, string.Empty);

            return (re);
        }

        // mt:*.PB.Func:x_key_creditcard 
        public Int32 ue_key_creditcard()
        {
            //信用卡
            Int32 re;
            Double desmoney;
            if ((iCommand == string.Empty) || !iCommand.IsNumber())
            {
                desmoney = Decimal.ToDouble(Bill.pay_total - Bill.paid);
            }
            else
            {
                desmoney = Double.Parse(iCommand);
            }
            // Without an open bill the key returns 0 without a message.
            if (Bill.id <= 0)
            {
                return (0);
            }
            if (Bill.paid >= Bill.pay_total)
            {
                uf_errornowait("付款已完成!");
                return (0);
            }
            if (desmoney > Math.Round(Decimal.ToDouble(Bill.pay_total) - Decimal.ToDouble(Bill.paid), 2))
            {
                uf_errornowait("信用卡不允许大于可付款金额!");
                return (0);
            }

            // The checked amount is rounded to 1 decimal before recording, e.g. 12.37 becomes
            // 12.4.
            desmoney = Math.Round(desmoney, 1);
            re = uf_payment("信用卡", desmoney, string.Empty, string.Empty, string.Empty, string.Empty);

            return (re);
        }


	}
}
