/*
 * Handles member-card and voucher operations against a per-corp database named "db" plus corpid:
 * moving every positive balance pocket from one card to another, redeeming a voucher onto a card,
 * activating a card, paging points history, registering a card replacement, and finding cards from
 * whatever identifier a client sends. Most methods open their own connection with AppSecrect as
 * the certificate, check the request dictionary, and build SQL text with string.Format, passing
 * request strings through EscapeSqlValue first. Multi-row changes are collected as statement text
 * in a StringBuilder and sent to the connection in one transaction call. Validation failures are
 * raised as ServerWarningException before anything is written.
 */
namespace Jalmevik.OnlinePay
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Jalmevik.Forest;
    using g;

    public partial class n_onlinepay_prinelix : n_onlinepay_mispay
    {
        /// <summary>
        /// Doubles each backslash and each single quote so the text can sit inside a quoted SQL
        /// literal; for example O'Neil\A becomes O''Neil\\A. A null value yields an empty string,
        /// so a missing request key produces a comparison against ''.
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            if (null == value)
                return string.Empty;
            return value.ToString().Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Picks one of two flows from the value of couponnum: if it is the face of an existing
        /// card, every positive pocket of that card is moved to the card named by card_face;
        /// otherwise couponnum is treated as a voucher number and its amount is credited to that
        /// card. Both flows require the stored authcode to be non-empty and equal to the request's,
        /// both end in one transaction, and both return js0.
        /// </summary>
        public override object RechargeFromCoupon(object obj)
        {
            var js = obj as xdic;
            if (null == js)
                throw new ServerWarningException("请求参数不正确!");
            var sql = string.Empty;
            var builder = new StringBuilder();
            var remark = string.Empty;

            var items = null as List<xdic>;
            var items1 = null as List<xdic>;
            // js0 is the source card row in the transfer flow and the active voucher row in the
            // voucher flow; each flow rewrites its fields, and it is the object returned and
            // dumped to the debug file.
            var js0 = null as xdic;
            var js1 = null as xdic;
            var debugPath = string.Empty;

            using (var sqlcn = new SQLDbConnection())
            {
                sqlcn.Database = "db" + corpid;
                sqlcn.Certificate = AppSecrect;
                sqlcn.Open();

                // A hit on vip_cards selects the card-to-card transfer; a miss falls through to
                // the voucher lookup in the else branch.
                sql = string.Format("select * from {0}.vip_cards where card_face='{1}'", sqlcn.Database, EscapeSqlValue(js["couponnum"]));
                items = sqlcn.GetSQLJSon(sql);
                if (null != items && items.Count > 0)
                {
                    js0 = items.FirstOrDefault();
                    // Refusing an empty stored code comes first, so a request that also sends an
                    // empty authcode cannot pass the equality test below.
                    if (js0.GetString("authcode") == string.Empty)
                        throw new ServerWarningException("授权码为空,不允许进行本项操作");
                    if (js0.GetString("authcode") != js.GetString("authcode"))
                        throw new ServerWarningException("验证码错误");

                    // A source card that already has a swap-out journal row is refused, so one
                    // card cannot be emptied into another twice.
                    sql = string.Format("select 1 from {0}.vip_card_jns where card_face='{1}' and resume='换卡换出'", sqlcn.Database, EscapeSqlValue(js["couponnum"]));
                    if (sqlcn.Exists(sql))
                        throw new ServerWarningException("当前卡不允许进行本项操作!");

                    // v1 is the receiving card; its book_id, card_id and card_face are copied into
                    // the incoming journal rows and used in the balance updates.
                    sql = string.Format("select * from {0}.vip_cards where card_face='{1}'", sqlcn.Database, EscapeSqlValue(js["card_face"]));
                    var v1 = sqlcn.GetSQLJSon(sql).FirstOrDefault();
                    if (null == v1)
                        throw new ServerWarningException("转入卡号无效!");

                    // billid is the current time as fifteen digits, from the two-digit year down
                    // to milliseconds; every journal row of this transfer carries it, and the two
                    // INSERT…SELECT statements at the end find their rows by it.
                    js0["busdate"] = DateTime.Now;
                    js0["billid"] = DateTime.Now.ToString("yyMMddHHmmssfff");
                    js0["resume"] = "换卡换出";
                    js0["state"] = -1;

                    // Each vip_bags row of the source book is one balance pocket identified by
                    // nature; the loop moves each pocket separately.
                    sql = string.Format("select * from {0}.vip_bags where book_id='{1}';", sqlcn.Database, js0["book_id"]);
                    var bags = sqlcn.GetSQLJSon(sql);
                    foreach (var bag in bags)
                    {
                        if (null == bag)
                            throw new ServerWarningException("原卡余额异常!");
                        // Pockets at zero or below are skipped, so they get no journal rows and no
                        // balance updates.
                        if (bag.GetDecimal("card_money") <= 0)
                            continue;
                        // One js1 is built per pocket, written first as the outgoing row and then
                        // changed in place into the incoming row; fields not reassigned later,
                        // such as money, nature, billid, busdate, organ and posid, are the same on
                        // both rows.
                        js1 = new xdic();
                        js1["busdate"] = js0["busdate"];
                        js1["book_id"] = js0["book_id"];
                        js1["card_id"] = js0["card_id"];
                        js1["card_face"] = js0["card_face"];
                        js1["billid"] = js0["billid"];
                        js1["resume"] = "换卡换出";
                        js1["nature"] = bag["nature"];
                        js1["acceptid"] = string.Empty;
                        js1["sum_sell"] = 0;
                        js1["money"] = bag["card_money"];
                        js1["state"] = -1;
                        js1["organ"] = js0["organ"];
                        // depart holds the counterpart card face: the target face on the outgoing
                        // row, the source face on the incoming row. The replacecard_chi statement
                        // below pairs rows through v1.depart=vip_card_jns.card_face.
                        js1["depart"] = v1["card_face"];
                        js1["posid"] = js0["posid"];
                        js1["receid"] = js0["receid"];
                        js1["receipt"] = js0["receipt"];
                        js1["orderid"] = js0["orderid"];
                        js1["balance"] = 0;
                        // On the outgoing row cs is the source card's whole card_money; on the
                        // incoming row it is reset to this pocket's amount.
                        js1["cs"] = js0["card_money"];
                        js1["statu"] = 0;
                        js1["remark"] = "换卡换出";
                        // kd is billid, card_id and nature joined by commas, which keeps the
                        // outgoing and incoming rows for the same pocket distinct.
                        js1["kd"] = js0.GetString("billid") + "," + js0.GetString("card_id") + "," + bag.GetString("nature");
                        sql = ForestJson.to_sql(js1, sqlcn.Database + ".vip_card_jns", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,remark,kd", "", ";", 0);
                        builder.AppendLine(sql);

                        // The account_card copy uses the same js1 values, but its column list
                        // leaves out remark.
                        sql = ForestJson.to_sql(js1, sqlcn.Database + ".account_card", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd", "", ";", 0);
                        builder.AppendLine(sql);

                        // 换入
                        js1["book_id"] = v1["book_id"];
                        js1["card_id"] = v1["card_id"];
                        js1["card_face"] = v1["card_face"];
                        js1["depart"] = js0["card_face"];
                        js1["resume"] = "换卡换入";
                        js1["state"] = 1;
                        js1["cs"] = bag["card_money"];
                        js1["statu"] = 0;
                        js1["remark"] = "换卡换入";
                        js1["kd"] = js0.GetString("billid") + "," + v1.GetString("card_id") + "," + bag.GetString("nature");
                        sql = ForestJson.to_sql(js1, sqlcn.Database + ".vip_card_jns", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,remark,kd", "", ";", 0);
                        builder.AppendLine(sql);

                        sql = ForestJson.to_sql(js1, sqlcn.Database + ".account_card", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd", "", ";", 0);
                        builder.AppendLine(sql);

                        // Four updates per pocket: the source pocket and source card total go down
                        // by the pocket amount, and the target pocket of the same nature and
                        // target card total go up by it. For a pocket of nature 00 holding 50,
                        // both source values fall by 50 and both target values rise by 50. These
                        // are plain UPDATEs, so they change only pockets that already exist for
                        // that book and nature.
                        sql = string.Format("update {0}.vip_bags set card_money=card_money - {2} where book_id='{1}' and nature='{3}';", sqlcn.Database, js0["book_id"], bag["card_money"], bag["nature"]);
                        builder.AppendLine(sql);
                        // ifnull treats a null card total as 0, since subtracting from NULL in SQL
                        // would leave NULL.
                        sql = string.Format("update {0}.vip_cards set card_money=ifnull(card_money,0) - {2} where book_id='{1}';", sqlcn.Database, js0["book_id"], bag["card_money"], bag["nature"]);
                        builder.AppendLine(sql);

                        sql = string.Format("update {0}.vip_bags set card_money=card_money + {2} where book_id='{1}' and nature='{3}';", sqlcn.Database, v1["book_id"], bag["card_money"], bag["nature"]);
                        builder.AppendLine(sql);
                        sql = string.Format("update {0}.vip_cards set card_money=ifnull(card_money,0) + {2} where book_id='{1}';", sqlcn.Database, v1["book_id"], bag["card_money"], bag["nature"]);
                        builder.AppendLine(sql);
                    }

                    // Builds the replacement detail row by joining each swap-out row of this bill
                    // to its swap-in row; only nature 00 rows take part, so a transfer whose 00
                    // pocket was skipped inserts no detail row.
                    sql = string.Format(@"insert into replacecard_chi(id,book_id,card_id,card_face,name,money,money_pre,integral_all,book_new,card_new,face_new,name_new,remark,kd,tick)
select 
	vip_card_jns.billid as id,
	vip_card_jns.book_id,
	vip_card_jns.card_id,
	vip_card_jns.card_face,
	'' as name,
	vip_card_jns.money,
	0 as money_pre,
	0 as integral_all,
	v1.book_id as book_new,
	v1.card_id as card_new,
	v1.card_face as face_new,
	'' as name_new,
	vip_card_jns.remark,
	vip_card_jns.kd,
	100 as tick
from {0}.vip_card_jns vip_card_jns inner join {0}.vip_card_jns v1 on v1.billid='{1}' and v1.resume='换卡换入' and v1.depart=vip_card_jns.card_face and v1.nature='00'
where vip_card_jns.billid='{1}'
	and vip_card_jns.resume='换卡换出'
	and vip_card_jns.nature='00';", sqlcn.Database, js0["billid"]);
                    builder.AppendLine(sql);

                    // The group by collapses the per-pocket swap-out rows of this bill into one
                    // header row; busdate is formatted with a two-digit year (%y).
                    sql = string.Format(@"insert into replacecard_fath(id,busdate,organ,type,acc_replace,integral_replace,operator,verifier,recdate,ver_date,remark,organ_code,bill_type)
select
	vip_card_jns.billid as id,
	date_format(vip_card_jns.busdate,'%y-%m-%d') as busdate,
	vip_card_jns.organ,
	'' as type,
	'YES' as acc_replace,
	'YES' as integral_replace,
	'SYSTEM' as operator,
	'SYSTEM' as verifier,
	now() as recdate,
	now() as ver_date,
	'' as remark,
	vip_card_jns.organ as organ_code,
	'会员卡换卡登记单' as bill_type
from {0}.vip_card_jns vip_card_jns
where vip_card_jns.billid='{1}'
	and vip_card_jns.resume='换卡换出'
group by 
	vip_card_jns.billid,
	date_format(vip_card_jns.busdate,'%y-%m-%d'),
	vip_card_jns.organ;", sqlcn.Database, js0["billid"]);
                    builder.AppendLine(sql);
                }
                else
                {
                    // Voucher flow: every account_coup row for the number is fetched; a state of 1
                    // marks an issued voucher and -1 a used one.
                    sql = string.Format("select * from {0}.account_coup where card_num='{1}'", sqlcn.Database, EscapeSqlValue(js["couponnum"]));
                    items = sqlcn.GetSQLJSon(sql);
                    if (null == items || items.Count == 0)
                        throw new ServerWarningException("无效的代金券号码!");

                    // Checks run in this order: any used row refuses the voucher, more than two
                    // rows is refused as an abnormal state, and then a row with state 1 must exist
                    // and becomes js0.
                    js0 = items.FirstOrDefault(row => row.GetInt32("state") == -1);
                    if (null != js0)
                        throw new ServerWarningException("该代金券已被核销!");
                    if (items.Count > 2)
                        throw new ServerWarningException("该代金券状态异常!");
                    js0 = items.FirstOrDefault(row => row.GetInt32("state") == 1);
                    if (null == js0)
                        throw new ServerWarningException("无效的代金券已号码");
                    if (js0.GetString("authcode") == string.Empty)
                        throw new ServerWarningException("该代金券不能进行本项操作(无验证码)");
                    if (js0.GetString("authcode") != js.GetString("authcode"))
                        throw new ServerWarningException("验证码错误");

                    // From here the statements in this branch name their tables without the
                    // database prefix that the transfer branch uses.
                    sql = string.Format("select * from vip_cards where card_face='{0}'", EscapeSqlValue(js["card_face"]));
                    items1 = sqlcn.GetSQLJSon(sql);
                    if (null == items1 || items1.Count <= 0)
                        throw new ServerWarningException("转入卡号无效!");
                    var js2 = items1.FirstOrDefault();
                    // Only a card whose state equals the literal normal value accepts the credit;
                    // any other state is echoed in the message.
                    if (js2.GetString("state") != "正常")
                        throw new ServerWarningException("该卡状态为" + js2.GetString("state"));

                    // js0 is turned into the consumption row: it takes the target card's identity,
                    // a new timestamp billid and state -1, and kd becomes card_num followed by a
                    // consume marker.
                    js0["busdate"] = DateTime.Now;
                    js0["book_id"] = js2["book_id"];
                    js0["card_id"] = js2["card_id"];
                    js0["card_face"] = js2["card_face"];
                    js0["billid"] = DateTime.Now.ToString("yyMMddHHmmssfff");
                    js0["resume"] = "会员充值";
                    js0["state"] = -1;
                    js0["kd"] = js0.GetString("card_num") + ",消费";

                    // The voucher row is written with an empty mode argument to to_sql, unlike the
                    // "replace" mode used in the transfer branch.
                    sql = ForestJson.to_sql(js0, "account_coup", "", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,statu,organ,depart,startdate,enddate,posid,receid,receipt,orderid,authcode,remark,kd", "", ";", 0);
                    builder.AppendLine(sql);

                    // js1 is the top-up journal row, always into pocket nature 00 with state 1;
                    // money, acceptid, sum_sell and cs come from the voucher row.
                    js1 = new xdic();
                    js1["busdate"] = js0["busdate"];
                    js1["book_id"] = js0["book_id"];
                    js1["card_id"] = js0["card_id"];
                    js1["card_face"] = js0["card_face"];
                    js1["billid"] = js0["billid"];
                    js1["resume"] = "续款";
                    js1["nature"] = "00";
                    js1["acceptid"] = js0["acceptid"];
                    js1["sum_sell"] = js0["sum_sell"];
                    js1["money"] = js0["money"];
                    js1["state"] = 1;
                    js1["organ"] = js0["organ"];
                    js1["depart"] = js0["depart"];
                    js1["posid"] = js0["posid"];
                    js1["receid"] = js0["receid"];
                    js1["receipt"] = js0["receipt"];
                    js1["orderid"] = js0["orderid"];
                    js1["balance"] = 0;
                    js1["cs"] = js0["cs"];
                    js1["statu"] = 0;
                    js1["remark"] = "代金券充值";
                    // kd prefixes the voucher's kd with the card id, so card C1 and voucher V9
                    // give C1,V9 followed by the consume marker.
                    js1["kd"] = js0.GetString("card_id") + "," + js0.GetString("kd");

                    sql = ForestJson.to_sql(js1, "vip_card_jns", "", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,remark,kd", "", ";", 0);
                    builder.AppendLine(sql);

                    sql = ForestJson.to_sql(js1, "account_card", "", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,remark,kd", "", ";", 0);
                    builder.AppendLine(sql);

                    // Credits the voucher's money to pocket 00 and to the card total, with the
                    // same ifnull handling of a null total as above.
                    sql = string.Format("update vip_bags set card_money=card_money + {1} where book_id='{0}' and nature='00';", js0["book_id"], js0["money"]);
                    builder.AppendLine(sql);

                    sql = string.Format("update vip_cards set card_money=ifnull(card_money,0) + {1} where book_id='{0}';", js0["book_id"], js0["money"]);
                    builder.AppendLine(sql);
                }

                // The finally block runs whether ExecuteTransaction returns or throws and dumps
                // the request, js0 and the full statement batch to a Temp file named after billid.
                // Validation exceptions thrown above happen before this try, so they produce no
                // dump.
                try
                {
                    sqlcn.ExecuteTransaction(builder.ToString());
                    return js0;
                }
                finally
                {
                    debugPath = NoName.ApplicationPath + @"\Temp\RechargeFromCoupon_" + js0.GetString("billid") + ".txt";
                    try
                    {
                        // Any failure writing the dump is swallowed, so the transaction's own
                        // result or exception is what the caller sees.
                        System.IO.File.WriteAllText(debugPath, xjson.to_string(js) + "\r\n\r\n" + xjson.to_string(js0) + "\r\n\r\n" + builder.ToString());
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Finds one card by card_id or card_face, checks the request authcode against the stored
        /// one as RechargeFromCoupon does, sets the card's state to the normal value, and returns
        /// the row it read, including the customer mobile from the left join.
        /// </summary>
        public override object ActiveWeixinVip(object obj)
        {
            var js = obj as xdic;
            if (null == js)
                throw new ServerWarningException("请求参数不正确!");
            // When card_id and card_face match different cards, the card_id match sorts first
            // through the case expression and limit 1 keeps it; for example card_id A and face B
            // pick the card whose id is A.
            var sql = string.Format(@"select 
						vip_cards.customer_id,
						vip_cards.card_id,
						vip_cards.card_face,
						vip_customers.mobile,
						vip_cards.integral_all,
						vip_cards.authcode
					from vip_cards left join vip_customers on vip_cards.customer_id=vip_customers.id
					where vip_cards.card_id='{0}' or vip_cards.card_face='{1}' order by (case when vip_cards.card_id='{0}' then 0 else 1 end) limit 1 ",
                                                                                    EscapeSqlValue(js.GetString("card_id")), EscapeSqlValue(js.GetString("card_face")));
            using (var sqlconn = new SQLDbConnection())
            {
                sqlconn.Database = "db" + corpid;
                sqlconn.Certificate = AppSecrect;
                sqlconn.Open();
                var items = sqlconn.GetSQLJSon(sql);
                if (null == items || items.Count == 0)
                    throw new ServerWarningException("无效的会员卡号!");
                var item = items[0];
                if (item.GetString("authcode") == string.Empty)
                    throw new ServerWarningException("授权码为空,不允许进行本项操作");
                if (item.GetString("authcode") != js.GetString("authcode"))
                    throw new ServerWarningException("验证码错误");

                // The update targets the found row's own card_face, so a row chosen by card_id is
                // still updated through its face.
                sql = string.Format("update {0}.vip_cards set state='正常' where card_face='{1}'; ", sqlconn.Database, item["card_face"]);
                sqlconn.ExecuteTransaction(sql);

                return item;
            }
        }

        /// <summary>
        /// Returns a page of points history for one card face, newest nd first, either after a
        /// given lastid or by page number. It uses the caller's connection when one is passed and
        /// otherwise opens and disposes its own.
        /// </summary>
        public override object PointDetail(SQLDbConnection sqlconn, object obj)
        {
            var js = obj as xdic;
            if (null == js)
                throw new ServerWarningException("请求参数不正确");
            var page = -1;
            var lastid = js.GetInt32("lastid");
            var pagesize = js.GetInt32("pagesize");
            // A pagesize of zero or below falls back to 20 rows.
            if (pagesize <= 0)
                pagesize = 20;
            // When the request has a page key, the 1-based page becomes 0-based and lastid is set
            // to -1, so the offset alone picks the rows. Page 3 with pagesize 20 gives page 2,
            // offset 40 and limit 40,20, the 41st to 60th rows. Without a page key the offset is 0
            // and only nd>lastid narrows the rows.
            if (js.ContainsKey("page"))
            {
                page = js.GetInt32("page");
                if (page > 0)
                    page--;
                lastid = -1;
            }
            if (page < 0)
                page = 0;

            // sum_price and integral are multiplied by state, so their sign follows it: state -1
            // returns them negative. One resume value is relabeled in summary.
            var sql = string.Format(@"select nd,
					date_format(account_integral.busdate,'%Y-%m-%d %H:%i:%s') as date,
					account_integral.card_face,
					(case when account_integral.resume='积分返利' then '积分兑换' else account_integral.resume end) as summary,
					account_integral.sum_price*account_integral.state as sum_price,
					account_integral.integral*account_integral.state as qty 
				from account_integral
				where card_face='{0}' 
					and nd>{1}
				order by account_integral.nd desc limit {2},{3}", EscapeSqlValue(js.GetString("card_face")), lastid, page * pagesize, pagesize);
            if (null == sqlconn)
            {
                using (var sqlcn = new SQLDbConnection())
                {
                    sqlcn.Database = "db" + corpid;
                    sqlcn.Certificate = AppSecrect;
                    sqlcn.Open();
                    return sqlcn.GetSQLJSon(sql);
                }
            }
            var items = sqlconn.GetSQLJSon(sql);
            return items;
        }
        
        /// <summary>
        /// Registers a card replacement from sourceid (old face) to targetid (new face): both faces
        /// must exist, a bill number comes from GetServerBillid, three statements write and
        /// complete the bill, and a stored procedure then verifies it. Any database failure is
        /// rethrown as the connection's ex.
        /// </summary>
        public override object ReplaceCard(object obj)
        {
            var builder = new StringBuilder();
            var sql = string.Empty;

            var js = obj as xdic;
            if (null == js)
                throw new ServerWarningException("请求参数不正确");

            var card_face_old = EscapeSqlValue(js.GetString("sourceid"));
            var card_face_new = EscapeSqlValue(js.GetString("targetid"));

            using (var sqlcn = new SQLDbConnection())
            {
                sqlcn.Database = "db" + corpid;
                sqlcn.Certificate = AppSecrect;
                sqlcn.Open();

                sql = string.Format("select 1 from vip_cards where card_face='{0}'", card_face_old);
                if (!sqlcn.Exists(sql))
                    throw new ServerWarningException("旧卡号在系统中不存在!");
                sql = string.Format("select 1 from vip_cards where card_face='{0}'", card_face_new);
                if (!sqlcn.Exists(sql))
                    throw new ServerWarningException("新卡号在系统中不存在!");

                var billid = sqlcn.GetServerBillid(ForestJson.GetItem(sys_config, "corpid"), "bill_339");
                if (billid == string.Empty)
                    throw new ServerWarningException("获取票据号失败!");

                // The header's organ and organ_code come from the message column of the
                // system_config row with code MS; each such row produces one header row.
                sql = string.Format(@"insert into replacecard_fath(id,busdate,organ,acc_replace,integral_replace,operator,recdate,organ_code,bill_type)
					select '{0}',date_format(now(),'%Y-%m-%d'),message,'YES','YES','微信操作',now(),message,'会员卡换卡登记单' from system_config where code='MS';", billid);
                builder.AppendLine(sql);

                // The detail row snapshots the old card's book, card, balance and points as they
                // stand now, with the new face as text.
                sql = string.Format(@"insert into replacecard_chi(id,book_id,card_id,card_face,money,integral_all,face_new)
					select '{0}',book_id,card_id,card_face,card_money,integral_all,'{2}' from vip_cards where card_face='{1}';", billid, card_face_old, card_face_new);
                builder.AppendLine(sql);

                // This update fills book_new and card_new from the new card's vip_cards row, so it
                // has to come after the detail insert in the same batch.
                sql = string.Format(@"update replacecard_chi inner join vip_cards on vip_cards.card_face='{1}'
								set replacecard_chi.book_new=vip_cards.book_id,replacecard_chi.card_new=vip_cards.card_id
							where replacecard_chi.id='{0}';", billid, card_face_new);
                builder.AppendLine(sql);

                if (!sqlcn.ExecuteSQLTransaction(builder.ToString()))
                    throw sqlcn.ex;

                // The verify procedure is called with corpid and the new billid after the batch
                // has run; a negative return throws.
                sql = string.Format("execute up_replacecard_verify '{0}','{1}','微信操作'", corpid, billid);
                if (sqlcn.ExecuteProc(sql) < 0)
                    throw sqlcn.ex;

                return js;
            }
        }

        /// <summary>
        /// Looks up normal-state cards by card_face, or by mobile when no card face is sent. It
        /// returns null when both are empty, and also whenever mobile is the text undefined in any
        /// case, even when a card face is present.
        /// </summary>
        public override object GetCardListByMobile(object obj)
        {
            var sql = string.Empty;
            var mobile = string.Empty;
            var card_face = string.Empty;
            var VIP4zz = string.Empty;

            var js = obj as xdic;
            if (null == js)
                throw new ServerWarningException("请求参数不正确");

            card_face = js.GetString("card_face");
            mobile = js.GetString("mobile").ToLower();
            if (mobile == string.Empty && card_face == string.Empty)
                return null;
            else if (mobile == "undefined")
                return null;

            using (var sqlcn = new SQLDbConnection())
            {
                sqlcn.Database = "db" + corpid;
                sqlcn.Certificate = AppSecrect;
                sqlcn.Open();
                if (card_face != string.Empty)
                {
                    // card_pre is the sum of the card's pocket 05, and point repeats integral_all.
                    // This query selects card_type where the mobile query selects vip_type.
                    sql = string.Format(@"select 
					vip_cards.card_id,
					vip_cards.card_face,
					ifnull(vip_cards.integral_all,0) as integral_all,
					ifnull(vip_cards.card_money,0) as card_money,
					vip_customers.name,
					vip_customers.sex,
					vip_cards.customer_id,
					vip_customers.mobile,
					vip_customers.address,
					(select sum(vip_bags.card_money) from vip_bags where vip_bags.book_id=vip_cards.book_id and vip_bags.nature='05') as card_pre,
					vip_cards.card_type,
					vip_cards.stopdate,
					ifnull(vip_cards.integral_all,0) as point
				from {0}.vip_cards vip_cards left join {0}.vip_customers vip_customers on vip_cards.customer_id=vip_customers.id
				where vip_cards.card_face='{1}' and vip_cards.state='正常';", sqlcn.Database, EscapeSqlValue(card_face));
                }
                else if (mobile != string.Empty)
                {
                    // The comma join keeps only cards whose customer_id matches a customer with
                    // this mobile, so cards without a customer are not returned.
                    sql = string.Format(@"select 
					vip_cards.card_id,
					vip_cards.card_face,
					ifnull(vip_cards.integral_all,0) as integral_all,
					ifnull(vip_cards.card_money,0) as card_money,
					vip_customers.name,
					vip_customers.sex,
					vip_cards.customer_id,
					vip_customers.mobile,
					vip_customers.address,
					(select sum(vip_bags.card_money) from vip_bags where vip_bags.book_id=vip_cards.book_id and vip_bags.nature='05') as card_pre,
					vip_cards.vip_type,
					vip_cards.stopdate,
					ifnull(vip_cards.integral_all,0) as point
				from {0}.vip_cards vip_cards,{0}.vip_customers vip_customers 
				where vip_customers.mobile='{1}' and vip_cards.customer_id=vip_customers.id and vip_cards.state='正常';", sqlcn.Database, EscapeSqlValue(mobile));
                }
                var items = sqlcn.GetSQLJSon(sql);
                return items;
            }
        }

        /// <summary>
        /// Turns one identifier in card_id into the card and customer rows and returns the request
        /// dictionary with vip_cards and vip_customers added; an empty or missing input returns an
        /// empty string. The identifier is first decoded or exchanged, then tried as card_id, then
        /// as card_face, then as a customer's mobile or id_card.
        /// </summary>
        public override object GetCardListByAny(object obj)
        {
            IForestConnection sqlcn = null;
            var sql = string.Empty;
            var remark = string.Empty;
            var card_id = string.Empty;
            var tmp = string.Empty;

            var js = obj as xdic;
            if (null == js)
                return string.Empty;

            card_id = js.GetString("card_id");
            if (card_id == string.Empty)
                return string.Empty;

            // Under one specific module file name, compared case-insensitively, a different
            // connection type is opened from the CardServerInfo section of iniFile; otherwise hc
            // is used when non-null, or else a new SQLDbConnection.
            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                sqlcn = hc ?? new VeldavioConnection();
                sqlcn = new VeldavioConnection();
                sqlcn.Certificate = AppSecrect;
                sqlcn.Open(iniFile, "CardServerInfo");
            }
            else
            {
                sqlcn = hc ?? new SQLDbConnection();
                sqlcn.Certificate = AppSecrect;
                sqlcn.Open();
            }
            using (sqlcn)
            {
                // A 24-character input is decoded first. If the decoded text has 19 characters,
                // the last three are kept in tmp as a check value and the first 16 become the card
                // id: 1234567890123456XYZ gives card id 1234567890123456 and tmp XYZ. Other
                // lengths keep the decoded text whole.
                if (card_id.Length == 24)
                {
                    card_id = Maxvip.VipCard.DecodeVipNumber(card_id);
                    switch (card_id.Length)
                    {
                        case 19:
                            tmp = card_id.Substring(16);
                            card_id = card_id.Substring(0, 16);
                            break;
                    }
                }

                // An 18-character id starting with 16 is exchanged for a card number by posting
                // code=<id> to the GetCardNum API; any result_code other than success throws with
                // the returned errmsg.
                if (card_id.Length == 18 && card_id.StartsWith("16"))
                {
                    var apiUrl = Helper.createapiurlv3ex(wxid, "GetCardNum", null);
                    var postObject = string.Format("code={0}", card_id);
                    var result = n_httpobject.GetWebMethodResult(apiUrl, "POST", null, postObject);
                    var rjs = xjson.to_object(result) as xdic;
                    if (rjs.GetString("result_code") != "success")
                        throw new Exception(rjs.GetString("errmsg"));
                    card_id = rjs.GetString("card_num");
                }

                sql = string.Format("select * from {0}.vip_cards where card_id='{1}'", sqlcn.Database, EscapeSqlValue(card_id));
                var items = sqlcn.GetSQLJSon(sql);
                if (null != items && items.Count > 0)
                {
                    foreach (var item in items)
                    {
                        // Adds to integral_all the sum of integral times state over the
                        // __account_integral rows with the same card_id; rows of 10 with state 1
                        // and 4 with state -1 add 6.
                        var point = __account_integral.Sum(row => row.GetString("card_id") == item.GetString("card_id") ? row.GetDecimal("integral") * row.GetDecimal("state") : 0);
                        item["integral_all"] = item.GetDecimal("integral_all") + point;
                    }
                    js["vip_cards"] = items;
                    // When a check value was taken from the decoded input and it differs from the
                    // card's lrc, both values are logged and vip_cards is removed from the result.
                    if (tmp != string.Empty)
                    {
                        var firstCard = items.FirstOrDefault();
                        if (tmp != firstCard.GetString("lrc"))
                        {
                            Console.WriteLine("卡校验位{0}与数据库校验位{1}不一致!", tmp, firstCard.GetString("lrc"));
                            ((Dictionary<string, object>)js).Remove("vip_cards");
                        }
                    }
                    // If either payment flag is NO, a card whose face equals sourceid is refused,
                    // which blocks paying with a card face typed or scanned as the source.
                    if (js.GetString("cardface_pay").ToUpper() == "NO" || js.GetString("BarcodeCardPay").ToUpper() == "NO")
                    {
                        var payCard = items.FirstOrDefault();
                        if (payCard.GetString("card_face") == js.GetString("sourceid"))
                            throw new Exception("此卡状态异常,不允许进行消费(卡面号消费)!");
                    }
                }
                else
                {
                    // Fallback lookups: the identifier as a card face, and if that also misses, as
                    // a customer mobile or id_card.
                    sql = string.Format("select * from {0}.vip_cards where card_face='{1}'", sqlcn.Database, EscapeSqlValue(card_id));
                    items = sqlcn.GetSQLJSon(sql);
                    if (null != items && items.Count > 0)
                    {
                        js["vip_cards"] = items;
                    }
                    else
                    {
                        sql = string.Format("select * from {0}.vip_customers where mobile='{1}' or id_card='{1}'", sqlcn.Database, EscapeSqlValue(card_id));
                        items = sqlcn.GetSQLJSon(sql);
                        if (null != items && items.Count > 0)
                        {
                            js["vip_customers"] = items;
                        }
                    }
                }

                // Whichever list was found fills in the other. Ids are wrapped in quotes and
                // joined for the IN list, so customers 7 and 9 give '7','9'.
                if (null == js["vip_cards"] && null != js["vip_customers"])
                {
                    card_id = "'" + string.Join("','", (js["vip_customers"] as List<xdic>).Select(row => row.GetString("id"))) + "'";
                    sql = string.Format("select * from {0}.vip_cards where customer_id in ({1});", sqlcn.Database, card_id);
                    js["vip_cards"] = sqlcn.GetSQLJSon(sql);
                }
                if (null != js["vip_cards"] && null == js["vip_customers"])
                {
                    card_id = "'" + string.Join("','", (js["vip_cards"] as List<xdic>).Select(row => row.GetString("customer_id"))) + "'";
                    // mobile is selected again through ifnull so a null mobile comes back as an
                    // empty string.
                    sql = string.Format("select vip_customers.*,ifnull(vip_customers.mobile,'') as mobile from {0}.vip_customers vip_customers where id in ({1});", sqlcn.Database, card_id);
                    js["vip_customers"] = sqlcn.GetSQLJSon(sql);
                }
                return js;
            }
        }
        /// <summary>
        /// Looks up an order by billid in vip_orders and returns it serialized as a JSON string. A
        /// null result counts as a database failure and rethrows the connection's ex, or a generic
        /// exception if there is none. No match returns a 404 status, retcode and message, and
        /// several matches return only the first.
        /// </summary>
        public override object GetIntegralPayResult(IForestConnection sqlcn, xdic js)
        {
            var sql = string.Empty;
            var billid = string.Empty;
            var rjs = null as xdic;
            var result = string.Empty;

            billid = js.GetString("billid");
            sql = string.Format("select * from vip_orders where billid='{0}'", EscapeSqlValue(billid));
            var items = sqlcn.GetSQLJSon(sql);
            if (null == items)
            {
                if (sqlcn.ex == null)
                    throw new Exception("数据库错误,请联系系统管理员!");
                throw sqlcn.ex;
            }
            rjs = new xdic();
            if (items.Count == 0)
            {
                rjs["status"] = "404";
                rjs["retcode"] = "404";
                rjs["msg"] = "订单未找到!";
            }
            else
            {
                rjs = items[0];
            }
            result = xjson.to_string(rjs);
            return result;
        }
    }
}
