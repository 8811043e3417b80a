/*
 * Posts a batch of member payment records (card, points, coupon and voucher entries) into a
 * per-company database in one SQL transaction. PaymentProcess merges the incoming lists into a
 * single row set and tags each row with a payment label. It resolves the company database, then
 * appends SQL for each label group to one StringBuilder. It runs that text as a transaction with
 * retries and a log file per attempt. The shared lists __vip_orders and __account_integral carry
 * card and points rows across calls until a successful post or a ten-minute age prunes them, so
 * access to them is guarded by locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;
using System.Threading;
using Jalmevik.Forest;
using System.IO;
namespace Jalmevik.OnlinePay
{
	public partial class n_onlinepay_prinelix:n_onlinepay_mispay
	{
		/// <summary>
		/// Reads everything from as_parm as an xdic and returns that same dictionary after removing
		/// the posted input keys and setting ReturnCode to OK. No SQL runs until the execution loop
		/// near the end, so an exception thrown while the statements are built leaves the database
		/// untouched.
		/// </summary>
		public override object PaymentProcess(object __sqlca, object as_parm)
		{
			string ls_sql = string.Empty;
			// ls_corpid, ls_payment and ls_kd are reused as scratch results for the many "select
			// 1" existence checks, which return an empty string when no row matches.
			string ls_corpid = string.Empty;
			string ls_supply_fath_id = string.Empty;
			string ls_payment = string.Empty;
			string ls_kd = string.Empty;
			xdic id = null;
			int li_retry = 0;
			IForestConnection sqlca = __sqlca as IForestConnection;
			// Starts as an empty array so the Concat calls below work even when "data" is missing
			// or of an unexpected type.
			object[] lao_data = new object[] { };
			object[] lao_account_card1 = null;
			object[] lao_account_integral1 = null;
			object[] lao_account_wkq1 = null;
			object[] lao_account_coup1 = null;
			StringBuilder sb = new StringBuilder();
			// The ini path is used only when a connection is opened for the "puma" module.
			string apppath = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
			// lkss and lass collect the kd keys handled in this call for card and points rows;
			// they skip repeats within the call and decide which shared rows are pruned at the
			// end.
			List<string> lkss = new List<string>();
			List<string> lass = new List<string>();
			List<object> ldata_vip = null;
			int index = 0;
			string logdir = string.Empty;
			// A non-xdic parameter leaves id null, and the first indexer access then throws.
			id = as_parm as xdic;
			// Each input list may arrive as an array or a List; any other type leaves data empty
			// and the account lists null, which skips them below.
			if (id["data"] is object[])
			{
				lao_data = id["data"] as object[];
			}
			else if (id["data"] is List<object>)
			{
				lao_data = (id["data"] as List<object>).ToArray();
			}
			if (id["account_card"] is object[])
			{
				lao_account_card1 = id["account_card"] as object[];
			}
			else if (id["account_card"] is List<object>)
			{
				lao_account_card1 = (id["account_card"] as List<object>).ToArray();
			}
			else if (id["account_card"] is List<xdic>)
			{
				// A List<xdic> becomes an xdic[] that is held as object[] through array
				// covariance.
				lao_account_card1 = (id["account_card"] as List<xdic>).ToArray();
			}
			if (id["account_integral"] is object[])
			{
				lao_account_integral1 = id["account_integral"] as object[];
			}
			else if (id["account_integral"] is List<object>)
			{
				lao_account_integral1 = (id["account_integral"] as List<object>).ToArray();
			}
			else if (id["account_integral"] is List<xdic>)
			{
				lao_account_integral1 = (id["account_integral"] as List<xdic>).ToArray();
			}
			if (id["account_wkq"] is object[])
			{
				lao_account_wkq1 = id["account_wkq"] as object[];
			}
			else if (id["account_wkq"] is List<object>)
			{
				lao_account_wkq1 = (id["account_wkq"] as List<object>).ToArray();
			}
			else if (id["account_wkq"] is List<xdic>)
			{
				lao_account_wkq1 = (id["account_wkq"] as List<xdic>).ToArray();
			}
			if (id["account_coup"] is object[])
			{
				lao_account_coup1 = id["account_coup"] as object[];
			}
			else if (id["account_coup"] is List<object>)
			{
				lao_account_coup1 = (id["account_coup"] as List<object>).ToArray();
			}
			else if (id["account_coup"] is List<xdic>)
			{
				lao_account_coup1 = (id["account_coup"] as List<xdic>).ToArray();
			}
			// Every account row is stamped with a fixed payment label, which replaces any value it
			// already had, so the grouping switch below routes it. Rows are appended in the order
			// data, card, points, wkq, coup.
			if (lao_account_card1 != null && lao_account_card1.Count() > 0)
			{
				foreach (xdic dr in lao_account_card1)
				{
					dr["payment"] = "提货卡"; ;
				}
				lao_data = lao_data.Concat(lao_account_card1).ToArray();
			}
			if (lao_account_integral1 != null && lao_account_integral1.Count() > 0)
			{
				foreach (xdic dr in lao_account_integral1)
				{
					dr["payment"] = "积分"; ;
				}
				lao_data = lao_data.Concat(lao_account_integral1).ToArray();
			}
			if (lao_account_wkq1 != null && lao_account_wkq1.Count() > 0)
			{
				foreach (xdic dr in lao_account_wkq1)
				{
					dr["payment"] = "微卡券"; ;
				}
				lao_data = lao_data.Concat(lao_account_wkq1).ToArray();
			}
			if (lao_account_coup1 != null && lao_account_coup1.Count() > 0)
			{
				foreach (xdic dr in lao_account_coup1)
				{
					dr["payment"] = "代金券"; ;
				}
				lao_data = lao_data.Concat(lao_account_coup1).ToArray();
			}
			// With no connection passed in, the "puma" module opens a VeldavioConnection from the
			// CardServerInfo section of the module ini, and any other module opens an
			// SQLDbConnection.
			if (sqlca == null)
			{
				if (NoName.ModuleFileName.ToLower() == "puma")
				{
					sqlca = hc ?? new Forest.VeldavioConnection(); ;
					sqlca = new Forest.VeldavioConnection();
					sqlca.Certificate = AppSecrect;
					sqlca.Open(apppath, "CardServerInfo");
				}
				else
				{
					sqlca = hc ?? new Forest.SQLDbConnection(); ;
					sqlca.Certificate = AppSecrect;
					sqlca.Open();
				}
			}
			// The using block disposes the connection on exit, including a connection that the
			// caller supplied.
			using (sqlca)
			{
				// A database name shorter than five characters counts as unresolved. The corpid is
				// read from the system config, stored in the corpid field and turned into "db" +
				// corpid, with up to five tries 200 ms apart. For example, corpid "1234" gives
				// "db1234" and ends the loop, while an empty corpid gives "db" and is retried.
				while (sqlca.Database.Length < 5 && li_retry < 5)
				{
					ls_sql = "select message from unpointx.system_config where corpid='SYSTEM' and code='CORPID'";
					ls_corpid = sqlca.GetString(ls_sql);
					corpid = ls_corpid;
					sqlca.Database = "db" + corpid;
					if (sqlca.Database.Length > 5)
					{
						break;
					}
					li_retry++;
					Thread.Sleep(200);
				}
				if (sqlca.Database.Length < 5)
					throw new Exception("用户信息获取失败!");
				// The supply header and child rows are written only when the header id is not yet
				// in supply_fath. Children are inserted first, and their card_id, book_id,
				// money_old (bags of nature 00 and 02) and money_preold (nature 01) are then
				// filled from existing tables. The header goes in last.
				if (id["supply_chi"] is object[] && id["supply_chi"] != null)
				{
					ls_supply_fath_id = (id["supply_fath"] as xdic).GetString("id");
					ls_sql = string.Format("select 1 from {0}.supply_fath where id='{1}'", sqlca.Database, sql_text(ls_supply_fath_id));
					ls_corpid = sqlca.GetString(ls_sql);
					if (ls_corpid == string.Empty)
					{
						ls_sql = ForestJson.to_sql(id["supply_chi"], sqlca.Database + ".supply_chi", "", "id,card_id,card_face,acceptid,amount,money,money_pre,money_old,money_preold,regular,nature,integral_bl,integral,integral_all,remark,kd,tick");
						sb.AppendLine(ls_sql);
						ls_sql = string.Format(@"update {0}.supply_chi inner join {0}.vip_cards vip_cards on vip_cards.card_face={0}.supply_chi.card_face
							set {0}.supply_chi.card_id=(case when {0}.supply_chi.card_id='' then vip_cards.card_id else {0}.supply_chi.card_id end),
								{0}.supply_chi.book_id=(case when {0}.supply_chi.book_id='' then vip_cards.book_id else {0}.supply_chi.book_id end)
							where {0}.supply_chi.id='{1}';", sqlca.Database, sql_text(ls_supply_fath_id));
						sb.AppendLine(ls_sql);
						ls_sql = string.Format(@"update {0}.supply_chi set money_old=(select sum(card_money) from {0}.vip_bags vip_bags where vip_bags.book_id={0}.supply_chi.book_id and vip_bags.nature in ('00','02'))
												where {0}.supply_chi.id='{1}';", sqlca.Database, sql_text(ls_supply_fath_id));
						sb.AppendLine(ls_sql);
						ls_sql = string.Format(@"update {0}.supply_chi set money_preold=(select sum(card_money) from {0}.vip_bags vip_bags where vip_bags.book_id={0}.supply_chi.book_id and vip_bags.nature in ('01'))
												where {0}.supply_chi.id='{1}';", sqlca.Database, sql_text(ls_supply_fath_id));
						sb.AppendLine(ls_sql);
						ls_sql = ForestJson.to_sql(id["supply_fath"], sqlca.Database + ".supply_fath", "", "id,busdate,organ,money_type,money,money_pre,payment,operator,verifier,recdate,ver_date,organ_code,remark,orderid,bill_type");
						sb.AppendLine(ls_sql);
					}
				}
				// ls_supply_fath_id is reused as a quoted, comma-joined kd list for IN clauses,
				// e.g. kds A1 and B'2 give 'A1','B''2'. An empty data set gives ''.
				ls_supply_fath_id = "'" + string.Join("','", lao_data.Select(row => sql_text((row as xdic).GetString("kd"))))
					+ "'";
				// The kds of pending shared card rows are appended so that rows carried over from
				// earlier calls are matched by the IN clauses too.
				if (__vip_orders != null && __vip_orders.Count > 0)
				{
					lock (__vip_orders)
					{
						ls_payment = "'" + string.Join("','", __vip_orders.Select(row => sql_text(row.GetString("kd"))))
							+ "'";
					}
					ls_supply_fath_id = ls_supply_fath_id + "," + ls_payment;
				}
				// Rows are grouped by payment label, and la_temp re-filters all rows for the
				// current label; labels with no case produce no SQL.
				foreach (var g1 in lao_data.GroupBy(row => new Tuple<string>((row as xdic).GetString("payment"))))
				{
					ls_payment = g1.Key.Item1;
					var la_temp = lao_data.Where(row => (row as xdic).GetString("payment") == ls_payment);
					switch (ls_payment)
					{
						// Card rows are merged with pending shared orders and staged in
						// account_card. card_id is filled first, because the book_id update joins
						// on card_id. After the balance updates, the rows are copied to
						// vip_card_jns and account_card_bak and then deleted from account_card.
						case "提货卡":
							ldata_vip = new List<object>();
							ldata_vip.AddRange(la_temp);
							lock (__vip_orders)
							{
								ldata_vip.AddRange(__vip_orders);
							}
							ls_sql = ForestJson.to_sql(ldata_vip, sqlca.Database + ".account_card", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd");
							sb.AppendLine(ls_sql);
							ls_sql = string.Format(@"update {0}.account_card inner join {0}.vip_cards vip_cards on vip_cards.card_face={0}.account_card.card_face
									set {0}.account_card.card_id=vip_cards.card_id
								where {0}.account_card.kd in ({1}) and {0}.account_card.card_id='';", sqlca.Database, ls_supply_fath_id);
							sb.AppendLine(ls_sql);
							ls_sql = string.Format(@"update {0}.account_card inner join {0}.vip_cards vip_cards on vip_cards.card_id={0}.account_card.card_id
									set {0}.account_card.book_id=vip_cards.book_id
								where {0}.account_card.kd in ({1}) and {0}.account_card.book_id='';", sqlca.Database, ls_supply_fath_id);
							sb.AppendLine(ls_sql);
							// Each row is added to __vip_orders, if its kd is absent, before the
							// duplicate and journal checks. It stays pending there until the prune
							// after a successful post.
							foreach (xdic rs in ldata_vip)
							{
								lock (__vip_orders)
								{
									if (!__vip_orders.Exists(row => row.GetString("kd") == rs.GetString("kd")))
										__vip_orders.Add(rs);
								}
								if (lkss.Contains(rs.GetString("kd")))
									continue;
								lkss.Add(rs.GetString("kd"));
								// A kd already in vip_card_jns has been posted before and gets no
								// balance statements.
								ls_sql = string.Format("select 1 from {0}.vip_card_jns where kd='{1}';", sqlca.Database, sql_text(rs.GetString("kd")));
								ls_corpid = sqlca.GetString(ls_sql);
								if (ls_corpid != string.Empty)
								{
									continue;
								}
								// An empty nature aborts the whole call before any statement has
								// run.
								if (rs.GetString("nature") == string.Empty)
									throw new ServerWarningException("参数nature不允许为空");
								// For natures 00, 01, 02 and 05, a missing vip_bags row for this
								// book and nature is created with zero card_money and a name
								// chosen by nature, so that the bag update below has a row to
								// change.
								if (rs.GetString("nature") == "00" || rs.GetString("nature") == "01" || rs.GetString("nature") == "02"
									|| rs.GetString("nature") == "05")
								{
									ls_sql = string.Format("select 1 from {0}.vip_bags where book_id='{1}' and nature='{2}';", sqlca.Database, sql_text(rs.GetString("book_id")), sql_text(rs.GetString("nature")));
									ls_kd = sqlca.GetString(ls_sql);
									if (ls_kd == string.Empty)
									{
										switch (rs.GetString("nature"))
										{
											case "00":
												rs["nature_name"] = "现金";
												break;
											case "01":
												rs["nature_name"] = "赠送";
												break;
											case "02":
												rs["nature_name"] = "收银存零";
												break;
											case "05":
												rs["nature_name"] = "返利";
												break;
										}
										rs["unit"] = "元";
										rs["card_money"] = 0;
										ls_sql = string.Format("update {0}.vip_bags set moditime=now() where book_id='{1}' and nature='{2}';", sqlca.Database, sql_text(rs["book_id"]), sql_text(rs["nature"]));
										sb.AppendLine(ls_sql);
										ls_sql = ForestJson.to_sql(rs, sqlca.Database + ".vip_bags", "replace", "book_id,nature,nature_name,unit,card_money,acceptid");
										sb.AppendLine(ls_sql);
									}
								}
								// The signed amount is money × state, e.g. money 50 with state -1
								// adds -50. The card balance changes only for natures 00, 01 and
								// 02, which the SQL itself checks on the quoted nature literal.
								// The not-exists guard on vip_card_jns passes here because the
								// journal insert comes later in the same batch.
								ls_sql = string.Format(@"update {0}.vip_cards set card_money = ifnull(card_money,0) + ({3}) where card_id='{1}' and '{2}' in ('00','01','02')
														and not exists(select 1 from {0}.vip_card_jns vip_card_jns where vip_card_jns.kd='{4}');"
															, sqlca.Database, sql_text(rs.GetString("card_id")), sql_text(rs.GetString("nature"))
															, rs.GetDecimal("money") * rs.GetDecimal("state"), sql_text(rs.GetString("kd")));
								sb.AppendLine(ls_sql);
								// The bag is matched by book, nature and acceptid. A result below
								// -99999 is stored as 0, e.g. -99990 + (-20) = -100010 becomes 0.
								ls_sql = string.Format(@"update {0}.vip_bags set card_money = (case when card_money + ({4}) < -99999 then 0 else card_money + ({4}) end) 
																				where book_id='{1}' and nature='{2}' and acceptid='{3}' 
																					and not exists(select 1 from {0}.vip_card_jns vip_card_jns where vip_card_jns.kd='{5}');"
															, sqlca.Database, sql_text(rs.GetString("book_id")), sql_text(rs.GetString("nature")), sql_text(rs.GetString("acceptid"))
															, rs.GetDecimal("money") * rs.GetDecimal("state"), sql_text(rs.GetString("kd")));
								sb.AppendLine(ls_sql);
							}
							// This must follow the balance updates; inserted earlier, the journal
							// rows would make their not-exists guards skip every row.
							ls_sql = string.Format(@"insert into {0}.vip_card_jns(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd)
									select busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd from {0}.account_card account_card
										where account_card.kd in ({1})
											and not exists(select 1 from {0}.vip_card_jns vip_card_jns where vip_card_jns.kd=account_card.kd);"
												, sqlca.Database, ls_supply_fath_id);
							sb.AppendLine(ls_sql);
							ls_sql = string.Format(@"replace into {0}.account_card_bak(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,balance,cs,kd)
									select busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,balance,cs,kd from {0}.account_card
										where account_card.kd in({1});", sqlca.Database, ls_supply_fath_id);
							sb.AppendLine(ls_sql);
							ls_sql = string.Format(@"delete from {0}.account_card where kd in ({1});", sqlca.Database, ls_supply_fath_id);
							sb.AppendLine(ls_sql);
							break;
						// Points rows are merged with the shared __account_integral list, added to
						// it when their kd is new, and their kds are collected once each in lass.
						case "积分":
							ldata_vip = new List<object>();
							ldata_vip.AddRange(la_temp);
							ldata_vip.AddRange(__account_integral);
							foreach (xdic rs in ldata_vip)
							{
								lock (__account_integral)
								{
									if (!__account_integral.Exists(row => row.GetString("kd") == rs.GetString("kd")))
										__account_integral.Add(rs);
								}
								if (lass.Contains(rs.GetString("kd")))
									continue;
								lass.Add(rs.GetString("kd"));
							}
							// This kd list holds only points keys and is used by the points
							// updates below.
							string ls_integral_kd = "'" + string.Join("','", lass.Select(row => sql_text(row))) + "'";
							// A kd already in account_integral is skipped. Otherwise integral ×
							// state is added to integral_all, e.g. integral 10 with state -1
							// subtracts 10, and the row is written.
							foreach (xdic rs in ldata_vip)
							{
								ls_sql = string.Format("select 1 from {0}.account_integral where kd='{1}';", sqlca.Database, sql_text(rs.GetString("kd")));
								ls_payment = sqlca.GetString(ls_sql);
								if (ls_payment != string.Empty)
								{
									continue;
								}
								ls_sql = string.Format(@"update {0}.vip_cards set integral_all = ifnull(integral_all,0) + ({2}) 
															where card_id='{1}' and not exists(select 1 from account_integral where account_integral.kd='{3}');"
															, sqlca.Database, sql_text(rs.GetString("card_id"))
															, rs.GetDecimal("integral") * rs.GetDecimal("state"), sql_text(rs["kd"]));
								sb.AppendLine(ls_sql);
								ls_sql = ForestJson.to_sql(rs, sqlca.Database + ".account_integral", "replace", "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd");
								sb.AppendLine(ls_sql);
							}
							ls_sql = ForestJson.to_sql(ldata_vip, sqlca.Database + ".account_integral", "replace", "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd");
							// These fill a missing card_id from card_face and then a missing
							// book_id from card_id, only for this call's points kds.
							ls_sql = string.Format(@"update {0}.account_integral inner join {0}.vip_cards vip_cards on vip_cards.card_face={0}.account_integral.card_face
									set {0}.account_integral.card_id=vip_cards.card_id
								where {0}.account_integral.kd in ({1}) and {0}.account_integral.card_id='';", sqlca.Database, ls_integral_kd);
							sb.AppendLine(ls_sql);
							ls_sql = string.Format(@"update {0}.account_integral inner join {0}.vip_cards vip_cards on vip_cards.card_id={0}.account_integral.card_id
									set {0}.account_integral.book_id=vip_cards.book_id 
								where {0}.account_integral.kd in ({1}) and {0}.account_integral.book_id='';", sqlca.Database, ls_integral_kd);
							sb.AppendLine(ls_sql);
							break;
						// The "折扣券" label is never assigned above, so it reaches this case only
						// from rows in "data" that already carry it.
						case "微卡券":
						case "折扣券":
							ls_sql = ForestJson.to_sql(la_temp, sqlca.Database + ".account_wkq", "replace", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
							sb.AppendLine(ls_sql);
							foreach (xdic rs in la_temp)
							{
								// These defaults replace null values after the account_wkq
								// statement has already been built, so they reach only the
								// wkq_list statement below.
								rs["card_money"] = rs["card_money"] ?? 0;
								rs["startdate"] = rs["startdate"] ?? DateTime.Today.ToString("yyyy-MM-dd");
								rs["enddate"] = rs["enddate"] ?? "2099-12-31";
								rs["reqid"] = rs["reqid"] ?? "";
							}
							ls_sql = string.Format(@"update {0}.account_wkq inner join {0}.vip_cards vip_cards on vip_cards.card_face={0}.account_wkq.card_face
									set {0}.account_wkq.book_id=vip_cards.book_id 
								where {0}.account_wkq.kd in ({1}) and {0}.account_wkq.book_id='';", sqlca.Database, ls_supply_fath_id);
							sb.AppendLine(ls_sql);
							ls_sql = string.Format(@"update {0}.account_wkq inner join {0}.vip_cards vip_cards on vip_cards.card_face={0}.account_wkq.card_face
									set {0}.account_wkq.card_id=vip_cards.card_id 
								where {0}.account_wkq.kd in ({1}) and {0}.account_wkq.card_id='';", sqlca.Database, ls_supply_fath_id);
							sb.AppendLine(ls_sql);
							// money is replaced by the coupon type's card_money when that amount
							// is positive and the type is not WKQ9999.
							ls_sql = string.Format(@"update {0}.account_wkq inner join {0}.wkq_type wkq_type on wkq_type.id={0}.account_wkq.card_type and wkq_type.card_money>0 and wkq_type.id<>'WKQ9999'
									set {0}.account_wkq.money=wkq_type.card_money
								where {0}.account_wkq.kd in ({1});", sqlca.Database, ls_supply_fath_id);
							sb.AppendLine(ls_sql);
							// Rows with state -1 are not written into wkq_list. They are handled
							// by the two statements after the sync below instead.
							ls_sql = ForestJson.to_sql(la_temp.Where(row => (row as xdic).GetInt32("state") != -1), sqlca.Database + ".wkq_list", "replace", "organ,book_id,card_id,card_face,card_type,card_num,card_money,recdate,startdate,enddate,xfdate,reqid,remark");
							sb.AppendLine(ls_sql);
							// The list entry takes its owner and money from account_wkq. Its
							// enddate is cut back to the type's enddate when the entry's date is
							// later.
							ls_sql = string.Format(@"update {0}.wkq_list inner join {0}.account_wkq account_wkq on account_wkq.kd in ({1}) and account_wkq.card_num={0}.wkq_list.card_num
									set {0}.wkq_list.book_id=account_wkq.book_id,
										{0}.wkq_list.card_id=account_wkq.card_id,
										{0}.wkq_list.card_face=account_wkq.card_face,
										{0}.wkq_list.card_money=account_wkq.money,
										{0}.wkq_list.enddate=ifnull((select enddate from {0}.wkq_type wkq_type where wkq_type.id=wkq_list.card_type and wkq_list.enddate>wkq_type.enddate),wkq_list.enddate);"
												, sqlca.Database, ls_supply_fath_id);
							sb.AppendLine(ls_sql);
							// For state -1 rows, owner fields are copied from the existing list
							// entry back into account_wkq, and the entry is then marked "已核销" with
							// xfdate set to the row's busdate.
							ls_sql = string.Format(@"update {0}.account_wkq inner join {0}.wkq_list wkq_list on {0}.account_wkq.card_num=wkq_list.card_num
							set {0}.account_wkq.book_id=wkq_list.book_id,
								{0}.account_wkq.card_id=wkq_list.card_id,
								{0}.account_wkq.card_face=wkq_list.card_face
							where {0}.account_wkq.kd in ({1}) and {0}.account_wkq.state=-1;"
												, sqlca.Database, ls_supply_fath_id);
							sb.AppendLine(ls_sql);
							ls_sql = string.Format(@"update {0}.wkq_list inner join {0}.account_wkq account_wkq on account_wkq.kd in ({1}) and account_wkq.card_num={0}.wkq_list.card_num and account_wkq.state=-1
							set {0}.wkq_list.state='已核销',
								{0}.wkq_list.xfdate=account_wkq.busdate;"
												, sqlca.Database, ls_supply_fath_id);
							sb.AppendLine(ls_sql);
							break;
						case "代金券":
							// Voucher rows are written with the same blank mode argument that the
							// supply inserts use.
							ls_sql = ForestJson.to_sql(la_temp, sqlca.Database + ".account_coup", "", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
							sb.AppendLine(ls_sql);
							break;
					}
				}
				// The loop runs only when SQL was built. A failed or throwing attempt waits 2 s
				// (attempts 1–5) or 10 s (6 and later) and tries again. A failure on attempt 8
				// throws, so at most eight attempts run, and a success reaches the break.
				for (index = 1; index <= 9 && sb.Length > 0; index++)
				{
					Exception lex = null;
					try
					{
						// A false return without an exception still records the connection's error
						// for the log and retries.
						if (!sqlca.ExecuteSQLTransaction(sb.ToString()))
						{
							lex = sqlca.ex ?? new Exception(sqlca.ErrorMessage ?? "");
							if (index >= 8)
								throw sqlca.ex ?? new Exception(sqlca.ErrorMessage ?? "");
							Thread.Sleep(index > 5 ? 10000 : 2000);
							continue;
						}
					}
					catch (Exception ex)
					{
						lex = ex;
						xerr.save_exception(sqlca.ex ?? new Exception(sqlca.ErrorMessage ?? ""));
						xerr.save_exception(ex);
						if (index >= 8)
							throw ex;
						Thread.Sleep(index > 5 ? 10000 : 2000);
						continue;
					}
					finally
					{
						try
						{
							string ls_temp = "";
							if (lex == null)
								ls_temp = "数据保存成功!";
							else
								ls_temp = lex.Message + "\r\n\r\n" + lex.StackTrace;
							logdir = NoName.ApplicationPath + "\\Logs\\PayResult\\";
							if (!Directory.Exists(logdir))
							{
								try
								{
									Directory.CreateDirectory(logdir);
								}
								catch
								{ }
							}
							File.WriteAllText(logdir + "\\paymentprocess_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt",
								"index:" + index + "\r\n\r\n" + xjson.to_string(__vip_orders) + "\r\n\r\n"
								+ sb.ToString() + "\r\n\r\n"
									+ ls_temp + "\r\n\r\n:End" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
						}
						catch
						{ }
					}
					break;
				}
				// Reached only after a successful post. Rows handled in this call are dropped from
				// the shared lists, along with any row whose moditime is more than ten minutes
				// old.
				lock (__vip_orders)
				{
					__vip_orders.RemoveAll(row => lkss.Contains(row.GetString("kd")) || row.GetDateTime("moditime") < DateTime.Now.AddMinutes(-10));
				}
				lock (__account_integral)
				{
					__account_integral.RemoveAll(row => lass.Contains(row.GetString("kd")) || row.GetDateTime("moditime") < DateTime.Now.AddMinutes(-10));
				}
			}
			// The caller's own dictionary is changed in place and returned; the posted lists are
			// removed so they are not echoed back.
			id.Remove("data");
			id.Remove("vip_orders");
			id.Remove("account_card");
			id.Remove("account_integral");
			id.Remove("account_wkq");
			id.Remove("account_coup");
			id.Remove("supply_fath");
			id.Remove("supply_chi");
			id["ReturnCode"] = "OK";
			return id;
		}
		/// <summary>
		/// Turns any value into text fit for a single-quoted SQL literal by doubling backslashes,
		/// then single quotes, e.g. O'Neil becomes O''Neil; null becomes an empty string.
		/// </summary>
		private static string sql_text(object value)
		{
			return (Convert.ToString(value) ?? "").Replace("\\", "\\\\").Replace("'", "''");
		}
	}
}
