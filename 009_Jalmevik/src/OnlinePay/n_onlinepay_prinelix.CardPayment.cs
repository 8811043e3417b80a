/*
 * Processes stored-value card payments and coupon redemptions against the card database. Each
 * method builds a batch of SQL statements and commits the batch in one transaction. OnlinePay
 * validates each card entry in the request's "parm" array, adjusts the matching wallet row by a
 * signed amount, and writes a journal row per entry. It then sets the order row to status 1 and
 * returns that order row as JSON; coupon payments are handed to WkqOnlinePay instead. VipCardPay
 * spreads each requested amount across a card's wallet rows and inserts an order with status 0
 * together with journal rows. WkqOnlinePay checks a coupon's dates, state, type and spending
 * threshold before recording its use. Each method reuses the shared connection hc when it is set
 * and otherwise opens its own connection and disposes it.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Jalmevik.Forest;
using g;

namespace Jalmevik.OnlinePay
{
    public partial class n_onlinepay_prinelix : n_onlinepay_mispay
    {
        /// <summary>
        /// Escapes a value so it can be placed between single quotes in the SQL text built here.
        /// Each backslash is doubled and each single quote is doubled, so a'b\c becomes a''b\\c. A
        /// null value becomes an empty string, so callers can pass it to string.Format without
        /// checking.
        /// </summary>
        private static string sql_text(string as_value)
        {
            if (as_value == null)
                return string.Empty;
            return as_value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 分通道进行支付
        /// </summary>
        public override Object OnlinePay(xdic js)
        {
            // hc_card serves the whole call: it is either the shared hc or a connection opened
            // just below. The method returns the final order row as JSON text. Warnings raised
            // before the commit mark the order with status -1.
            IForestConnection hc_card = null;
            string ls_sql = string.Empty;
            string ls_cp = string.Empty;
            string ls_card_id = string.Empty;
            string ls_card_face = string.Empty;
            string ls_time = string.Empty;
            string ls_region = string.Empty;
            string ls_rsltmsg = string.Empty;
            string ls_state = string.Empty;
            StringBuilder lsb_sql = new StringBuilder();
            string ls_prevsqlinfo = string.Empty;
            Decimal ld_sum_pay = 0.0m;
            Decimal ld_card_money = 0.0m;
            Decimal ld_vali_money = 0.0m;
            string ls_vipbagsinfo = string.Empty;
            string ls_book_id = string.Empty;
            int li_state = 0;
            string ls_nature = string.Empty;
            string ls_rejson = string.Empty;
            string ls_batch = string.Empty;
            string ls_acceptid = string.Empty;
            String ls_posid = string.Empty;
            String ls_receipt = string.Empty;
            string ls_cardlst = string.Empty;
            string ls_json = string.Empty;
            string uri = string.Empty;

            string post_content = String.Empty;
            List<xdic> liulst = new List<xdic>();

            object[] arr_parm = null;

            // Requests whose payment is "微卡券" take the coupon path, and none of the card logic
            // below runs for them.
            if (js.GetString("payment") == "微卡券")
                return WkqOnlinePay(js);
            // A shared connection is used as is. Otherwise the module name picks the type: a
            // VeldavioConnection opened from the ini section "CardServerInfo", or an
            // SQLDbConnection on the database "db" plus corpid.
            if (hc != null)
            {
                hc_card = hc;
            }
            else
            {
                if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    hc_card = new VeldavioConnection();
                    hc_card.Certificate = AppSecrect;
                    hc_card.Open(iniFile, "CardServerInfo");
                }
                else
                {
                    hc_card = new SQLDbConnection();
                    hc_card.Database = "db" + corpid;
                    hc_card.Certificate = AppSecrect;
                    hc_card.Open();
                }
            }
            // A using statement over null is legal in C# and disposes nothing. Only a connection
            // opened by this call is disposed at the end, and the shared hc stays open.
            using (hc_card == hc ? null : hc_card)
            {
                // Every card read, balance check and commit happens inside this lock. VipCardPay
                // locks the same object, so within this process the two never interleave their
                // reads and updates.
                lock (IsOnliePayRunning)
                {
                    // A database name shorter than 6 characters (for example just "db" when corpid
                    // is empty) is replaced. The corpid is read from system_config and the name
                    // rebuilt, and every later statement uses the new name.
                    if (hc_card.Database.Length < 6)
                    {
                        ls_sql = "select message from unpointx.system_config where corpid='SYSTEM' and code='CORPID'";
                        ls_rejson = hc_card.GetString(ls_sql);
                        corpid = ls_rejson;
                        hc_card.Database = "db" + corpid;
                    }

                    // ReturnGoods later becomes the sign applied to each amount: 1 subtracts from
                    // the wallet and -1 adds to it.
                    int li_return_goods = js.GetInt32("ReturnGoods");
                    ls_card_id = ForestJson.GetItem(js, "card_id");
                    ls_state = ForestJson.GetItem(js, "state");
                    ls_rsltmsg = ForestJson.GetItem(js, "resume");
                    ls_batch = ForestJson.GetItem(js, "parm");
                    const string ls_allacceptid = @"'00','01','02','08','09'";

                    // The numeric state is copied into each journal row. For natures 00, 01 and 02
                    // it also multiplies the change written to vip_cards.
                    li_state = js.GetInt32("state");

                    ls_cp = ForestJson.GetItem(js, "billid");

                    // Statements only accumulate in lsb_sql here. Nothing changes in the database
                    // until the single ExecuteSQLTransaction call, so any throw before that leaves
                    // balances untouched.
                    try
                    {
                        //delete 可能存在的历史记录
                        ls_prevsqlinfo = string.Format("delete from {0}.vip_orders where billid='{1}' and status in (0,100,-1,404);", hc_card.Database, sql_text(ls_cp));
                        // Rows for this billid in status 0, 100, -1 or 404 are deleted before the
                        // new order row is inserted. A repeated request for the same billid
                        // therefore replaces an earlier row in one of those statuses.
                        lsb_sql.AppendLine(ls_prevsqlinfo);
                        // Inserts the order row from the listed request fields. Like the rest of
                        // the batch, it only runs at the commit.
                        ls_sql = ForestJson.to_sql(js, hc_card.Database + ".vip_orders", "", "paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume", "",";");
                        lsb_sql.AppendLine(ls_sql);

                        if (li_return_goods != 1 && li_return_goods != (-1))
                            throw new ServerWarningException("无效的操作类方式!");

                        // parm may arrive as an object array or as JSON text starting with "[",
                        // which is then parsed. Any other form, or an empty array, ends in the
                        // warning below.
                        arr_parm = js["parm"] as object[];
                        if (arr_parm == null || arr_parm.Length == 0)
                        {
                            if (js["parm"] is string && (js["parm"] as string).StartsWith("["))
                                arr_parm = (xjson.to_object((js["parm"] as string)) as object[]);
                        }
                        if (arr_parm == null||arr_parm.Length==0)
                            throw new ServerWarningException("未能获取有效的卡数据!");

                        ls_sql = string.Empty;

                        // For each entry the loop resolves the card id, validates the fields and
                        // rejects duplicates. It then checks the card state, loads the wallet row,
                        // checks the balance, and appends the update and journal statements.
                        foreach (object item in arr_parm)
                        {
                            xdic row = item as xdic;
                            if (row == null)
                                throw new ServerWarningException("参数无效!");
                            ls_nature = ForestJson.GetItem((xdic)row, "region");
                            ld_sum_pay = (row as xdic).GetDecimal("sum_pay");
                            ls_card_id = ForestJson.GetItem((xdic)row, "card_id");
                            ls_acceptid = ForestJson.GetItem((xdic)row, "acceptid");
                            ls_card_face = ForestJson.GetItem((xdic)row, "card_face");
                            // An 18-character card_id starting with "16" is sent to the GetCardNum
                            // web method, and the card_num from a reply with result_code "success"
                            // replaces it. Any other reply throws its errmsg as a plain Exception,
                            // which skips the status -1 update in the warning handler.
                            if (ls_card_id.Length == 18 && ls_card_id.StartsWith("16"))
                            {
                                uri = Helper.createapiurlv3ex(wxid, "GetCardNum");
                                post_content = string.Format("code={0}", ls_card_id);
                                ls_sql = n_httpobject.GetWebMethodResult(uri,"POST", null, post_content);
                                xdic card_result = xjson.to_object(ls_sql) as xdic;
                                if (card_result.GetString("result_code") != "success")
                                    throw new Exception(card_result.GetString("errmsg"));
                                ls_card_id = card_result.GetString("card_num");
                            }
                            // When no card id is given and posid starts with "wx" in any letter
                            // case, the card is looked up by card_face. If that still yields no
                            // id, the empty check below rejects the entry.
                            if (ls_card_id == string.Empty && js.GetString("posid").ToLower().StartsWith("wx"))
                            {
                                ls_sql = string.Format("select card_id from {0}.vip_cards where card_face='{1}'", hc_card.Database, sql_text(ls_card_face));
                                ls_card_id = hc_card.GetString(ls_sql);
                            }
                            if (ls_nature == string.Empty)
                                throw new ServerWarningException("参数支付类型不允为空!");
                            if (ld_sum_pay <= 0.0m)
                                throw new ServerWarningException("支付金额必须大于0!");
                            if (ls_card_id == string.Empty)
                                throw new ServerWarningException("参数卡号不允许为空!");
                            if (li_return_goods != 1 && li_return_goods != (-1))
                                throw new ServerWarningException("无效的returngoods");

                            // Counts the parm entries sharing this card_id, region and acceptid.
                            // Two such entries would both be checked against the same balance
                            // read, so the request is rejected instead.
                            var select = arr_parm.Where(row1 => (row1 as xdic).GetString("card_id") == ls_card_id
                                && (row1 as xdic).GetString("region") == ls_nature
                                && (row1 as xdic).GetString("acceptid") == ls_acceptid
                                );
                            if (select.Count() > 1)
                                throw new ServerWarningException("传入卡号存在重复!");

                            // Applies the sign: with ReturnGoods -1, a 30.00 payment becomes
                            // -30.00, so the subtraction below adds 30.00 to the wallet. A
                            // negative amount is refused when state is 1.
                            ld_sum_pay *= li_return_goods;
                            if (ld_sum_pay < 0.0m && li_state == 1)
                                throw new ServerWarningException("支付金额不正确!");

                            // Only a card whose state reads "正常" may be used. Otherwise the
                            // warning quotes the state that was found.
                            ls_sql = string.Format("select state from {0}.vip_cards where card_id='{1}'", hc_card.Database, sql_text(ls_card_id));
                            ls_state = hc_card.GetString(ls_sql);
                            if (ls_state != "正常")
                            {
                                throw new ServerWarningException(string.Format("当前卡状态为({0}),不能进行本项操作!", ls_state));
                            }
                            // Joins the card's wallet rows (vip_bags) through book_id, filtered by
                            // acceptid, nature and a bag state of "正常". vali_money is the full
                            // card_money for natures 00, 01, 02 and 05. For other natures it is
                            // the full amount only between startdate and losedate, and 0
                            // otherwise. A missing startdate counts as 1970-01-01 and a missing
                            // losedate as 2099-12-31.
                            ls_sql = string.Format(@"select
							vip_bags.nd,
							vip_bags.book_id,
							vip_cards.card_id,
							vip_cards.card_face,
							vip_bags.nature,
							vip_bags.card_money,
							vip_bags.acceptid,
							(case when vip_bags.nature in ('00','01','02','05') or (ifnull(vip_bags.startdate,'1970-01-01')<=now() and ifnull(vip_bags.losedate,'2099-12-31')>=date_format(now(),'%Y-%m-%d')) then vip_bags.card_money else 0 end) as vali_money
						from {0}.vip_bags vip_bags,{0}.vip_cards vip_cards 
						where vip_cards.card_id='{1}' 
							and vip_bags.book_id=vip_cards.book_id 
							and vip_bags.acceptid='{3}'
							and vip_bags.state='正常'
							and vip_bags.nature='{2}'", hc_card.Database, sql_text(ls_card_id), sql_text(ls_nature), sql_text(ls_acceptid),ls_allacceptid);

                            // Only the first matching wallet row is charged.
                            var list = hc_card.GetSQLJSon(ls_sql);
                            if (list == null || list.Count <= 0)
                                throw new ServerWarningException("读取卡信息失败!");
                            xdic listRow = list[0];
                            ld_card_money = listRow.GetDecimal("card_money");
                            ld_vali_money = listRow.GetDecimal("vali_money");
                            // Rejects inconsistent rows: vali_money may not exceed card_money, and
                            // neither may be negative. Then the balance check runs: vali_money 50
                            // with a charge of 60 is refused. A negative refund amount always
                            // passes this check.
                            if (ld_vali_money > ld_card_money || ld_card_money < 0 || ld_vali_money < 0)
                                throw new ServerWarningException(@"卡状态异常1");
                            if (ld_vali_money < ld_sum_pay)
                            {
                                throw new ServerWarningException(string.Format("卡当前可用余额为:{0},不足完成本次交易!", ld_vali_money));
                            }
                            // card_money becomes the new balance (100 - 30 = 70, or 100 - (-30) =
                            // 130 for a refund). The update is keyed on nd and writes only
                            // card_money.
                            listRow["card_money"] = listRow.GetDecimal("card_money") - ld_sum_pay;
                            listRow["cur_pay"] = ld_sum_pay;
                            ls_sql = ForestJson.to_updatesql(listRow, hc_card.Database + ".vip_bags", "nd", "card_money", "", ";");
                            lsb_sql.AppendLine(ls_sql);
                            // The book_id is copied back into the request entry, so the stored
                            // result and the book_id list built after the loop include it.
                            row["book_id"] = listRow.GetString("book_id");

                            // The journal row is cloned from the wallet row. money is the signed
                            // cur_pay, balance is the new card_money, billid is posid and receipt
                            // joined by a space, and kd is a fresh lowercase GUID.
                            xdic vip_card_jns_temp = ForestJson.Clone(listRow);
                            vip_card_jns_temp["busdate"] = DateTime.Now;
                            vip_card_jns_temp["billid"] = ForestJson.GetItem(js, "posid") + " " + ForestJson.GetItem(js, "receipt");
                            vip_card_jns_temp["money"] = vip_card_jns_temp["cur_pay"];
                            vip_card_jns_temp["resume"] = ls_rsltmsg;
                            vip_card_jns_temp["state"] = li_state;
                            vip_card_jns_temp["organ"] = js["organ"];
                            vip_card_jns_temp["depart"] = js["depart"];
                            vip_card_jns_temp["posid"] = js["posid"];
                            vip_card_jns_temp["receid"] = js["receid"];
                            vip_card_jns_temp["receipt"] = js["receipt"];
                            vip_card_jns_temp["orderid"] = ls_cp;
                            vip_card_jns_temp["balance"] = vip_card_jns_temp["card_money"];
                            vip_card_jns_temp["kd"] = base_function.GenerateGUID().ToLower();
                            // A billid longer than 32 characters is shortened with right(32)
                            // before the insert.
                            if (vip_card_jns_temp.GetString("billid").Length >32)
                                vip_card_jns_temp["billid"] =  vip_card_jns_temp.GetString("billid").right(32);
                            ls_sql = ForestJson.to_sql(vip_card_jns_temp, hc_card.Database + ".vip_card_jns",
                                "",
                                "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,"
                                + "money,state,organ,depart,posid,receid,receipt,orderid,balance,kd", "", ";",0);
                            lsb_sql.AppendLine(ls_sql);

                            // For natures 00, 01 and 02, the card-level total also changes by
                            // money × state. For example, money 30 with state -1 lowers
                            // vip_cards.card_money by 30, and state 1 raises it by 30.
                            if (ls_nature == "00" || ls_nature == "01" || ls_nature == "02")
                            {
                                ls_sql = string.Format("update {0}.vip_cards set card_money = card_money + ({2}) where card_id='{1}';", 
                                    hc_card.Database, sql_text(vip_card_jns_temp.GetString("card_id")), vip_card_jns_temp.GetDecimal("money") * vip_card_jns_temp.GetDecimal("state") );
                                lsb_sql.AppendLine(ls_sql);
                            }
                        }

                        // The whole parm array, now carrying book_id values, is serialized and
                        // stored as PRORESULT when the order is set to status 1.
                        ls_rejson = xjson.to_string(arr_parm);
                        if (ls_rejson == string.Empty)
                            throw new WarningException("支付失败(Result is null)!");
                        ls_sql = string.Format("update {0}.vip_orders set status=1,PROCTIME=now(),PRORESULT = '{2}' where billid='{1}';",hc_card.Database, sql_text(ls_cp), sql_text(ls_rejson));
                        lsb_sql.AppendLine(ls_sql);
                        // Builds a quoted, comma-separated list of escaped book ids, such as
                        // 'A1','B2', for the IN clauses below.
                        ls_book_id = "'" + string.Join("','",arr_parm.Select(d => sql_text((d as xdic).GetString("book_id")))) + "'";
                        // Runs after the wallet updates in the same batch. It deletes wallet rows
                        // that reached zero, except rows with nature 00, 01 or 02.
                        ls_sql = string.Format("delete from {0}.vip_bags where book_id in ({1}) and card_money=0 and nature not in ('00','01','02');", hc_card.Database, ls_book_id);
                        lsb_sql.AppendLine(ls_sql);

                        // The batch has not run yet, so this reads the order status as it was
                        // before this call. Only 0, -1, 404 or an empty result may proceed; status
                        // 1 from an earlier completed payment, for instance, throws.
                        ls_sql = string.Format("select status from {0}.vip_orders where billid='{1}'", hc_card.Database, sql_text(ls_cp));
                        ls_rejson = hc_card.GetString(ls_sql);

                        if (ls_rejson != @"0" && ls_rejson != @"-1" && ls_rejson != @"404" && ls_rejson != string.Empty)
                            throw new Exception("该订单已被其它用户修改！");

                        ls_book_id = "'" + string.Join("','",arr_parm.Select(d => sql_text((d as xdic).GetString("book_id")))) + "'";
                        // Runs every collected statement in one transaction. A failure is thrown
                        // as a plain Exception, which bypasses the status -1 update.
                        if (!hc_card.ExecuteSQLTransaction(lsb_sql.ToString()))
                            throw new Exception(hc_card.ErrorMessage);

                        // After the commit, the wallet rows of all touched books are re-read and
                        // stored as money_info in a second transaction. A failure here throws even
                        // though the payment itself is already committed.
                        ls_sql = string.Format("select vip_cards.card_id,vip_cards.card_face,vip_bags.* from {0}.vip_bags vip_bags,{0}.vip_cards vip_cards where vip_bags.book_id in ({1}) and vip_cards.book_id=vip_bags.book_id"
                            , hc_card.Database, ls_book_id);
                        ls_vipbagsinfo = xjson.to_string(hc_card.GetSQLJSon(ls_sql));
                        ls_sql = string.Format("update {0}.vip_orders set money_info='{2}' where billid='{1}';",hc_card.Database, sql_text(ls_cp), sql_text(ls_vipbagsinfo));
                        if (!hc_card.ExecuteSQLTransaction(ls_sql))
                            throw hc_card.ex ?? new Exception(hc_card.ErrorMessage);

                        // The freshly read order row, serialized to JSON, is the method's result.
                        ls_sql = string.Format("select * from {0}.vip_orders where billid='{1}'", hc_card.Database, sql_text(ls_cp));
                        liulst = hc_card.GetSQLJSon(ls_sql);
                        if (liulst.Count < 1)
                            throw new Exception("订单读取失败!");
                        ls_rejson = xjson.to_string(liulst[0]);
                    }
                    catch (ServerWarningException ex1)
                    {
                        // Warnings mark the order with status -1 and save the message, with single
                        // quotes turned into '#'. A failure to write that update is swallowed, so
                        // the original warning is what the caller receives.
                        ls_sql = string.Format("update {0}.vip_orders set status=-1,PROCTIME=now(),PRORESULT = '{2}' where billid='{1}';",hc_card.Database, sql_text(ls_cp), ex1.Message.Replace("'","#"));
                        try
                        {
                            hc_card.ExecuteSQLTransaction(ls_sql);
                        }
                        catch (Exception)
                        {
                        }
                        throw ex1;
                    }
                    catch (Exception ex2)
                    {
                        // Other exceptions are printed to the console and rethrown unchanged, and
                        // the order row is left as it was.
                        Console.WriteLine(ex2.Message);
                        Console.WriteLine(ex2.StackTrace);
                        throw;
                    }
                }
            }
            // Reached only after a successful commit; every failure path throws before this point.
            return ls_rejson;
        }

        /// <summary>
        /// 预锁订单
        /// </summary>
        public override Object VipCardPay(Object obj1)
        {
            // Spreads a requested amount over a card's wallet rows. It then writes, in one
            // transaction, an order row with status 0, the new wallet balances and journal rows
            // with state -1. It returns the request dictionary with the order fields filled in.
            IForestConnection hc_card = null;
            IEnumerable arr_parm = null;
            Decimal ld_sum_pay = 0.0m;
            Decimal ld_return_goods = 0.0m;
            string ls_sql = string.Empty;
            string ls_card_id = string.Empty;
            string ls_card_face = string.Empty;
            string ls_nature = string.Empty;
            string ls_acceptid = string.Empty;
            StringBuilder lsb_sqls = new StringBuilder();
            List<xdic> listvipbags = new List<xdic>();

            xdic jsret = obj1 as xdic;
            if (jsret == null)
                throw new ServerWarningException("请求参数错误");

            // A single dictionary in parm is wrapped in an array, and any other enumerable is used
            // as is.
            if (jsret["parm"] is xdic)
            {
                arr_parm = new object[] { jsret["parm"] };
            }
            else if (jsret["parm"] is IEnumerable)
            {
                arr_parm = jsret["parm"] as IEnumerable;
            }

            // Here the lock is taken before the connection is chosen. Opening and use of the
            // connection are both serialized with OnlinePay.
            lock (IsOnliePayRunning)
            {
                if (hc != null)
                {
                    hc_card = hc;
                }
                else if (NoName.ModuleFileName.ToLower() == "puma") 
                {
                    hc_card = new VeldavioConnection();
                    hc_card.Certificate = AppSecrect;
                    hc_card.Open(iniFile, "CardServerInfo");
                }
                else
                {
                    hc_card = new SQLDbConnection();
                    hc_card.Certificate = AppSecrect;
                    hc_card.Open();
                }


                // As in OnlinePay, only a connection opened here is disposed, because using over
                // null does nothing.
                using (hc_card == hc ? null : hc_card)
                {
                // The foreach casts each element to xdic. A null element passes the cast and is
                // rejected just below.
                foreach (xdic item in arr_parm)
                {
                    if (item == null)
                        throw new ServerWarningException("请求参数错误!");
                    // Every entry needs a positive sum_pay and its own ReturnGoods of 1 (pay) or
                    // -1 (refund).
                    ld_sum_pay = item.GetDecimal("sum_pay");
                    ld_return_goods = item.GetDecimal("ReturnGoods");
                    if (ld_sum_pay <= 0)
                        throw new ServerWarningException("支付金额错误");
                    if (ld_return_goods != 1 && ld_return_goods != -1)
                        throw new ServerWarningException("支付方式错误!");

                    ls_card_id = item.GetString("card_id");
                    ls_card_face = item.GetString("card_face");
                    ls_nature = item.GetString("region");
                    ls_acceptid = item.GetString("acceptid");

                    // At least one of card_id and card_face must be given; the missing one becomes
                    // a wildcard in the query.
                    if (ls_card_id == string.Empty && ls_card_face == string.Empty)
                        throw new ServerWarningException("卡号无效!");

                    // Empty card_id, card_face or acceptid values become "%" for LIKE, and an
                    // empty region selects natures 00, 01 and 02. One entry can therefore match
                    // several wallet rows, across more than one card.
                    ls_sql = string.Format(@"select
							vip_bags.nd,
							vip_bags.book_id,
							vip_cards.card_id,
							vip_cards.card_face,
							vip_bags.nature,
							vip_bags.card_money,
							vip_bags.acceptid,
							(case when vip_bags.nature in ('00','01','02','05') or (ifnull(vip_bags.startdate,'1970-01-01')<=now() and ifnull(vip_bags.losedate,'2099-12-31')>=date_format(now(),'%Y-%m-%d')) then vip_bags.card_money else 0 end) as vali_money
						from {0}.vip_bags vip_bags,{0}.vip_cards vip_cards 
						where vip_cards.card_id like '{1}' 
							and vip_cards.card_face like '{2}'
							and vip_bags.book_id=vip_cards.book_id 
							and vip_bags.acceptid like '{4}'
							and vip_bags.state='正常'
							and vip_bags.nature in ({3})", hc_card.Database,
                                    ls_card_id == string.Empty ? "%" : sql_text(ls_card_id),
                                    ls_card_face == string.Empty ? "%" : sql_text(ls_card_face),
                                    ls_nature == string.Empty ? "'00','01','02'" : "'" + sql_text(ls_nature) + "'",
                                    ls_acceptid == string.Empty ? "%" : sql_text(ls_acceptid));
                    List<xdic> list = hc_card.GetSQLJSon(ls_sql);

                    // For a payment, rows are drained in query order, each giving min(remaining,
                    // card_money). Example: 80 requested against rows of 50 and 40 gives sum_pay
                    // 50 (balance 0), then sum_pay 30 (balance 10), and the loop stops. A refund
                    // credits the whole amount to the first row. Allocation uses card_money, not
                    // vali_money.
                    foreach (xdic row in list)
                    {
                        if (ld_sum_pay <= 0)
                        {
                            break;
                        }
                        if (ld_return_goods == 1)
                        {
                            if (ld_sum_pay <= row.GetDecimal("card_money"))
                            {
                                row["sum_pay"] = ld_sum_pay;
                                row["card_money"] = row.GetDecimal("card_money") - ld_sum_pay;
                                row["state"] = @"正常";
                                ld_sum_pay = 0;
                            }
                            else
                            {
                                // sum_pay is stored as the string form of card_money. GetDecimal
                                // reads it back as a number on the next line and in the total
                                // below.
                                row["sum_pay"] = row.GetString("card_money");
                                row["card_money"] = 0;
                                row["state"] = @"正常";
                                ld_sum_pay = ld_sum_pay - row.GetDecimal("sum_pay");
                            }
                        }
                        else
                        {
                            row["sum_pay"] = ld_sum_pay;
                            row["card_money"] = row.GetDecimal("card_money") + ld_sum_pay;
                            row["state"] = @"正常";
                            ld_sum_pay = 0;
                        }
                    }
                    // Any amount left over means the matched rows could not cover it, and this
                    // includes the case where no row matched.
                    if (ld_sum_pay != 0)
                        throw new ServerWarningException(ls_card_face + "卡余额不足以完成支付!");

                    // The query selects no state column, so only the rows the loop touched carry
                    // "正常". Those are the rows written back and journaled.
                    IEnumerable<xdic> summary = list.FindAll(row => row.GetString("state") == @"正常");
                    if (summary == null && summary.Count() <= 0)
                        throw new ServerWarningException(ls_card_face + "卡余额不足以完成支付!");

                    listvipbags.AddRange(summary);
                }

                // The request is turned into the order row: fixed payment fields, parm and
                // proresult as the JSON of the touched rows, sum_pay as their total and status 0.
                jsret["paytype"] = @"储值卡";
                jsret["busdate"] = DateTime.Now;
                jsret["receid"] = @"WX";
                jsret["receipt"] = jsret["billid"];
                jsret["debittype"] = @"储值卡";
                jsret["payment"] = @"现金";
                jsret["card_id"] = "";
                jsret["card_face"] = "";
                jsret["parm"] = xjson.to_string(listvipbags);
                jsret["proresult"] = xjson.to_string(listvipbags);
                jsret["sum_pay"] = listvipbags.Sum(row => row.GetDecimal("sum_pay"));
                jsret["resume"] = @"消费";
                jsret["status"] = 0;
                ls_sql = ForestJson.to_sql(jsret, hc_card.Database + ".vip_orders", "", "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,proresult,sum_pay,resume,status", "", ";");
                lsb_sqls.AppendLine(ls_sql);

                // Each touched wallet row is updated by nd with its reduced or increased
                // card_money.
                ls_sql = ForestJson.to_updatesql(listvipbags, hc_card.Database + ".vip_bags", "nd", "card_money", "", ";");
                lsb_sqls.AppendLine(ls_sql);

                // Each touched row doubles as a journal entry: money is its sum_pay, state is -1,
                // orderid is the billid and kd is a fresh lowercase GUID.
                foreach (var item in listvipbags)
                {
                    item["busdate"] = jsret["busdate"];
                    item["resume"] = jsret["resume"];
                    item["sum_sell"] = 0;
                    item["money"] = item["sum_pay"];
                    item["state"] = -1;
                    item["organ"] = jsret["organ"];
                    item["posid"] = jsret["posid"];
                    item["receid"] = jsret["receid"];
                    item["receipt"] = jsret["receipt"];
                    item["orderid"] = jsret["billid"];
                    item["kd"] = base_function.GenerateGUID().ToLower();
                }

                ls_sql = ForestJson.to_sql(listvipbags, hc_card.Database + ".vip_card_jns",
                    "",
                    "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,"
                    + "sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd", "", ";", 0);
                lsb_sqls.AppendLine(ls_sql);

                // The order, wallet updates and journal rows commit together. On failure the
                // connection's stored exception is thrown.
                if (!hc_card.ExecuteSQLTransaction(lsb_sqls.ToString()))
                    throw hc_card.ex;
                }
            }
            return jsret;
        }

        public override Object WkqOnlinePay(xdic js)
        {
            // ret collects a sub_msg at the first failed check and falls through to the ORDER_FAIL
            // result. Only full success returns the coupon row instead.
            xdic ret = new xdic();
            string ls_wkqid = string.Empty;
            string ls_sql = string.Empty;
            StringBuilder lsb_sqls = new StringBuilder();
            Decimal ld_sum_sell = 0.0m, ld_total = 0.0m;
            string ls_nature = string.Empty,
                ls_wkptype = string.Empty;
            Decimal ld_cardmoney = 0.0m;
            string ls_wkps = string.Empty;
            Decimal ld_sum_price = 0.0m;
            Decimal ld_type_price = 0.0m;
            // This method assigns the shared field hc itself when it is null. lb_own records that,
            // so the finally block resets hc and the connection is disposed only when this call
            // opened it.
            bool lb_own = hc == null;
            if (hc == null)
            {
                if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    hc = new VeldavioConnection();
                    hc.Certificate = AppSecrect;
                    hc.Open(iniFile, "CardServerInfo");
                }
                else
                {
                    hc = new SQLDbConnection();
                    hc.Certificate = AppSecrect;
                    // Unlike the other two methods, the database connection here is opened from
                    // the ini section "Main".
                    hc.Open(iniFile, "Main");
                }
            }
            try
            {
            using (lb_own ? hc : null)
            {
                // The coupon number comes from "coupon", or from "ScanPayNo" when coupon is empty.
                ls_wkqid = (js.GetString("coupon") == string.Empty ? js.GetString("ScanPayNo") : js.GetString("coupon"));
                ls_sql = string.Format("select * from {0}.wkq_list where card_num='{1}'", hc.Database, sql_text(ls_wkqid));
                List<xdic> wkqList = hc.GetSQLJSon(ls_sql);
                // Checks run in order: the coupon exists, enddate is not before today, startdate
                // is not after today, and state is "正常". For example, an enddate of yesterday
                // stops at the expiry message.
                if (wkqList == null || wkqList.Count <=0)
                {
                    ret["sub_msg"] = @"无效的微卡券号码!";
                }
                else if (wkqList[0].GetDateTime("enddate") < DateTime.Today)
                {
                    ret["sub_msg"] = @"该张卡券已过期!";
                }
                else if (wkqList[0].GetDateTime("startdate") > DateTime.Today)
                {
                    ret["sub_msg"] = @"该券未到使期!";
                }
                else if (wkqList[0].GetString("state") != "正常")
                {
                    ret["sub_msg"] = @"该券状态为:" + wkqList[0].GetString("state") + ",不允许继续!";
                }
                else
                {
                    // The coupon's card_type selects its type row. Only type "系统卡券" may be
                    // redeemed here, and sum_sell, missing in the database, reads as 0.
                    ls_sql = string.Format("select id,nature,ifnull(sum_sell,0) as sum_sell,type,card_money from {0}.wkq_type where id='{1}'"
                       , hc.Database, sql_text(wkqList[0].GetString("card_type"))
                       );
                    var lst_type = hc.GetSQLJSon(ls_sql);
                    xdic xdic_type;
                    if (lst_type == null || lst_type.Count <= 0)
                    {
                        ret["sub_msg"] = @"券类型无效!";
                    }
                    else
                    {
                        xdic_type = lst_type[0];
                        ls_nature = xdic_type.GetString("nature");
                        ld_sum_sell = xdic_type.GetDecimal("sum_sell");
                        ls_wkptype = xdic_type.GetString("type");
                        ld_cardmoney = xdic_type.GetDecimal("card_money");

                        if (ls_wkptype != @"系统卡券")
                        {
                            ret["sub_msg"] = @"该券为" + ls_wkptype + @",请通过正确方式核销!";
                        }
                        else
                        {
                            // ld_sum_price estimates the spending already claimed by the other
                            // coupons in salestender, grouped by cardtype. Each group adds
                            // (tendered amount / face value) × threshold. Example: 20 tendered in
                            // coupons of face 10 with threshold 100 gives 20 / 10 × 100 = 200.
                            // Types not found or with face value 0 are skipped.
                            if (js["salestender"] != null && js["salestender"] is object[])
                            {
                                var arrSalestener = (js["salestender"] as object[]).Where(row => (row as xdic).GetString("payment") == "微卡券");
                                if (arrSalestener !=null  && arrSalestener.Count()  > 0)
                                {
                                    var lst = arrSalestener.GroupBy(row => new Tuple<string>((row as xdic).GetString("cardtype")));
                                    ls_wkps = "'" + string.Join("','", lst.Select(row => sql_text(row.Key.Item1))) + "'";
                                    ls_sql = string.Format("select id,nature,ifnull(sum_sell,0) as sum_sell,type,card_money from {0}.wkq_type where id in ({1})"
                                     , hc.Database, ls_wkps
                                                 );
                                    lst_type = hc.GetSQLJSon(ls_sql);
                                    foreach (var row in lst)
                                    {
                                        xdic_type = lst_type.FirstOrDefault(row2 => (row2.GetString("id") == row.Key.Item1)) as xdic;
                                        if (xdic_type == null || xdic_type.GetDecimal("card_money") == 0)
                                            continue;
                                        else
                                        {
                                            ld_type_price = arrSalestener.Sum(row1 => (row1 as xdic).GetString("cardtype") == xdic_type.GetString("id") 
                                            ? (row1 as xdic).GetDecimal("sum_sell") 
                                            : 0);
                                            ld_sum_price += (ld_type_price / xdic_type.GetDecimal("card_money")) * xdic_type.GetDecimal("sum_sell");
                                        }
                                    }
                                }
                            }

                            // The order total is pay_total. When that is not positive, the sum of
                            // salesitems sum_sell is used, and failing that sum_sell or total from
                            // the request.
                            ld_total = js.GetDecimal("pay_total");
                            if (ld_total <= 0)
                            {
                                var arr_rule = js["salesitems"] as object[];
                                if (arr_rule != null && arr_rule.Length > 0)
                                    ld_total = arr_rule.Sum(row => (row as xdic).GetDecimal("sum_sell"));
                            }
                            if (ld_total <= 0)
                            {
                                Decimal ld_total1 = js.GetDecimal("sum_sell") > 0 ? js.GetDecimal("sum_sell") : js.GetDecimal("total");
                                ld_total = ld_total1;
                                ld_total = ld_total1;
                            }

                            // The total must reach the threshold. For a coupon with a face value,
                            // what remains after the other coupons' share must reach it too: total
                            // 250, ld_sum_price 200 and threshold 100 give 50, so the coupon is
                            // refused.
                            if (ld_total < ld_sum_sell)
                            {
                                ret["sub_msg"] = @"该券需要满" + ld_sum_sell.ToString("0.00") + "才可使用!";
                                ret["message"] = ret["sub_msg"];
                            }
                            else if (ld_cardmoney > 0 && ld_total - ld_sum_price < ld_sum_sell)
                            {
                                Console.WriteLine("ld_total:{0},ld_sum_price:{1},ld_sum_sell:{2}", ld_total, ld_sum_price, ld_sum_sell);
                                ret["sub_msg"] = @"该券每消费" + ld_sum_sell.ToString("0.00") + @"才可使用1张券!";
                                ret["message"] = ret["sub_msg"];
                            }
                            else
                            {
                                // An account_wkq row with state -1 for this coupon number means it
                                // was already redeemed.
                                ls_sql = string.Format("select 1 from {0}.account_wkq where card_num='{1}' and state=-1"
                                    , hc.Database, sql_text(ls_wkqid));
                                if (hc.GetString(ls_sql) == @"1")
                                {
                                    ret["sub_msg"] = @"该券已使用,不允许重复使用!";
                                    ret["message"] = ret["sub_msg"];
                                }
                                else
                                {
                                    // The coupon row is reused as the account_wkq record: blank
                                    // nature and acceptid, money equal to the coupon's card_money,
                                    // state -1, orderid the billid and a fresh kd.
                                    wkqList[0]["busdate"] = DateTime.Now;
                                    wkqList[0]["billid"] = js.GetString("billid");
                                    wkqList[0]["resume"] = js.GetString("resume");

                                    wkqList[0]["nature"] = @"";
                                    wkqList[0]["acceptid"] = @"";
                                    wkqList[0]["sum_sell"] = 0;
                                    wkqList[0]["money"] = wkqList[0]["card_money"];
                                    wkqList[0]["state"] = -1;
                                    wkqList[0]["organ"] = js["organ"];
                                    wkqList[0]["depart"] = js["depart"];
                                    wkqList[0]["posid"] = js["posid"];
                                    wkqList[0]["receid"] = js["receid"];
                                    wkqList[0]["receipt"] = js["receipt"];
                                    wkqList[0]["orderid"] = js["billid"];
                                    wkqList[0]["kd"] = base_function.GenerateGUID().ToLower();

                                    wkqList[0]["total_amount"] = wkqList[0]["card_money"];

                                    ls_sql = ForestJson.to_sql(wkqList[0], hc.Database + ".account_wkq", "", "busdate,book_id,card_id,card_face,card_num,"
                                        + "billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd", "", ";", 0);
                                    lsb_sqls.AppendLine(ls_sql);
                                    // Inserting the record and marking the coupon "已核销" with
                                    // xfdate happen in one transaction, so neither is stored
                                    // without the other.
                                    ls_sql = string.Format("update {0}.wkq_list set state='已核销',xfdate=now() where card_num='{1}';", hc.Database, sql_text(ls_wkqid));
                                    lsb_sqls.AppendLine(ls_sql);

                                    if (!hc.ExecuteSQLTransaction(lsb_sqls.ToString()))
                                        throw new Exception(hc.ErrorMessage);

                                    // On success the caller receives the coupon row with success
                                    // markers, and cur_pay equals its card_money.
                                    ret = wkqList[0];
                                    ret["code"] = "SUCCESS";
                                    ret["Status"] = "00";
                                    ret["order_status"] = "SUCCESS";
                                    ret["trade_status"] = "TRADE_SUCCESS";
                                    ret["cur_pay"] = wkqList[0]["card_money"];

                                    return ret;
                                }
                            }
                        }
                    }
                }
                // Every rejection reaches this point with sub_msg set; only some branches also
                // copy it into message.
                ret["code"] = "ORDER_FAIL";
                ret["order_status"] = "ORDER_FAIL";
                ret["trade_status"] = "ORDER_FAIL";

                return ret;
            }
            }
            finally
            {
                // Also runs after the early success return. Clearing hc only when this call set it
                // means later calls open a fresh connection instead of using the disposed one.
                if (lb_own)
                    hc = null;
            }
        }
    }
}
