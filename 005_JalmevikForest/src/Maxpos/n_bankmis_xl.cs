/*
 * Sends the request to CardTrans in sldll.dll as bytes and returns the raw reply bytes, logging
 * both sides to text files. Besides setting the layouts, it stamps an index value and a card type
 * into jin, decides per operation through GetBankConfig which inputs are asked for, and treats the
 * reply as successful only when 返回码 is 000000.
 */
using System;
using System.IO;
using System.Text;
using Maxshop;
using System.Runtime.InteropServices;


using Jalmevik.Forest.Shared;

namespace Jalmevik.Forest.Maxpos
{
	public class n_bankmis_xl : n_bankmis_str
	{		
		[DllImport("sldll.dll",EntryPoint = "CardTrans")]
		private static extern int CardTrans(Byte[] InStr,Byte[] OutStr);

		public override  string InitTransParm()
		{
			switch(BankType)
			{
				case "新利":
						Parmin="{'交易代码':2,'交易金额':12,'POS流水号':6,'收款机号':10,'收款员号':10,'检索参考号':15,'授权号':6,'原交易日期':8,'卡片类型':1,'交易索引号':76,'二磁道':37,'三磁道':104,'原交易代码':2,'原终端号':15,'原授权号#':6,'缴费账户编号':3,'门店号':20,'单据号':30,'订单号':15,'原批次号':6,'原交易时间':6,'原交易金额':12}";
						Parmout="{'返回码':6,'返回码含义':40,'POS流水号':6,'授权号':6,'批次号':6,'卡号':19,'有效期':4,'银行号':2,'参考号':12,'终端号':15,'商户号':15,'交易金额':12,'交易索引号':16,'自定义域':74,'发卡行代码':8,'银行主机日期':8,'银行主机时间':6,'订单号':15,'交易代码':2,'小票打印方式':1}";
						opList = "01:消费,02:撤销,03:查余额,09:退货,12:重打印,14:当班结算";
					break;
			}

			return string.Empty;
		}

		public override bool SetCreditcardType()
		{
			ForestJson.SetItem(jin,"卡片类型 ","H");
			return true;
		}
		
		/// <summary>
		/// The index is the local time as 14 digits, yyyyMMddHHmmss; IndexOf is above 0 whenever
		/// the name occurs, since Parmin starts with a brace.
		/// </summary>
		public override bool SetOrderid()
		{
			if(Parmin.IndexOf("交易索引号")>0)
			{
				ForestJson.SetItem(jin,"交易索引号",System.DateTime.Now.ToString("yyyyMMddHHmmss"));
			}
			return true;
		}

		public override bool GetBankConfig(string as_item)
		{
			bool rtn=false;
			switch (as_item)
			{
				case "读卡1":
					// Matching is by substring in the comma-framed list: 消费 is found at index 1,
					// so true; an empty OperationType gives index 0, so false.
					if(",消费,撤销,查余额,隔日退货,".IndexOf(OperationType)>0) rtn=true;
					break;
				case "检索参考号":
					if(OperationType=="退货"||OperationType=="隔日退货") rtn=true;					
					break;
				case "交易流水号":
					if(OperationType=="撤销"||OperationType=="重打印") rtn=true;					
					break;
				case "原交易日期":
					if(OperationType=="退货"||OperationType=="隔日退货") rtn=true;					
					break;
				default:
					rtn=base.GetBankConfig(as_item);
					break;
			}
			return rtn;
		}

		public override int StartExecProcess(ref object sin,ref object sout)
		{
			string Outstr;
			string strTrace=string.Empty;
			int ret;
			byte[] ByteInStr=new byte[512];
			byte[] ByteOutStr=new byte[512];
			
			Array.Clear(ByteInStr,0,512);
			Array.Clear(ByteOutStr,0,512); 
			
			Outstr=sin as string; 
			strTrace = strTrace.PadLeft(273,' ');
			File.WriteAllText("bankcmd.txt",Outstr);
			// The request array is replaced by its Default-encoded bytes, so its length follows
			// the request, while the reply array stays 512 bytes.
			ByteInStr=System.Text.Encoding.Default.GetBytes(Outstr);
			ret=CardTrans(ByteInStr,ByteOutStr);           
			// All 512 reply bytes are decoded for the log, trailing zeros included, while sout
			// receives the byte array itself.
			strTrace=System.Text.Encoding.Default.GetString(ByteOutStr);
			base_function.ue_WriteFile("bankresult.txt",strTrace);
			sout=ByteOutStr;
			return ret;
		}
		
		public override string GetResultFile(string as_type)
		{
			ResultFile=NoName.ApplicationPath+"\\bank\\receipt.txt";
			return string.Empty;
		}
		
		public override bool CheckProcessResult(string OperationType="")
		{
            string error = string.Empty;
			//以返回码的值为准，000000即为正常
			error=ForestJson.GetItem(jout,"返回码");
			if (error!="000000")
			{
				Errmsg=ForestJson.GetItem(jout,"返回码含义");
				return false;
			}
			else
				return true;
		}
	}
}
