/*
 * Passes fixed-layout request strings to BankTrans in MisPos.dll and hands back its reply string
 * and int result. InitTransParm sets the layouts and operation codes for the Mispos type only, and
 * GetResultFile names toprint.txt with /CUT as the split marker.
 */
using Maxshop;
using System.Runtime.InteropServices;

namespace Jalmevik.Forest.Maxpos
{
	public class n_bankmis_mispos : n_bankmis_str
	{
		[DllImport("MisPos.dll",EntryPoint = "BankTrans")]
		private static extern int BankTrans(ref string req,ref string res);

		public override  string InitTransParm()
		{
			switch(BankType)
			{
				case "Mispos":
						Parmin="{'收银机号':8,'操作员号':8,'交易代码':2,'交易金额':12,'原交易日期':8,'原交易参考号':12,'交易流水号':6,'原批次号':6,'授权码':6,'原交易终端号':8,'分期数':2,'享受服务人数':2,'商品项目编码':12,'二磁道数据':37,'三磁道数据':104,'交易校验数据':3,'收银流水':20,'保留字段':300}";						
						Parmout="{'返回码':2,'发卡行代码':4,'卡号':30,'有效期':4,'交易金额':12,'流水号':6,'交易参考号':12,'授权号':6,'批次号':6,'交易日期':14,'商户号':15,'终端号':8,'原终端号':8,'返回码含义':50,'LRC':3}";
						// Each operation code is two characters, matching the width of 2 given for
						// 交易代码 in Parmin.
						opList = "00:消费,01:撤销,02:退货,03:查余额,04:重打,05:签到,06:当班结算";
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
			
			iret=BankTrans(ref Outstr,ref Retstr);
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
