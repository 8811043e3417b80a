/*
 * Handles points payment, card top-up orders and online-pay result queries for member cards
 * through an IForestConnection. Each public method either reuses the shared connection hc or opens
 * its own: the puma module opens a VeldavioConnection from the CardServerInfo ini section, and
 * other modules open a SQLDbConnection. IntegralPay and OnlineSupply queue their inserts and
 * updates in a StringBuilder, run them as one ExecuteSQLTransaction, and record the outcome in
 * vip_orders.status and PRORESULT. OnlineSupply also sets the corpid field, which
 * GetOnlinePayResult uses to pick the "db" + corpid database. GetOnlinePayResult, and
 * GetWkqOnlinePayResult when payment is 微卡券, answer status queries from vip_orders, vip_card_jns
 * or account_wkq.
 */
using System;
using System.Text;
using g;
using System.Collections.Generic;
using System.Linq;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 积分支付
    /// </summary>
    public partial class n_onlinepay_prinelix : n_onlinepay_mispay
    {
        /// <summary>
        /// 积分抵扣
        /// </summary>
        /// <param name="js">客户端发送的JSON字符串。例如卡消费</param>
        /// <returns>返回客户端执行结果，通常为JSON字符串</returns>
        public override object IntegralPay(xdic js)
        {
            IForestConnection cnn = null;
            string sql = string.Empty;
            string ls_result = string.Empty;
            string ls_billid = string.Empty;
            string card_id = ForestJson.GetItem(js, "card_id");
            string message = string.Empty;
            string style = ForestJson.GetItem(js, "state");
            int li_style = 0;
            object[] jns = null;
            decimal integral_all = 0;
            decimal integral = 0;
            string wsql = string.Empty;
            string orderid = string.Empty;
            StringBuilder sb = new StringBuilder();
            ls_billid = ForestJson.GetItem(js, "billid");   //订单编号

            // An empty state means -1, which deducts points; any other value must parse as an
            // integer, so non-numeric text throws FormatException before a connection is opened.
            if (style == string.Empty) li_style = -1; else li_style = int.Parse(style);
            if (NoName.ModuleFileName.ToLower() == "puma")
            {

                // In the puma branch cnn ends up as a fresh VeldavioConnection opened from
                // CardServerInfo. In the other branch hc is reused when it is set.
                cnn = hc ?? new Jalmevik.Forest.VeldavioConnection();
                cnn = new Jalmevik.Forest.VeldavioConnection();
                cnn.Certificate = AppSecrect;
                cnn.Open(iniFile, "CardServerInfo");
            }
            else
            {

                cnn = hc ?? new Jalmevik.Forest.SQLDbConnection();
                cnn.Certificate = AppSecrect;
                cnn.Open();
            }
            using (cnn)
            {
                try
                {
                    // If an order row for this billid already has a non-zero status, no points are
                    // moved and the stored row is returned as it is. This lets a repeated request
                    // return the earlier result.
                    sql = string.Format("select 1 from {0}.vip_orders where billid='{1}' and status<>0;", cnn.Database, SqlText(ls_billid));
                    if (cnn.GetString(sql) != string.Empty)
                    {
                        //已经存在
                    }
                    else
                    {
                        // Rows left by earlier unfinished or failed attempts are removed so that
                        // the insert queued below does not duplicate them. This delete commits on
                        // its own, before any validation runs.
                        sql = string.Format("delete from {0}.vip_orders where billid='{1}' and status in (0,-1,100,404);", cnn.Database, SqlText(ls_billid));     //如果存在已经失败的订单则先删除
                        if (!cnn.ExecuteSQLTransaction(sql)) throw new Exception(cnn.ErrorMessage);

                        // Only 1, which adds points, and -1, which deducts them, are accepted; the
                        // value is later used as the sign multiplier in the vip_cards update.
                        if (li_style != 1 && li_style != -1) throw new ServerWarningException("无效的操作类方式!");
                        jns = js["parm"] as object[];
                        if (jns == null || jns.Length == 0) throw new ServerWarningException("未能获取有效的卡数据!");

                        // The order row is queued first, so it is written in the same transaction
                        // as the ledger rows and balance changes.
                        sql = ForestJson.to_sql(js, cnn.Database + ".vip_orders", "", "paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume", "", ";");
                        sb.AppendLine(sql);
                        // Each card line is validated before anything is committed. A missing card
                        // or a shortfall throws ServerWarningException, which the handler below
                        // turns into status -1 on the order.
                        foreach (xdic jn in jns)   //先检查余额
                        {
                            integral = jn.GetDecimal("integral_pay");
                            card_id = ForestJson.GetItem(jn, "card_id");
                            wsql = string.Format("select * from {0}.vip_cards where card_id='{1}'", cnn.Database, SqlText(card_id));
                            List<xdic> rows = cnn.GetSQLJSon(wsql);
                            if (rows == null || !(rows.Count > 0)) throw new ServerWarningException("会员卡信息读取失败!");
                            xdic rs = rows[0];
                            integral_all = rs.GetDecimal("integral_all");
                            if (integral_all < integral) throw new ServerWarningException("积分不足,不能完成本次交易");
                            // The fetched card row is reused as the account_integral ledger
                            // record: it is stamped with this order's billid as orderid, state -1,
                            // the request's pos and receipt fields, and a fresh lower-case GUID as
                            // kd.
                            rs["busdate"] = DateTime.Now;
                            rs["organ"] = js["organ"];
                            rs["depart"] = "";
                            rs["orderid"] = ls_billid;
                            rs["billid"] = "";
                            rs["resume"] = "积分支付";
                            rs["sum_price"] = ForestJson.GetItem(jn, "sum_pay");
                            rs["integral"] = ForestJson.GetItem(jn, "integral_pay");
                            rs["state"] = -1;
                            rs["posid"] = ForestJson.GetItem(js, "posid");
                            rs["receid"] = ForestJson.GetItem(js, "receid");
                            rs["receipt"] = ForestJson.GetItem(js, "receipt");
                            rs["organ_code"] = js["organ"];
                            rs["kd"] = Jalmevik.Forest.base_function.GenerateGUID().ToLower();
                            sql = Jalmevik.Forest.ForestJson.to_sql(rs, cnn.Database + ".account_integral", "", "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd", "", ";");
                            sb.AppendLine(sql);
                            // The change is integral times li_style. For example, integral_pay 50
                            // with style -1 gives integral_all + (50 * -1), a deduction of 50.
                            sql = string.Format("update {0}.vip_cards set integral_all=integral_all + ({2} * {3}) where card_id='{1}';",
                                    cnn.Database, SqlText(card_id), integral, li_style);
                            sb.AppendLine(sql);
                        }
                        // The processed card lines, serialised to JSON, become PRORESULT when the
                        // order is marked status 1 in the same batch.
                        ls_result = xjson.to_string(jns);
                        sql = string.Format("update {0}.vip_orders set status=1,PROCTIME=now(),PRORESULT = '{2}' where billid='{1}'", cnn.Database, SqlText(ls_billid), SqlText(ls_result));
                        sb.AppendLine(sql);
                        // These checks run just before the commit. If another caller has already
                        // finished this order, or vip_card_jns already has postings for it, a
                        // plain Exception aborts the batch, and that exception does not set the
                        // order to -1.
                        sql = string.Format("select 1 from {0}.vip_orders where billid='{1}' and status<>0", cnn.Database, SqlText(ls_billid));
                        if (cnn.GetString(sql) != string.Empty) throw new Exception("该订单已被其它用户修改！");
                        sql = string.Format("select 1 from {0}.vip_card_jns where orderid='{1}'", cnn.Database, SqlText(ls_billid));
                        if (cnn.GetString(sql) != string.Empty) throw new Exception("该订单已被其它用户修改！");

                        // All queued statements commit together: the order insert, one ledger
                        // insert and one balance update per card, and the final status update. A
                        // false result throws with the connection's error message.
                        if (!cnn.ExecuteSQLTransaction(sb.ToString())) throw new Exception(cnn.ErrorMessage);
                    }
                    // The already-processed path and the new path both read back the order row,
                    // add trade_status TRADE_FINISHED, and return it as a JSON string.
                    sql = string.Format("select * from {0}.vip_orders where billid='{1}'", cnn.Database, SqlText(ls_billid));
                    List<xdic> so = cnn.GetSQLJSon(sql);
                    if (so.Count < 1) throw new Exception("订单读取失败!");
                    var ljs = so[0];
                    ljs["trade_status"] = "TRADE_FINISHED";
                    ls_result = xjson.to_string(ljs);
                    return ls_result;
                }
                catch (ServerWarningException err)
                {
                    // A business warning marks the order failed with the warning text. Errors from
                    // that update are swallowed so the original warning is rethrown. If the order
                    // row was never inserted, the update matches nothing.
                    sql = string.Format("update {0}.vip_orders set status=-1,PROCTIME=now(),PRORESULT = '{2}' where billid='{1}';", cnn.Database, SqlText(ls_billid), SqlText(err.Message));
                    try
                    {
                        cnn.ExecuteSQLTransaction(sql);
                    }
                    catch
                    {
                    }
                    throw;
                }
                catch
                {
                    // Exceptions other than ServerWarningException propagate without touching the
                    // order row.
                    throw;
                }
            }
        }

        /// <summary>
        /// Records a stored-value top-up. It builds a vip_orders row, a supply_fath header and
        /// supply_chi lines with bonus amounts, commits them, then posts them through the
        /// up_supply_verify procedure and reports per-card balances. On failure it marks the order
        /// -1, deletes the header and throws.
        /// </summary>
        public override object OnlineSupply(xdic js)
        {
            decimal ld_sum_sell;
            IForestConnection cnn = null;
            string sql = string.Empty;
            string ls_corpid = string.Empty;
            object[] jns = null;
            StringBuilder sb = new StringBuilder();
            string ls_id = string.Empty;
            string ls_billtype = string.Empty;
            string message = string.Empty;
            string ls_authoid = string.Empty;
            string ls_type = "bill_309";
            string ls_organ_code = string.Empty;
            string ls_remark = string.Empty;
            decimal ld_sum_pay;
            decimal ld_tick;
            decimal ld_difference;
            string ls_favorabl;
            decimal ld_money_pre;
            string ls_qyType = "00";

            string msg = "";

            string ls_result = string.Empty;
            string ls_m = string.Empty;
            string ls_operator = string.Empty;
            string ls_name = string.Empty;
            xdic rulejs = null;
            IList<xdic> iv = null;

            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                cnn = hc ?? new Jalmevik.Forest.VeldavioConnection();
                cnn = new Jalmevik.Forest.VeldavioConnection();
                cnn.Certificate = AppSecrect;
                cnn.Open(iniFile, "CardServerInfo");
            }
            else
            {
                cnn = hc ?? new Jalmevik.Forest.SQLDbConnection();
                cnn.Certificate = AppSecrect;
                cnn.Open();
            }
            using (cnn)
            {
                // The company id read here is stored in the shared corpid field and selects the
                // "db" + corpid database that every later statement in this method uses.
                sql = "select message from unpointx.system_config where corpid='SYSTEM' and code='CORPID'";
                ls_corpid = cnn.GetString(sql);
                corpid = ls_corpid;
                ls_authoid = corpid;
                cnn.Database = "db" + corpid;
                jns = js["parm"] as object[] ?? js["SupplyInfo"] as object[];     // the POS sends the lines as SupplyInfo
                if (jns == null || jns.Length == 0) throw new ServerWarningException("未能获取有效的卡数据!");

                // The MS value from system_config becomes organ_code on the supply_fath header.
                sql = string.Format("select message from {0}.system_config where code='MS'", cnn.Database);
                ls_organ_code = cnn.GetString(sql);
                ls_m = ForestJson.GetItem(js, "posid");
                ls_operator = ForestJson.GetItem(js, "receipt");
                ls_name = ForestJson.GetItem(js, "name");
                ls_remark = js.GetString("remark");

                // Without a receipt, the bill number comes from the server sequence for bill_309,
                // requested with length 10.
                if (ls_operator == string.Empty)
                {
                    ls_id = cnn.GetServerBillid(corpid, ls_type, "", 10, cnn.Database);
                }
                else
                {

                    // For WeChat posid "wx", the id is "WX" plus right(8) of the client billid
                    // plus the current milliseconds.
                    if (ls_m.ToLower() == "wx")
                    {
                        ls_id = "WX" + js.GetString("billid").right(8) + DateTime.Now.ToString("fff");
                    }
                    else
                    {
                        // Worked example: posid "12" is padded to "12000", posid "POS0012345"
                        // keeps its last five characters "12345". Then come the six-digit yyMMdd
                        // date and five receipt characters starting at index 3. A receipt shorter
                        // than 8 characters throws ArgumentOutOfRangeException.
                        ls_id = ls_m;
                        if (ls_id.Length < 5) ls_id = (ls_id + "000000").Substring(0, 5);
                        ls_id = ls_id.Substring(ls_id.Length - 5);
                        ls_id = ls_id + DateTime.Now.ToString("yyyyMMdd").Substring(2, 6) + ls_operator.Substring(3, 5);
                    }
                    // A default remark is built from posid and receipt only when the client sent
                    // none.
                    if (ls_remark == string.Empty) ls_remark = ls_m + " " + ls_operator + "续款";
                }
                // An empty id stops the top-up here, before anything is written.
                if (ls_id == string.Empty) throw new ServerWarningException("获取续款单号失败！");
                js["id"] = ls_id;

                // Header amounts start at zero and the line amounts go into supply_chi. orderid
                // copies the client billid, which links supply_fath to vip_orders and is used
                // later to update the order status.
                js["busdate"] = DateTime.Today;
                js["money_type"] = "00";
                js["money"] = 0;
                js["money_pre"] = 0;

                // An empty payment defaults to 现金.
                js["payment"] = js.GetString("payment") == string.Empty ? "现金" : js.GetString("payment");
                js["operator"] = js["receid"];
                js["recdate"] = DateTime.Now;
                js["organ_code"] = ls_organ_code;
                js["remark"] = ls_remark;
                js["orderid"] = js["billid"];
                js["bill_type"] = "提货卡续款单";
                sql = ForestJson.to_sql(js, cnn.Database + ".vip_orders", "", "paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume", "", ";");
                sb.AppendLine(sql);
                sql = ForestJson.to_sql(js, cnn.Database + ".supply_fath", "", "id,busdate,organ,money_type,money,money_pre,payment,operator,recdate,organ_code,remark,orderid,bill_type", "", ";");
                sb.AppendLine(sql);

                // Active rules with positive sum_sell and rate are sorted by threshold, largest
                // first. The FirstOrDefault below therefore picks the largest threshold that does
                // not exceed a line's sum_sell.
                sql = string.Format("select * from {0}.supply_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') and sum_sell>0 and rate>0 order by sum_sell desc", cnn.Database);
                iv = cnn.GetSQLJSon(sql);

                foreach (xdic jn in jns)         //保存续款明细
                {
                    //-- 是否整卡计算
                    ld_sum_sell = jn.GetDecimal("sum_sell");
                    ld_sum_pay = jn.GetDecimal("sum_price");
                    ld_tick = 0;
                    ls_favorabl = string.Empty;
                    // With no client sum_price, the bonus is whole multiples of the threshold
                    // times rate. Example: sum_sell 1000 with rules (500, rate 50) and (200, rate
                    // 10) picks 500 and gives floor(2) * 50 = 100. A rule row with fewer than 3
                    // keys counts as none.
                    if (!jn.ContainsKey("sum_price") && iv != null)
                    {
                        rulejs = iv.FirstOrDefault(row => row.GetDecimal("sum_sell") <= ld_sum_sell);
                        if (rulejs == null || rulejs.Keys.Count < 3)
                        {
                            ld_difference = 0;
                        }
                        else
                        {
                            ld_difference = Math.Floor(jn.GetDecimal("sum_sell") / rulejs.GetDecimal("sum_sell")) * rulejs.GetDecimal("rate");
                            if (rulejs.GetString("type") == "返利") jn["qflag"] = "05";
                        }
                    }
                    else
                    {
                        // When the client sends sum_price, the bonus is the paid-over-value
                        // difference. For example, sum_price 1100 for sum_sell 1000 gives 100.
                        ld_difference = ld_sum_pay - jn.GetDecimal("sum_sell");
                    }
                    // A line flagged 05, set by the client or by a 返利 rule, moves a positive bonus
                    // from prepaid money into tick_pre as a rebate.
                    if (ForestJson.GetItem(jn, "qflag") == "05" && ld_difference > 0)
                    {
                        ld_tick = ld_difference;
                        ld_difference = 0;
                        ls_favorabl = "充值送返利";
                    }
                    // money_old, money_preold and integral_all start at 0 here; the batch updates
                    // below fill them from vip_bags and vip_cards.
                    jn["id"] = ls_id;
                    jn["money"] = jn["sum_sell"];
                    // A negative difference, where less was paid than the face value, is recorded
                    // as no prepaid bonus.
                    jn["money_pre"] = ld_difference > 0 ? ld_difference : 0;
                    jn["tick_pre"] = ld_tick;
                    jn["money_old"] = 0;
                    jn["money_preold"] = 0;
                    jn["regular"] = ls_favorabl;
                    jn["name"] = "";
                    jn["remark"] = "";


                    jn["kd"] = Jalmevik.Forest.base_function.GenerateGUID().ToLower();
                    jn["tick"] = 0;
                    jn["nature"] = "";
                    jn["integral_bl"] = 0;
                    jn["integral"] = 0;
                    jn["integral_all"] = 0;

                    //-- 赠送规则调用
                    rulejs = null;
                    // Candidates are coupon rules whose threshold fits the line, plus non-coupon
                    // rules with empty nature or a nature listing today's weekday number (W:[..],
                    // Sunday is 0) or day of month (M:[..]). For example, on day 5 both M:[5] and
                    // M:[3,5] match. Coupon rules sort first, then larger thresholds, then weekday
                    // and month-day matches.
                    sql = string.Format(@"select * from {0}.supply_info where startdate<=date_format(now(),'%Y-%m-%d') and enddate>=date_format(now(),'%Y-%m-%d') and type='卡券' and sum_sell<={1}
				union all
				select * from {0}.supply_info where startdate<=date_format(now(),'%Y-%m-%d') and enddate>=date_format(now(),'%Y-%m-%d') and type<>'卡券'
						and (ifnull(nature,'')='' or nature like 'W:[%{2}%]' or nature like 'M:[{3},%]' or nature like 'M:[%,{3}]%' or nature like 'M:[%,{3},%]' or nature='M:[{3}]') 
					order by (case when type='卡券' then 0 else 1 end) asc,
								sum_sell desc,
								(case when nature like 'W:[%{2}%]' then 0 else 1 end),
								(case when nature like 'M:[{3},%]' or nature like 'M:[%,{3}]%' or nature like 'M:[%,{3},%]' or nature='M:[{3}]' then 0 else 1 end),
								nature,
								sort
", cnn.Database, jn.GetDecimal("sum_sell"), (int)DateTime.Today.DayOfWeek, DateTime.Now.Day);
                    var rulejss = cnn.GetSQLJSon(sql);
                    // Only the first row of that ordering is applied to the line.
                    if (rulejss != null && rulejss.Count > 0) rulejs = rulejss[0];
                    if (rulejs != null)
                    {

                        // The applied rule overrides the line's type, remark, regular code and
                        // card nature. Integral is granted only for 积分 rules, as sum_sell * rate /
                        // 100; for example 1000 at rate 5 gives 50.
                        jn["type"] = "充值送" + rulejs.GetString("type");
                        jn["remark"] = rulejs["name"];
                        jn["regular"] = rulejs["code"];
                        jn["nature"] = rulejs.GetString("card_type");
                        jn["integral_bl"] = rulejs.GetDecimal("rate");
                        jn["integral"] = rulejs.GetString("type") == "积分" ? (jn.GetDecimal("sum_sell") * rulejs.GetDecimal("rate") * 0.01M) : 0;
                    }
                }
                // All lines are inserted in one statement, and every line carries the same id as
                // the supply_fath header.
                sql = ForestJson.to_sql(jns, cnn.Database + ".supply_chi", "", "id,card_id,card_face,amount,money,money_pre,tick_pre,money_old,money_preold,regular,nature,integral_bl,integral,integral_all,name,remark,kd,tick", "", ";");
                sb.AppendLine(sql);
                // Lines sent with only card_face get their card_id and current integral_all from
                // vip_cards.
                sql = string.Format(@"update {0}.supply_chi inner join {0}.vip_cards vip_cards on vip_cards.card_face=supply_chi.card_face
						set {0}.supply_chi.card_id=vip_cards.card_id,{0}.supply_chi.integral_all=vip_cards.integral_all
					where {0}.supply_chi.id='{1}' and {0}.supply_chi.card_id='';", cnn.Database, SqlText(ls_id));
                sb.AppendLine(sql);
                // Balances are captured before the stored procedure posts the top-up, so the
                // detail query can report old and new values. money_old comes from bags of nature
                // ls_qyType, money_preold from nature 01.
                sql = string.Format(@"update {0}.supply_chi set money_old=ifnull((select sum(vip_bags.card_money) from {0}.vip_bags vip_bags,{0}.vip_cards vip_cards 
						where vip_bags.book_id=vip_cards.book_id and vip_cards.card_id = supply_chi.card_id and vip_bags.nature='{2}'),0)
					where supply_chi.id='{1}';", cnn.Database, SqlText(ls_id), ls_qyType);          //先记录下现金账、返利账、卡券账
                sb.AppendLine(sql);
                // ls_qyType is fixed at "00", so this update is always queued and the procedure
                // name below gets no suffix.
                if (ls_qyType == "00")
                {
                    sql = string.Format(@"update {0}.supply_chi set money_preold=ifnull((select sum(vip_bags.card_money) from {0}.vip_bags vip_bags,{0}.vip_cards vip_cards 
						where vip_bags.book_id=vip_cards.book_id and vip_cards.card_id = supply_chi.card_id and vip_bags.nature='01'),0)
					where supply_chi.id='{1}';", cnn.Database, SqlText(ls_id));          //写入预收账
                    sb.AppendLine(sql);
                }


                // The order row, the header, the lines and the snapshot updates commit together; a
                // failure throws before any status is recorded.
                if (!cnn.ExecuteSQLTransaction(sb.ToString())) throw new Exception(cnn.ErrorMessage);
                // This finds lines whose card_id and card_face pair matches no vip_cards row. A
                // result longer than 5 characters is reported as invalid cards, and the procedure
                // is not run.
                sql = string.Format(@"select card_face from {0}.supply_chi supply_chi where id='{1}' 
				and not exists(select 1 from {0}.vip_cards vip_cards where vip_cards.card_id=supply_chi.card_id and vip_cards.card_face=supply_chi.card_face);", cnn.Database, SqlText(ls_id));
                ls_m = cnn.GetSQLResult(sql);
                if (ls_m.Length > 5)
                {
                    ls_m = ls_m + "为无效卡!";
                }
                else
                {
                    // The procedure posts the bill, passing corpid, the bill id and the client
                    // name, or SYSTEM when no name is given. A negative return keeps the
                    // connection's error message for the failure path.
                    sql = string.Format(@"execute {0}.up_supply{4}_verify '{1}','{2}','{3}'", cnn.Database, ls_authoid, SqlText(ls_id), ls_name == string.Empty ? "SYSTEM" : SqlText(ls_name), ls_qyType == "09" ? "fq" : "");
                    if (cnn.ExecuteProc(sql) < 0)
                    {
                        ls_m = cnn.ErrorMessage;
                    }
                    else
                    {
                        //返回续款详情
                        sql = string.Format(@"select 
					vip_card_jns.card_id,
					vip_card_jns.card_face,
					supply_chi.money_old,
					supply_chi.money_preold,
					sum(case when vip_card_jns.nature='{2}' then vip_card_jns.money else 0 end) as sum_supply,
					sum(case when vip_card_jns.nature='01' then vip_card_jns.money else 0 end) as money_pre,
					supply_chi.money_old + sum(case when vip_card_jns.nature='{2}' then vip_card_jns.money else 0 end) as money_new,
					supply_chi.money_preold + sum(case when vip_card_jns.nature='01' then vip_card_jns.money else 0 end) as money_prenew
				from {0}.vip_card_jns vip_card_jns,{0}.supply_chi supply_chi
				where vip_card_jns.billid='{1}'
					and supply_chi.id='{1}'
					and supply_chi.card_id=vip_card_jns.card_id
				group by vip_card_jns.card_id,vip_card_jns.card_face,supply_chi.money_old,supply_chi.money_preold", cnn.Database, SqlText(ls_id), ls_qyType);
                        // For each card, the postings for this bill are summed by nature: 00 as
                        // sum_supply and 01 as money_pre. New balances are the snapshots plus
                        // these sums. If no rows come back, the top-up counts as failed.
                        List<xdic> rows = cnn.GetSQLJSon(sql);
                        if (rows.Count > 0)
                        {
                            //20160709:修改订单为成功
                            ls_m = xjson.to_string(rows);
                            // The order is marked successful with the per-card detail. Errors from
                            // this update are ignored, so a posted top-up is still returned.
                            sql = string.Format("update {0}.vip_orders set status=1,PROCTIME=now(),PRORESULT = '{2}' where billid='{1}';", cnn.Database, SqlText(js["orderid"]), SqlText(ls_m));
                            try
                            {
                                cnn.ExecuteSQLTransaction(sql);
                            }
                            catch
                            {
                            }
                            sql = string.Format("select * from {0}.vip_orders where billid='{1}'", cnn.Database, SqlText(js["orderid"]));
                            List<xdic> so = cnn.GetSQLJSon(sql);
                            if (so.Count < 1) throw new Exception("订单读取失败!");
                            // Unlike IntegralPay, this returns the order row as an xdic rather
                            // than a JSON string.
                            return so[0];
                        }
                        else
                        {
                            ls_m = "续款失败:帐表写入失败!";
                        }
                    }
                }
                // The failure path marks the order -1 with the message, removes the supply_fath
                // header in the same transaction, and ends by throwing the message.
                sql = string.Format("update {0}.vip_orders set status=-1,proresult='{2}' where billid='{1}';", cnn.Database, SqlText(js["billid"]), SqlText(ls_m));
                if (ls_id != string.Empty) sql += string.Format("delete from {0}.supply_fath where id='{1}'", cnn.Database, SqlText(ls_id));
                if (!cnn.ExecuteSQLTransaction(sql)) throw cnn.ex;
                js["status"] = "-1";
                js["proresult"] = ls_m;
                ls_result = xjson.to_string(js);
                throw new Exception(ls_m);
            }
        }

        /// <summary>
        /// 积分支付查询
        /// </summary>
        /// <param name="js">客户端传过来的JSON字符串</param>
        /// <returns>返回JSON字符串表示的结果</returns>
        public override object GetIntegralPayPay(xdic js)
        {
            // Points-pay status queries go through the same lookup as other online payments.
            return GetOnlinePayResult(js);
        }

        /// <summary>
        /// 获取在线支付的结果
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object GetOnlinePayResult(xdic js)
        {
            IForestConnection cnn;
            string sql = string.Empty;
            xdic so = new xdic();
            so["ReturnCode"] = "FAIL";
            string message = string.Empty;

            // The request is rewritten as a query in place: Func stays return_query only when
            // already set to it, and order_sn mirrors billid. The caller's xdic sees these
            // changes.
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            if (js.GetString("payment") == "微卡券")
            {
                // Coupon payments are answered from account_wkq rather than from vip_orders.
                return this.GetWkqOnlinePayResult(js);
            }

            // A connection opened here outside puma uses "db" + corpid, so it depends on corpid
            // having been set earlier, for example by OnlineSupply.
            cnn = hc;
            if (hc == null)
            {
                if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    cnn = new Jalmevik.Forest.VeldavioConnection();
                    cnn.Certificate = AppSecrect;
                    cnn.Open(iniFile, "CardServerInfo");
                }
                else
                {
                    cnn = new Jalmevik.Forest.SQLDbConnection();
                    cnn.Certificate = AppSecrect;
                    cnn.Open();
                    cnn.Database = "db" + corpid;
                }
            }
            using (cnn)
            {
                // Holding this lock stops concurrent queries that share IsOnliePayRunning from
                // rebuilding the same order's result at the same time.
                lock (IsOnliePayRunning)
                {
                    sql = string.Format("select * from {0}.vip_orders where billid='{1}'", cnn.Database, SqlText(js.GetString("billid")));
                    List<xdic> rows = cnn.GetSQLJSon(sql);
                    // A missing order, or one whose status is not 1, is rebuilt from vip_card_jns
                    // postings. When postings exist, the order is set to status 1 with them as
                    // PRORESULT. An order already at status 1 skips this, and so then holds only
                    // the fields set below.
                    if (rows == null || rows.Count <= 0 || (rows?.FirstOrDefault()?.GetInt32("status")) != 1)
                    {
                        //订单没有生成则生成订单
                        sql = string.Format(@"select 
					nd as line_no,
					'储值卡' as payment,
					card_id,
					card_face,
					acceptid,
					nature as cardtype,
					nature as region,
					nature,
					nature as money_type,
					money as sum_pay,
					orderid as billid 
				from {0}.vip_card_jns where orderid='{1}'", cnn.Database, SqlText(js.GetString("billid")));
                        rows = cnn.GetSQLJSon(sql);
                        if (rows != null && rows.Count > 0)
                        {

                            sql = string.Format("update {0}.vip_orders set status=1,PRORESULT='{2}' where billid='{1}'", cnn.Database, SqlText(js.GetString("billid")), SqlText(xjson.to_string(rows)));
                            // ExecuteSQL runs outside a transaction and its result is not checked;
                            // the reply is built from rows either way.
                            cnn.ExecuteSQL(sql);
                            so = rows[0];
                            so["PRORESULT"] = xjson.to_string(rows);
                            // total_amount is the sum over all postings. For example, postings of
                            // 30 and 20 give 50.
                            so["total_amount"] = rows.Sum(row => row.GetDecimal("sum_pay"));
                        }
                    }
                    // The order fails here when vip_orders returned nothing, or when an unfinished
                    // order has no postings.
                    if (rows == null || !(rows.Count > 0))
                    {
                        so["sub_msg"] = "订单生成失败!";
                        so["Status"] = "100";
                        so["code"] = "ORDER_FAIL";
                        so["order_status"] = "ORDER_FAIL";
                        so["trade_status"] = "ORDER_FAIL";
                    }
                    else
                    {
                        // The success reply attaches every posting for the order as account_card.
                        // total_amount falls back to money when it was not summed above.
                        sql = string.Format("select * from {0}.vip_card_jns where orderid='{1}'", cnn.Database, SqlText(js.GetString("billid")));
                        List<xdic> list = cnn.GetSQLJSon(sql);
                        so["ReturnCode"] = "OK";
                        so["total_amount"] = so["total_amount"] ?? so["money"];
                        so["code"] = "SUCCESS";
                        so["Status"] = "1";
                        so["order_status"] = "SUCCESS";
                        so["trade_status"] = "TRADE_SUCCESS";
                        so["account_card"] = list;
                    }
                    return so;
                }
            }
        }
        public override object GetWkqOnlinePayResult(xdic js)
        {
            string sql = string.Empty;
            string billid = string.Empty;
            xdic so = new xdic();
            string message = string.Empty;

            // lb_own records whether this call opened the connection itself.
            bool lb_own = hc == null;
            if (hc == null)
            {
                if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    hc = new Jalmevik.Forest.VeldavioConnection();
                    hc.Certificate = AppSecrect;
                    hc.Open(iniFile, "CardServerInfo");
                }
                else
                {
                    hc = new Jalmevik.Forest.SQLDbConnection();
                    hc.Certificate = AppSecrect;
                    hc.Open(iniFile, "Main");
                }
            }
            IForestConnection wkq = hc;
            // hc is cleared again so the shared field does not keep a connection that is disposed
            // when the using block ends. A caller-supplied hc passes null to using and is not
            // disposed.
            if (lb_own) hc = null;
            // Outside puma the connection opens from the Main ini section and no database is set.
            using (lb_own ? wkq : null)
            {
                billid = js.GetString("billid");

                // Only a coupon ledger row with state -1 for this card and billid counts as paid.
                // Its money becomes total_amount, and Status is "00".
                sql = string.Format(@"select * from {0}.account_wkq where card_num='{1}' and billid='{2}' and state=-1",
                    wkq.Database, SqlText(js.GetString("card_id")), SqlText(js.GetString("billid")));
                List<xdic> list = wkq.GetSQLJSon(sql);
                if (list != null && list.Count > 0)
                {
                    so = list[0];
                    so["total_amount"] = so["money"];
                    so["code"] = "SUCCESS";
                    so["Status"] = "00";
                    so["order_status"] = "SUCCESS";
                    so["trade_status"] = "TRADE_SUCCESS";
                    return so;
                }
                else
                {
                    so["sub_msg"] = "订单生成失败!";
                }
                // A failed lookup returns the ORDER_FAIL codes and sets no ReturnCode.
                so["code"] = "ORDER_FAIL";
                so["order_status"] = "ORDER_FAIL";
                so["trade_status"] = "ORDER_FAIL";
                return so;
            }
        }
    }

}
