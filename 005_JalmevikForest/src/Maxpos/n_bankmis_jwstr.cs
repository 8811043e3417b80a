/*
 * Binds the same string-based adapter shape to CreditTrans_JW in softpos0.dll: InitTransParm sets
 * the layouts and four operations for one BankType, StartExecProcess passes the request and a
 * 1024-space reply buffer through, and GetResultFile points ResultFile at pos.ini with CUTPAPER as
 * the split marker.
 */
using Maxshop;
using System.Runtime.InteropServices;

using Jalmevik.Forest.Shared;

namespace Jalmevik.Forest.Maxpos
{
	public class n_bankmis_jwstr : n_bankmis_str
    {
        [DllImport("softpos0.dll", EntryPoint = "CreditTrans_JW")]
        private static extern int CreditTrans_JW(ref string request, ref string response);

		public override  string InitTransParm()
		{
			// Any other BankType leaves Parmin, Parmout and opList as they were.
			switch(BankType)
			{
				case "捷文STR":
						Parmin="{'收银机号':10,'收银员号':10,'交易代码':1,'交易金额':12}";						
						// Widths 1 and 12 follow quoted names, like every other entry in this
						// layout.
						Parmout="{'返回码':2,'卡号':19,'交易代码':1,'交易金额':12,'交易流水号':6,'预留':1,'银行卡名称':12}";
						opList = "C:消费,D:撤销,R:隔日退货,O:功能调用";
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
			Retstr=Retstr.PadLeft(1024,' ');
			
			iret=CreditTrans_JW(ref Outstr,ref Retstr);
			sout=Retstr;
			return iret;
		}
		
		public override string GetResultFile(string as_type)
		{
			ResultFile="pos.ini";
			SplitStr = "CUTPAPER";
			return string.Empty;
		}
		
	}
}
