/*
 * Calls the same BankTrans entry as the string-based Mispos adapter but marshals structures
 * instead of strings. SetStructureParm turns the jin values named in optin into a str_mispos_in,
 * fitting each value to its width; StartExecProcess passes that structure and a new str_mispos_out
 * to the native call; ReadStructureParm then copies the reply fields into a g.xdic under the names
 * in optout. Because StartExecProcess casts sin to str_mispos_in, the request has to be such a
 * structure, like the one SetStructureParm returns.
 */
using System;
using Maxshop;
using System.Runtime.InteropServices;


namespace Jalmevik.Forest.Maxpos
{
	public class n_bankmis_misposccb : n_bankmis_structure
	{
		[DllImport("MisPos.dll",EntryPoint = "BankTrans")]
		private static extern int BankTrans(ref str_mispos_in req,ref str_mispos_out res);

		public override  string InitTransParm()
		{
			switch(BankType)
			{
				case "Mispos建行":
						// In this layout the quote after 分期数 comes before the colon, as in the
						// layout used for Mispos.
						Parmin="{'收银机号':8,'操作员号':8,'交易代码':2,'交易金额':12,'原交易日期':8,'原交易参考号':12,'交易流水号':6,'原批次号':6,'授权码':6,'原交易终端号':8,'分期数':2,'享受服务人数':2,'商品项目编码':12,'二磁道数据':37,'三磁道数据':104,'交易校验数据':3,'收银流水':20,'保留字段':300}";						
						Parmout="{'返回码':2,'发卡行代码':4,'卡号':30,'有效期':4,'交易金额':12,'流水号':6,'交易参考号':12,'授权号':6,'批次号':6,'交易日期':14,'商户号':15,'终端号':8,'原终端号':8,'返回码含义':50,'LRC':3}";
						opList = "00:消费,01:撤销,02:退货,03:查余额,04:重打,05:签到,06:当班结算";
					break;
			}

			return string.Empty;
		}

		public override int StartExecProcess(ref object sin,ref object sout)
		{
			str_mispos_in Outstr=new str_mispos_in();
			str_mispos_out Retstr=new str_mispos_out();
			int iret;
			
			// The reply is put into sout, and the return code is returned.
			Outstr=(str_mispos_in)sin; 
			
			// Both structures go by ref, so the native call reads the request and can write the
			// reply into Retstr, which sout then carries.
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

		public override object SetStructureParm(g.xdic js)
		{
			int li_len=0;
			string item=string.Empty;

			str_mispos_in outstr=new str_mispos_in();
			
			foreach(var q in optin)
			{
				// The optin value is the field width; Int32.Parse throws if it is not an integer.
				li_len=Int32.Parse(q.Value.ToString());
				item=ForestJson.GetItem(jin,q.Key);
				// Each value is fitted to exactly that width: with width 8, "123" becomes five
				// spaces followed by 123, and "1234567890" is cut to "12345678".
				if(item.Length>li_len)
				{
					item=item.Substring(0,li_len);
				}
				else if(item.Length<li_len)
				{
					item=item.PadLeft(li_len,' ');
				}
				// A key with no case here is fitted but not stored, so that field keeps whatever
				// new str_mispos_in() gave it.
				switch (q.Key.ToUpper())
				{
					case "收银机号":
						outstr.posid=item;
						break;
					case "操作员号":
						outstr.operid=item;
						break;
					case "交易代码":
						outstr.trans=item;
						break;
					case "交易金额":
						outstr.amount=item;
						break;
					case "原交易日期":
						outstr.old_date=item;
						break;
					case "原交易参考号":
						outstr.old_reference=item;
						break;	
					case "交易流水号":
						outstr.old_trace=item;
						break;
					case "原批次号":
						outstr.old_batch=item;
						break;
					case "授权码":
						outstr.old_auth=item;
						break;
					case "原交易终端号":
						outstr.old_terno=item;
						break;
					// This label matches a plain 分期数 key.
					case "分期数":
						outstr.szFenqiNum=item;
						break;
					case "享受服务人数":
						outstr.szServiceNum=item;
						break;
					case "商品项目编码":
						outstr.szGoodsNo=item;
						break;
					case "二磁道数据":
						outstr.trk2=item;
						break;
					case "三磁道数据":
						outstr.trk3=item;
						break;
					case "LRC":
						outstr.lrc=item;
						break;
					case "收银流水":
						outstr.szOrderTrace=item;
						break;
					case "保留字段":
						outstr.szRsv=item;
						break;
				}
			}
			return outstr;
		}
		
		public override  object ReadStructureParm(object obj1)
		{
			string item=string.Empty;
			
			// Reply fields are copied as returned, with no trimming; an optout key with no case
			// below, such as LRC, gets no entry in js.
			str_mispos_out outstr=(str_mispos_out)obj1;
			g.xdic js=new g.xdic();
			
			foreach(var q in optout)
			{
				switch (q.Key.ToUpper())
				{
					case "返回码":
						js[q.Key]=outstr.resp_code;
						break;
					case "发卡行代码":
						js[q.Key]=outstr.bank_code;
						break;
					case "卡号":
						js[q.Key]=outstr.card_no;
						break;
					case "有效期":
						js[q.Key]=outstr.expr;
						break;
					case "交易金额":
						js[q.Key]=outstr.amount;
						break;
					case "流水号":
						js[q.Key]=outstr.trace;
						break;
					case "交易参考号":
						js[q.Key]=outstr.refer;
						break;
					case "授权号":
						js[q.Key]=outstr.auth;
						break;
					case "批次号":
						js[q.Key]=outstr.batch;
						break;
					case "交易日期":
						js[q.Key]=outstr.date;
						break;
					case "商户号":
						js[q.Key]=outstr.userno;
						break;
					case "终端号":
						js[q.Key]=outstr.terno;
						break;
					case "原终端号":
						js[q.Key]=outstr.old_terno;
						break;
					case "返回码含义":
						js[q.Key]=outstr.resp_chin;
						break;
				}
			}
			return	js;
		}
	}
}
