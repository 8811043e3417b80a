/*
 * Adds one scanned item to the current sale. ue_key_enter resolves the command to a product code,
 * makes sure a bill exists and the item may be sold, and reads the product row. It then works out
 * the quantity and price, either from the entered quantity or from the price embedded in a scale
 * barcode. Next it inserts the salesitems row and updates the on-screen grids, the running totals
 * in Bill, the card-promotion saving and, if set, prints the receipt line at once. Every failure
 * shows a message through uf_errorwait or uf_errornowait and returns 0, and success returns 1.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Text;

using Maxshop;
using Maxvip;
using Jalmevik;

namespace Jalmevik.Forest.Maxpos
{
public partial class key_function
{
	/// <summary>
	/// Holds the raw scanned text. For scale barcodes, characters 8 to 12 hold the price.
	/// </summary>
	public string iCommand = string.Empty;						//当前商品条码		
	/// <summary>
	/// When this is greater than 0, it is used as the quantity of the next item and then reset to
	/// 0, so later items default to 1.
	/// </summary>
	public decimal amount = 0;				//单品销售数量
	public string Errmsg = string.Empty;						//错误消息定义
	public w_winpos_main iw_parent = null;						//引用父窗口
	public bill_status Bill = new bill_status();				//销售会话状态
	public bool IsDownload = false;								//已经实现联网下载
	public bool IsUpload = false;								//已经实现联网上传
	public HttpConnection zg = null;
	public HttpConnection zgcard = null;						//会员卡专用
	/// <summary>
	/// When true, the command is read as a scale barcode, and its price sets the quantity.
	/// </summary>
	public bool IsHjtm = false;									//黄金条码
	public key_function()
	{
	}
	//功能:POS销售消息生成处理
	//返回:1成功 0失败
	//函数:ue_key_sale
	public int ue_key_enter()
	{
		string gcode = string.Empty;
		string gname = string.Empty;
		double dprice = 0, dmprice = 0;
		string ssql = string.Empty;
		decimal price = 0;
		decimal memprice = 0;
		decimal sellprice = 0;
		decimal samount = 1;
		double dsamount = 1; 
		decimal hprice = 0;
		string depart = string.Empty;
		string spec = string.Empty;
		string unit = string.Empty;
		string goodInfo = string.Empty;
		int selltype = 0;
		int calc = 0;
		int agio = 0;
		decimal compbook;
		decimal sumcompbook;

		IDataReader dr = null;
		string message = string.Empty;
		// An empty command adds nothing and counts as success.
		if (iCommand == string.Empty) return 1;
		//初始化
		Errmsg = string.Empty; 
		Bill.barcode = string.Empty;
		Bill.uncode = string.Empty;
		//1.判断是否成功读取网络的商品信息
		gcode = uf_getitem(iCommand);
		if (gcode == string.Empty)
		{
			uf_errorwait((Errmsg == string.Empty ? "无效商品资料" + iCommand : Errmsg));
			return 0; ////返回没有商品时候错误
		}
		//2.初始化销售会话账单流水账
		int iresult = uf_initial_bill();
		if (iresult != 1)
		{
			uf_errorwait("生成票据失败！");
			return 0; ////返回产生流水账错误
		}
		//3.验证待售商品的合法性
		iresult = uf_salesitems_verify();
		if (iresult != 1)
		{
			uf_errorwait(Errmsg);
			return 0; ////产品不合法错误：已经退出、已经付款、已经中止
		}
		//当前销售状态验证
		if (Bill.state > 1)
		{
			string status = uf_get_staname(Bill.state);
			uf_errorwait("当前处于" + status + "状态,不允许进行此项操作");
			return 0; ////已经付款不允许销售
		}
		// Marks the bill as being in sale, and any state above 1 has already been rejected above.
		Bill.state = 1;

		//4.从网络中获取商品明细
		try
		{
			dr = iw_parent.iSQLConn.GetReader("select depart,code,name,spec,unit,price,memprice,jjfs,nature from commodity where code='{0}'", Program.SqlText(gcode));
			if( dr.Read() )
			{
				depart = dr.IsDBNull(0) ? string.Empty : dr.GetString(0);
				gcode = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);
				gname = dr.IsDBNull(2) ? string.Empty : dr.GetString(2);
				spec = dr.IsDBNull(3) ? string.Empty : dr.GetString(3);
				unit = dr.IsDBNull(4) ? string.Empty : dr.GetString(4).ToLower().Trim();
				price = dr.IsDBNull(5) ? 0 : dr.GetDecimal(5);
				memprice = dr.IsDBNull(6) ? 0 : dr.GetDecimal(6);
				calc = dr.IsDBNull(7) ? 0 : dr.GetInt32(7);
				string nature = dr.IsDBNull(8) ? string.Empty : dr.GetString(8);
				sellprice = price;
				//securitycheck
				if ((unit == "kg" || unit == "公斤" || unit == "千克") && calc == 1)
				{ 
					dr.Close();
					uf_errorwait("商品计价方式错误!");
					return 0;
				}
				dr.Close();
				//20150828计算组装商品判断
				if (nature == "组装商品")
				{
					goodInfo = string.Format("select sum(commodity_chi.amount * commodity.price) from commodity_chi,commodity where commodity_chi.id='{0}' and commodity_chi.code=commodity.code ", Program.SqlText(gcode));
					compbook = iw_parent.iSQLConn.GetDecimal(goodInfo);	//组装商品价合计
					if (price < compbook * new decimal(0.4) && compbook > 0)
					{
						uf_errorwait("商品定价错误,不允许销售!");
						return 0;
					}
				}
			}
			else
			{
				dr.Close();
				uf_errorwait("未找到对应商品信息!");
				return 0;
			}
			dprice = (double)price;
			dmprice = (double)memprice;
			//5.计算
			if (!IsHjtm)
			{
				// The quantity of this code already on the bill, plus 1, goes to uf_getprice, so
				// its price can depend on the quantity. A positive returned price replaces the
				// list price.
				dsamount = iw_parent.iSQLConn.GetDouble("select sum(amount) from salesitems where id={0} and code='{1}' ", Bill.id.ToString(), Program.SqlText(gcode)) + 1;
				hprice = (decimal)uf_getprice(gcode, ref dprice, ref dmprice, dsamount, ref agio, ref selltype);
				if (hprice > 0)
					sellprice = hprice;
				else
					hprice = price;

				// With a preset quantity, sellprice becomes the line total: 3 × 2.50 = 7.50.
				if (amount > 0)	//表明非连续输入模式
				{
					samount = amount;
					sellprice = samount * sellprice;
					amount = 0;
				}
				/*====黄金条码的处理=====*/
			}
			else
			{
				dsamount = 0d;
				hprice = (decimal)uf_getprice(gcode, ref dprice, ref dmprice, dsamount, ref agio, ref selltype);
				if (price == 0)
				{
					uf_errorwait("当前电子称资料售价为0,不允许继续!");
					return 0;
				}
				//如果是电子称原价计算零售金额
				if (iw_parent.SYS.posetup["shtj_fs"] == "电子称原价")
				{
					// The 5 digits from index 7 are a price, scaled by 0.1 when hjtm_prec is 1 and
					// by 0.01 otherwise. "12345" with hjtm_prec 2 gives 123.45, and dividing by a
					// list price of 10 gives a quantity of 12.345.
					sellprice = Math.Round((decimal)(double.Parse(iCommand.Substring(7, 5)) * (iw_parent.SYS.hjtm_prec == 1 ? 0.1 : 0.01)), 2);
					samount = (decimal)Math.Round((double)sellprice / dprice, 4);
					//重新计算
					if (hprice > 0)
					{
						sellprice = samount * hprice;
					}
					else if (agio > 0 && agio < 100)
					{
						// An agio between 1 and 99 is applied as a percentage: 80 turns 123.45
						// into 98.76.
						sellprice = (decimal)Math.Round((double)sellprice * agio * 0.01, 2);
					}
				}
				else
				{
					sellprice = Math.Round((decimal)(double.Parse(iCommand.Substring(7, 5)) * (iw_parent.SYS.hjtm_prec == 1 ? 0.1 : 0.01)), 2);
					if (hprice > 0)
					{
						if (agio > 0 && agio < 100)
						{
							samount = (decimal)Math.Round((double)sellprice / (double)dprice, 4);
							sellprice = (decimal)Math.Round((double)sellprice * agio * 0.01, 2);
						}
						else
						{
							samount = Math.Round(sellprice / hprice, 4);
						}
					}
					else
					{
						samount = Math.Round(sellprice / price, 4);
					}
				}
				// With calc 1, the quantity is floored to whole units and never drops below 1, so
				// 0.6 becomes 1.
				if(calc == 1)
				{
					samount = Math.Floor(samount);
					if (samount == 0)
						samount = 1;
				}
				// A derived quantity above 200 is rejected, for example when the list price is far
				// too low for the barcode price.
				if (samount > 200)
				{
					uf_errornowait("商品数量计算错误!");
					return 0;
				}
			}
			// Adding 0.001 before rounding pushes exact halves upward, where decimal Math.Round
			// rounds to even: 2.345 becomes 2.346 and then 2.35, not 2.34.
			sellprice = Math.Round(sellprice + 0.001m,2);
			// When comm_decimal_bit is "1", totals above 0.1 keep one decimal: 2.35 becomes 2.4.
			if (iw_parent.SYS.posetup["comm_decimal_bit"] == "1" && sellprice > 0.1m)
				sellprice = Math.Round(sellprice, 1);
			if (samount <= 0)
			{
				uf_errornowait("商品数量计算错误!");
				return 0;
			}
			iw_parent.n_linedisplay.DisplayText("单价", (double)sellprice);
			
			////创建流水账
			ssql = string.Format(
				@"insert into salesitems(id,line_no,selldate,code,amount,sum_sell,depart,discount,price,type,selltype,barcode,uncode,agio,seller,isplu)
				select {0} as id,
						{1} as line_no,
						now() as selldate,
						'{2}' as code,
						{3} as amount,
						{4} as sum_sell,
						'{5}' as depart,
						{6} as discount,
						{7} as price,
						'单品销售' as type,
						{8} as selltype,
						'{9}' as barcode,
						'{10}' as uncode,
						{11} as agio,
						'{12}' as seller,
						{13} as isplu
				from sales where id={0};",
				Bill.id.ToString(), (Bill.lastrow + 1).ToString(), Program.SqlText(gcode), 
				samount.ToString("0.0000"), sellprice.ToString("0.00"), 
				Program.SqlText(depart), (dprice * (double)samount - (double)sellprice).ToString("0.00"),
				dprice.ToString("0.00"), selltype.ToString(), Program.SqlText(Bill.barcode), Program.SqlText(Bill.uncode),
				agio.ToString(), Program.SqlText(Bill.seller), (IsHjtm ? 1 : 0));
			try
			{
				iw_parent.iSQLConn.Execute(ssql);
			}
			catch(Exception err)
			{
				uf_errorwait(err.Message);
				return 0;
			}
			// The grid shows the quantity and total signed by ReturnGoods, and its memprice column
			// holds the actual unit price: line total ÷ quantity, rounded to 2 places.
			int rowindex = iw_parent.dw_salesitems.InsertRow(0);
			iw_parent.dw_salesitems.SetItemDouble(rowindex, "line_no", Bill.lastrow + 1);
			iw_parent.dw_salesitems.SetItemString(rowindex, "name", gname);
			iw_parent.dw_salesitems.SetItemString(rowindex, "code", gcode);
			iw_parent.dw_salesitems.SetItemString(rowindex, "spec", spec);
			iw_parent.dw_salesitems.SetItemString(rowindex, "unit", unit);
			iw_parent.dw_salesitems.SetItemString(rowindex, "barcode", Bill.barcode);
			iw_parent.dw_salesitems.SetItemString(rowindex, "uncode", Bill.uncode);
			iw_parent.dw_salesitems.SetItemDouble(rowindex, "amount", (double)(samount * Bill.ReturnGoods));
			iw_parent.dw_salesitems.SetItemDouble(rowindex, "price", (double)price);
			iw_parent.dw_salesitems.SetItemDouble(rowindex, "sum_sell", (double)(sellprice * Bill.ReturnGoods));
			iw_parent.dw_salesitems.SetItemDouble(rowindex, "memprice", System.Math.Round((double)(sellprice / samount), 2));
			iw_parent.dw_salesitems.SetItemDouble(rowindex, "agio", agio);
			iw_parent.dw_salesitems.ScrollToRow(rowindex);
			iw_parent.ShowSalesitemsList(iw_parent.dw_salesitems, rowindex);
			
			Bill.total += sellprice;
			//计算刷卡优惠金额
			ssql = string.Format(@"select sum(case when salesitems.sum_sell > ifnull((select pop_info.spec_price from pop_info where pop_info.code=salesitems.code and pop_info.bill_type='刷卡优惠促销' and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.enddate>=pop_info.startdate limit 1),99999) * salesitems.amount 
				then salesitems.sum_sell - (select pop_info.spec_price from pop_info where pop_info.code = salesitems.code and pop_info.bill_type = '刷卡优惠促销' and pop_info.enddate >= date_format(now(), '%Y-%m-%d') and pop_info.enddate >= pop_info.startdate limit 1) * salesitems.amount
				else 0 end) as sum_skyh
				from salesitems
				where id = {0}", Bill.id);
			sumcompbook = iw_parent.iSQLConn.GetDecimal(ssql);
			// Only a sum of at least -9,999,990 is written to the grid and to
			// CurrentInfo["sum_skyh"].
			if (sumcompbook >= (-99999.9M) * 100)
			{
				iw_parent.dw_disinfo.SetRedrawOff();
				if (iw_parent.dw_disinfo.RowCount <= 0) iw_parent.dw_disinfo.InsertRow(0);
				iw_parent.dw_disinfo.SetItemDecimal(1, "sum_skyh", sumcompbook);
				Bill.CurrentInfo["sum_skyh"] = sumcompbook;
				iw_parent.dw_disinfo.SetItemDecimal(1, "sum_sell", System.Math.Round(Bill.total, 1));
				iw_parent.dw_disinfo.SetRedrawOn();
			}

			Bill.pay_total += sellprice;
			//由于眼镜城的特殊性四舍五入
			Bill.pay_total = System.Math.Round(Bill.pay_total, 1); 
			Bill.pay_total = Bill.total;
			if (iw_parent.dw_curitem_info.RowCount == 0) iw_parent.dw_curitem_info.InsertRow(0);
			iw_parent.dw_curitem_info.ScrollToRow(1);
			iw_parent.dw_curitem_info.SetItemString(1, "name", gname);
			iw_parent.dw_curitem_info.SetItemString(1, "spec", spec);
			iw_parent.dw_cardid_info.SetRedrawOff();
			if (iw_parent.dw_cardid_info.RowCount == 0) iw_parent.dw_cardid_info.InsertRow(0);
			double doublevalue = (iw_parent.dw_cardid_info.IsItemNull(1, "amount") ? 0 : iw_parent.dw_cardid_info.GetItemDouble(1, "amount"));
			iw_parent.dw_cardid_info.SetItemDouble(1, "amount", doublevalue + (double)samount);
			doublevalue = (iw_parent.dw_cardid_info.IsItemNull(1, "itemnum") ? 0 : iw_parent.dw_cardid_info.GetItemDouble(1, "itemnum"));
			iw_parent.dw_cardid_info.SetItemDouble(1, "itemnum", doublevalue + 1);
			iw_parent.dw_cardid_info.SetRedrawOn();
			// lastrow is advanced only after the row is stored and shown, so a failure earlier
			// leaves the line number unused.
			Bill.lastrow++;
			//销售状态
			Bill.CurrentInfo["amount"] = iw_parent.dw_cardid_info.GetItemDouble(1, "amount");
			Bill.CurrentInfo["itemnum"] = doublevalue + 1;
			iw_parent.ShowReceiptInfo(Bill);

			iw_parent.dw_total.SetRedrawOff();
			if (iw_parent.dw_total.RowCount == 0)
			{
				iw_parent.dw_total.InsertRow(0);
				iw_parent.dw_total.SetItemDouble(1, "tender", 0);
			}
			doublevalue = (iw_parent.dw_total.IsItemNull(1, "items") ? 0 : iw_parent.dw_total.GetItemDouble(1, "items"));
			iw_parent.dw_total.SetItemDouble(1, "items", (double)(doublevalue + (double)(sellprice)));
			Bill.pay_total = Bill.pay_total + 0.001m;
			iw_parent.dw_total.SetItemDouble(1, "items", (double)(System.Math.Round(Bill.pay_total,1)));
			iw_parent.dw_total.SetRedrawOn();
			//当实时打印标记打上的时候执行实时打印
			if (iw_parent.SYS.posetup["realtimeprint"] == "在线打印")
			{
				//打印头
				if (Bill.lastrow == 1)
					message = iw_parent.n_printer.uf_print_header(Bill.id);
				//打印详细
				if (Bill.lastrow >= 2)
					message = message + (Bill.lastrow == 2 ? "\r\n" : string.Empty) 
						+ iw_parent.n_printer.uf_print_detail(Bill.id, Bill.lastrow - 1, "在线打印");
				//打印输出
				if (message != string.Empty)
					iw_parent.n_printer.uf_print_text(message);
			}
		}
		finally
		{
			// Closes the reader if an early return or an exception left it open.
			if (dr != null && !dr.IsClosed)
				dr.Close();
		}
		return 1;
	}
}
}
