/*
 * Holds the terminal and business settings of one POS terminal: company, organisation, terminal,
 * cashier, scale-barcode options, printer and cash-drawer assignments, receipt template paths and
 * line-display settings. posetup holds further per-terminal values looked up by key, such as
 * shtj_fs, comm_decimal_bit and realtimeprint. ExportJson exports only the identity fields.
 */
using System.Data.OleDb;

namespace Jalmevik.Forest.Maxpos
{
	public class sys_profile
	{
		public string corpid = string.Empty;				//企业
		public string Organ = string.Empty;					//机构
		public string posid = string.Empty;					//终端
		public string supervip = string.Empty;				//管理员会员卡
		public string receid = string.Empty;				//收银员
				public string name = string.Empty;
		public string sys_hjtm = "YES";						//启用黄金条码
		public string hjtm_fs = "PLU";						//黄金条码方式
		/// <summary>
		/// The item entry scales the barcode price by 0.1 when this is 1, and by 0.01 for any other
		/// value, including this default of 2.
		/// </summary>
		public int hjtm_prec = 2;							//黄金条码精度
		public string sys_status = "销售";					//业务处理状态(存储过程中有使用)
		public string ReadWebOrder = "NO";					//NET服务器选项(iPos对接YES,NO)
		public int OrderNum = 0;							//NET服务器选项(下载订单数量)
		/// <summary>
		/// Receipt, drawer and report printers default to the LPT1 port and to the names given here
		/// until other values are assigned.
		/// </summary>
		public string PrinterType = "通用驱动";				//用户信息小票...打印机类型
		public string PrinterName = string.Empty;			//用户信息小票...打印机本地共享名
		public string PrinterPort = "LPT1";					//用户信息小票...打印机端口
		public string ReceiptPrinterType = "通用驱动";		//收据打印机
		public string ReceiptPrinterName = string.Empty;	//收据打印机
		public string ReceiptPrinterPort = "LPT1";			//收据打印机
		public string DrawerType = "打印机开钱箱";			//钱箱连接方式
		public string DrawerPrinter = "票据打印机";			//钱箱连接方式
		public string DrawerName = string.Empty;			// 钱箱打印机本地名称
		public string BankType = string.Empty;				//银行卡打印机
		public string PrintCredit = "NO";					//刷卡打印起打机
		public string BankPrinter = "票据打印机";			//银行打印机
		public string DebitPrinter = "凭证打印机";			//借记卡打印机
		public string ReportPrinter = "凭证打印机";			//报表小票打印机
		public string ReprintPrinter = "票据打印机";		//补打印信息小票打印机
		public string LogoutPrinter = "凭证打印机";			//交班报表小票打印机
		//打印格式(小票打印格式,借记卡打印格式,银行卡打印格式)
		public string BillPrintStyle = NoName.ApplicationPath + "\\PrnStyle\\小票格式\\Normal.txt";
		public string DebitPrintStyle = NoName.ApplicationPath + "\\PrnStyle\\刷卡凭条\\刷卡凭条.txt";
		public string DebitSupplyPrintStyle = NoName.ApplicationPath + "\\PrnStyle\\刷卡凭条\\续卡凭条.txt";
		public string ReceiveRepoStyle = NoName.ApplicationPath + "\\PrnStyle\\收银日报\\收银日报.txt";
		public string LogoutPrintStyle = NoName.ApplicationPath + "\\PrnStyle\\交班条\\交班条.txt";
		//其他配置(允许退换商品)
		public bool pur_control = true;
		//其他配置(是否联机类型)	
		public string OpeationType = string.Empty;	//OpeationType        (联机操作OnlineProc,脱机操作OfflineProc,混合操作MixenProc)
		//其他配置(读卡类型)
		public string StripDecryptType = "Wusoft";
		//其他配置(是否启用会员会价)
		public string MempriceON = "NO";
		//客显配置
		public string LineDisplayType = string.Empty;		//客显类型
		public string LineDisplayPort = string.Empty;		//客显通讯端口
		public string SpecsVip = "NO";						//专用VIP单
		public string AUTOFX_FS = "NO";
		public string VNT_MESSAGE = string.Empty;
		public string SUPER_VIP = "NO";
		public string VIP_STORE = "NO";
		public string ScreenClear = "YES";					//客显清屏
		//独立于SYS的设置项
		public g.xdicstring posetup = new g.xdicstring();
		public sys_profile()
		{
		}
		/// <summary>
		/// Builds a new dictionary on each call with five keys, and Organ is written under the
		/// lowercase key "organ".
		/// </summary>
		public g.xdic ExportJson()
		{
			g.xdic dic = new g.xdic();
			dic["corpid"] = corpid;
			dic["organ"] = Organ;
			dic["posid"] = posid;
			dic["receid"] = receid;
			dic["name"] = name;
			return dic;
		}
	}
}
