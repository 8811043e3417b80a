/*
 * Sale-time helpers for the key_function partial class: opening the cash drawer, taking a
 * fixed-name payment, building member-points SQL for a finished bill, checking operator rights
 * with a supervisor login as fallback, reprinting card-order slips, resolving typed or scanned
 * input to a commodity code, balancing over-paid voucher tenders and starting a new bill. The
 * methods build SQL text with string.Format or concatenation and run it through
 * iw_parent.iSQLConn. They read and change the shared Bill object and read the iCommand input.
 * uf_autointegral and uf_get_tender key their SQL on Bill.id and Bill.receipt, which
 * uf_initial_bill assigns. Messages go to the status bar through uf_errornowait, or also to a
 * modal dialog through uf_errorwait.
 */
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

		/// <summary>
		/// Opens the cash drawer through the parent window's drawer object. Any exception becomes a
		/// status-bar message, and 1 is returned either way, so the key handler never sees a
		/// failure.
		/// </summary>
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

		/// <summary>
		/// Takes a payment under the fixed name "支付宝" for the amount typed into iCommand. Returns 0
		/// when the payment is refused: no input, the bill is already paid, or the amount is above
		/// the outstanding balance. Otherwise it returns whatever uf_payment returns.
		/// </summary>
		public int ue_key_zfbfk()
		{
			int li_ret = 0;
			double ldb_pay = 0.0;
			bool lb_no_input = this.iCommand == string.Empty;
			int result;
			if (lb_no_input)
			{
				this.uf_errornowait("未输入支付金额,不允许继续!");
				result = 0;
			}
			else
			{
				// Empty input was already refused above, so this falls back to the outstanding
				// balance only when iCommand is non-numeric. For example, with pay_total 50, paid
				// 20 and input "abc", 30 is paid.
				bool lb_no_amount = this.iCommand == string.Empty || !base_function.IsNumber(this.iCommand);
				if (lb_no_amount)
				{
					ldb_pay = (double)(this.Bill.pay_total - this.Bill.paid);
				}
				else
				{
					ldb_pay = double.Parse(this.iCommand);
				}
				bool lb_paid_up = this.Bill.paid >= this.Bill.pay_total;
				if (lb_paid_up)
				{
					this.uf_errornowait("付款已完成!");
					result = 0;
				}
				else
				{
					// The balance is rounded to 2 places so that floating-point residue does not
					// block an exact payment. For example, 50 - 20.1 is compared as 29.9, so 29.9
					// passes and 29.91 is refused.
					bool lb_over_pay = ldb_pay > Math.Round((double)this.Bill.pay_total - (double)this.Bill.paid, 2);
					if (lb_over_pay)
					{
						this.uf_errornowait("支付宝不允许大于可付款金额!");
						result = 0;
					}
					else
					{
						li_ret = this.uf_payment("支付宝", ldb_pay, "", "", "", "");
						result = li_ret;
					}
				}
			}
			return result;
		}


		/// <summary>
		/// Builds, but does not run, a multi-statement SQL batch that credits member points for the
		/// current bill. It inserts one account_integral row, copies today's rows for this receipt
		/// into account_integral_bak, and updates vip_cards. When the card type looked up here is
		/// "02" or "04", it returns an empty string instead.
		/// </summary>
		public string uf_autointegral()
		{
			string ls_sql = string.Empty;
			// The four rates are percentages held as strings and spliced straight into the SQL.
			// Each one is forced back to "100" below whenever it is empty or non-numeric.
			string ls_style_rate = "100";
			string ls_memday_rate = "100";
			string ls_pop_rate = "100";
			string ls_birth_rate = "100";
			IDataReader dataReader = null;
			string ls_memday_config = string.Empty;
			string ls_today = string.Empty;
			string ls_birth_config = string.Empty;
			DateTime ldt_start = new DateTime(1900, 1, 1);
			DateTime ldt_end = new DateTime(1900, 1, 1);
			DateTime ldt_birthday = new DateTime(1900, 1, 1);
			string ls_birthdate = string.Empty;
			int li_weekday = 0;
			string ls_exclude = string.Empty;
			string ls_cardtype = string.Empty;
			int li_pop_agio = -1;
			decimal integralLine = default(decimal);
            // integralLine and integralRate feed the SQL branch for commodities whose sort has no
            // vip_integral_set row. That branch yields 0 when integralRate is 0, which happens
            // when the default rule's integral column is null.
            decimal integralRate = 1;
			// The member type is looked up from the card only when the bill carries a card but no
			// type. A null type in the database becomes "01".
			bool lb_need_vip_type = this.Bill.vip_type == string.Empty && this.Bill.vip != string.Empty;
			if (lb_need_vip_type)
			{
				ls_sql = string.Format("select vip_type,card_type from vip_cards where vip_cards.card_id='{0}'", key_function.uf_sqlstr(this.Bill.vip));
				dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(ls_sql);
				bool lb_vip_found = dataReader.Read();
				if (lb_vip_found)
				{
					this.Bill.vip_type = (dataReader.IsDBNull(0) ? "01" : dataReader.GetString(0));
					ls_cardtype = (dataReader.IsDBNull(1) ? string.Empty : dataReader.GetString(1));
				}
				dataReader.Close();
				// Card types "02" and "04" earn no points, so the caller gets no SQL. ls_cardtype
				// is filled only in this branch, so the check applies only when the type had to be
				// looked up.
				bool lb_no_integral = ls_cardtype == "02" || ls_cardtype == "04";
				if (lb_no_integral)
				{
					return string.Empty;
				}
			}
			// Reads the organisation's default-rule threshold and points. When no row is found,
			// the initial values 0 and 1 stay.
			ls_sql = string.Format("select integral_line,integral from vip_integral_set where organ='{0}' and sort='默认规则' limit 1", this.iw_parent.SYS.Organ);
			dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(ls_sql);
			bool lb_set_found = dataReader.Read();
			if (lb_set_found)
			{
				integralLine = (dataReader.IsDBNull(0) ? 0m : dataReader.GetDecimal(0));
				integralRate = (dataReader.IsDBNull(1) ? 0 : dataReader.GetDecimal(1));
			}
			dataReader.Close();
			// The member-type row supplies the style rate and the member-day and birthday configs.
			// A missing row leaves the style rate at 100 and both configs empty.
			ls_sql = string.Format("select vip_type.style,vip_type.memday,vip_type.BIRTH_CONFIG from vip_type where type='{0}'", key_function.uf_sqlstr(this.Bill.vip_type));
			dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(ls_sql);
			bool lb_type_found = dataReader.Read();
			if (lb_type_found)
			{
				ls_style_rate = (dataReader.IsDBNull(0) ? "100" : dataReader.GetString(0));
				ls_memday_config = (dataReader.IsDBNull(1) ? string.Empty : dataReader.GetString(1));
				ls_birth_config = (dataReader.IsDBNull(2) ? string.Empty : dataReader.GetString(2));
			}
			dataReader.Close();
			bool lb_bad_style_rate = ls_style_rate == string.Empty || !base_function.IsNumber(ls_style_rate);
			if (lb_bad_style_rate)
			{
				ls_style_rate = "100";
			}
			// The member-day config is "mode:[list]:rate". Mode M matches the day of the month;
			// mode W matches the weekday, with Monday 1 through Sunday 7. For example,
			// "W:[6,7]:200" on a Saturday wraps the list as ",6,7," and finds ",6,", so the rate
			// becomes 200. Any other mode keeps 100.
			string[] la_memday = ls_memday_config.Split(new char[]
			{
				':'
			});
			bool lb_memday_set = ls_memday_config != string.Empty && la_memday.Length == 3;
			if (lb_memday_set)
			{
				// Commas around both the list and today's number stop partial matches, so day 1
				// does not match ",11,".
				ls_memday_config = "," + la_memday[1].Replace("[", "").Replace("]", "") + ",";
				string memdayMode = la_memday[0];
				string ls_mode = memdayMode;
				if (!(ls_mode == "M"))
				{
					if (!(ls_mode == "W"))
					{
						ls_memday_rate = "100";
					}
					else
					{
						// DayOfWeek counts Sunday as 0. It is moved to 7 so that configured lists
						// can use 1 to 7.
						li_weekday = (int)DateAndTime.Today.DayOfWeek;
						bool lb_sunday = li_weekday == 0;
						if (lb_sunday)
						{
							li_weekday = 7;
						}
						ls_today = "," + li_weekday.ToString() + ",";
						bool lb_is_memday = ls_memday_config.IndexOf(ls_today) >= 0;
						if (lb_is_memday)
						{
							ls_memday_rate = la_memday[2];
						}
					}
				}
				else
				{
					ls_today = "," + DateAndTime.Today.Day.ToString() + ",";
					bool lb_is_memday = ls_memday_config.IndexOf(ls_today) >= 0;
					if (lb_is_memday)
					{
						ls_memday_rate = la_memday[2];
					}
				}
			}
			bool lb_bad_memday_rate = ls_memday_rate == string.Empty || !base_function.IsNumber(ls_memday_rate);
			if (lb_bad_memday_rate)
			{
				ls_memday_rate = "100";
			}
			// The birthday config is "mode:rate". Mode M covers the whole birthday month, W the
			// Monday-based week holding this year's birthday, and D the birthday alone. An unknown
			// mode leaves both dates at 1900, so the period check below fails.
			string[] la_birth = ls_birth_config.Split(new char[]
			{
				':'
			});
			bool lb_birth_set = ls_birth_config != string.Empty && la_birth.Length == 2;
			if (lb_birth_set)
			{
				ls_sql = string.Format("select vip_customers.BIRTHDAY from vip_customers,vip_cards where vip_cards.card_id='{0}' and vip_cards.customer_id=vip_customers.id", key_function.uf_sqlstr(this.Bill.vip));
				dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(ls_sql);
				bool lb_birthday_found = dataReader.Read();
				if (lb_birthday_found)
				{
					bool lb_birthday_notnull = !dataReader.IsDBNull(0);
					if (lb_birthday_notnull)
					{
						ldt_birthday = dataReader.GetDateTime(0);
					}
				}
				dataReader.Close();
				// The 1900-01-01 value means no card row or a null birthday was found. In that
				// case the birthday rate stays 100.
				bool lb_has_birthday = ldt_birthday != new DateTime(1900, 1, 1);
				if (lb_has_birthday)
				{
					string birthMode = la_birth[0];
					string ls_mode = birthMode;
					if (!(ls_mode == "M"))
					{
						if (!(ls_mode == "W"))
						{
							if (ls_mode == "D")
							{
								ls_birthdate = DateAndTime.Today.Year.ToString("0000") + "-" + ldt_birthday.Month.ToString("00") + "-" + ldt_birthday.Day.ToString("00");
								// DateTime.Parse below would throw on a date that does not exist
								// this year, such as a leap-day birthday. So when IsDate rejects
								// the string, the day is replaced with the month's last day from
								// DaysInMonth.
								bool lb_bad_birthdate = !base_function.IsDate(ls_birthdate);
								if (lb_bad_birthdate)
								{
									ls_birthdate = DateAndTime.Today.Year.ToString("0000") + "-" + ldt_birthday.Month.ToString("00") + "-" + DateTime.DaysInMonth(DateAndTime.Today.Year, ldt_birthday.Month).ToString("00");
								}
								ldt_start = DateTime.Parse(ls_birthdate);
								ldt_end = ldt_start;
							}
						}
						else
						{
							ls_birthdate = DateAndTime.Today.Year.ToString("0000") + "-" + ldt_birthday.Month.ToString("00") + "-" + ldt_birthday.Day.ToString("00");
							bool lb_bad_birthdate = !base_function.IsDate(ls_birthdate);
							if (lb_bad_birthdate)
							{
								ls_birthdate = DateAndTime.Today.Year.ToString("0000") + "-" + ldt_birthday.Month.ToString("00") + "-" + DateTime.DaysInMonth(DateAndTime.Today.Year, ldt_birthday.Month).ToString("00");
							}
							ldt_start = DateTime.Parse(ls_birthdate);
							li_weekday = (int)ldt_start.DayOfWeek;
							bool lb_sunday = li_weekday == 0;
							if (lb_sunday)
							{
								li_weekday = 7;
							}
							// Steps back to the Monday of that week; for example, a Wednesday (3)
							// moves back 2 days. ldt_end is 7 days later, the following Monday,
							// and the check below compares it with today's date, so the window
							// covers eight calendar days.
							ldt_start = ldt_start.AddDays((double)(0 - (li_weekday - 1)));
							ldt_end = ldt_start.AddDays(7.0);
						}
					}
					else
					{
						// M mode spans the first to the last day of this year's birthday month.
						ldt_start = new DateTime(DateAndTime.Today.Year, ldt_birthday.Month, 1);
						ldt_end = new DateTime(DateAndTime.Today.Year, ldt_birthday.Month, DateTime.DaysInMonth(DateAndTime.Today.Year, ldt_birthday.Month));
					}
					// The start is compared with the current time and the end with today's date.
					// So in D mode, where start and end are both the birthday at midnight, the
					// rate applies for the whole birthday.
					bool lb_in_birth_period = ldt_start <= DateTime.Now && ldt_end >= DateAndTime.Today;
					if (lb_in_birth_period)
					{
						ls_birth_rate = la_birth[1];
					}
				}
			}
			bool lb_bad_birth_rate = ls_birth_rate == string.Empty || !base_function.IsNumber(ls_birth_rate);
			if (lb_bad_birth_rate)
			{
				ls_birth_rate = "100";
			}
			// An active "会员卡加倍积分单" promotion for this member type, valid for today's date and time
			// of day, supplies a percentage. A null value or a value outside 0 to 10000 is
			// ignored, and the rate stays 100.
			ls_sql = string.Format("select agio from pop_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d')\r\n\t\t\t\tand pop_info.bill_type='会员卡加倍积分单' and pop_info.starttime<=date_format(now(),'%H:%i') and pop_info.endtime>=date_format(now(),'%H:%i')\r\n\t\t\t\tand pop_info.code='{0}' limit 1", key_function.uf_sqlstr(this.Bill.vip_type));
			dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(ls_sql);
			bool lb_pop_found = dataReader.Read();
			if (lb_pop_found)
			{
				li_pop_agio = (dataReader.IsDBNull(0) ? -1 : dataReader.GetInt32(0));
			}
			dataReader.Close();
			bool lb_pop_agio_valid = li_pop_agio >= 0 && li_pop_agio <= 10000;
			if (lb_pop_agio_valid)
			{
				ls_pop_rate = li_pop_agio.ToString();
			}
			bool lb_bad_pop_rate = ls_pop_rate == string.Empty || !base_function.IsNumber(ls_pop_rate);
			if (lb_bad_pop_rate)
			{
				ls_pop_rate = "100";
			}
			// Each excluded category named in VNT_MESSAGE adds an OR clause. The clause is then
			// prefixed with " 1<>1 ", so with no exclusions it is false and every line earns
			// points. Excluded lines earn 0 points, but their sum_sell still counts in sum_price.
			bool lb_exclude_special = this.iw_parent.SYS.VNT_MESSAGE.IndexOf("特价商品") >= 0;
			if (lb_exclude_special)
			{
				ls_exclude += " or salesitems.selltype in (2,3,4,5,6,7,8,9) ";
			}
			bool lb_exclude_fresh = this.iw_parent.SYS.VNT_MESSAGE.IndexOf("生鲜商品") >= 0;
			if (lb_exclude_fresh)
			{
				ls_exclude += " or salesitems.code in (select code from sh_tld) ";
			}
			bool lb_exclude_joint = this.iw_parent.SYS.VNT_MESSAGE.IndexOf("联营商品") >= 0;
			if (lb_exclude_joint)
			{
				ls_exclude += " or commodity.nature like '联营%' ";
			}
			ls_exclude = " 1<>1 " + ls_exclude;
			// Placeholders: {0} organ, {1} posid, {2} receid, {3} receipt, {4} bill id, {5} card,
			// {6} to {9} the style, member-day, birthday and promotion rates, {10} the exclusion
			// condition, {11} integralLine, {12} integralRate. Items 28888888 and 27777777 are
			// left out. Example: sum_sell 100 with per-sort integral 1 and integral_line 10,
			// returngoods 1, all rates 100 and no item promotion gives 100*1/10 = 10 points.
			ls_sql = string.Format(string.Concat(new string[]
			{
				"insert into account_integral(busdate,book_id,card_id,card_face,organ,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd)\r\n\t\t\t\tselect now(),\r\n\t\t\t\t\t\tvip_cards.book_id as book_id,\r\n\t\t\t\t\t\tvip_cards.CARD_ID as card_id,\r\n\t\t\t\t\t\tvip_cards.CARD_FACE as card_face,\r\n\t\t\t\t\t\t'{0}' as organ,\r\n\t\t\t\t\t\t'自动积分' as resume,\r\n\t\t\t\t\t\tsum(salesitems.sum_sell) as sum_price,\r\n\t\t\t\t\t\tround(sum(case when vip_integral_set.integral_line>0 and vip_integral_set.integral>0 \r\n\t\t\t\t\t\t\t\t\t\tthen (case when {10} then 0 else salesitems.sum_sell end) * vip_integral_set.integral / vip_integral_set.integral_line * sales.returngoods * {6} * 0.01 * {7} * 0.01 * {8} * 0.01 * {9} * 0.01\r\n\t\t\t\t\t\t\t\t\twhen vip_integral_set.integral_line is null and vip_integral_set.integral is null and {12}<>0\r\n\t\t\t\t\t\t\t\t\t\tthen (case when {10} then 0 else salesitems.sum_sell end) * {11} / {12} * sales.returngoods * {6} * 0.01 * {7} * 0.01 * {8} * 0.01 * {9} * 0.01\r\n\t\t\t\t\t\t\t\t\telse 0 end)\r\n\t\t\t\t\t\t\t* ifnull((select integral_info.agio from integral_info where integral_info.code=salesitems.code \r\n\t\t\t\t\t\t\t\t\t\tand integral_info.bill_type='商品加倍积分单' \r\n\t\t\t\t\t\t\t\t\t\tand integral_info.enddate>=date_format(now(),'%Y-%m-%d')\r\n\t\t\t\t\t\t\t\t\t\tand integral_info.startdate<=now() \r\n\t\t\t\t\t\t\t\t\t\tand integral_info.starttime<=date_format(now(),'%H:%i')\r\n\t\t\t\t\t\t\t\t\t\tand integral_info.endtime>=date_format(now(),'%H:%i')\r\n\t\t\t\t\t\t\t\t\t\tand integral_info.agio>=0 limit 1 ),100) * 0.01,2) as integral,\r\n\t\t\t\t\t\t1 as state,\r\n\t\t\t\t\t\t'{1}' as posid,\r\n\t\t\t\t\t\t'{2}' as receid,\r\n\t\t\t\t\t\t'{3}' as receipt,\r\n\t\t\t\t\t\t'{0}' as organ_code,\r\n\t\t\t\t\t\tuuid()\r\n\t\t\t\tfrom vip_cards,salesitems,sales,commodity left join vip_integral_set on commodity.sort=vip_integral_set.sort\r\n\t\t\t\twhere salesitems.id={4}\r\n\t\t\t\t\t\tand sales.id={4}\r\n\t\t\t\t\t\tand salesitems.id=sales.id\r\n\t\t\t\t\t\tand salesitems.code=commodity.code\r\n\t\t\t\t\t\tand salesitems.code not in ('28888888','27777777')\r\n\t\t\t\t\t\tand vip_cards.card_id='{5}'\r\n\t\t\t\tgroup by vip_cards.book_id,vip_cards.card_id,vip_cards.card_face;\r\n\t\t\t"
			}), new object[]
			{
				this.iw_parent.SYS.Organ,
				this.iw_parent.SYS.posid,
				this.iw_parent.SYS.receid,
				this.Bill.receipt,
				this.Bill.id.ToString(),
				key_function.uf_sqlstr(this.Bill.vip),
				ls_style_rate,
				ls_memday_rate,
				ls_birth_rate,
				ls_pop_rate,
				ls_exclude,
				integralLine,
				integralRate
			});
			// Copies today's account_integral rows for this POS and receipt into
			// account_integral_bak.
			ls_sql += string.Format("insert account_integral_bak(busdate,book_id,card_id,card_face,organ,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd)\r\n\t\t\t\tselect busdate,book_id,card_id,card_face,organ,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd from account_integral where busdate>=date_format(now(),'%Y-%m-%d') and posid='{0}' and receipt='{1}';", this.iw_parent.SYS.posid, this.Bill.receipt);
			// Sets the card's integral to the points just inserted and adds them to integral_all.
			// A null integral_all is treated as 0. The join keys on today's date, the card, the
			// POS and the receipt.
			ls_sql += string.Format("update vip_cards inner join account_integral \r\n\t\t\t\t\ton account_integral.busdate>=date_format(now(),'%Y-%m-%d') and account_integral.card_id='{0}' and account_integral.posid='{1}' and account_integral.receipt='{2}'\r\n\t\t\t\tset vip_cards.integral=account_integral.integral,vip_cards.integral_all= ifnull(vip_cards.integral_all,0) + account_integral.integral\r\n\t\t\t\twhere vip_cards.card_id='{0}';", key_function.uf_sqlstr(this.Bill.vip), this.iw_parent.SYS.posid, this.Bill.receipt);
			// Nothing is executed here; the caller runs the returned batch.
			return ls_sql;
		}




		/// <summary>
		/// Returns true when operator as_receid (by default the logged-in one) holds the grade that
		/// keymap maps to function as_func. Otherwise it shows w_checkpur for a supervisor login. A
		/// known user whose stored password equals the entered one gets true, and the authorisation
		/// is logged to sell_waste_day and sell_waste_bak. Cancelling, a malformed reply, an
		/// unknown user or a wrong password returns false; the last two also show a modal error
		/// first.
		/// </summary>
		public bool uf_checkpur(string as_func, string as_receid = "")
		{
            string code = string.Empty;
            string purCode = string.Empty;
            int li_count = 0;
			string ls_user = string.Empty;
			IDataReader dataReader = null;
			bool lb_valid_user = false;
			string ls_notes = string.Empty;
			code = string.Format("select code,notes from keymap where posid='{0}' or program='{0}' limit 1", as_func);
			bool lb_no_receid = as_receid == string.Empty;
			if (lb_no_receid)
			{
				as_receid = this.iw_parent.SYS.receid;
			}
			dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(code);
			bool lb_key_found = dataReader.Read();
			if (lb_key_found)
			{
				purCode = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
				ls_notes = (dataReader.IsDBNull(1) ? string.Empty : dataReader.GetString(1));
			}
			dataReader.Close();
			// pur_grade is a comma list. Wrapping both it and the grade in commas makes the LIKE
			// match whole entries only, so ",A1,B2," contains ",B2," but not ",B,".
			code = string.Format("select count(*) from receiver_pur where code='{0}' and concat(',',trim(pur_grade),',') like '%,{1},%'", as_receid, purCode);
			li_count = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetInt32(code);
			bool lb_permitted = li_count > 0;
			bool lb_ret;
			if (lb_permitted)
			{
				lb_ret = true;
			}
			else
			{
				w_checkpur w_checkpur = new w_checkpur();
				DialogResult dialogResult = w_checkpur.ShowDialog(this.iw_parent);
				bool lb_cancelled = dialogResult != DialogResult.OK;
				if (!lb_cancelled)
				{
					// The dialog's Tag carries the user and the password separated by one newline.
					// Anything other than exactly two parts falls through to false.
					code = w_checkpur.Tag.ToString();
					string[] la_login = code.Split(new char[]
					{
						'\n'
					});
					bool lb_login_entered = la_login.Length == 2;
					if (lb_login_entered)
					{
						ls_user = la_login[0];
						string ls_passwd = la_login[1];
						code = string.Format("select password from receiver where code='{0}'", key_function.uf_sqlstr(ls_user));
						dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
						bool lb_user_found = dataReader.Read();
						if (lb_user_found)
						{
							lb_valid_user = true;
							// ls_passwd is overwritten with the stored password, so the next check
							// compares the stored value with the entered la_login[1].
							ls_passwd = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
						}
						dataReader.Close();
						bool lb_invalid_user = !lb_valid_user;
						if (lb_invalid_user)
						{
							this.uf_errorwait("无效的操作员");
						}
						else
						{
							bool lb_wrong_passwd = ls_passwd != la_login[1];
							if (lb_wrong_passwd)
							{
								this.uf_errorwait("授权用户密码错误！");
							}
							else
							{
								// The receipt is logged only once the bill has an id. The notes
								// from keymap go into the payment column.
								code = string.Format("insert into sell_waste_day(corpid,selldate,posid,receipt,receid,type,payment,kd)\r\n    values('{0}', now(), '{1}', '{2}', '{3}', '授权操作', '{4}', uuid()); ", new object[]
								{
									this.iw_parent.SYS.corpid,
									this.iw_parent.SYS.posid,
									this.Bill.id > 0L ? this.Bill.receipt : string.Empty,
									key_function.uf_sqlstr(ls_user),
									ls_notes
								});
								// Copies the newest sell_waste_day row dated today into the backup
								// table. Both statements run in one transaction.
								code += string.Format("replace INTO sell_waste_bak( Corpid,Selldate, Posid, Receipt, Receid, Depart, Code, Amount, Sum_Sell,\r\n\t Discount, Price, Agio,zg_agio,Type, region,Seller,selltype, Cardid,barcode,uncode,payment,kd)\r\n\t\t\t\tselect Corpid,Selldate, Posid, Receipt, Receid, Depart, Code, Amount, Sum_Sell,\r\n\t Discount, Price, Agio,zg_agio,Type, region,Seller,selltype, Cardid,barcode,uncode,payment,kd from sell_waste_day where selldate>='{0}' order by selldate desc limit 1;", DateTime.Now.ToString("yyyy-MM-dd"));
								((TalderexDbConnectionBase)this.iw_parent.iSQLConn).ExecuteTransaction(code);
								lb_ret = true;
								return lb_ret;
							}
						}
					}
				}
				bool lb_reader_open = dataReader != null && !dataReader.IsClosed;
				if (lb_reader_open)
				{
					dataReader.Close();
				}
				lb_ret = false;
			}
			return lb_ret;
		}

		/// <summary>
		/// Prepares text for a single-quoted SQL literal by doubling backslashes and single quotes.
		/// Null becomes empty; for example, a'b\c becomes a''b\\c.
		/// </summary>
		private static string uf_sqlstr(string ls_value)
		{
			return ls_value == null ? string.Empty : ls_value.Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>
		/// Lets the cashier pick one of today's bills paid with a tender listed in as_payment, then
		/// prints a debit slip for each linked card order. as_payment is spliced into IN (...) as
		/// it is, so it must already be a quoted SQL list. Returns 0 on cancel and 1 otherwise,
		/// even if nothing prints.
		/// </summary>
		public int uf_reprint_voucher(string as_payment = "")
		{
			string code = string.Empty;
			string receid = string.Empty;
			string ls_billid = string.Empty;
			List<g.xdic> list = new List<g.xdic>();
			string ls_sql_bak = string.Empty;
			long tag = 0L;
			w_item_choose w_item_choose = new w_item_choose();
			((DataWindowControl)w_item_choose.dw_1).LibraryList = "tomlibrary.dll";
			((DataWindowControl)w_item_choose.dw_1).DataWindowObject = "dw_sales_suspends";
			w_item_choose.dw_1.ib_showonly = true;
			w_item_choose.iAutoRetreive = "YES";
			w_item_choose.iSQLConn = this.iw_parent.iSQLConn;
			code = string.Format("SELECT \r\n\t\tsales.id,\r\n\t\tSALES.Suspend,   \r\n\t\tSALES.SELLDATE,   \r\n\t\tSALES.RECEIPT,\r\n\t\tsum(salestender.sum_sell) AS total\r\n    FROM SALES,salestender\r\n\twhere sales.selldate>=date_format(now(),'%Y-%m-%d')\r\n\t\tand sales.id=salestender.id\r\n\t\tand salestender.payment in ({0})\r\n\tgroup by sales.id,\r\n\t   SALES.Suspend,   \r\n         SALES.SELLDATE,   \r\n         SALES.RECEIPT", as_payment);
			// Runs the same query against sales_bak and salestender_bak and joins the results with
			// UNION ALL, so bills already moved to the backup tables are listed too.
			ls_sql_bak = Regex.Replace(code, "FROM SALES,salestender", "FROM sales_bak SALES,salestender_bak salestender", RegexOptions.IgnoreCase);
			code += "\r\nunion all\r\n";
			code += ls_sql_bak;
			w_item_choose.is_sql = code;
			DialogResult dialogResult = w_item_choose.ShowDialog(this.iw_parent);
			bool lb_cancelled = dialogResult != DialogResult.OK;
			int result;
			if (lb_cancelled)
			{
				result = 0;
			}
			else
			{
				// The chooser returns the selected sales id in its Tag.
				tag = (long)w_item_choose.Tag;
				// Card orders are read through a separate connection stored in the shared zgcard
				// field.
				this.zgcard = this.uf_server_connect("CardServerInfo");
				code = string.Format("select billid from salestender where id={0} and payment in ({1})", tag, as_payment);
				// This replace is case-sensitive, which matches the lower-case text built just
				// above.
				ls_sql_bak = Regex.Replace(code, "from salestender", "from salestender_bak salestender");
				code += "\r\nunion all\r\n";
				code += ls_sql_bak;
				IDataReader dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(code);
				while (dataReader.Read())
				{
					ls_billid = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
					bool lb_no_billid = ls_billid == string.Empty;
					if (!lb_no_billid)
					{
						code = string.Format("select proresult from vip_orders where billid='{0}' and status=1", ls_billid);
						receid = this.zgcard.GetSQLResult(code);
						// Results shorter than 20 characters are skipped as carrying no order. A
						// single object is wrapped in brackets so that to_xdiclist always receives
						// an array.
						bool lb_short_result = receid.Length < 20;
						if (!lb_short_result)
						{
							bool lb_not_array = !receid.StartsWith("[");
							if (lb_not_array)
							{
								receid = "[" + receid + "]";
							}
							list = ForestJson.to_xdiclist(receid);
							// A print failure is ignored so the remaining orders still print.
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

		/// <summary>
		/// Writes ls_info into the status DataWindow's t_message text; this is skipped when the
		/// text is empty, and errors are ignored. The text is then always passed to the parent's
		/// status bar, even when empty.
		/// </summary>
		public void uf_errornowait(string ls_info)
		{
			bool lb_has_info = ls_info != string.Empty;
			if (lb_has_info)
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

		/// <summary>
		/// Gives the same status output as uf_errornowait, then shows a modal w_message that the
		/// user must dismiss. On the touch window, BEnabled is set before the dialog opens.
		/// </summary>
		public void uf_errorwait(string ls_info)
		{
            w_message w_message = new w_message();
			w_message.st_message.Text = ls_info;
			this.uf_errornowait(ls_info);
			bool lb_touch = this.iw_parent is w_maxpos_touch;
			if (lb_touch)
			{
				w_message.BEnabled = true;
			}
			w_message.ShowDialog(this.iw_parent);
			// On a full-screen touch window, after the dialog closes, two mouse_event calls are
			// sent with the cursor at (10,10). The cursor is then put back where it was.
			bool lb_touch_fullscreen = this.iw_parent.IsTouchApplication && this.iw_parent.FullScreen;
			if (lb_touch_fullscreen)
			{
                Point point;
                key_function.GetCursorPos(out point);
                key_function.SetCursorPos(10, 10);
				Program.mouse_event(6, 0, 0, 0, 0);
				Program.mouse_event(6, 0, 0, 0, 0);
                key_function.SetCursorPos(point.X, point.Y);
			}
		}

        /// <summary>
        /// Resolves the entered text to a commodity code. It tries, in turn, the comm_barcode
        /// barcode, the commodity code, comm_uncode, and then scale-label and PLU lookups in
        /// sh_tld. Input containing a dot skips every lookup and returns empty. Bill.barcode starts
        /// as iCommand and is replaced by the item's highest barcode on an uncode hit, which also
        /// sets Bill.uncode.
        /// </summary>
        public string uf_getitem(string ls_info)
		{
			string code = string.Empty;
			string ls_code = string.Empty;
			string ls_state = string.Empty;
			this.Bill.barcode = this.iCommand;
			string ls_plu_start = string.Empty;
			int li_count = 0;
			this.IsHjtm = false;
			ls_info = ls_info.Trim();
			bool lb_has_dot = ls_info.IndexOf(".") >= 0;
			IDataReader dataReader = null;
			if (!lb_has_dot)
			{
				code = string.Format("select code from comm_barcode where barcode='{0}'", key_function.uf_sqlstr(ls_info));
				dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
				bool lb_barcode_found = dataReader.Read();
				if (lb_barcode_found)
				{
					ls_code = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
				}
				dataReader.Close();
				bool lb_by_barcode = ls_code != string.Empty;
				if (!lb_by_barcode)
				{
					code = string.Format("select code from commodity where code='{0}'", key_function.uf_sqlstr(ls_info));
					dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
					bool lb_is_code = dataReader.Read();
					if (lb_is_code)
					{
						dataReader.Close();
						ls_code = ls_info;
					}
					else
					{
						dataReader.Close();
						code = string.Format("select code from comm_uncode where uncode='{0}'", key_function.uf_sqlstr(ls_info));
						dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
						bool lb_is_uncode = dataReader.Read();
						if (lb_is_uncode)
						{
							ls_code = dataReader.GetString(0);
							this.Bill.uncode = ls_info;
							dataReader.Close();
							code = string.Format("select max(barcode) as barcode from comm_barcode where code='{0}'", key_function.uf_sqlstr(ls_code));
							this.Bill.barcode = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetString(code);
						}
						else
						{
							dataReader.Close();
							// Scale labels are tried only when sys_hjtm is YES, the input has at
							// least 13 characters, does not start with "6", and GetBarcode returns
							// it unchanged.
							bool lb_scale_barcode = this.iw_parent.SYS.sys_hjtm == "YES" && ls_info.Length >= 13 && !ls_info.StartsWith("6") && ls_info == base_function.GetBarcode(ls_info);
							if (lb_scale_barcode)
							{
								ls_plu_start = this.iw_parent.SYS.posetup["Plu_Start"];
								// Passes when Plu_Start is not a usable prefix (empty, longer than
								// 2 characters or non-numeric), or when it is one and the input
								// starts with it.
								bool lb_plu_start_ok = !(!(ls_plu_start == string.Empty) && ls_plu_start.Length <= 2 && base_function.IsNumber(ls_plu_start)) || (ls_plu_start.Length <= 2 && base_function.IsNumber(ls_plu_start) && ls_info.StartsWith(ls_plu_start));
								if (lb_plu_start_ok)
								{
									// hjtm_fs chooses how the label is matched. "商品编号" matches
									// code LIKE '_' plus label characters 1 to 6; "PLU" matches
									// plu against characters 2 to 6. The other condition gets a
									// fixed literal, and corpid must be non-empty.
									code = string.Format("select max(code),count(*) from sh_tld where (code like '_{0}%' or plu = {1}) and corpid is not null and corpid<>''", (this.iw_parent.SYS.hjtm_fs == "商品编号") ? ls_info.Substring(1, 6) : "aaaaaaaaaaa", (this.iw_parent.SYS.hjtm_fs == "PLU") ? ls_info.Substring(2, 5) : "9999999");
									dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
									bool lb_tld_found = dataReader.Read();
									if (lb_tld_found)
									{
										ls_code = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
										li_count = (dataReader.IsDBNull(1) ? 0 : dataReader.GetInt32(1));
									}
									dataReader.Close();
									// More than one match is treated as ambiguous: the code is
									// cleared and Errmsg records the count. A count of 0 or 1 sets
									// IsHjtm, with ls_code empty when the count is 0.
									bool lb_ambiguous = li_count > 1;
									if (lb_ambiguous)
									{
										ls_code = string.Empty;
										this.Errmsg = "电子称条码资料取出异常( " + li_count.ToString() + ")";
									}
									else
									{
										this.IsHjtm = true;
									}
								}
							}
							// When PluCode is YES, short numeric entries (under 6 characters) are
							// looked up as sh_tld PLU numbers. The 13-character minimum above
							// keeps this branch and the scale branch from both applying to the
							// same input.
							bool lb_plu_code = this.iw_parent.SYS.posetup["PluCode"] == "YES" && base_function.IsNumber(ls_info) && ls_info.Length < 6;
							if (lb_plu_code)
							{
								code = string.Format("select code from sh_tld where plu={0}", ls_info);
								dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
								bool lb_plu_found = dataReader.Read();
								if (lb_plu_found)
								{
									ls_code = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
									dataReader.Close();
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
			// Runs at most once. A found row breaks out with the reader still open for the reads
			// below; a miss clears ls_code and ends the loop.
			while (ls_code != string.Empty)
			{
				code = string.Format("select code,state,ifsale,nature from commodity where code='{0}'", key_function.uf_sqlstr(ls_code));
				dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
				bool lb_not_found = !dataReader.Read();
				if (!lb_not_found)
				{
					break;
				}
				dataReader.Close();
				ls_code = string.Empty;
			}
			bool lb_has_code = ls_code != string.Empty;
			if (lb_has_code)
			{
				// Takes the code as stored in commodity. A state other than empty or "正常" clears
				// the code and records the state in Errmsg.
				ls_code = dataReader.GetString(0);
				ls_state = dataReader.GetString(1).Trim();
				dataReader.Close();
				bool lb_abnormal = ls_state != "正常" && ls_state != string.Empty;
				if (lb_abnormal)
				{
					ls_code = string.Empty;
					this.Errmsg = "当前商品状态为" + ls_state;
				}
			}
			return ls_code.Trim();
		}

        /// <summary>
        /// Maps a sell-type name to its number: "正常" or empty gives 0, "会员价" 1, "普通特价" 2, "会员特价" 3,
        /// "会员折上折" 4 and "调价销售" 5. Null or any other name also gives 0.
        /// </summary>
        public int uf_get_selltype(string ls_name)
		{
			int result = 0;
			string name = ls_name;
			string ls_selltype = name;
			if (ls_selltype != null)
			{
				if (!(ls_selltype == "正常") && !(ls_selltype == ""))
				{
					if (!(ls_selltype == "会员价"))
					{
						if (!(ls_selltype == "普通特价"))
						{
							if (!(ls_selltype == "会员特价"))
							{
								if (!(ls_selltype == "会员折上折"))
								{
									if (ls_selltype == "调价销售")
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

		/// <summary>
		/// Maps a status number from 0 to 4 to its display name. Any other value gives "未知系统状态!".
		/// </summary>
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

		/// <summary>
		/// Works out change for bill li_id. If the no-change tenders alone exceed a positive
		/// pay_total, the grouped tenders are walked in rank order against pay_total. Each
		/// overshooting group of rank 5 or less gets SQL in ls_tender that inserts a negative
		/// balancing line. Overshooting groups of higher rank add to the returned amount instead.
		/// Otherwise ls_tender is empty and paid minus the rounded pay_total is returned.
		/// </summary>
		public decimal uf_get_tender(long li_id, ref string ls_tender)
		{
			decimal result = default(decimal);
			decimal ld_voucher = default(decimal);
			string code = string.Empty;
			decimal ld_remain = default(decimal);
			string ls_payment = string.Empty;
			decimal ld_sumsell = default(decimal);
			decimal diff = default(decimal);
			IDataReader dataReader = null;
			int li_line = 0;
			string ls_cardtype = string.Empty;
			string ls_cardid = string.Empty;
			string ls_card_face = string.Empty;
			string ls_organ = string.Empty;
			string ls_billid = string.Empty;
			string ls_sql = string.Empty;
			int li_rank = 0;
			code = string.Format("select sum(sum_sell) from salestender where id={0} and payment in ('不找补','折扣券','现扣','代金券')", li_id.ToString());
			ld_voucher = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetDecimal(code);
			bool lb_overpaid = ld_voucher > this.Bill.pay_total && this.Bill.pay_total > 0m;
			if (lb_overpaid)
			{
				code = string.Format("select max(line_no) from salestender where id={0}", li_id.ToString());
				// New balancing lines are numbered after the highest existing line_no. A value
				// below 1 means no tender rows exist, and the method throws.
				li_line = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetInt32(code);
				bool lb_no_line = li_line < 1;
				if (lb_no_line)
				{
					throw new Exception("未能正确读取付款信息!");
				}
				ld_remain = this.Bill.pay_total;
				// Groups tenders by payment and card details. It orders them by rank, with the
				// four no-change payments as 1 to 4 and others after, then by first line, so the
				// no-change groups consume pay_total first.
				code = string.Format("select \r\n\t\t\t\t\t\t\tpayment,\r\n\t\t\t\t\t\t\t(case when payment='不找补' then 1 when payment='折扣券' then 2 when payment='现扣' then 3 when payment='代金券' then 4 when '现金' then 9 else 6 end),\r\n\t\t\t\t\t\t\tsum(sum_sell),\r\n\t\t\t\t\t\t\tcardtype,\r\n\t\t\t\t\t\t\tcardid,\r\n\t\t\t\t\t\t\tcard_face,\r\n\t\t\t\t\t\t\torgan,\r\n\t\t\t\t\t\t\tbillid,\r\n\t\t\t\t\t\t\tmin(line_no)\r\n\t\t\t\t\t\tfrom salestender\r\n\t\t\t\t\t\twhere id={0}\r\n\t\t\t\t\t\tgroup by \r\n\t\t\t\t\t\t\tpayment,\r\n\t\t\t\t\t\t\t(case when payment='不找补' then 1 when payment='折扣券' then 2 when payment='现扣' then 3 when payment='代金券' then 4 when '现金' then 9 else 6 end),\r\n\t\t\t\t\t\t\tcardtype,\r\n\t\t\t\t\t\t\tcardid,\r\n\t\t\t\t\t\t\tcard_face,\r\n\t\t\t\t\t\t\torgan,\r\n\t\t\t\t\t\t\tbillid \r\n\t\t\t\t\t\torder by \r\n\t\t\t\t\t\t\t(case when payment='不找补' then 1 when payment='折扣券' then 2 when payment='现扣' then 3 when payment='代金券' then 4 when '现金' then 9 else 6 end),\r\n\t\t\t\t\t\t\tmin(line_no)", li_id.ToString());
				dataReader = ((TalderexDbConnection)this.iw_parent.iSQLConn).GetTableReader(code);
				while (dataReader.Read())
				{
					ls_payment = (dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0));
					li_rank = (dataReader.IsDBNull(1) ? 0 : dataReader.GetInt32(1));
					ld_sumsell = (dataReader.IsDBNull(2) ? 0m : dataReader.GetDecimal(2));
					ls_cardtype = (dataReader.IsDBNull(3) ? string.Empty : dataReader.GetString(3));
					ls_cardid = (dataReader.IsDBNull(4) ? string.Empty : dataReader.GetString(4));
					ls_card_face = (dataReader.IsDBNull(5) ? string.Empty : dataReader.GetString(5));
					ls_organ = (dataReader.IsDBNull(6) ? string.Empty : dataReader.GetString(6));
					ls_billid = (dataReader.IsDBNull(7) ? string.Empty : dataReader.GetString(7));
					// A group that fits within the remaining total only reduces it.
					bool lb_within = ld_sumsell <= ld_remain;
					if (!lb_within)
					{
						// Example: pay_total 80 and one "不找补" group of 100. 100 exceeds the
						// remaining 80 and the rank is 1, so diff = 80 - 100 = -20 and a -20.00
						// line is queued; remaining becomes -20. A later no-change group of 30
						// then gets diff -30, cancelling it entirely.
						bool lb_nochange_type = li_rank <= 5;
						if (lb_nochange_type)
						{
							bool lb_has_remain = ld_remain > 0m;
							if (lb_has_remain)
							{
								diff = ld_remain - ld_sumsell;
							}
							else
							{
								diff = 0m - ld_sumsell;
							}
							ld_remain -= ld_sumsell;
							li_line++;
							ls_sql += string.Format("insert into salestender(id,line_no,selldate,payment,sum_sell,cardtype,cardid,card_face,organ,billid,status)\r\n\t\t\t\t\t\t\tvalues({0},{1},now(),'{2}',{3},'{4}','{5}','{6}','{7}','{8}',0);", new object[]
							{
								li_id.ToString(),
								li_line.ToString(),
								ls_payment,
								diff.ToString("0.00"),
								ls_cardtype,
								ls_cardid,
								ls_card_face,
								ls_organ,
								ls_billid
							});
						}
						else
						{
							// Groups ranked above 5 that overshoot add their full sum to the
							// returned amount rather than being balanced.
							result += ld_sumsell;
						}
					}
					else
					{
						ld_remain -= ld_sumsell;
					}
				}
				dataReader.Close();
			}
			else
			{
				bool lb_exact = this.Bill.paid == this.Bill.pay_total;
				if (lb_exact)
				{
					result = 0m;
				}
				else
				{
					// Adding 0.001 pushes exact midpoints upward past the default
					// MidpointRounding.ToEven. 87.25 alone would round to 87.2, while 87.251
					// rounds to 87.3, so paid 100 gives 12.7 change.
					result = this.Bill.paid - Math.Round(this.Bill.pay_total + 0.001M, 1);
				}
			}
			ls_tender = ls_sql;
			return result;
		}

		public int uf_initial_bill()
		{
			// Bills started while sys_status is "盘点" get that value in roomid; other bills get an
			// empty roomid.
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
			bool lb_new_bill = this.Bill.id <= 0L;
			if (lb_new_bill)
			{
				// The identity query is appended to the insert batch so that the same reader
				// returns the new id. The insert is built and run only when Bill.id is not
				// positive; otherwise 1 is returned at once.
				code += this.iw_parent.iSQLConn.GenerateIdentityString("SALES");
				IDataReader dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
				bool lb_id_read = dataReader.Read();
				if (lb_id_read)
				{
					this.Bill.id = (dataReader.IsDBNull(0) ? 0L : dataReader.GetInt64(0));
				}
				dataReader.Close();
				bool lb_no_id = this.Bill.id <= 0L;
				if (lb_no_id)
				{
					result = 0;
				}
				else
				{
					code = "select 1 from sales where id=" + this.Bill.id.ToString();
					dataReader = ((TalderexDbConnectionBase)this.iw_parent.iSQLConn).GetReader(code);
					bool lb_not_saved = !dataReader.Read();
					if (lb_not_saved)
					{
						dataReader.Close();
						result = 0;
					}
					else
					{
						dataReader.Close();
						this.Bill.posid = this.iw_parent.SYS.posid;
						this.Bill.receid = this.iw_parent.SYS.receid;
						// The receipt is the last 8 digits of the zero-padded id; for example, id
						// 1234 gives "00001234". Ids longer than 8 digits keep only the low 8.
						this.Bill.receipt = ("00000000" + this.Bill.id.ToString()).Trim();
						this.Bill.receipt = this.Bill.receipt.Substring(this.Bill.receipt.Length - 8);
						this.Bill.ReturnGoods = 1;
						// When SUPER_VIP is YES, the fixed card "SUPERVIP" is attached to every
						// new bill before the update writes cardid.
						bool lb_supervip = this.iw_parent.SYS.SUPER_VIP == "YES";
						if (lb_supervip)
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
						// Redraw is switched off around each Reset, so the item and total
						// DataWindows are cleared without intermediate repaints. The pay-total
						// display is then refreshed with null.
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
