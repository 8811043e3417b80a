/*
 * Exchanges request and reply strings with bankall in posinf.dll through StringBuilder buffers,
 * logging both to text files. The two BankType values accepted by InitTransParm share one layout,
 * and CheckLRC compares the reply's LRC with the LRC property for those same types.
 */
using System.Text;
using Maxshop;
using System.Runtime.InteropServices;
using Jalmevik.Forest.Shared;


namespace Jalmevik.Forest.Maxpos
{
	public class n_bankmis_ylsw : n_bankmis_str
	{		
		[DllImport("c:\\gmc\\posinf.dll",EntryPoint = "bankall")]
		private static extern int bankall(StringBuilder request,StringBuilder response);
		
		public override  string InitTransParm()
		{
			switch(BankType)
			{
				case "银联商务":
					break;
				case "银联商务(新)":
					break;
				// Other types return before the layouts are set, leaving them as they were.
				default:
					return string.Empty;
			}
			Parmin="{'收银机号':8,'收银员号':8,'交易代码':2,'交易金额':12,'原交易日期':8,'检索参考号':12,'交易流水号':6,'LRC':3}";
			Parmout="{'返回码':2,'发卡行代码':4,'卡号':20,'凭证号':6,'交易金额':12,'返回码含义':40,'商户号':15,'终端号':8,'批次号':6,'交易日期':4,'交易时间':6,'交易参考号':12,'授权号':6,'LRC':3}";
			opList = "00:消费,01:撤销,02:隔日退货,03:查余额,04:重打,05:签到,06:当班结算";	
			return string.Empty;
		}

		public override int StartExecProcess(ref object sin,ref object sout)
		{
			string Outstr;
			string Retstr=string.Empty;
			StringBuilder lpStr1=new StringBuilder(1024);
			StringBuilder lpStr2=new StringBuilder(1024);
			int iret;
			
			Outstr=sin as string; 
			// The reply buffer starts as 1024 spaces in a builder of capacity 1024; its content
			// after the call becomes sout.
			Retstr=Retstr.PadLeft(1024,' ');
			lpStr1.Append(Outstr);
			lpStr2.Append(Retstr);
			base_function.ue_WriteFile("bankcmd.txt",Outstr);
			iret=bankall(lpStr1,lpStr2);
			Retstr=lpStr2.ToString();
			base_function.ue_WriteFile("bankresult.txt",Retstr);
			sout=Retstr;
			return iret;
		}
		
		public override string GetResultFile(string as_type)
		{
			ResultFile="c:\\gmc\\receipt.txt";
			SplitStr = "PAUSE";
			return string.Empty;
		}

		public override bool CheckLRC()
		{
			string ls_lrc=string.Empty;
			switch(BankType)
			{
				case "银联商务":
				case "银联商务(新)":					
					ls_lrc=ForestJson.GetItem(jout,"LRC");
					// A mismatch sets Errmsg and fails; other bank types skip the check.
					if(ls_lrc!=LRC)
					{
						Errmsg="LRC校验失败！";
						return false;
					}
					break;
				default:
					return true;	
			}
			return true;
		}

		
	}
}
