/*
 * Coupon and member-edit jobs of the prinelix online-pay adapter; each takes its request as an
 * object, mostly an xdic, and answers with an xdic. A job first picks a connection: under the
 * module puma it is a VeldavioConnection opened on iniFile's CardServerInfo section, and otherwise
 * hc or a new SQLDbConnection. The member edits instead open their own SQLDbConnection and switch
 * it to the corp's "db" database. Queries are built as text, with SqlLiteral escaping each request
 * value. The writing jobs gather their statements in one StringBuilder and run them in a single
 * transaction call. Failed checks throw ServerWarningException or WarningException with a message
 * for the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Security.Permissions;
using Jalmevik.Forest;
using Maxvip;
using g;

namespace Jalmevik.OnlinePay
{
    public partial class n_onlinepay_prinelix : n_onlinepay_mispay
    {
        /// <summary>
        /// 转义SQL字符串常量中的特殊字符
        /// </summary>
        private static string SqlLiteral(object value)
        {
            // Makes a value fit inside a single-quoted SQL literal by doubling backslashes and
            // quotes: O'Brien becomes O''Brien and a\b becomes a\\b. A null value gives an empty
            // string, not the text null.
            return value == null ? string.Empty : value.ToString().Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 2015.07.21增加账户卡券列表接口(供在线支付使用)
        /// </summary>
        public override object GetCouponList(object __sqlca, object as_parm, string as_type = "")
        { 
            List<xdic> return_object = new List<xdic>();
            xdic a_par = new xdic();
            IForestConnection __sqlca1 = __sqlca as IForestConnection;
            string ls_sql = string.Empty;
            string ls_where = string.Empty;
            string ls_card_num = string.Empty;
            string ls_busdate = string.Empty;
            string ls_CorpID = string.Empty;

            a_par = as_parm as xdic;
            // Under puma, a connection that is not passed in is opened as Veldavio on iniFile's
            // CardServerInfo section, with AppSecrect as its certificate. A passed
            // IForestConnection is used as it is.
            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                if (__sqlca == null || !(__sqlca is IForestConnection))
                {
                    __sqlca1 = (hc != null ? hc : new VeldavioConnection());
                    __sqlca1 = new VeldavioConnection();
                    __sqlca1.Certificate = AppSecrect;
                    __sqlca1.Open(iniFile, "CardServerInfo");
                }
                else
                {
                    __sqlca1 = __sqlca as IForestConnection;
                }
            }
            else if (__sqlca1 == null)
            {
                // Off puma, a missing connection falls back to hc, or else to a new
                // SQLDbConnection, and is opened before the query.
                __sqlca1 = (hc != null ? hc : new SQLDbConnection());
                __sqlca1.Open();
            }
            // as_type chooses the query. 代金券 reads one voucher's account_coup rows by card_num,
            // and 代金券列表 reads the vouchers of a card_id that are valid today. Anything else lists
            // the wkq_list coupons of a member.
            if (as_type == "代金券")
            {
                ls_sql = string.Format("select * from account_coup where card_num='{0}'", SqlLiteral(a_par.GetString("card_num")));
            }
            else if (as_type == "代金券列表")
            {
                // A voucher is listed only while today lies between its startdate and enddate, its
                // state is 1, and no row with the same card_num has state -1.
                ls_sql = string.Format("select money as card_money,'代金券' as title,account_coup.* from account_coup where card_id='{0}' and startdate<=date_format(now(),'%Y-%m-%d') and enddate>=date_format(now(),'%Y-%m-%d') and state=1\r\n" +
                                        "\t\t\t\t\t\t\t\t\t\t\tand not exists(select 1 from account_coup a1 where a1.card_num=account_coup.card_num and a1.state=-1)", SqlLiteral(a_par.GetString("card_id")));
            }
            else
            {
                // An object[] under WkqNum selects coupons by number and takes the place of the
                // member lookup. For example, ["A1","B'2"] gives wkq_list.card_num in
                // ('A1','B''2').
                if (a_par.ContainsKey("WkqNum") && a_par["WkqNum"] is object[])
                {
                    ls_card_num = "'" + string.Join("','", (a_par["WkqNum"] as object[]).Select(s => SqlLiteral(Convert.ToString(s)))) + "'";
                    ls_where = string.Format(" wkq_list.card_num in ({0}) ", ls_card_num);
                }
                else
                {
                    // Otherwise the member is found by any of mobile, openid and card_face, joined
                    // with or. With mobile 139 and openid ab, the clause is
                    // vip_customers.mobile='139' or vip_customers.openid='ab'.
                    if (a_par.GetString("mobile") != string.Empty)
                    {
                        ls_where += string.Format(" vip_customers.mobile='{0}' ", SqlLiteral(a_par.GetString("mobile")));
                    }
                    if (a_par.GetString("openid") != string.Empty)
                    {
                        ls_where += ls_where == string.Empty ? "" : " or ";
                        ls_where += string.Format(" vip_customers.openid='{0}' ", SqlLiteral(a_par.GetString("openid")));
                    }
                    if (a_par.GetString("card_face") != string.Empty)
                    {
                        ls_where += ls_where == string.Empty ? "" : " or ";
                        ls_where += string.Format(" vip_cards.card_face='{0}' ", SqlLiteral(a_par.GetString("card_face")));
                    }
                }
                // The parentheses keep the or-ed member tests apart from the and conditions that
                // follow them in the query.
                ls_where = "(" + ls_where + ")";
                // A coupon row gets state -1 when it is disabled or void, or past its own or its
                // type's end date; it gets 0 once written off and 1 otherwise. Coupons whose end
                // date is more than a month back are not listed. title falls back to card_type
                // when no type name is found, and the card's password comes along with each row.
                ls_sql = string.Format("select \r\nwkq_list.book_id,\r\nwkq_list.card_id,\r\nwkq_list.card_face,\r\nifnull((select wkq_type.name from {0}.wkq_type wkq_type1 where wkq_type1.id=wkq_list.card_type),wkq_list.card_type) as title,\r\nwkq_list.card_type,\r\nwkq_type.nature,\r\nwkq_list.card_num,\r\nwkq_type.sum_sell, \r\nwkq_list.card_money,\r\ndate_format(wkq_list.recdate,'%Y-%m-%d %H:%i') as recdate,\r\nwkq_list.startdate,\r\nwkq_list.enddate,\r\ndate_format(wkq_list.xfdate,'%Y-%m-%d %H:%i') as xfdate,\r\n'' as `condition`,\r\nconcat(date_format(wkq_list.startdate,'%Y.%m.%d'),' - ',date_format(wkq_list.enddate,'%Y.%m.%d')) as time,\r\n(case when wkq_list.state in ('禁用','作废') or wkq_list.enddate<date_format(now(),'%Y-%m-%d') or wkq_type.enddate<date_format(now(),'%Y-%m-%d') then -1 when wkq_list.state in ('已核销') then 0 else 1 end) as state,\r\nwkq_type.rule,\r\nvip_cards.password\r\nfrom {0}.wkq_type wkq_type,{0}.wkq_list wkq_list , {0}.vip_cards vip_cards left join {0}.vip_customers vip_customers \r\n" +
                         "\ton vip_cards.customer_id=vip_customers.id \r\n" +
                         "where ({1}) and vip_cards.card_id=wkq_list.card_id and wkq_type.id=wkq_list.card_type\r\n" +
                         "\tand wkq_list.enddate>=date_add(now(),interval -1 month)"
                    , __sqlca1.Database, ls_where);
            }
            // The answer always carries ReturnCode true with the rows in Result, even when there
            // are none. The first row's card password is lifted to the top level only when a row
            // came back.
            return_object = __sqlca1.GetSQLJSon(ls_sql);
            a_par = new xdic("ReturnCode", "true", "Result", return_object);
            if (return_object != null && return_object.Count > 0)
            {
                a_par["password"] = return_object.FirstOrDefault()["password"];
            }
            return a_par;
        }

        /// <summary>
        /// 获取卡券类型明细
        /// </summary>
        public override object GetWkqTypeInfo(object __sqlca, object as_parm)
        {
            List<xdic> return_object = new List<xdic>();
            xdic a_par = new xdic();
            // This job works only with a SQLDbConnection passed in; its Database names the schema
            // that the type table is read from.
            SQLDbConnection __sqlca1 = __sqlca as SQLDbConnection;
            string ls_sql = string.Empty;

            a_par = as_parm as xdic;
            ls_sql=string.Format("select * from {0}.wkq_type where id='{1}'", __sqlca1.Database, SqlLiteral(a_par.GetString("couponid")));
            return_object = __sqlca1.GetSQLJSon(ls_sql);
            // data is the single wkq_type row whose id is couponid, or null when there is none.
            a_par = new xdic("ReturnCode", "true", "data", return_object != null && return_object.Count > 0 ? return_object[0] : null);
            return a_par;
        }

        /// <summary>
        /// 获取卡券相关信息
        /// </summary>
        public override object GetCouponInfo(object __sqlca, object as_parm)
        {
            List<xdic> return_object = new List<xdic>();
            xdic a_par = new xdic();
            IForestConnection __sqlca1 = __sqlca as IForestConnection;
            string ls_sql = string.Empty;
            string ls_total = string.Empty;
            string day1 = string.Empty;
            string day2 = string.Empty;

            a_par = as_parm as xdic;
            // A connection passed in is used as it is. Otherwise puma takes hc or a new Veldavio
            // connection to the card server, and other modules take hc or a new SQLDbConnection.
            if (__sqlca1 == null)
            {
                if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    __sqlca1 = (hc != null ? hc : new VeldavioConnection());
                    __sqlca1.Certificate = AppSecrect;
                    __sqlca1.Open(iniFile, "CardServerInfo");
                }
                else
                {
                    __sqlca1 = (hc != null ? hc : new SQLDbConnection());
                    __sqlca1.Certificate = AppSecrect;
                }
            }

            // The usable window is the overlap of the coupon's dates and its type's dates:
            // startdate is the later start and enddate the earlier end. MAXAMOU_BUY and spfw come
            // back for the limit check below, and wkq_state keeps the raw state text.
            ls_sql=string.Format("select \r\nwkq_list.card_id,\r\nwkq_list.card_face,\r\nwkq_list.card_type,\r\nwkq_type.nature,\r\nifnull((select wkq_type.name from {0}.wkq_type wkq_type1 where wkq_type1.id=wkq_list.card_type),wkq_list.card_type) as title,\r\nwkq_list.card_num,\r\nwkq_type.sum_sell,\r\nwkq_list.card_money,\r\n(case when wkq_list.startdate>wkq_type.startdate then wkq_list.startdate else wkq_type.startdate end) as startdate,\r\n(case when wkq_list.enddate<wkq_type.enddate then wkq_list.enddate else wkq_type.enddate end) as enddate,\r\n'' as `condition`,\r\nconcat(date_format(wkq_list.startdate,'%Y.%m.%d'),'-',date_format(wkq_type.enddate,'%y.%m.%d')) as time,\r\n(case when wkq_list.state in ('禁用','作废') then -1 when wkq_list.state in ('已核销') then 0 else 1 end) as state,\r\nwkq_list.state as wkq_state,\r\nwkq_type.MINAMOU_BUY,\r\nwkq_type.MAXAMOU_BUY,\r\nwkq_type.spfw\r\nfrom {0}.wkq_list wkq_list,{0}.wkq_type wkq_type \r\nwhere wkq_list.card_num='{1}'\r\n" +
                     "\tand wkq_type.id=wkq_list.card_type", __sqlca1.Database, SqlLiteral(a_par.GetString("card_num")));
            return_object = __sqlca1.GetSQLJSon(ls_sql);

            // The checks below run only when the coupon's type sets a positive MAXAMOU_BUY. spfw
            // then names the limit; only 每日限量 is acted on, with today as both ends of the period.
            if ( return_object != null && return_object.Count > 0 && return_object[0].GetDecimal("MAXAMOU_BUY") > 0)
            {
                xdic dic_wkq = return_object[0];    //微卡券明细
                bool lb_limited = false;

                switch (dic_wkq.GetString("spfw"))
                {
                    case "每日限量":
                        day1 = day2 = DateTime.Today.ToString("yyyy-MM-dd");
                        lb_limited = true;
                        break;
                    default:
                        break;
                }
                if (lb_limited)
                {
                    // Counts today's 消费 rows in account_wkq for this card_face and card_type. The
                    // period runs from day1 up to, but not including, the day after day2.
                    ls_sql = string.Format(@"select count(*) from {0}.account_wkq 
					where busdate>='{1}' and busdate<date_add('{2}',interval 1 day) and card_face='{3}' and card_type='{4}' and resume='消费'"
                        , __sqlca1.Database, day1, day2, SqlLiteral(dic_wkq.GetString("card_face")), SqlLiteral(dic_wkq.GetString("card_type")));
                    ls_total = __sqlca1.GetString(ls_sql);
                    // The 0.01 margin makes a count equal to the limit refuse. With MAXAMOU_BUY 3,
                    // a count of 3 gives 3.01 and is refused, while a count of 2 gives 2.01 and
                    // passes. An empty count skips the test.
                    if (ls_total != string.Empty && (decimal.Parse(ls_total)+0.01m >= dic_wkq.GetDecimal("MAXAMOU_BUY")))
                        throw new ServerWarningException("您的券份额已使用!");

                    // The date and state checks sit inside the limit branch, so a coupon whose
                    // type has no daily limit comes back without them.
                    if (dic_wkq.GetDateTime("startdate") > DateTime.Today)
                        throw new ServerWarningException("你的券未到使用日期!");
                    if (dic_wkq.GetDateTime("enddate") < DateTime.Today)
                        throw new ServerWarningException("你的券已过期!");
                    if (dic_wkq.GetString("wkq_state") != "正常")
                        throw new ServerWarningException("当前卡券状态"+dic_wkq.GetString("wkq_state"));
                }
            }
            // ReturnCode is true whether a coupon was found or not. data is null when none was
            // found, and errmsg always carries the invalid-coupon text for the caller to show in
            // that case.
            a_par = new xdic("ReturnCode", "true", "data", return_object != null && return_object.Count > 0 ? return_object[0] : null
                , "errmsg", "无效或非法的微卡券,禁止操作");
            return a_par;
        }

        /// <summary>
        /// 执行送券功能，目前只支持送卡券类型为"系统卡券"
        /// </summary>
        public override object ExecuteFQ(xdic js)
        {
            string ls_result = string.Empty;
            DateTime dt_selldate = DateTime.Now;
            string ls_acceptid = string.Empty;
            string ls_ttype = string.Empty;
            decimal ldm_money;
            decimal ldm_cardMoney;
            string ls_code = string.Empty;
            string ls_sql = string.Empty;
            IForestConnection __sqlca1 = null;
            List<xdic> result_dic = null;
            decimal ldm_cnt = 1;
            StringBuilder sb1 = new StringBuilder();
            string ls_OrderID = string.Empty;

            // Under puma the coupons are written through a Veldavio connection to the card server;
            // elsewhere they go through hc or a new SQLDbConnection, opened here.
            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                __sqlca1 = (hc != null ? hc : new VeldavioConnection());
                __sqlca1 = new VeldavioConnection();
                __sqlca1.Certificate = AppSecrect;
                __sqlca1.Open(iniFile, "CardServerInfo");
            }
            else
            {
                __sqlca1 = (hc != null ? hc : new SQLDbConnection());
                __sqlca1.Certificate = AppSecrect;
                __sqlca1.Open();
            }
            // The using disposes the connection on every way out, including the thrown warnings.
            using (__sqlca1)
            {
                dt_selldate = js.GetDateTime("selldate");
                // The order id joins the sell date as yyyyMMdd, posid and receipt with commas. It
                // marks every account_wkq row of this receipt, so a second call for the same
                // receipt is refused by the lookup below.
                ls_OrderID = dt_selldate.ToString("yyyyMMdd") + "," + js.GetString("posid") + "," + js.GetString("receipt");
                // A sell date more than two days before now is refused.
                if (dt_selldate < DateTime.Now.AddDays(-2))
                    throw new ServerWarningException("收银日期无效!");

                ls_sql = string.Format("select 1 from {0}.account_wkq where orderid='{1}'", __sqlca1.Database, SqlLiteral(ls_OrderID));
                ls_result = __sqlca1.GetString(ls_sql);
                if (ls_result != string.Empty)
                    throw new ServerWarningException("该张小票,已经进行过送券!");
                // Coupons are issued only when ReturnGoods is 1. Any other value just answers
                // ReturnCode OK without writing anything.
                if (js.GetInt32("ReturnGoods") == 1)
                {
                    object[] det_js = js["Result"] as object[];
                    // Numbers the coupons of the whole receipt, so two rows never give the same card_num.
                    int li_seq = 0;
                    foreach (xdic det in det_js)
                    {
                        // 发送的卡券类型必须为 {“系统卡券”}
                        ldm_money = det.GetDecimal("send_money");
                        ls_ttype = det.GetString("ttype");

                        // Each Result row names a coupon type in ttype and gives a send_money. The
                        // type must exist, carry a positive card_money and be of type 系统卡券.
                        ls_sql = string.Format("select * from {0}.wkq_type where id='{1}'", __sqlca1.Database, SqlLiteral(ls_ttype));
                        result_dic = __sqlca1.GetSQLJSon(ls_sql);
                        if (result_dic == null || result_dic.Count <= 0)
                            throw new ServerWarningException("送券类型无效,请检查送券规则!");
                        xdic wkq_type = result_dic[0];
                        if (wkq_type.GetDecimal("card_money") <= 0)
                            throw new ServerWarningException("券信息配置不正确!");
                        // send_money must be a whole number of coupons at the type's card_money.
                        // For example, 60 over 20 gives 3 coupons, while 50 over 20 gives 2.50 and
                        // is refused.
                        ldm_cardMoney = Math.Round(ldm_money / wkq_type.GetDecimal("card_money"), 2);
                        if (ldm_cardMoney != Math.Round(ldm_cardMoney, 0))
                            throw new ServerWarningException("券/送券信息配置不正确!");
                        if (wkq_type.GetString("type") != "系统卡券")
                            throw new ServerWarningException("卡券必须为系统卡券才支持本功能!");
                        // ldm_cnt restarts at 1 for each row, and the loop issues ldm_cardMoney
                        // coupons, one per pass.
                        ldm_cnt = 1;
                        List<xdic> ret_wkq = new List<xdic>();
                        while (ldm_cnt <= ldm_cardMoney)
                        {
                            // The type row itself is reused as the record of each coupon. Its
                            // fields are overwritten for the wkq_list insert and again for the
                            // account_wkq insert, so this order matters. state is set back to 正常
                            // at the top of each pass, after the account row set it to 1.
                            wkq_type["organ"] = js["organ"];
                            wkq_type["card_id"] = js["card_id"];
                            wkq_type["card_type"] = det["ttype"];
                            // card_num is the time to the second plus li_seq padded to eight
                            // digits, so the seventh coupon ends in 00000007. The counter runs
                            // across all rows, so coupons issued within the same second still get
                            // different numbers.
                            wkq_type["card_num"] = DateTime.Now.ToString("yyMMddHHmmss") + (++li_seq).ToString("00000000");
                            wkq_type["recdate"] = DateTime.Now;
                            wkq_type["state"] = "正常";
                            ls_sql = ForestJson.to_sql(wkq_type, __sqlca1.Database + ".wkq_list", "", "organ,card_id,card_type,card_num,card_money,recdate,startdate,enddate,state");
                            sb1.AppendLine(ls_sql);

                            // The account row records the issue as 消费送券, with money equal to the
                            // coupon's card_money and the receipt's posid and receipt as billid.
                            // It also carries the order id for the duplicate check and a new
                            // lower-case GUID as kd.
                            wkq_type["busdate"] = DateTime.Now;
                            wkq_type["billid"] = (js.GetString("posid") + " " + js.GetString("receipt"));
                            wkq_type["resume"] = "消费送券";
                            wkq_type["nature"] = "";
                            wkq_type["acceptid"] = "";
                            wkq_type["money"] = wkq_type["card_money"];
                            wkq_type["state"] = 1;
                            wkq_type["depart"] = "";
                            wkq_type["orderid"] = ls_OrderID;
                            wkq_type["kd"] = base_function.GenerateGUID().ToLower();
                            ls_sql = ForestJson.to_sql(wkq_type, __sqlca1.Database + ".account_wkq", "", "busdate,card_id,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
                            sb1.AppendLine(ls_sql);
                            // When the request has a member card_id, book_id and card_face of the
                            // new wkq_list and account_wkq rows are copied from that card in
                            // vip_cards, matched by the coupon's card_num.
                            if (js.GetString("card_id") != string.Empty)
                            {
                                ls_sql = string.Format(@"update {0}.wkq_list inner join {0}.vip_cards vip_cards on vip_cards.card_id='{1}'
							set {0}.wkq_list.book_id=vip_cards.book_id,{0}.wkq_list.card_face=vip_cards.card_face
						where {0}.wkq_list.card_num='{2}';", __sqlca1.Database, SqlLiteral(js["card_id"]), wkq_type["card_num"]);
                                sb1.AppendLine(ls_sql);
                                ls_sql = string.Format(@"update {0}.account_wkq inner join {0}.vip_cards vip_cards on vip_cards.card_id='{1}'
							set {0}.account_wkq.book_id=vip_cards.book_id,{0}.account_wkq.card_face=vip_cards.card_face
						where account_wkq.card_num='{2}';", __sqlca1.Database, SqlLiteral(js["card_id"]), wkq_type["card_num"]);
                                sb1.AppendLine(ls_sql);
                            }
                            ldm_cnt++;
                            // A clone is kept because wkq_type is overwritten on the next pass.
                            ret_wkq.Add(ForestJson.Clone(wkq_type));
                        }
                        // The row's List holds one record per coupon issued. The statements of
                        // every row run together after the loop, so a refusal in a later row
                        // writes none of the earlier rows' statements. A failed run throws the
                        // connection's exception, or else its ErrorMessage.
                        det["List"] = ret_wkq;
                    } // End of foreach

                    // 执行送卡券操作
                    if (!__sqlca1.ExecuteSQLTransaction(sb1.ToString()))
                        throw __sqlca1.ex ?? new Exception("执行送券失败:" + __sqlca1.ErrorMessage);
                } // End of if
                // js is returned as the answer, with each Result row now carrying its List of
                // issued coupons.
                js["ReturnCode"] = "OK";
                return js;
            } // end of using
        }

        /// <summary>
        /// 2014-10-29增加微会员修改密码接口
        /// </summary>
        public override object VipCardChangePwd(object obj1)
        {
            string ls_sql = string.Empty;
            xdic par_dic = obj1 as xdic;
            string ls_face = string.Empty;
            IForestConnection __sqlca1 = null;
            if (par_dic == null)
                throw new WarningException("请求数据无效!");
            // The request needs a card_face of at least five characters.
            if (par_dic.GetString("card_face").Length < 5)
                throw new WarningException("未能读取卡号!");
            // Under puma the password is changed through a Veldavio connection to the card server.
            // Elsewhere hc or a new SQLDbConnection is set to the corp database "db" plus corpid
            // and then opened.
            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                __sqlca1 = (hc != null ? hc : new VeldavioConnection());
                __sqlca1 = new VeldavioConnection();
                __sqlca1.Certificate = AppSecrect;
                __sqlca1.Open(iniFile, "CardServerInfo");
            }
            else
            {
                __sqlca1 = (hc != null ? hc : new SQLDbConnection());
                __sqlca1.Database = "db" + corpid;
                __sqlca1.Certificate = AppSecrect;
                __sqlca1.Open();
            }
            using (__sqlca1)
            {
                ls_sql = string.Format("select card_face,password from {0}.vip_cards where card_face='{1}';", __sqlca1.Database, SqlLiteral(par_dic.GetString("card_face")));
                List<xdic> ret = __sqlca1.GetSQLJSon(ls_sql);
                if (ret == null || ret.Count <= 0)
                    throw new WarningException("无效的会员卡号!");
                // The old password passes when its encoded form equals the stored password, or
                // when the text as typed does. That way cards whose password is stored unencoded
                // still match.
                ls_face = VipCard.EncodePassword(par_dic.GetString("old_pwd"));
                if (ls_face != ret[0].GetString("password") && par_dic.GetString("old_pwd") != ret[0].GetString("password"))
                    throw new WarningException("旧密码校验失败!");
                // Only the encoded form of new_pwd is written.
                ls_face = VipCard.EncodePassword(par_dic.GetString("new_pwd"));
                ls_sql = string.Format("update {0}.vip_cards set password='{2}' where card_face='{1}';", __sqlca1.Database, SqlLiteral(par_dic.GetString("card_face")), SqlLiteral(ls_face));
                __sqlca1.ExecuteSQLTransaction(ls_sql);
                return new xdic("status", "OK");
            }
        }

        /// <summary>
        /// 修改会员的积分，含对会员表的更新，对于小于或等于0的积分，则不产生积分明细
        /// </summary>
        public override object ModifyVipCardIntegral(object obj1)
        {
            IEnumerable ldc_dic = null;
            string ls_sql = string.Empty;
            // This job writes through hc and uses its Database as the schema for every statement.
            IForestConnection sqlca = hc;
            string ls_kd = string.Empty;
            StringBuilder sb1 = new StringBuilder();

            // An object[] under reqData gives the rows. Any other IEnumerable that is not an xdic
            // is taken as the rows itself, and a single xdic becomes a one-row array.
            if (obj1 is xdic && (obj1 as xdic)["reqData"] is object[])
            {
                ldc_dic = (obj1 as xdic)["reqData"] as IEnumerable;
            }
            else if (obj1 is IEnumerable && !(obj1 is xdic))
            {
                ldc_dic = obj1 as IEnumerable;
            }
            else if (obj1 is xdic)
            {
                ldc_dic = new object[] { obj1 };
            }
            foreach (xdic row in ldc_dic)
            {
                if (row == null)
                    continue;
                // book_id and card_id are cleared here and filled later from vip_cards by the
                // update below, matched on card_face. resume defaults to 自动积分 and organ_code
                // copies organ.
                row["book_id"] = "";
                row["card_id"] = "";
                row["code"] = "";
                row["resume"] = row["resume"] ?? "自动积分";
                row["SUM_PRICE"] = row.GetDecimal("SUM_PRICE");
                row["state"] = 1;
                row["organ_code"] = row["organ"];
                // integral is added to integral_all, with ifnull counting a missing total as 0.
                // The invariant culture keeps the decimal point, so 12.5 stays 12.5 under any
                // locale.
                ls_sql = string.Format("update {0}.vip_cards set integral_all=ifnull(integral_all,0) + {2} where card_face='{1}';"
                                    , sqlca.Database, SqlLiteral(row.GetString("card_face")), row.GetDecimal("integral").ToString(CultureInfo.InvariantCulture));
                sb1.AppendLine(ls_sql);
            }
            // One account_integral statement is built from all the rows, with "replace" as its
            // mode and the listed columns.
            ls_sql = ForestJson.to_sql(ldc_dic, sqlca.Database + ".account_integral", "replace", "BUSDATE,BOOK_ID,CARD_ID,CARD_FACE,ORGAN,DEPART,ORDERID,BILLID,CODE,RESUME,SUM_PRICE,INTEGRAL,STATE,POSID,RECEID,RECEIPT,ORGAN_CODE,KD");
            sb1.AppendLine(ls_sql);

            // The kd values of the rows pick out the detail rows just written: kd values a and b
            // give in ('a','b').
            ls_kd = "'" + string.Join("','", (((object)ldc_dic) as object[]).Select(row => SqlLiteral((row as xdic).GetString("kd")))) + "'";
            ls_sql = string.Format(@"update {0}.account_integral inner join {0}.vip_cards vip_cards on vip_cards.card_face={0}.account_integral.card_face
				set {0}.account_integral.book_id=vip_cards.book_id,{0}.account_integral.card_id=vip_cards.card_id
				where {0}.account_integral.kd in ({1});", sqlca.Database, ls_kd);
            sb1.AppendLine(ls_sql);

            // All updates and inserts go in one call; a false result throws with the connection's
            // ErrorMessage.
            if (!sqlca.ExecuteSQLTransaction(sb1.ToString()))
                throw new ServerWarningException(sqlca.ErrorMessage);
            var o = new xdic("status", "OK");
            return o;
        }

        /// <summary>
        /// 自动生成会员资料修改的单据，并且执行审核，最终更新会员卡的有效期
        /// </summary>
        public override object ModifyVipInfo(object obj1)
        {
            string ls_CorpID = string.Empty;
            string ls_sql = string.Empty;
            string ls_id = string.Empty;
            string ls_ms = string.Empty;
            StringBuilder sb1 = new StringBuilder();
            xdic js = null;
            List<xdic> ret = null;

            // Opens its own default connection and reads the corp id from unpointx.system_config.
            // Both Database and the underlying connection are switched to "db" plus that id,
            // because the vip_cards lookup below names no schema.
            using (SQLDbConnection sqlca = new SQLDbConnection())
            {
                sqlca.Open();
                js = obj1 as xdic;
                ls_sql = "select message from unpointx.system_config where code='CORPID'";
                ls_CorpID = sqlca.GetString(ls_sql);
                sqlca.Database = "db" + ls_CorpID;
                sqlca.BaseConnection.ChangeDatabase(sqlca.Database);
                // A bill number for bill_306 is taken, and MS from the corp's system_config
                // becomes both organ and organ_code.
                ls_id = sqlca.GetServerBillid(ls_CorpID, "bill_306");
                ls_sql = string.Format("select message from {0}.system_config where code='MS'", sqlca.Database);
                ls_ms = sqlca.GetString(ls_sql);

                // card_face must be given, and stopdate must parse as a date and time.
                if (js.GetString("card_face") == string.Empty)
                    throw new ServerWarningException("请求卡号无效!");
                if (!base_function.IsDateTime(js.GetString("stopdate")))
                    throw new ServerWarningException("会员有效期不正确!");

                // The bill fields are set on the request itself, which then serves as the row for
                // every insert. orderid is the request's nonce and kd is a fresh GUID.
                js["corpid"] = ls_CorpID;
                js["id"] = ls_id;
                js["busdate"] = DateTime.Today;
                js["organ"] = ls_ms;
                js["operator"] = "API";
                js["verifier"] = "API";
                js["treasurer"] = "";
                js["recdate"] = DateTime.Now;
                js["remark"] = "";
                js["orderid"] = js["nonce"];
                js["organ_code"] = ls_ms;
                js["bill_type"] = "会员资料修正单";
                js["card_id"] = "";
                js["kd"] = base_function.GenerateGUID();
                js["tick"] = 100;
                js["face_new"] = "";
                js["name"] = js["name"] ?? "";

                // 获取卡务及该卡务对应的会员资料
                ls_sql = string.Format("select * from vip_cards where card_face='{0}'", SqlLiteral(js["card_face"]));
                ret = sqlca.GetSQLJSon(ls_sql);
                if (ret == null || ret.Count <= 0)
                    throw new ServerWarningException("卡号不存在");
                // Fields of the card row fill in only the keys the request lacks, so values sent
                // by the caller win over the stored ones.
                foreach (var o in ret.FirstOrDefault())
                {
                    if (!js.ContainsKey(o.Key))
                        js[o.Key] = o.Value;
                }
                // The detail row vip_modify_chi is built first. Its card_id, blanked above, is
                // then set from vip_cards by the update that follows.
                ls_sql = ForestJson.to_sql(js, "vip_modify_chi", "", "corpid,id,card_id,card_face,face_new,card_type,agent_type,customer_id,name,id_type,id_card,vip_type,operator,state,sex,birthday,married,mobile,homephone,workphone,fax,email,postcode,province,city,district,address,integral_state,job,income,manager,recdate,stopdate,vip_card,english_name,employer,occupation,agents_name,hobby,qualification,qq,wechatno,openid,organ,depart,remark,kd,tick");
                sb1.AppendLine(ls_sql);
                ls_sql = string.Format(@"update {0}.vip_modify_chi inner join {0}.vip_cards vip_cards on vip_cards.card_face='{2}'
					set {0}.vip_modify_chi.card_id=vip_cards.card_id
					where {0}.vip_modify_chi.id='{1}';", sqlca.Database, ls_id, SqlLiteral(js.GetString("card_face")));
                sb1.AppendLine(ls_sql);
                // remark is empty in the detail row and set to 微信在线修改 only after that row is
                // built, so the text lands only in the header row vip_modify_fath.
                js["remark"] = "微信在线修改";
                ls_sql = ForestJson.to_sql(js, "vip_modify_fath", "", "corpid,id,busdate,organ,operator,verifier,treasurer,recdate,ver_date,tre_date,remark,orderid,organ_code,bill_type");
                sb1.AppendLine(ls_sql);
                // The new stopdate is written to the card, and all statements run in one
                // ExecuteTransaction call.
                ls_sql = string.Format("update {0}.vip_cards set stopdate='{2}' where card_face='{1}';", sqlca.Database, SqlLiteral(js["card_face"]), SqlLiteral(js["stopdate"]));
                sb1.AppendLine(ls_sql);
                // 审核更新与会员资料进行自动化的
                sqlca.ExecuteTransaction(sb1.ToString());
                return new xdic("ReturnCode", "OK");
            } // End of using
        }

        /// <summary>
        /// 自动修改会员资料的手机号，本功能只允许微会员的会员资料做修正，会产生会员修改单
        /// .由于会员修改单的单据号是带会员ID的，因此还本功能只面向合作公司提供使用
        /// </summary>
        public override object ModifyVipMobile(object obj1)
        {
            string ls_CorpID = string.Empty;
            string ls_sql = string.Empty;
            string ls_id = string.Empty;
            string ls_ms = string.Empty;
            string ls_customer_id = string.Empty;
            StringBuilder sb1 = new StringBuilder();
            xdic js = null;
            xdic dic_customer = null;
            List<xdic> ret = null;

            using (SQLDbConnection sqlca = new SQLDbConnection())
            {
                // Reaches the corp database, bill number and MS the same way as ModifyVipInfo, and
                // needs the same card_face and stopdate.
                sqlca.Open();
                js = obj1 as xdic;
                ls_sql = "select message from unpointx.system_config where code='CORPID'";
                ls_CorpID = sqlca.GetString(ls_sql);
                sqlca.Database = "db" + ls_CorpID;
                sqlca.BaseConnection.ChangeDatabase(sqlca.Database);
                ls_id = sqlca.GetServerBillid(ls_CorpID, "bill_306");
                ls_sql = string.Format("select message from {0}.system_config where code='MS'", sqlca.Database);
                ls_ms = sqlca.GetString(ls_sql);

                if (js.GetString("card_face") == string.Empty)
                    throw new ServerWarningException("请求卡号无效!");
                if (!base_function.IsDateTime(js.GetString("stopdate")))
                    throw new ServerWarningException("会员有效期不正确!");

                js["corpid"] = ls_CorpID;
                js["id"] = ls_id;
                js["busdate"] = DateTime.Today;
                js["organ"] = ls_ms;
                js["operator"] = "API";
                js["verifier"] = "API";
                js["treasurer"] = "";
                js["recdate"] = DateTime.Now;
                js["remark"] = "";
                js["orderid"] = js["nonce"];
                js["organ_code"] = ls_ms;
                js["bill_type"] = "会员资料修正单";
                js["card_id"] = "";
                js["kd"] = base_function.GenerateGUID();
                js["tick"] = 100;
                js["face_new"] = "";
                js["name"] = js["name"] ?? "";

                // 获取卡务及该卡务对应的会员资料
                ls_sql = string.Format("select * from vip_cards where card_face='{0}'", SqlLiteral(js["card_face"]));
                ret = sqlca.GetSQLJSon(ls_sql);
                if (ret == null || ret.Count <= 0)
                    throw new ServerWarningException("卡号不存在");
                foreach (var o in ret.FirstOrDefault())
                {
                    if (!js.ContainsKey(o.Key))
                        js[o.Key] = o.Value;
                }
                // 读取会员资料
                ls_customer_id = js.GetString("customer_id");
                // The card must point to a member record; customer_id comes from the card row
                // merged in above.
                if (string.IsNullOrEmpty(ls_customer_id))
                    throw new ServerWarningException("会员资料不存在,不允许进行本项操作!");
                ls_sql = string.Format("select * from vip_customers where id='{0}'", SqlLiteral(ls_customer_id));
                ret = sqlca.GetSQLJSon(ls_sql);
                dic_customer = ret != null ? ret.FirstOrDefault() : null;
                if (dic_customer == null)
                    throw new ServerWarningException("会员资料不存在,不允许进行本项操作!");
                // old_mobile must equal the stored mobile, and new_mobile must be exactly 11
                // characters.
                if( dic_customer.GetString("mobile") != js.GetString("old_mobile"))
                    throw new ServerWarningException("会员旧手机号校验不通过!");
                if( js.GetString("new_mobile").Length!=11)
                    throw new ServerWarningException("手机号似乎不正确!");
                // Member fields overwrite the request, except id, which keeps the bill number
                // taken above. This copy also puts the old mobile back, so mobile is set to
                // new_mobile only afterwards.
                foreach (var o in dic_customer)
                {
                    if (o.Key.ToLower() == "id")
                        continue;
                    js[o.Key] = o.Value;
                }
                js["mobile"] = js["new_mobile"];

                ls_sql = ForestJson.to_sql(js, "vip_modify_chi", "", "corpid,id,card_id,card_face,face_new,card_type,agent_type,customer_id,name,id_type,id_card,vip_type,operator,state,sex,birthday,married,mobile,homephone,workphone,fax,email,postcode,province,city,district,address,integral_state,job,income,manager,recdate,stopdate,vip_card,english_name,employer,occupation,agents_name,hobby,qualification,qq,wechatno,openid,organ,depart,remark,kd,tick");
                sb1.AppendLine(ls_sql);
                ls_sql = string.Format(@"update {0}.vip_modify_chi inner join {0}.vip_cards vip_cards on vip_cards.card_face='{2}'
					set {0}.vip_modify_chi.card_id=vip_cards.card_id
					where {0}.vip_modify_chi.id='{1}';", sqlca.Database, ls_id, SqlLiteral(js.GetString("card_face")));
                sb1.AppendLine(ls_sql);
                js["remark"] = "微信在线修改";
                ls_sql = ForestJson.to_sql(js, "vip_modify_fath", "", "corpid,id,busdate,organ,operator,verifier,treasurer,recdate,ver_date,tre_date,remark,orderid,organ_code,bill_type");
                sb1.AppendLine(ls_sql);
                // The member record gets the new mobile; none of these statements updates the
                // vip_cards row.
                ls_sql = string.Format("update {0}.vip_customers set mobile='{2}' where id='{1}';", sqlca.Database, SqlLiteral(ls_customer_id), SqlLiteral(js["mobile"]));
                sb1.AppendLine(ls_sql);
                // 提交修正内容
                sqlca.ExecuteTransaction(sb1.ToString());
                return new xdic("ReturnCode", "OK");
            } // End of using
        }
    }
}
