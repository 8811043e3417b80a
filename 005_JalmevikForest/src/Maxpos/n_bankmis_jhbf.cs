/*
 * Adapts one card-terminal library to the n_bankmis_str base. InitTransParm fills Parmin, Parmout
 * and opList only for its matching BankType, StartExecProcess hands the request string and a reply
 * buffer to the native CreditTransABC entry, and GetResultFile names the receipt file and its cut
 * marker.
 */
using Maxshop;
using System.Runtime.InteropServices;

namespace Jalmevik.Forest.Maxpos
{
	public class n_bankmis_jhbf: n_bankmis_str
	{
		[DllImport("softpos.dll",EntryPoint = "CreditTransABC")]
		private static extern int CreditTransABC(ref string request,ref string response);
		
		public override  string InitTransParm()
		{
			switch(BankType)
			{
				case "建行百富":
						Parmin="{'交易代码':1,'交易金额':12,'交易流水号':6,'授权码':6,'原交易日期':8}";						
						Parmout="{'返回码':2,'卡号':19,'交易类型':1,'交易金额':12,'交易流水号':6,'检索参考号':12,'发卡行代码':4,'发卡行名称':10,'商户号':15,'终端号':8,'批次号':6,'授权码':6,'交易时间':14,'TVR':14,'TC':19,'TSI':6,'AID':32,'发卡行信息':20,'中心信息':20,'收单行信息':20}";
						opList = "C:消费,D:撤销,R:隔日退货,O:功能调用,L:签到,S:当班结算";
					break;
			}

			return string.Empty;
		}

		public override int StartExecProcess(ref object sin,ref object sout)
		{
			string Outstr;
			string Retstr=string.Empty;
			int iret;
			
			Outstr=sin as string; 
			// The reply starts as 1024 spaces; whatever the native call leaves in Retstr goes back
			// to the caller through sout.
			Retstr=Retstr.PadLeft(1024,' ');
			
			iret=CreditTransABC(ref Outstr,ref Retstr);
			sout=Retstr;
			return iret;
		}
		
		public override string GetResultFile(string as_type)
		{
			ResultFile="toprint.txt";
			SplitStr="/CUT";
			return string.Empty;
		}

	}
}
