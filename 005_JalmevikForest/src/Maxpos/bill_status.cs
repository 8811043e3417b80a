/*
 * Holds the state of the current sale: bill id, terminal, member card, status, line count and the
 * running totals. ExportJson copies these fields into a keyed dictionary, CurrentInfo. The same
 * dictionary also keeps extra keys that callers add, such as sum_skyh, amount and itemnum, because
 * it is reused rather than rebuilt on each export.
 */
using System;

namespace Jalmevik.Forest.Maxpos
{
	public class bill_status
	{
		public Int64 id = 0;				//销售账单id
		public string posid = string.Empty;		//POS机终端编号posid
		public string receid = string.Empty;		//打印票据消息receid
		public string vip = string.Empty;		//会员卡号
		public string card_face = string.Empty;	//实体卡卡面卡号
		public string receipt = string.Empty;	//交易流水号receipt_no
		/// <summary>
		/// Sale entry treats values above 1 as a state that blocks adding items, and sets 1 once an
		/// item is being sold.
		/// </summary>
		public int state = 0;				//销售状态标志
		public string vip_type = string.Empty;	//卡类型
		public string seller = string.Empty;		//销售员代码
		public string cardtype = string.Empty;	//会员卡类型
		public string errmsg = string.Empty;		//资料存取错误信息
		/// <summary>
		/// Holds the line number of the last item, and the next item is written as lastrow + 1.
		/// </summary>
		public int lastrow = 0;				//最后行号
		public decimal total = 0;			//零售总金额
		public decimal pay_total = 0;			//付款总金额
		public decimal paid = 0;			//已付款金额
		public decimal rebate = 0;			//返利金额
		public decimal discount = 100;			//折扣金额
		/// <summary>
		/// The item entry multiplies the displayed quantity and amount by this value, so -1 shows
		/// them as negative.
		/// </summary>
		public int ReturnGoods = 1;			//退货标识-1,正常1
		public string barcode = string.Empty;		//条码
		public string uncode = string.Empty;		//非卖场条码
		public string lastcode = string.Empty;	//上次操作的商品代码★
		public bool showstore = false;			// 取消重复查询库存
		//创建增长型账单信息
		public g.xdic CurrentInfo = new g.xdic();
		//销售类型
		public string selltype = "单品销售";
		public bill_status()
		{
		}
		//将账单信息编码成Json数据格式
		public g.xdic ExportJson(g.xdic dic = null)
		{
			if( dic != null ) {
				CurrentInfo = dic;
			}
			CurrentInfo["id"] = id;
			CurrentInfo["posid"] = posid;
			CurrentInfo["receid"] = receid;
			CurrentInfo["vip"] = vip;
			CurrentInfo["card_face"] = card_face;
			CurrentInfo["receipt"] = receipt;
			CurrentInfo["state"] = state;
			CurrentInfo["vip_type"] = vip_type;
			CurrentInfo["seller"] = seller; 
			CurrentInfo["cardtype"] = cardtype;
			CurrentInfo["errmsg"] = errmsg;
			CurrentInfo["lastrow"] = lastrow;
			CurrentInfo["total"] = total;
			CurrentInfo["pay_total"] = pay_total;
			CurrentInfo["paid"] = paid;
			CurrentInfo["rebate"] = rebate;
			CurrentInfo["discount"] = discount;
			CurrentInfo["ReturnGoods"] = ReturnGoods;
			CurrentInfo["barcode"] = barcode;
			CurrentInfo["uncode"] = uncode;
			CurrentInfo["lastcode"] = lastcode;
			CurrentInfo["showstore"] = showstore;
			return CurrentInfo;
		}
	}
}
