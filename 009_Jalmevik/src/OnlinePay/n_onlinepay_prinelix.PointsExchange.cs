/*
 * Handles the member side of coupon campaigns: listing the rules active now, showing one rule, and
 * redeeming a rule for a member card. GetExchangeRules and GetExchangeRuleInfo take the member's
 * points and balance and the matching rules, then add the coupons this card already received in
 * each rule's counting window. ExchangeCoupon checks the rule, the overall and per-member caps and
 * the points balance. It then builds one SQL batch (grant record, coupons, coupon ledger, points
 * deduction) and runs it in a single transaction that a negative points total rolls back. All
 * three read the connection passed as __sqlca, the instance's organ and corpid, and SqlText for
 * quoting request values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;
using Jalmevik.Forest;
using System.ServiceProcess;
using System.Data.Common;
using app;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Data;
using g.sale;

namespace Jalmevik.OnlinePay
{
    public partial class n_onlinepay_prinelix : n_onlinepay_mispay
    {
        /// <summary>
        /// Takes the IsOnliePayRunning lock only to return null, so callers get null whatever
        /// object they pass.
        /// </summary>
        public override object AccountCardCalculate(object obj1)
        {
            lock (IsOnliePayRunning)
            {
                return null;
            }
        }

        /// <summary>
        /// Makes a value fit inside a single-quoted MySQL literal: backslashes are doubled first,
        /// then quotes, so a trailing backslash cannot escape the closing quote; e.g. O'Ne\ becomes
        /// O''Ne\\. Null becomes an empty string, so a missing key queries for ''.
        /// </summary>
        private static string SqlText(string value)
        {
            if (value == null) return string.Empty;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Reads four cryptographic random bytes as an unsigned 32-bit number and reduces it modulo
        /// maxValue, giving 0 to maxValue-1; e.g. 1234567890 % 100000 = 67890. maxValue must be
        /// positive, since zero throws DivideByZeroException.
        /// </summary>
        private static int SecureNext(int maxValue)
        {
            byte[] bytes = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)maxValue);
        }

        /// <summary>
        /// 获取应用的规则
        /// </summary>
        public override object GetExchangeRules(object __sqlca, object as_parm)
        {

            List<xdic> list = new List<xdic>();
            xdic prm = as_parm as xdic;
            string sql = string.Empty;
            string ls_title = string.Empty;
            string start_date = string.Empty;
            string end_date = string.Empty;
            string ls_num = string.Empty;
            string ls_type = string.Empty;
            // A null argument, or one that is not an xdic, is rejected before any query runs.
            if (prm == null)
            {
                throw new ServerWarningException("请求参数不正确!");
            }
            SQLDbConnection dc = __sqlca as SQLDbConnection;
            // Maps the request type to the bill_type title stored on rules; an unknown or missing
            // type leaves ls_title empty, so the rule query then matches bill_type=''.
            switch (prm.GetString("type"))
            {
                case "exchange":
                    ls_title = "积分兑换规则设定";
                    break;
                case "take":
                    ls_title = "领券规则设定";
                    break;
                case "snatch":
                    ls_title = "抢券规则设定";
                    break;
            };
            //获取会员的积分信息
            sql = string.Format("select integral_all,card_money from vip_cards where card_face='{0}'", SqlText(prm.GetString("card_face")));
            // The card's points and balance are copied into prm so the response carries them
            // beside the rules; if no card matches, prm is returned without these keys.
            List<xdic> r_list = dc.GetSQLJSon(sql);
            if (r_list != null && r_list.Count > 0)
            {
                foreach (var kv in r_list[0])
                {
                    prm[kv.Key] = kv.Value;
                }
            }

            // Selects rules of the chosen bill type for this organ that are active today and
            // within today's HH:mm window, with an unexpired coupon type. The name falls back to
            // the code and an empty end time shows as 23:59. avail_qty is amount minus every
            // coupon ever issued for the rule across all members, and num is a placeholder filled
            // per row below.
            sql = string.Format(@"select 
	wkq_rule.billid as ruleid,
	wkq_rule.code,
	(case when ifnull(wkq_rule.name,'')='' then wkq_rule.code else wkq_rule.name end) as name,
	wkq_rule.amount,
	wkq_rule.integral_pre,
	wkq_rule.price,
	wkq_rule.MAXAMOU_BUY as MAXAMOU_BUY,
	wkq_rule.remark,
	wkq_type.sum_sell,
	concat(date_format(wkq_rule.startdate,'%Y-%m-%d '),ifnull(wkq_rule.starttime,'')) as startdate,
	concat(date_format(wkq_rule.enddate,'%Y-%m-%d '),(case when ifnull(wkq_rule.endtime,'')='' then '23:59' else wkq_rule.endtime end)) as enddate,
	0 as num,
	wkq_rule.amount - ifnull((select count(wkq_list.card_num) from wkq_list where wkq_list.reqid=wkq_rule.billid and wkq_list.card_type=wkq_rule.code),0) as avail_qty,
	wkq_rule.type,
	wkq_rule.fs
from wkq_rule,wkq_type
where 
	wkq_rule.startdate<=date_format(now(),'%Y-%m-%d') 
	and wkq_rule.enddate>=date_format(now(),'%Y-%m-%d')
	and wkq_rule.starttime<=date_format(now(),'%H:%i')
	and wkq_rule.endtime>=date_format(now(),'%H:%i')
	and wkq_type.enddate>=date_format(now(),'%Y-%m-%d')
	and wkq_rule.bill_type='{1}'
	and wkq_rule.code=wkq_type.id
	and wkq_rule.organ='{2}'", prm.GetString("card_face"), ls_title, this.organ);
            list = dc.GetSQLJSon(sql);
            //计算已兑换卡券数量
            foreach (xdic r in list)
            {
                // Picks the window for counting this member's coupons: today for the daily type,
                // Monday to Sunday of this week for the weekly type, otherwise the rule's own
                // dates. Sunday has DayOfWeek 0, so tday is -1 and is mapped to 6, going back six
                // days to Monday; Wednesday gives 2, back two days.
                ls_type = r.GetString("type");
                switch (ls_type)
                {
                    case "每日限量":
                        start_date = DateTime.Today.ToString("yyyy-MM-dd");
                        end_date = start_date;
                        break;
                    case "每周限量":
                        int tday = (int)DateTime.Today.DayOfWeek - 1;
                        var time1 = DateTime.Today.AddDays(0 - (tday == -1 ? 6 : tday));
                        start_date = time1.ToString("yyyy-MM-dd");
                        end_date = time1.AddDays(6).ToString("yyyy-MM-dd");
                        break;
                    default:
                        start_date = r.GetDateTime("startdate").ToString("yyyy-MM-dd");
                        end_date = r.GetDateTime("enddate").ToString("yyyy-MM-dd");
                        break;
                }
                // The upper bound is the day after end_date, exclusive, so records at any time on
                // end_date are counted.
                sql = $@"select count(wkq_list.card_num) from wkq_list where wkq_list.card_face='{SqlText(prm.GetString("card_face"))}'
					and wkq_list.recdate>='{start_date}' 
					and wkq_list.recdate<date_add('{end_date}',interval 1 day) 
					and wkq_list.reqid='{r.GetString("ruleid")}'
					and wkq_list.card_type='{r.GetString("code")}'";
                ls_num = dc.GetString(sql);
                // An empty or non-numeric count is treated as 0 so int.Parse cannot throw.
                if (ls_num == string.Empty || !xapi.IsNumber(ls_num))
                {
                    ls_num = "0";
                }
                r["num"] = int.Parse(ls_num);
            }

            // Returns the request dictionary itself, now carrying the card fields and the rule
            // list under "rules".
            prm["rules"] = list;

            return prm;
        }

        /// <summary>
        /// 获取应用的规则
        /// </summary>
        public override object GetExchangeRuleInfo(object __sqlca, object as_parm)
        {

            List<xdic> list = new List<xdic>();
            xdic prm = as_parm as xdic;
            string sql = string.Empty;
            string start_date = string.Empty;
            string end_date = string.Empty;
            string ls_num = string.Empty;
            string ls_type = string.Empty;
            if (prm == null)
            {
                throw new ServerWarningException("请求参数不正确!");
            }
            SQLDbConnection dc = __sqlca as SQLDbConnection;

            //获取会员的积分信息
            sql = string.Format("select integral_all,card_money from vip_cards where card_face='{0}'", SqlText(prm.GetString("card_face")));
            List<xdic> r_list = dc.GetSQLJSon(sql);
            if (r_list != null && r_list.Count > 0)
            {
                foreach (var kv in r_list[0])
                {
                    prm[kv.Key] = kv.Value;
                }
            }

            // Looks up the single rule whose billid equals the request's RuleID, still only if it
            // belongs to this organ and is active today within its HH:mm window. Unlike the list
            // query, it does not filter on bill type or the coupon type's end date, and it adds
            // wkq_type.rule.
            sql = string.Format(@"select 
	wkq_rule.billid as ruleid,
	wkq_rule.code,
	(case when ifnull(wkq_rule.name,'')='' then wkq_rule.code else wkq_rule.name end) as name,
	wkq_rule.amount,
	wkq_rule.integral_pre,
	wkq_rule.price,
	wkq_rule.MAXAMOU_BUY as MAXAMOU_BUY,
	wkq_type.rule,
	wkq_rule.remark,
	wkq_type.sum_sell,
	concat(date_format(wkq_rule.startdate,'%Y-%m-%d '),ifnull(wkq_rule.starttime,'')) as startdate,
	concat(date_format(wkq_rule.enddate,'%Y-%m-%d '),(case when ifnull(wkq_rule.endtime,'')='' then '23:59' else wkq_rule.endtime end)) as enddate,
	0 as num,
	wkq_rule.amount - ifnull((select count(wkq_list.card_num) from wkq_list where wkq_list.reqid=wkq_rule.billid and wkq_list.card_type=wkq_rule.code),0) as avail_qty,
	wkq_rule.type,
	wkq_rule.fs
from wkq_rule,wkq_type
where wkq_rule.billid='{0}'
	and wkq_rule.code=wkq_type.id
	and wkq_rule.startdate<=date_format(now(),'%Y-%m-%d') 
	and wkq_rule.enddate>=date_format(now(),'%Y-%m-%d')
	and wkq_rule.starttime<=date_format(now(),'%H:%i')
	and wkq_rule.endtime>=date_format(now(),'%H:%i')
	and wkq_rule.organ='{2}'", SqlText(prm.GetString("RuleID")), prm.GetString("card_face"), this.organ);
            list = dc.GetSQLJSon(sql);
            //计算已兑换卡券数量
            foreach (xdic r in list)
            {
                // Same counting windows as in GetExchangeRules: daily, Monday-to-Sunday weekly, or
                // the rule's own dates.
                ls_type = r.GetString("type");
                switch (ls_type)
                {
                    case "每日限量":
                        start_date = DateTime.Today.ToString("yyyy-MM-dd");
                        end_date = start_date;
                        break;
                    case "每周限量":
                        int tday = (int)DateTime.Today.DayOfWeek - 1;
                        var time1 = DateTime.Today.AddDays(0 - (tday == -1 ? 6 : tday));
                        start_date = time1.ToString("yyyy-MM-dd");
                        end_date = time1.AddDays(6).ToString("yyyy-MM-dd");
                        break;
                    default:
                        start_date = r.GetDateTime("startdate").ToString("yyyy-MM-dd");
                        end_date = r.GetDateTime("enddate").ToString("yyyy-MM-dd");
                        break;
                }
                sql = $@"select count(wkq_list.card_num) from wkq_list where wkq_list.card_face='{SqlText(prm.GetString("card_face"))}'
					and wkq_list.recdate>='{start_date}' 
					and wkq_list.recdate<date_add('{end_date}',interval 1 day) 
					and wkq_list.reqid='{r.GetString("ruleid")}'
					and wkq_list.card_type='{r.GetString("code")}'";
                ls_num = dc.GetString(sql);
                if (ls_num == string.Empty || !xapi.IsNumber(ls_num))
                {
                    ls_num = "0";
                }
                r["num"] = int.Parse(ls_num);
            }

            // FirstOrDefault puts the first row, or null when nothing matched, under "data".
            prm["data"] = list == null ? null : list.FirstOrDefault();

            return prm;
        }

        /// <summary>
        /// 积分兑换
        /// </summary>
        public override object ExchangeCoupon(object __sqlca, object as_parm)
        {
            xdic prm = null;
            string ls_billid = string.Empty;
            SQLDbConnection dc = __sqlca as SQLDbConnection;
            string sql = string.Empty;
            string num_table = string.Empty;
            StringBuilder sb = new StringBuilder();
            string ls_rule_id = string.Empty;
            List<xdic> list = null;
            string start_date = string.Empty;
            string end_date = string.Empty;
            string cur_card_type = string.Empty;
            decimal ld_total = 0;
            decimal ld_curamou = 0;
            decimal limit;
            string resume = string.Empty;
            // The connection is checked before the request is parsed.
            if (dc == null)
            {
                throw new ServerWarningException("数据库连接");
            }
            // Accepts either an xdic or a JSON string; any other type leaves prm null and is
            // rejected below.
            if (as_parm is xdic)
            {
                prm = as_parm as xdic;
            }
            else if (as_parm is string)
            {
                prm = xjson.to_object(as_parm as string) as xdic;
            }
            if (prm == null)
            {
                throw new ServerWarningException("无效的请求参数");
            }
            ls_rule_id = prm.GetString("ruleid");
            //预判一次规则信息
            sql = $"select * from wkq_rule where billid='{SqlText(ls_rule_id)}'";
            list = dc.GetSQLJSon(sql);
            if (list == null || list.Count <= 0)
            {
                throw new ServerWarningException("活动规则无效!");
            }
            xdic rule_r = list[0];
            //判断活动是否已开始
            if (rule_r.GetDateTime("startdate") > DateTime.Today)
            {
                throw new ServerWarningException("该活动还未开始!");
            }
            //判断活动是否已结束
            if (rule_r.GetDateTime("enddate") < DateTime.Today)
            {
                throw new ServerWarningException("该活动已结束!");
            }
            limit = rule_r.GetDecimal("amount");
            // These "date time" strings serve only the grab-time checks; the limit switch below
            // overwrites both.
            start_date = rule_r.GetDateTime("startdate").ToString("yyyy-MM-dd") + " " + rule_r.GetString("starttime");
            end_date = rule_r.GetDateTime("enddate").ToString("yyyy-MM-dd") + " " + rule_r.GetString("endtime");
            //首先判断抢券时间
            if (rule_r.GetString("bill_type") == "抢券规则设定" && DateTime.Parse(start_date) > DateTime.Now)
            {
                throw new ServerWarningException("还未到抢券时间!");
            }
            //首先判断抢券时间
            if (rule_r.GetString("bill_type") == "抢券规则设定" && DateTime.Parse(end_date) < DateTime.Now.AddMinutes(-1))
            {
                throw new ServerWarningException("抢券活动已结束!");
            }

            cur_card_type = rule_r.GetString("code");

            // Labels the coupon records as grab, points exchange, or, for any other bill type,
            // take.
            resume = rule_r.GetString("bill_type") == "抢券规则设定" ? "抢券" : (rule_r.GetString("bill_type") == "积分兑换规则设定" ? "积分兑换" : "领券");

            //判断卡券类型
            sql = $"select * from wkq_type where id='{cur_card_type}'";
            list = dc.GetSQLJSon(sql);
            if (list == null || list.Count <= 0)
            {
                throw new ServerWarningException("卡券类型无效!");
            }
            //获取会员的book_id和card_id
            sql = $"select book_id,card_id,integral_all from vip_cards where card_face='{SqlText(prm.GetString("card_face"))}'";
            list = dc.GetSQLJSon(sql);
            if (list == null || list.Count <= 0)
            {
                throw new ServerWarningException("会员卡资料无效!");
            }
            string book_id = list[0].GetString("book_id");
            string cardid = list[0].GetString("card_id");
            decimal integral_all = list[0].GetDecimal("integral_all");
            //判断规则中的可兑换次数
            switch (rule_r.GetString("type"))
            {
                case "每日限量":
                    start_date = DateTime.Today.ToString("yyyy-MM-dd");
                    end_date = DateTime.Today.ToString("yyyy-MM-dd");
                    break;
                case "每周限量":
                    int tday = (int)DateTime.Today.DayOfWeek - 1;
                    var time1 = DateTime.Today.AddDays(0 - (tday == -1 ? 6 : tday));
                    start_date = time1.ToString("yyyy-MM-dd");
                    end_date = time1.AddDays(6).ToString("yyyy-MM-dd");
                    break;
                case "每月限量":
                    start_date = DateTime.Today.ToString("yyyy-MM-01");
                    end_date = DateTime.Parse(start_date).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
                    break;
                default:
                    start_date = rule_r.GetString("startdate");
                    end_date = rule_r.GetString("enddate");
                    break;
            }
            //计算可兑换次数
            sql = string.Format(@"select 
					sum(encouragemen_chi.times) as total_amou,
					sum(case when encouragemen_chi.card_id='{1}' and encouragemen_fath.busdate>='{2}' and encouragemen_fath.busdate<='{3}' then encouragemen_chi.times else 0 end) as cur_amou 
				from encouragemen_chi,encouragemen_fath 
				where encouragemen_fath.supply_id='{0}'
					and encouragemen_chi.id=encouragemen_fath.id", SqlText(ls_rule_id), cardid, start_date, end_date);
            list = dc.GetSQLJSon(sql);
            if (list != null && list.Count > 0)
            {
                ld_total = list[0].GetDecimal("total_amou");
                ld_curamou = list[0].GetDecimal("cur_amou");
            }
            // A missing, zero or negative qty becomes 1.
            if (prm.GetDecimal("qty") <= 0)
            {
                prm["qty"] = 1;
            }
            decimal ld_qty = prm.int32("qty");
            // The overall cap applies only when amount is positive; e.g. amount 100 with 98
            // granted and qty 3 gives 101 and is refused.
            if (limit > 0 && ld_total + ld_qty > limit)
            {
                throw new ServerWarningException("手慢了,已被抢完!");
            }

            // The per-member cap always applies; e.g. maxamou_buy 2 with one grant in the window
            // allows qty 1 but refuses qty 2.
            if (ld_curamou + ld_qty > rule_r.GetDecimal("maxamou_buy"))
            {
                throw new ServerWarningException("您已领过券了!");
            }

            // The bill number comes from the server counter bill_330 for this corpid, and an empty
            // result means none was issued.
            num_table = "bill_330";
            //获取票据号
            ls_billid = dc.GetServerBillid(this.corpid, num_table);
            if (ls_billid == string.Empty)
            {
                throw new ServerWarningException("获取票据号失败!");
            }
            // prm is the row source for every insert; to_sql takes only the listed columns, so the
            // order of assignments matters, e.g. state is "正常" for wkq_list, 1 for account_wkq and
            // -1 for account_integral.
            prm["id"] = ls_billid;
            prm["book_id"] = book_id;
            prm["card_id"] = cardid;
            prm["nature"] = "";
            prm["unit"] = "元";
            prm["price"] = rule_r["price"];
            prm["integral_pre"] = rule_r["integral_pre"];
            prm["card_money"] = rule_r["price"];
            prm["times"] = prm["qty"];
            prm["orderid"] = "";
            prm["kd"] = base_function.GenerateGUID().ToLower();
            prm["tick"] = 100;
            // The child row records times = qty under the new id; the limit query above sums
            // these.
            sql = ForestJson.to_sql(prm, "ENCOURAGEMEN_CHI", "",
                "id,card_id,nature,unit,price,integral_pre,times,orderid,kd,tick");
            sb.AppendLine(sql);

            //ENCOURAGEMEN_FATH
            prm["busdate"] = DateTime.Today;
            prm["organ"] = sys_config["organ"];
            prm["vip_type"] = "01";
            prm["type"] = "微卡券返利";
            prm["rule"] = prm["code"];
            prm["operator"] = "SYSTEM";
            prm["verifier"] = "SYSTEM";
            // recdate is fixed once here; the validity update below matches coupons on this exact
            // string, so it must not be reassigned in between.
            prm["recdate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            prm["ver_date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            prm["supply_id"] = ls_rule_id;
            prm["remark"] = "微会员积分兑换";
            prm["organ_code"] = sys_config["organ"];
            prm["bill_type"] = "微卡券发放登记单";
            sql = ForestJson.to_sql(prm, "ENCOURAGEMEN_FATH", "",
                "ID,BUSDATE,ORGAN,TYPE,OPERATOR,VERIFIER,RECDATE,VER_DATE,SUPPLY_ID,REMARK,ORGAN_CODE,BILL_TYPE");
            sb.AppendLine(sql);

            prm["card_type"] = cur_card_type;
            prm["startdate"] = rule_r["startdate"];
            prm["enddate"] = rule_r["enddate"];
            prm["state"] = "正常";
            prm["resume"] = resume;
            prm["nature"] = "";
            prm["acceptid"] = "";
            prm["sum_sell"] = 0;
            prm["money"] = prm["card_money"];
            prm["reqid"] = ls_rule_id;
            // Each unit of times adds one coupon row and one coupon ledger row. card_num is
            // yyMMddHHmmss, then five random digits, then a three-digit index, 20 characters in
            // all; e.g. random 42 on iteration 2 ends in 00042002.
            for (int i = 1; i <= prm.int32("times"); i++)
            {
                prm["billid"] = ls_billid;
                prm["busdate"] = DateTime.Now;
                prm["card_num"] = DateTime.Now.ToString("yyMMddHHmmss") + SecureNext(100000).ToString("D05") + i.ToString("D03");
                prm["state"] = "正常";
                // For this corpid and weekly rules, each coupon's validity becomes the current
                // Monday-to-Sunday window instead of the rule's dates.
                if (corpid == "502160" && rule_r.GetString("type") == "每周限量")
                {
                    prm["startdate"] = start_date;
                    prm["enddate"] = end_date;
                }
                // A rule valid only on its issue day sets both dates to today, after the weekly
                // branch, so it takes precedence there.
                switch (rule_r.GetString("fs"))
                {
                    case "当日有效":
                        prm["startdate"] = DateTime.Today;
                        prm["enddate"] = DateTime.Today;
                        break;
                }
                sql = ForestJson.to_sql(prm, "wkq_list", "",
                    "organ,book_id,card_id,card_face,card_type,card_num,card_money,recdate,startdate,enddate,state,reqid");
                sb.AppendLine(sql);
                // The ledger row uses state 1 and its own kd; state goes back to "正常" at the top
                // of the next iteration.
                prm["state"] = 1;
                prm["kd"] = base_function.GenerateGUID().ToLower();
                sql = ForestJson.to_sql(prm, "account_wkq", "",
                    "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,kd");
                sb.AppendLine(sql);
            }

            //判断是否扣积分
            if (rule_r.GetDecimal("integral_pre") > 0)
            {
                prm["state"] = -1;
                prm["code"] = "";
                prm["sum_price"] = 0;
                prm["integral"] = rule_r.GetDecimal("integral_pre") * prm.int32("times");
                if (prm.GetDecimal("integral") > integral_all)
                {
                    throw new ServerWarningException("积分不足,不能完成兑换!");
                }
                prm["posid"] = "";
                prm["receid"] = "";
                prm["receipt"] = "";
                sql = ForestJson.to_sql(prm, "account_integral", "",
                    "busdate,book_id,card_id,card_face,organ,code,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd");
                sb.AppendLine(sql);
                sql = $"update {dc.Database}.vip_cards set integral_all = ifnull(integral_all,0) - {rule_r.GetDecimal("integral_pre") * prm.int32("times")} where card_id='{cardid}'; ";
                sb.AppendLine(sql);
            }
            //每周限量的活动时间，以最后一次领取为准,置于此处需判断最后一次领取时间
            if (rule_r.GetString("type") != "每周限量")
            {
                sql = $@"update wkq_list inner join wkq_type on wkq_type.id='{cur_card_type}'
						set wkq_list.startdate=wkq_type.startdate,wkq_list.enddate=wkq_type.enddate
					where wkq_list.card_type='{cur_card_type}' and wkq_list.recdate='{prm["recdate"]}'";
                sb.AppendLine(sql);
            }
            //执行语句
            System.Data.Common.DbConnection cnn = (dc as xda).BaseConnection;
            var comm = cnn.BeginTransaction();
            try
            {
                DbCommand cmd = cnn.CreateCommand();
                cmd.Transaction = comm;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sb.ToString();
                cmd.CommandTimeout = 999999;
                int i = cmd.ExecuteNonQuery();

                //判断扣减后积分是否不足
                sql = $"select sum(integral*state) from {dc.Database}.account_integral where card_id='{cardid}'";
                decimal ld_count = dc.GetDecimal(sql);
                if (ld_count < 0)
                {
                    throw new WarningException("会员积分不足!");
                }
                comm.Commit();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                // Any failure, including the points check, undoes every statement of the batch
                // before the exception is rethrown.
                comm.Rollback();
                throw ex;
            }
            finally
            {
                comm.Dispose();
            }

            // Success returns only ReturnCode "true"; every refusal reaches the caller as an
            // exception.
            xdic prm1 = new xdic("ReturnCode", "true");

            return prm1;
        }

    }
}
