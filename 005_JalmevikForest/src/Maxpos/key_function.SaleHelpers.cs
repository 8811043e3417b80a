using g;
using Sybase.DataWindow;
using Jalmevik.Data;
using cwber;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.VisualBasic;
namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{

		public int ue_key_withdrawing()
		{
			try
			{
				iw_parent.n_cashdrawer.uf_opendrawer();
			}
			catch
			{
				uf_errornowait("打开钱箱失败！");
			}
			return 1;
		}

		public int ue_key_zfbfk()
		{
			int num = 0;
			double num2 = 0.0;
			bool flag = this.iCommand == string.Empty;
			int result;
			if (flag)
			{
				this.uf_errornowait("未输入支付金额,不允许继续!");
				result = 0;
			}
			else
			{
				bool flag2 = this.iCommand == string.Empty || !base_function.IsNumber(this.iCommand);
				if (flag2)
				{
					num2 = (double)(this.Bill.pay_total - this.Bill.paid);
				}
				else
				{
					num2 = double.Parse(this.iCommand);
				}
				bool flag3 = this.Bill.paid >= this.Bill.pay_total;
				if (flag3)
				{
					this.uf_errornowait("付款已完成!");
					result = 0;
				}
				else
				{
					bool flag4 = num2 > Math.Round((double)this.Bill.pay_total - (double)this.Bill.paid, 2);
					if (flag4)
					{
						this.uf_errornowait("支付宝不允许大于可付款金额!");
						result = 0;
					}
					else
					{
						num = this.uf_payment("支付宝", num2, "", "", "", "");
						result = num;
					}
				}
			}
			return result;
		}


		public string uf_autointegral()
		{
			string text = string.Empty;
			string text2 = "100";
			string text3 = "100";
			string text4 = "100";
			string text5 = "100";
			IDataReader dataReader = null;
			string text6 = string.Empty;
			string text7 = string.Empty;
			string text8 = string.Empty;
			DateTime dateTime = new DateTime(1900, 1, 1);
			DateTime dateTime2 = new DateTime(1900, 1, 1);
			DateTime dateTime3 = new DateTime(1900, 1, 1);
			string text9 = string.Empty;
			int num = 0;
			string text10 = string.Empty;
			string text11 = string.Empty;
			int num2 = -1;
			decimal integralLine = default(decimal);
            decimal integralRate = 1;
			bool flag2 = this.Bill.vip_type == string.Empty && this.Bill.vip != string.Empty;
			if (flag2)
			{
				text = string.Format("select vip_type,card_type from vip_cards where vip_cards.card_id='{0}'", key_function.uf_sqlstr(this.Bill.vip));
				dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(text);
				bool flag3 = dataReader.Read();
				if (flag3)
				{
					this.Bill.vip_type = (dataReader.IsDBNull(0) ? "01" : dataReader.GetString(0));
					text11 = (dataReader.IsDBNull(1) ? string.Empty : dataReader.GetString(1));
				}
				dataReader.Close();
				bool flag4 = text11 == "02" || text11 == "04";
				if (flag4)
				{
					return string.Empty;
				}
			}
			text = string.Format("select integral_line,integral from vip_integral_set where organ='{0}' and sort='默认规则' limit 1", this.iw_parent.SYS.Organ);
			dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(text);
			bool flag5 = dataReader.Read();
			if (flag5)
			{
				integralLine = (dataReader.IsDBNull(0) ? 0m : dataReader.GetDecimal(0));
				integralRate = (dataReader.IsDBNull(1) ? 0 : dataReader.GetDecimal(1));
			}
			dataReader.Close();
			text = string.Format("select vip_type.style,vip_type.memday,vip_type.BIRTH_CONFIG from vip_type where type='{0}'", key_function.uf_sqlstr(this.Bill.vip_type));
			dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(text);
			bool flag6 = dataReader.Read();
			if (flag6)
			{
				text2 = (dataReader.IsDBNull(0) ? "100" : dataReader.GetString(0));
				text6 = (dataReader.IsDBNull(1) ? string.Empty : dataReader.GetString(1));
				text8 = (dataReader.IsDBNull(2) ? string.Empty : dataReader.GetString(2));
			}
			dataReader.Close();
			bool flag7 = text2 == string.Empty || !base_function.IsNumber(text2);
			if (flag7)
			{
				text2 = "100";
			}
			string[] array = text6.Split(new char[]
			{
				':'
			});
			bool flag8 = text6 != string.Empty && array.Length == 3;
			if (flag8)
			{
				text6 = "," + array[1].Replace("[", "").Replace("]", "") + ",";
				string memdayMode = array[0];
				string text12 = memdayMode;
				if (!(text12 == "M"))
				{
					if (!(text12 == "W"))
					{
						text3 = "100";
					}
					else
					{
						num = (int)DateAndTime.Today.DayOfWeek;
						bool flag9 = num == 0;
						if (flag9)
						{
							num = 7;
						}
						text7 = "," + num.ToString() + ",";
						bool flag10 = text6.IndexOf(text7) >= 0;
						if (flag10)
						{
							text3 = array[2];
						}
					}
				}
				else
				{
					text7 = "," + DateAndTime.Today.Day.ToString() + ",";
					bool flag11 = text6.IndexOf(text7) >= 0;
					if (flag11)
					{
						text3 = array[2];
					}
				}
			}
			bool flag12 = text3 == string.Empty || !base_function.IsNumber(text3);
			if (flag12)
			{
				text3 = "100";
			}
			string[] array2 = text8.Split(new char[]
			{
				':'
			});
			bool flag13 = text8 != string.Empty && array2.Length == 2;
			if (flag13)
			{
				text = string.Format("select vip_customers.BIRTHDAY from vip_customers,vip_cards where vip_cards.card_id='{0}' and vip_cards.customer_id=vip_customers.id", key_function.uf_sqlstr(this.Bill.vip));
				dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(text);
				bool flag14 = dataReader.Read();
				if (flag14)
				{
					bool flag15 = !dataReader.IsDBNull(0);
					if (flag15)
					{
						dateTime3 = dataReader.GetDateTime(0);
					}
				}
				dataReader.Close();
				bool flag16 = dateTime3 != new DateTime(1900, 1, 1);
				if (flag16)
				{
					string birthMode = array2[0];
					string text12 = birthMode;
					if (!(text12 == "M"))
					{
						if (!(text12 == "W"))
						{
							if (text12 == "D")
							{
								text9 = DateAndTime.Today.Year.ToString("0000") + "-" + dateTime3.Month.ToString("00") + "-" + dateTime3.Day.ToString("00");
								bool flag17 = !base_function.IsDate(text9);
								if (flag17)
								{
									text9 = DateAndTime.Today.Year.ToString("0000") + "-" + dateTime3.Month.ToString("00") + "-" + DateTime.DaysInMonth(DateAndTime.Today.Year, dateTime3.Month).ToString("00");
								}
								dateTime = DateTime.Parse(text9);
								dateTime2 = dateTime;
							}
						}
						else
						{
							text9 = DateAndTime.Today.Year.ToString("0000") + "-" + dateTime3.Month.ToString("00") + "-" + dateTime3.Day.ToString("00");
							bool flag18 = !base_function.IsDate(text9);
							if (flag18)
							{
								text9 = DateAndTime.Today.Year.ToString("0000") + "-" + dateTime3.Month.ToString("00") + "-" + DateTime.DaysInMonth(DateAndTime.Today.Year, dateTime3.Month).ToString("00");
							}
							dateTime = DateTime.Parse(text9);
							num = (int)dateTime.DayOfWeek;
							bool flag19 = num == 0;
							if (flag19)
							{
								num = 7;
							}
							dateTime = dateTime.AddDays((double)(0 - (num - 1)));
							dateTime2 = dateTime.AddDays(7.0);
						}
					}
					else
					{
						dateTime = new DateTime(DateAndTime.Today.Year, dateTime3.Month, 1);
						dateTime2 = new DateTime(DateAndTime.Today.Year, dateTime3.Month, DateTime.DaysInMonth(DateAndTime.Today.Year, dateTime3.Month));
					}
					bool flag20 = dateTime <= DateTime.Now && dateTime2 >= DateAndTime.Today;
					if (flag20)
					{
						text5 = array2[1];
					}
				}
			}
			bool flag21 = text5 == string.Empty || !base_function.IsNumber(text5);
			if (flag21)
			{
				text5 = "100";
			}
			text = string.Format("select agio from pop_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d')\r\n\t\t\t\tand pop_info.bill_type='会员卡加倍积分单' and pop_info.starttime<=date_format(now(),'%H:%m') and pop_info.endtime>=date_format(now(),'%H:%m')\r\n\t\t\t\tand pop_info.code='{0}' limit 1", key_function.uf_sqlstr(this.Bill.vip_type));
			dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(text);
			bool flag22 = dataReader.Read();
			if (flag22)
			{
				num2 = (dataReader.IsDBNull(0) ? -1 : dataReader.GetInt32(0));
			}
			dataReader.Close();
			bool flag23 = num2 >= 0 && num2 <= 10000;
			if (flag23)
			{
				text4 = num2.ToString();
			}
			bool flag24 = text4 == string.Empty || !base_function.IsNumber(text4);
			if (flag24)
			{
				text4 = "100";
			}
			bool flag25 = this.iw_parent.SYS.VNT_MESSAGE.IndexOf("特价商品") >= 0;
			if (flag25)
			{
				text10 += " or salesitems.selltype in (2,3,4,5,6,7,8,9) ";
			}
			bool flag26 = this.iw_parent.SYS.VNT_MESSAGE.IndexOf("生鲜商品") >= 0;
			if (flag26)
			{
				text10 += " or salesitems.code in (select code from sh_tld) ";
			}
			bool flag27 = this.iw_parent.SYS.VNT_MESSAGE.IndexOf("联营商品") >= 0;
			if (flag27)
			{
				text10 += " or commodity.nature like '联营%' ";
			}
			text10 = " 1<>1 " + text10;
			text = string.Format(string.Concat(new string[]
			{
				"insert into account_integral(busdate,book_id,card_id,card_face,organ,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd)\r\n\t\t\t\tselect now(),\r\n\t\t\t\t\t\tvip_cards.book_id as book_id,\r\n\t\t\t\t\t\tvip_cards.CARD_ID as card_id,\r\n\t\t\t\t\t\tvip_cards.CARD_FACE as card_face,\r\n\t\t\t\t\t\t'{0}' as organ,\r\n\t\t\t\t\t\t'自动积分' as resume,\r\n\t\t\t\t\t\tsum(salesitems.sum_sell) as sum_price,\r\n\t\t\t\t\t\tround(sum(case when vip_integral_set.integral_line>0 and vip_integral_set.integral>0 \r\n\t\t\t\t\t\t\t\t\t\tthen (case when {10} then 0 else salesitems.sum_sell end) * vip_integral_set.integral / vip_integral_set.integral_line * sales.returngoods * {6} * 0.01 * {7} * 0.01 * {8} * 0.01 * {9} * 0.01\r\n\t\t\t\t\t\t\t\t\twhen vip_integral_set.integral_line is null and vip_integral_set.integral is null and {12}<>0\r\n\t\t\t\t\t\t\t\t\t\tthen (case when {10} then 0 else salesitems.sum_sell end) * {11} / {12} * sales.returngoods * {6} * 0.01 * {7} * 0.01 * {8} * 0.01 * {9} * 0.01\r\n\t\t\t\t\t\t\t\t\telse 0 end)\r\n\t\t\t\t\t\t\t* ifnull((select integral_info.agio from integral_info where integral_info.code=salesitems.code \r\n\t\t\t\t\t\t\t\t\t\tand integral_info.bill_type='商品加倍积分单' \r\n\t\t\t\t\t\t\t\t\t\tand integral_info.enddate>=date_format(now(),'%Y-%m-%d')\r\n\t\t\t\t\t\t\t\t\t\tand integral_info.startdate<=now() \r\n\t\t\t\t\t\t\t\t\t\tand integral_info.starttime<=date_format(now(),'%H:%m')\r\n\t\t\t\t\t\t\t\t\t\tand integral_info.endtime>=date_format(now(),'%H:%m')\r\n\t\t\t\t\t\t\t\t\t\tand integral_info.agio>=0 limit 1 ),100) * 0.01,2) as integral,\r\n\t\t\t\t\t\t1 as state,\r\n\t\t\t\t\t\t'{1}' as posid,\r\n\t\t\t\t\t\t'{2}' as receid,\r\n\t\t\t\t\t\t'{3}' as receipt,\r\n\t\t\t\t\t\t'{0}' as organ_code,\r\n\t\t\t\t\t\tuuid()\r\n\t\t\t\tfrom vip_cards,salesitems,sales,commodity left join vip_integral_set on commodity.sort=vip_integral_set.sort\r\n\t\t\t\twhere salesitems.id={4}\r\n\t\t\t\t\t\tand sales.id={4}\r\n\t\t\t\t\t\tand salesitems.id=sales.id\r\n\t\t\t\t\t\tand salesitems.code=commodity.code\r\n\t\t\t\t\t\tand salesitems.code not in ('28888888','27777777')\r\n\t\t\t\t\t\tand vip_cards.card_id='{5}'\r\n\t\t\t\tgroup by vip_cards.book_id,vip_cards.card_id,vip_cards.card_face;\r\n\t\t\t"
			}), new object[]
			{
				this.iw_parent.SYS.Organ,
				this.iw_parent.SYS.posid,
				this.iw_parent.SYS.receid,
				this.Bill.receipt,
				this.Bill.id.ToString(),
				key_function.uf_sqlstr(this.Bill.vip),
				text2,
				text3,
				text5,
				text4,
				text10,
				integralLine,
				integralRate
			});
			text += string.Format("insert account_integral_bak(busdate,book_id,card_id,card_face,organ,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd)\r\n\t\t\t\tselect busdate,book_id,card_id,card_face,organ,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd from account_integral where busdate>=date_format(now(),'%Y-%m-%d') and posid='{0}' and receipt='{1}';", this.iw_parent.SYS.posid, this.Bill.receipt);
			text += string.Format("update vip_cards inner join account_integral \r\n\t\t\t\t\ton account_integral.busdate>=date_format(now(),'%Y-%m-%d') and account_integral.card_id='{0}' and account_integral.posid='{1}' and account_integral.receipt='{2}'\r\n\t\t\t\tset vip_cards.integral=account_integral.integral,vip_cards.integral_all= ifnull(vip_cards.integral_all,0) + account_integral.integral\r\n\t\t\t\twhere vip_cards.card_id='{0}';", key_function.uf_sqlstr(this.Bill.vip), this.iw_parent.SYS.posid, this.Bill.receipt);
			return text;
		}




		public bool uf_checkpur(string as_func, string as_receid = "")
		{
            string code = string.Empty;
            string purCode = string.Empty;
            int num = 0;
			string text = string.Empty;
			IDataReader dataReader = null;
			bool result = false;
			string text2 = string.Empty;
			code = string.Format("select code,notes from keymap where posid='{0}' or program='{0}' limit 1", as_func);
			bool flag = as_receid == string.Empty;
			if (flag)
			{
				as_receid = this.iw_parent.SYS.receid;
			}
			dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(code);
			bool flag2 = dataReader.Read();
			if (flag2)
			{
				purCode = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
				text2 = (dataReader.IsDBNull(1) ? string.Empty : dataReader.GetString(1));
			}
			dataReader.Close();
			code = string.Format("select count(*) from receiver_pur where code='{0}' and concat(',',trim(pur_grade),',') like '%,{1},%'", as_receid, purCode);
			num = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetInt32(code);
			bool flag3 = num > 0;
			bool result2;
			if (flag3)
			{
				result2 = true;
			}
			else
			{
				w_checkpur w_checkpur = new w_checkpur();
				DialogResult dialogResult = w_checkpur.ShowDialog(this.iw_parent);
				bool flag4 = dialogResult != DialogResult.OK;
				if (!flag4)
				{
					code = w_checkpur.Tag.ToString();
					string[] array = code.Split(new char[]
					{
						'\n'
					});
					bool flag5 = array.Length == 2;
					if (flag5)
					{
						text = array[0];
						string text3 = array[1];
						code = string.Format("select password from receiver where code='{0}'", key_function.uf_sqlstr(text));
						dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
						bool flag6 = dataReader.Read();
						if (flag6)
						{
							result = true;
							text3 = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
						}
						dataReader.Close();
						bool flag7 = !result;
						if (flag7)
						{
							this.uf_errorwait("无效的操作员");
						}
						else
						{
							bool flag8 = text3 != array[1];
							if (flag8)
							{
								this.uf_errorwait("授权用户密码错误！");
							}
							else
							{
								code = string.Format("insert into sell_waste_day(corpid,selldate,posid,receipt,receid,type,payment,kd)\r\n    values('{0}', now(), '{1}', '{2}', '{3}', '授权操作', '{4}', uuid()); ", new object[]
								{
									this.iw_parent.SYS.corpid,
									this.iw_parent.SYS.posid,
									this.Bill.id > 0L ? this.Bill.receipt : string.Empty,
									key_function.uf_sqlstr(text),
									text2
								});
								code += string.Format("replace INTO sell_waste_bak( Corpid,Selldate, Posid, Receipt, Receid, Depart, Code, Amount, Sum_Sell,\r\n\t Discount, Price, Agio,zg_agio,Type, region,Seller,selltype, Cardid,barcode,uncode,payment,kd)\r\n\t\t\t\tselect Corpid,Selldate, Posid, Receipt, Receid, Depart, Code, Amount, Sum_Sell,\r\n\t Discount, Price, Agio,zg_agio,Type, region,Seller,selltype, Cardid,barcode,uncode,payment,kd from sell_waste_day where selldate>='{0}' order by selldate desc limit 1;", DateTime.Now.ToString("yyyy-MM-dd"));
								((TalderexDbConnectionBase)this.iw_parent.iSQLConn).ExecuteTransaction(code);
								result2 = true;
								return result2;
							}
						}
					}
				}
				bool flag9 = dataReader != null && !dataReader.IsClosed;
				if (flag9)
				{
					dataReader.Close();
				}
				result2 = false;
			}
			return result2;
		}

		private static string uf_sqlstr(string ls_value)
		{
			return ls_value == null ? string.Empty : ls_value.Replace("\\", "\\\\").Replace("'", "''");
		}

		public int uf_reprint_voucher(string as_payment = "")
		{
			string code = string.Empty;
			string receid = string.Empty;
			string text = string.Empty;
			List<g.xdic> list = new List<g.xdic>();
			string text2 = string.Empty;
			long tag = 0L;
			w_item_choose w_item_choose = new w_item_choose();
			((DataWindowControl)w_item_choose.dw_1).LibraryList = "tomlibrary.dll";
			((DataWindowControl)w_item_choose.dw_1).DataWindowObject = "dw_sales_suspends";
			w_item_choose.dw_1.ib_showonly = true;
			w_item_choose.iAutoRetreive = "YES";
			w_item_choose.iSQLConn = this.iw_parent.iSQLConn;
			code = string.Format("SELECT \r\n\t\tsales.id,\r\n\t\tSALES.Suspend,   \r\n\t\tSALES.SELLDATE,   \r\n\t\tSALES.RECEIPT,\r\n\t\tsum(salestender.sum_sell) AS total\r\n    FROM SALES,salestender\r\n\twhere sales.selldate>=date_format(now(),'%Y-%m-%d')\r\n\t\tand sales.id=salestender.id\r\n\t\tand salestender.payment in ({0})\r\n\tgroup by sales.id,\r\n\t   SALES.Suspend,   \r\n         SALES.SELLDATE,   \r\n         SALES.RECEIPT", as_payment);
			text2 = Regex.Replace(code, "FROM SALES,salestender", "FROM sales_bak SALES,salestender_bak salestender", RegexOptions.IgnoreCase);
			code += "\r\nunion all\r\n";
			code += text2;
			w_item_choose.is_sql = code;
			DialogResult dialogResult = w_item_choose.ShowDialog(this.iw_parent);
			bool flag = dialogResult != DialogResult.OK;
			int result;
			if (flag)
			{
				result = 0;
			}
			else
			{
				tag = (long)w_item_choose.Tag;
				this.zgcard = this.uf_server_connect("CardServerInfo");
				code = string.Format("select billid from salestender where id={0} and payment in ({1})", tag, as_payment);
				text2 = Regex.Replace(code, "from salestender", "from salestender_bak salestender");
				code += "\r\nunion all\r\n";
				code += text2;
				IDataReader dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(code);
				while (dataReader.Read())
				{
					text = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
					bool flag2 = text == string.Empty;
					if (!flag2)
					{
						code = string.Format("select proresult from vip_orders where billid='{0}' and status=1", text);
						receid = this.zgcard.GetSQLResult(code);
						bool flag3 = receid.Length < 20;
						if (!flag3)
						{
							bool flag4 = !receid.StartsWith("[");
							if (flag4)
							{
								receid = "[" + receid + "]";
							}
							list = ForestJson.to_xdiclist(receid);
							try
							{
								this.iw_parent.n_printer.uf_printdebit(list, "储值卡");
							}
							catch
							{
							}
						}
					}
				}
				dataReader.Close();
				result = 1;
			}
			return result;
		}

		public void uf_errornowait(string ls_info)
		{
			bool flag = ls_info != string.Empty;
			if (flag)
			{
				try
				{
					((DataWindowControl)this.iw_parent.dw_status).Modify("t_message.text='" + ls_info + "'");
				}
				catch
				{
				}
			}
			xdic xdic = new xdic();
			xdic["status"] = ls_info;
			this.iw_parent.SetStatusBarInfo(xdic);
		}

		public void uf_errorwait(string ls_info)
		{
            w_message w_message = new w_message();
			w_message.st_message.Text = ls_info;
			this.uf_errornowait(ls_info);
			bool flag = this.iw_parent is w_maxpos_touch;
			if (flag)
			{
				w_message.BEnabled = true;
			}
			w_message.ShowDialog(this.iw_parent);
			bool flag2 = this.iw_parent.IsTouchApplication && this.iw_parent.FullScreen;
			if (flag2)
			{
                Point point;
                key_function.GetCursorPos(out point);
                key_function.SetCursorPos(10, 10);
				Program.mouse_event(6, 0, 0, 0, 0);
				Program.mouse_event(6, 0, 0, 0, 0);
                key_function.SetCursorPos(point.X, point.Y);
			}
		}

        public string uf_getitem(string ls_info)
		{
			string code = string.Empty;
			string text = string.Empty;
			string text2 = string.Empty;
			this.Bill.barcode = this.iCommand;
			string text3 = string.Empty;
			int num = 0;
			this.IsHjtm = false;
			ls_info = ls_info.Trim();
			bool flag = ls_info.IndexOf(".") >= 0;
			IDataReader dataReader = null;
			if (!flag)
			{
				code = string.Format("select code from comm_barcode where barcode='{0}'", key_function.uf_sqlstr(ls_info));
				dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
				bool flag2 = dataReader.Read();
				if (flag2)
				{
					text = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
				}
				dataReader.Close();
				bool flag3 = text != string.Empty;
				if (!flag3)
				{
					code = string.Format("select code from commodity where code='{0}'", key_function.uf_sqlstr(ls_info));
					dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
					bool flag4 = dataReader.Read();
					if (flag4)
					{
						dataReader.Close();
						text = ls_info;
					}
					else
					{
						dataReader.Close();
						code = string.Format("select code from comm_uncode where uncode='{0}'", key_function.uf_sqlstr(ls_info));
						dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
						bool flag5 = dataReader.Read();
						if (flag5)
						{
							text = dataReader.GetString(0);
							this.Bill.uncode = ls_info;
							dataReader.Close();
							code = string.Format("select max(barcode) as barcode from comm_barcode where code='{0}'", key_function.uf_sqlstr(text));
							this.Bill.barcode = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetString(code);
						}
						else
						{
							dataReader.Close();
							bool flag6 = this.iw_parent.SYS.sys_hjtm == "YES" && ls_info.Length >= 13 && !ls_info.StartsWith("6") && ls_info == base_function.GetBarcode(ls_info);
							if (flag6)
							{
								text3 = this.iw_parent.SYS.posetup["Plu_Start"];
								bool flag7 = !(!(text3 == string.Empty) && text3.Length <= 2 && base_function.IsNumber(text3)) || (text3.Length <= 2 && base_function.IsNumber(text3) && ls_info.StartsWith(text3));
								if (flag7)
								{
									code = string.Format("select max(code),count(*) from sh_tld where (code like '_{0}%' or plu = {1}) and corpid is not null and corpid<>''", (this.iw_parent.SYS.hjtm_fs == "商品编号") ? ls_info.Substring(1, 6) : "aaaaaaaaaaa", (this.iw_parent.SYS.hjtm_fs == "PLU") ? ls_info.Substring(2, 5) : "9999999");
									dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
									bool flag8 = dataReader.Read();
									if (flag8)
									{
										text = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
										num = (dataReader.IsDBNull(1) ? 0 : dataReader.GetInt32(1));
									}
									dataReader.Close();
									bool flag9 = num > 1;
									if (flag9)
									{
										text = string.Empty;
										this.Errmsg = "电子称条码资料取出异常( " + num.ToString() + ")";
									}
									else
									{
										this.IsHjtm = true;
									}
								}
							}
							bool flag10 = this.iw_parent.SYS.posetup["PluCode"] == "YES" && base_function.IsNumber(ls_info) && ls_info.Length < 6;
							if (flag10)
							{
								code = string.Format("select code from sh_tld where plu={0}", ls_info);
								dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
								bool flag11 = dataReader.Read();
								if (flag11)
								{
									dataReader.Close();
									text = ls_info;
								}
								else
								{
									dataReader.Close();
								}
							}
						}
					}
				}
			}
			while (text != string.Empty)
			{
				code = string.Format("select code,state,ifsale,nature from commodity where code='{0}'", key_function.uf_sqlstr(text));
				dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
				bool flag12 = !dataReader.Read();
				if (!flag12)
				{
					break;
				}
				dataReader.Close();
				text = string.Empty;
			}
			bool flag13 = text != string.Empty;
			if (flag13)
			{
				text = dataReader.GetString(0);
				text2 = dataReader.GetString(1).Trim();
				dataReader.Close();
				bool flag14 = text2 != "正常" && text2 != string.Empty;
				if (flag14)
				{
					text = string.Empty;
					this.Errmsg = "当前商品状态为" + text2;
				}
			}
			return text.Trim();
		}

        public int uf_get_selltype(string ls_name)
		{
			int result = 0;
			string name = ls_name;
			string text = name;
			if (text != null)
			{
				if (!(text == "正常") && !(text == ""))
				{
					if (!(text == "会员价"))
					{
						if (!(text == "普通特价"))
						{
							if (!(text == "会员特价"))
							{
								if (!(text == "会员折上折"))
								{
									if (text == "调价销售")
									{
										result = 5;
									}
								}
								else
								{
									result = 4;
								}
							}
							else
							{
								result = 3;
							}
						}
						else
						{
							result = 2;
						}
					}
					else
					{
						result = 1;
					}
				}
				else
				{
					result = 0;
				}
			}
			return result;
		}

		public string uf_get_staname(int li_status)
		{
			string result = "未知系统状态!";
			switch (li_status)
			{
			case 0:
				result = "初始";
				break;
			case 1:
				result = "销售";
				break;
			case 2:
				result = "折扣";
				break;
			case 3:
				result = "折让";
				break;
			case 4:
				result = "付款";
				break;
			}
			return result;
		}

		public decimal uf_get_tender(long li_id, ref string ls_tender)
		{
			decimal result = default(decimal);
			decimal num = default(decimal);
			string code = string.Empty;
			decimal num2 = default(decimal);
			string text = string.Empty;
			decimal num3 = default(decimal);
			decimal diff = default(decimal);
			IDataReader dataReader = null;
			int num4 = 0;
			string text2 = string.Empty;
			string text3 = string.Empty;
			string text4 = string.Empty;
			string text5 = string.Empty;
			string text6 = string.Empty;
			string str = string.Empty;
			int num5 = 0;
			code = string.Format("select sum(sum_sell) from salestender where id={0} and payment in ('不找补','折扣券','现扣','代金券')", li_id.ToString());
			num = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetDecimal(code);
			bool flag = num > this.Bill.pay_total && this.Bill.pay_total > 0m;
			if (flag)
			{
				code = string.Format("select max(line_no) from salestender where id={0}", li_id.ToString());
				num4 = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetInt32(code);
				bool flag2 = num4 < 1;
				if (flag2)
				{
					throw new Exception("未能正确读取付款信息!");
				}
				num2 = this.Bill.pay_total;
				code = string.Format("select \r\n\t\t\t\t\t\t\tpayment,\r\n\t\t\t\t\t\t\t(case when payment='不找补' then 1 when payment='折扣券' then 2 when payment='现扣' then 3 when payment='代金券' then 4 when '现金' then 9 else 6 end),\r\n\t\t\t\t\t\t\tsum(sum_sell),\r\n\t\t\t\t\t\t\tcardtype,\r\n\t\t\t\t\t\t\tcardid,\r\n\t\t\t\t\t\t\tcard_face,\r\n\t\t\t\t\t\t\torgan,\r\n\t\t\t\t\t\t\tbillid,\r\n\t\t\t\t\t\t\tmin(line_no)\r\n\t\t\t\t\t\tfrom salestender\r\n\t\t\t\t\t\twhere id={0}\r\n\t\t\t\t\t\tgroup by \r\n\t\t\t\t\t\t\tpayment,\r\n\t\t\t\t\t\t\t(case when payment='不找补' then 1 when payment='折扣券' then 2 when payment='现扣' then 3 when payment='代金券' then 4 when '现金' then 9 else 6 end),\r\n\t\t\t\t\t\t\tcardtype,\r\n\t\t\t\t\t\t\tcardid,\r\n\t\t\t\t\t\t\tcard_face,\r\n\t\t\t\t\t\t\torgan,\r\n\t\t\t\t\t\t\tbillid \r\n\t\t\t\t\t\torder by \r\n\t\t\t\t\t\t\t(case when payment='不找补' then 1 when payment='折扣券' then 2 when payment='现扣' then 3 when payment='代金券' then 4 when '现金' then 9 else 6 end),\r\n\t\t\t\t\t\t\tmin(line_no)", li_id.ToString());
				dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(code);
				while (dataReader.Read())
				{
					text = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
					num5 = (dataReader.IsDBNull(1) ? 0 : dataReader.GetInt32(1));
					num3 = (dataReader.IsDBNull(2) ? 0m : dataReader.GetDecimal(2));
					text2 = (dataReader.IsDBNull(3) ? string.Empty : dataReader.GetString(3));
					text3 = (dataReader.IsDBNull(4) ? string.Empty : dataReader.GetString(4));
					text4 = (dataReader.IsDBNull(5) ? string.Empty : dataReader.GetString(5));
					text5 = (dataReader.IsDBNull(6) ? string.Empty : dataReader.GetString(6));
					text6 = (dataReader.IsDBNull(7) ? string.Empty : dataReader.GetString(7));
					bool flag3 = num3 <= num2;
					if (!flag3)
					{
						bool flag4 = num5 <= 5;
						if (flag4)
						{
							bool flag5 = num2 > 0m;
							if (flag5)
							{
								diff = num2 - num3;
							}
							else
							{
								diff = 0m - num3;
							}
							num2 -= num3;
							num4++;
							str += string.Format("insert into salestender(id,line_no,selldate,payment,sum_sell,cardtype,cardid,card_face,organ,billid,status)\r\n\t\t\t\t\t\t\tvalues({0},{1},now(),'{2}',{3},'{4}','{5}','{6}','{7}','{8}',0);", new object[]
							{
								li_id.ToString(),
								num4.ToString(),
								text,
								diff.ToString("0.00"),
								text2,
								text3,
								text4,
								text5,
								text6
							});
						}
						else
						{
							result += num3;
						}
					}
				}
				dataReader.Close();
			}
			else
			{
				bool flag6 = this.Bill.paid == this.Bill.pay_total;
				if (flag6)
				{
					result = 0m;
				}
				else
				{
					result = this.Bill.paid - Math.Round(this.Bill.pay_total + 0.001M, 1);
				}
			}
			ls_tender = str;
			return result;
		}

		public int uf_initial_bill()
		{
			string code = string.Concat(new string[]
			{
				"insert into sales(selldate,posid,receid,roomid) values('",
				DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
				"','",
				this.iw_parent.SYS.posid,
				"','",
				this.iw_parent.SYS.receid,
				"','",
				(this.iw_parent.SYS.sys_status == "盘点") ? "盘点" : "",
				"');"
			});
			int result;
			bool flag = this.Bill.id <= 0L;
			if (flag)
			{
				code += this.iw_parent.iSQLConn.GenerateIdentityString("SALES");
				IDataReader dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
				bool flag2 = dataReader.Read();
				if (flag2)
				{
					this.Bill.id = (dataReader.IsDBNull(0) ? 0L : dataReader.GetInt64(0));
				}
				dataReader.Close();
				bool flag3 = this.Bill.id <= 0L;
				if (flag3)
				{
					result = 0;
				}
				else
				{
					code = "select 1 from sales where id=" + this.Bill.id.ToString();
					dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
					bool flag4 = !dataReader.Read();
					if (flag4)
					{
						dataReader.Close();
						result = 0;
					}
					else
					{
						dataReader.Close();
						this.Bill.posid = this.iw_parent.SYS.posid;
						this.Bill.receid = this.iw_parent.SYS.receid;
						this.Bill.receipt = ("00000000" + this.Bill.id.ToString()).Trim();
						this.Bill.receipt = this.Bill.receipt.Substring(this.Bill.receipt.Length - 8);
						this.Bill.ReturnGoods = 1;
						bool flag5 = this.iw_parent.SYS.SUPER_VIP == "YES";
						if (flag5)
						{
							this.Bill.vip = "SUPERVIP";
						}
						code = string.Concat(new string[]
						{
							"update sales set receipt='",
							this.Bill.receipt,
							"',cardid='",
							key_function.uf_sqlstr(this.Bill.vip),
							"' where id=",
							this.Bill.id.ToString(),
							";"
						});
						try
						{
							((TalderexDbConnectionBase)this.iw_parent.iSQLConn).ExecuteTransaction(code);
						}
						catch (Exception ex)
						{
							this.uf_errorwait(ex.Message);
							result = 0;
							return result;
						}
						this.iw_parent.dw_salesitems.SetRedrawOff();
						((DataWindowControl)this.iw_parent.dw_salesitems).Reset();
						this.iw_parent.dw_salesitems.SetRedrawOn();
						this.iw_parent.dw_total.SetRedrawOff();
						((DataWindowControl)this.iw_parent.dw_total).Reset();
						this.iw_parent.dw_total.SetRedrawOn();
						this.iw_parent.SetPayTotalInfo(null);
						result = 1;
					}
				}
			}
			else
			{
				result = 1;
			}
			return result;
		}
	}
}
