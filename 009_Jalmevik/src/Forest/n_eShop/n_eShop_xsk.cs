/*
 * Connects the local store system to an online mall's open API, using JSON over HTTP in both
 * directions. Outbound, ReplaceSQL supplies incremental queries for commodities, stock and member
 * cards. StartProcess then renames the resulting row fields to the API's names, signs the body
 * with MD5 of body plus secret, posts it, and throws unless resCode is "200". Inbound,
 * StartReceive pages through sales and point records, CreateResponse turns each page into local
 * rows, and GetReceiveOtherResult supplies follow-up SQL that fills fields the API lacks. Every
 * call that reads the AgentID setting overwrites the static ProtocolType, which later posts reuse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalmevik;
using g;

namespace Jalmevik.Forest.n_eShop
{
    /// <summary>
    /// 实现客商城(运城)服务类
    /// </summary>
    class n_eShop_xsk : n_eShop
    {
        /// <summary>
        /// 协议类型
        /// </summary>
        public static int ProtocolType = 2;

        /// <summary>
        /// Settings read for "appid", "SecretKey" and "AgentID". It stays null until Init runs or
        /// PushReceiptInfo falls back to config. StartProcess, StartReceive and UpdateOrderStatus
        /// read it with no null check, so Init must come first.
        /// </summary>
        public xdic __config = null;

        #region 构造

        /// <summary>
        /// Sets the three comma-separated capability lists that the base class reads.
        /// </summary>
        public n_eShop_xsk()
        {
            // GetActionList returns these API names, with extras added for specific corpids.
            ActionList = "GetCommodityList,card_info,card_point_journal,card_listcoupon,WxRecharge,wxcard_create,wxcard_create1,GetVipCardsList,VipCardPay,GetOrderStatus,balance,";

            // Each name here is a case handled by both ReplaceSQL and StartProcess.
            SendItems = "commodity_info,stock_info,vip_cards";

            // Each name here is a case handled by StartReceive, CreateResponse and
            // GetReceiveOtherResult.
            ReceiveItems = "sell_waste_day,account_integral";
        }

        /// <summary>
        /// Binds the configuration dictionary used by the send and receive methods.
        /// </summary>
        public override void Init()
        {
            // Shares the same dictionary object as sys_token rather than a copy, so later edits
            // made through either reference are visible in both.
            this.__config = sys_token;
        }

        #endregion 构造

        #region 基础方法
        /// <summary>
        /// 获取客商城支持的 API 列表
        /// </summary>
        /// <returns></returns>
        public override string GetActionList()
        {
            // Starts from the common list, so a corpid with no case below gets exactly ActionList.
            var lds_Str = ActionList;

            switch (corpid)
            {
                #region 个例客户附加 API

                // This corpid additionally exposes "vipdetail".
                case "502160":
                    lds_Str += ",vipdetail,";
                    break;

                    #endregion
            }

            return lds_Str;

        }

        /// <summary>
        /// Verifies an incoming request signature and throws ServerWarningException on mismatch.
        /// The signed string is built from every remaining field of rq, with keys sorted and values
        /// joined as key=value with "&amp;". The secret is then appended as "&amp;appsecrect=" plus
        /// the secret, and the whole string is hashed with MD5.
        /// </summary>
        public override void CheckSign(xdic rq,string as_appsecret, string as_sign)
        {
            string ls_src = string.Empty;
            string ls_sign = string.Empty;

            // When no signature is passed in, the one carried inside the request is used.
            if (as_sign == null || as_sign == string.Empty)
                as_sign = rq.GetString("sign");

            // The sign field must not sign itself, so it is removed. This changes the caller's rq
            // in place.
            if (rq.ContainsKey("sign"))
                rq.Remove("sign");

            // A SortedDictionary orders keys with the default string comparer, so both sides must
            // sort field names the same way for the hashes to match.
            var lo_dt = new SortedDictionary<string, object>();

            foreach (var kvp in rq)
            {
                lo_dt[kvp.Key] = kvp.Value;
            }

            foreach (var kvp in lo_dt)
            {
                //字段名称区分大小写
                ls_src += (ls_src == string.Empty ? string.Empty : "&")
                        + kvp.Key + "=";

                // Nested dictionaries, arrays and lists are signed as their JSON text, so the
                // caller must serialize them identically.
                if ((kvp.Value is xdic || kvp.Value is object[] || kvp.Value is List<object>))
                {
                    ls_src += xjson.to_string(kvp.Value);   //1.先序列化
                }
                else
                {
                    // A null value contributes an empty string, giving "key=" in the signed text.
                    ls_src += kvp.Value == null ? "" : kvp.Value.ToString();
                }
            }

            ls_sign = xapi.md5(ls_src + "&appsecrect=" + as_appsecret);

            if (!SignEquals(ls_sign, as_sign))
                throw new ServerWarningException("签名不正确!");
        }

        /// <summary>
        /// Compares two strings in full rather than stopping at the first differing character. Two
        /// nulls are equal; one null against a string is unequal.
        /// </summary>
        private static bool SignEquals(string a, string b)
        {
            if (a == null || b == null)
                return a == b;

            // A length difference is folded into diff up front. That case fails even though the
            // loop only walks a's length: "ab" against "abc" gives 2^3=1, which is not zero.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ (i < b.Length ? b[i] : 0);

            return diff == 0;
        }

        /// <summary>
        /// Posts each receipt in obj1, which must be an object[] of xdic, as a separate order. Each
        /// receipt's outcome goes to a text file named after its billid. A failed receipt gets
        /// ErrTime, ExceptionTime and ErrorMessage added and the loop moves on. The same array is
        /// returned with those additions.
        /// </summary>
        public override object PushReceiptInfo(object obj1)
        {
            var lds_Into = obj1 as object[];
            string ls_tmpfile = string.Empty;
            string ls_str = string.Empty;
            string ls_res = string.Empty;
            string ls_url = string.Empty;
            string ls_sign = string.Empty;
            string ls_path = string.Empty;
            string ls_appid = string.Empty;
            string ls_AppSecret = string.Empty;
            string ls_AgentType = string.Empty;

            // Unlike the other senders, this method works even when Init was never called.
            if (this.__config == null)
                this.__config = this.config;

            ls_appid = __config.GetString("appid");
            ls_AppSecret = __config.GetString("SecretKey");
            ls_AgentType = __config.GetString("AgentID");

            // A numeric AgentID replaces the static ProtocolType for every later request in the
            // process, not just this one.
            if (ls_AgentType != string.Empty && base_function.IsNumber(ls_AgentType))
                ProtocolType = int.Parse(ls_AgentType);

            ls_url = "https://www.xcooteam.cn/api/retail/openApi/order/store?appid=" + ls_appid;

            foreach (xdic lo_fact in lds_Into)
            {
                try
                {
                    //将billid转换成唯一标示
                    lo_fact["billid"] = lo_fact.GetDateTime("busdate").ToString("yyyyMMdd") + "_" +
                                        lo_fact.GetString("posid") + "_" +
                                        lo_fact.GetString("receipt");

                    //线上客推送请求日志存储目录
                    ls_path = Jalmevik.NoName.ApplicationPath + "\\ReceiptFiles\\" +
                              lo_fact.GetDateTime("busdate").ToString("yyyy-MM-dd");

                    if (!System.IO.Directory.Exists(ls_path))
                        System.IO.Directory.CreateDirectory(ls_path);

                    ls_tmpfile = ls_path + "\\" + lo_fact.GetString("billid") + ".txt";

                    // These lines copy local fields into the API's field names. The original keys
                    // stay in the dictionary and are sent as well.
                    lo_fact["order_sn"] = lo_fact["kd"];
                    lo_fact["card_number"] = lo_fact["card_face"];
                    lo_fact["price"] = lo_fact["sum_price"];
                    lo_fact["remark"] = lo_fact["resume"];
                    lo_fact["time"] = lo_fact["busdate"];

                    // The sales lines are sent under the key "goods".
                    lo_fact.ren("salesitems", "goods");

                    var lds_goods = lo_fact["goods"] as object[];

                    // Rebuilds each sales line: unit price = line total / quantity. For example,
                    // sum_sell 12 and amount 3 give a price of 4.
                    foreach (xdic lo_good in lds_goods)
                    {
                        lo_good["price"] = lo_good.GetDecimal("sum_sell") / lo_good.GetDecimal("amount");
                        lo_good["num"] = lo_good["amount"];
                        lo_good["sum_price"] = lo_good["sum_sell"];
                    }

                    // Tender (payment) details are not part of the order sent to the API.
                    lo_fact.Remove("salestender");

                    var dt_param = new xdic();
                    // The API takes a list under "order", so each request carries exactly one
                    // receipt.
                    dt_param["order"] = new List<xdic> { lo_fact };

                    ls_str = xjson.to_string(dt_param);

                    // Outbound signature: MD5 of the JSON body with the secret appended directly,
                    // with no separator or key name.
                    ls_sign = xapi.md5(ls_str + ls_AppSecret);

                    ls_res = n_httpobject.GetWebMethodResult(ls_url, "POST", null,
                        ls_str, "sign=" + ls_sign, "application/json", ProtocolType);

                    var lo_res = xjson.to_object(ls_res) as xdic;

                    // A reply other than "200" becomes an exception. It is caught below and
                    // recorded on the receipt, so the receipt can be retried.
                    if (lo_res.GetString("resCode") != "200")
                        throw new Exception(lo_res.GetString("msg"));

                    // Clears an older log for this billid before the finally block writes the
                    // successful request and reply.
                    if (System.IO.File.Exists(ls_tmpfile))
                        System.IO.File.Delete(ls_tmpfile);

                    ls_res = ls_str + "\r\n\r\n" + ls_res;
                }
                catch (FatalException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // ErrTime counts failed attempts on the receipt itself, so callers can see how
                    // often a receipt has been retried.
                    lo_fact["ErrTime"] = lo_fact.GetInt32("ErrTime") + 1;
                    lo_fact["ExceptionTime"] = DateTime.Now;
                    lo_fact["ErrorMessage"] = ex.Message + "\r\n\r\n" + ex.StackTrace;

                    // On failure the log holds the receipt with its error fields in place of the
                    // request and reply.
                    ls_res = xjson.to_string(lo_fact);
                }
                finally
                {
                    // Errors while writing the log are swallowed, so logging never interrupts the
                    // loop or masks the original outcome.
                    try
                    {
                        System.IO.File.WriteAllText(ls_tmpfile, ls_url + "\r\n\r\n" + ls_res, System.Text.Encoding.Default);
                    }
                    catch
                    {

                    }
                }
            }

            return lds_Into;
        }
        #endregion 基础方法

        #region 发送到线上商城

        /// <summary>
        /// Returns the query for a send item. Every {0} becomes as_lastdate, so only rows changed
        /// since the last run are selected. Unknown items return as_sql unchanged.
        /// </summary>
        public override string ReplaceSQL(string as_item, string as_sql, string as_lastdate)
        {
            
            switch (as_item)
            {
                case "commodity_info":  //商品资料
                    // Selects commodities registered as '网上商城商品设置' for an organ. A row qualifies
                    // when its setting, the commodity itself, or a promotion for that code and
                    // organ changed. When eShopPriceMode is '同步线下价格模式', the commodity's own prices
                    // are used; otherwise the per-organ prices override them where present.
                    // spec_price comes from a '商品特价促销' promotion active today and is 0 when
                    // salefq_info.type is '0'.
                    as_sql = string.Format(@"select 
						salefq_info.organ,
						commodity.code,
						commodity.main_barcode,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.sort,
						commodity.costprice,
						(case when '{1}'='同步线下价格模式' then commodity.price else ifnull(salefq_info.price,commodity.price) end) as price,
						(case when '{1}'='同步线下价格模式' then commodity.memprice else ifnull(salefq_info.memprice,commodity.memprice) end) as memprice,
						commodity.nature,
						commodity.provider,
						commodity.producer,
						commodity.grade,
						salefq_info.state,
						commodity.mark,
						(case when salefq_info.type='0' then 0 else pop_info.spec_price end) as spec_price,
						pop_info.startdate,
						pop_info.enddate
					from commodity,salefq_info left join pop_info on pop_info.code=salefq_info.code and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.startdate<=date_format(now(),'%Y-%m-%d') and pop_info.bill_type in ('商品特价促销') and pop_info.organ=salefq_info.organ
					where (salefq_info.moditime>='{0}' or commodity.moditime>='{0}' or exists(select 1 from pop_info p1 where p1.moditime>='{0}' and p1.code=commodity.code and p1.organ=salefq_info.organ) ) 
						and salefq_info.bill_type='网上商城商品设置'
						and commodity.code=salefq_info.code
						and commodity.sort in (select code from comm_sort)
						and ifnull(commodity.name,'')<>''
					order by salefq_info.code,
						salefq_info.enddate;", as_lastdate,eShopPriceMode);
                    break;
                case "stock_info":      //库存资料
                    // Three branches are joined with union all. The first covers plain goods. The
                    // second covers component rows, reported under the parent code as id. The
                    // third covers rows whose shop_comm code is the parent itself. stock_amou is
                    // the current stock of the code. sell_amou adds that code's own sales and
                    // returns to its parents' sales and returns multiplied by the per-parent
                    // quantity. conversion is that quantity, or 1 for plain goods.
                    as_sql = string.Format(@"select
						shop_comm.organ,
						shop_comm.depart,
						commodity.code as id,
						shop_comm.code,
						commodity.nature,
						1 as conversion,
						ifnull((select sum(cur_stock.amount) from cur_stock where cur_stock.code=shop_comm.code and cur_stock.depart=shop_comm.depart),0) as stock_amou,
						ifnull((select sum(sell_waste_day.amount) from sell_waste_day where sell_waste_day.code=shop_comm.code and sell_waste_day.depart=shop_comm.depart and sell_waste_day.type in ('单品销售','退货')),0)
								+ ifnull((select sum(sell_waste_day.amount * commodity_chi.amount) from sell_waste_day,commodity_chi where commodity_chi.code=shop_comm.code and commodity_chi.id=sell_waste_day.code and sell_waste_day.depart=shop_comm.depart and sell_waste_day.type in ('单品销售','退货')),0)
								as sell_amou
					from shop_comm,commodity
					where
						commodity.code=shop_comm.code
						and commodity.nature not in ('组装商品','联营号','联营单品','生鲜成品','捆绑商品')
						and (shop_comm.moditime>='{0}'  or commodity.moditime>='{0}' or exists(select 1 from sell_waste_day where sell_waste_day.moditime>='{0}' and sell_waste_day.code=shop_comm.code and sell_waste_day.depart=shop_comm.depart))
						and exists(select 1 from salefq_info where salefq_info.code=shop_comm.code and salefq_info.bill_type='网上商城商品设置' and salefq_info.organ=shop_comm.organ)
					union all
					select
						shop_comm.organ,
						shop_comm.depart,
						commodity_chi.id as id,
						commodity_chi.code,
						commodity.nature as nature,
						commodity_chi.amount as conversion,
						ifnull((select sum(cur_stock.amount) from cur_stock where cur_stock.code=commodity_chi.code and cur_stock.depart=shop_comm.depart),0) as stock_amou,
						ifnull((select sum(sell_waste_day.amount) from sell_waste_day where sell_waste_day.code=commodity_chi.code and sell_waste_day.depart=shop_comm.depart and sell_waste_day.type in ('单品销售','退货')),0)
								+ ifnull((select sum(sell_waste_day.amount * commodity_chi.amount) from sell_waste_day,commodity_chi where sell_waste_day.code=shop_comm.code and commodity_chi.id=sell_waste_day.code and sell_waste_day.depart=shop_comm.depart and sell_waste_day.type in ('单品销售','退货')),0)
								as sell_amou
					from shop_comm,commodity,commodity_chi
					where
						commodity_chi.code=shop_comm.code
						and commodity.code=commodity_chi.id
						and commodity.nature in ('组装商品','捆绑商品','生鲜成品')
						and (shop_comm.moditime>='{0}' or commodity.moditime>='{0}' or exists(select 1 from sell_waste_day where sell_waste_day.moditime>='{0}' and (sell_waste_day.code=commodity_chi.id or sell_waste_day.code=commodity_chi.code) and sell_waste_day.depart=shop_comm.depart))
						and exists(select 1 from salefq_info where salefq_info.code=commodity.code and salefq_info.bill_type='网上商城商品设置' and salefq_info.organ=shop_comm.organ)
					union all
					select
						shop_comm.organ,
						shop_comm.depart,
						commodity_chi.id,
						commodity_chi.code,
						commodity.nature,
						commodity_chi.amount as conversion,
						ifnull((select sum(cur_stock.amount) from cur_stock where cur_stock.code=commodity_chi.code and cur_stock.depart=shop_comm.depart),0) as stock_amou,
						ifnull((select sum(sell_waste_day.amount) from sell_waste_day where sell_waste_day.code=commodity_chi.code and sell_waste_day.depart=shop_comm.depart and sell_waste_day.type in ('单品销售','退货')),0)
								+ ifnull((select sum(sell_waste_day.amount * commodity_chi.amount) from sell_waste_day,commodity_chi where sell_waste_day.code=shop_comm.code and commodity_chi.id=sell_waste_day.code and sell_waste_day.depart=shop_comm.depart and sell_waste_day.type in ('单品销售','退货')),0)
								as sell_amou
					from shop_comm,commodity,commodity_chi
					where
						commodity.code=shop_comm.code
						and commodity.code=commodity_chi.id
						and commodity.nature in ('组装商品','捆绑商品','生鲜成品')
						and (shop_comm.moditime>='{0}' or commodity.moditime>='{0}' or exists(select 1 from sell_waste_day where sell_waste_day.moditime>='{0}' and (sell_waste_day.code=commodity_chi.id or sell_waste_day.code=commodity_chi.code) and sell_waste_day.depart=shop_comm.depart))
						and exists(select 1 from salefq_info where salefq_info.code=commodity.code and salefq_info.bill_type='网上商城商品设置' and salefq_info.organ=shop_comm.organ)
					",as_lastdate);
                    break;
                case "vip_cards":           //会员资料
                    // Selects cards whose card row, customer row or any stored-value bag row
                    // changed. Missing start and stop dates are replaced by fixed defaults.
                    // validType is '-1' for any state other than '正常'. card_pre sums the
                    // card_money of bags with nature '05'.
                    as_sql = string.Format(@"select
VIP_CARDS.BOOK_ID,
VIP_CARDS.CARD_ID,
VIP_CARDS.CARD_FACE,
VIP_CARDS.customer_id,
VIP_CARDS.card_type,
VIP_CARDS.AGENT_TYPE,
VIP_CARDS.vip_type,
VIP_CARDS.PASSWORD,
IFNULL(VIP_CARDS.STARTDATE,'2000-01-01') AS STARTDATE,
VIP_CARDS.ENDDATE,
IFNULL(VIP_CARDS.STOPDATE,'2099-12-31') AS STOPDATE,
VIP_CARDS.OPERATOR,
VIP_CARDS.STATE,
VIP_CARDS.RECDATE,
VIP_CARDS.INTEGRAL_STATE,
VIP_CARDS.INTEGRAL,
VIP_CARDS.INTEGRAL_ALL,
VIP_CARDS.CARD_MONEY,
VIP_CARDS.ORGAN,
VIP_CARDS.REMARK,
VIP_CARDS.VALITIME,
VIP_CARDS.LRC,
(case when vip_cards.state!='正常' then '-1' else '1' end) as validType,
VIP_CUSTOMERS.NAME,
VIP_CUSTOMERS.MOBILE,
VIP_CUSTOMERS.ADDRESS,
VIP_CARDS.MODITIME AS MODITIME,
ifnull((select sum(card_money) from vip_bags where vip_bags.book_id=vip_cards.book_id and vip_bags.nature='05'),0) as card_pre
FROM VIP_CARDS LEFT JOIN VIP_CUSTOMERS ON VIP_CARDS.CUSTOMER_ID=VIP_CUSTOMERS.ID
WHERE (VIP_CARDS.MODITIME>='{0}' 
	OR VIP_CUSTOMERS.MODITIME>='{0}'
	OR EXISTS(SELECT 1 FROM VIP_BAGS WHERE VIP_BAGS.BOOK_ID=VIP_CARDS.BOOK_ID AND VIP_BAGS.MODITIME>='{0}')
	)",as_lastdate);
                    break;
                default:
                    as_sql = as_sql;
                    break;
            }

            return as_sql;
        }

        /// <summary>
        /// Maps the rows for one send item into the API's field names and posts them as one signed
        /// JSON request. It throws WarningException unless the reply's resCode is "200", and
        /// returns null on success. Each call writes a timestamped log under Temp.
        /// </summary>
        public override object StartProcess(string as_item, object obj)
        {
            var ls_Res = string.Empty;
            var ls_str = string.Empty;
            var ls_reqdata = string.Empty;

            var ls_tmpfile = string.Empty;
            var ls_res = string.Empty;
            var ls_url = string.Empty;
            var ls_appid = string.Empty;
            string ls_AppSecret = string.Empty;
            string ls_AgentType = string.Empty;
            string ls_sign = string.Empty;

            ls_appid = __config.GetString("appid");
            ls_AppSecret = __config.GetString("SecretKey");
            ls_AgentType = __config.GetString("AgentID");
            
            // As in PushReceiptInfo, a numeric AgentID resets the shared static ProtocolType.
            if (ls_AgentType != string.Empty && base_function.IsNumber(ls_AgentType))
                ProtocolType = int.Parse(ls_AgentType);

            #region 转换数据

            var lds_Data = (IEnumerable)null;
            var lds_response = new StringBuilder();

            var lo_Data = new xdic();

            switch (as_item)
            {
                case "commodity_info":      //商品资料

                    lds_Data = obj as IEnumerable;

                    foreach (xdic row in lds_Data)
                    {
                        row["number"] = row["code"];
                        row["cost_price"] = row["costprice"];
                        // A positive promotion price becomes the selling price. For example, price
                        // 10 and spec_price 8 give selling_price 8, line_price 10 and is_bargain
                        // 1. Without a promotion, selling_price is 10, line_price is null and
                        // is_bargain is 0.
                        row["selling_price"] = row.GetDecimal("spec_price") > 0 ? row["spec_price"] : row["price"];
                        row["barcode"] = row["main_barcode"];
                        // Only the states '禁用' and '下架' take the item offline; any other state,
                        // including empty, sends "1".
                        row["online_sale"] = row.GetString("state")=="禁用" || row.GetString("state")=="下架" ? "0" : "1";
                        row["store_number"] = row["organ"];
                        row["vip_price"] = row["memprice"];
                        row["line_price"] = row.GetDecimal("spec_price") > 0 ? row["price"] : null;
                        row["is_bargain"] = row.GetDecimal("spec_price") > 0 ? 1 : 0;
                        // The promotion end date is sent with the time set to the end of that day.
                        row["due_time"] = row.GetDateTime("enddate").ToString("yyyy-MM-dd 23:59:59");
                    }

                    lo_Data["goods"] = lds_Data;

                    ls_Res = "https://www.xcooteam.cn/api/retail/openApi/goods/store?appid=" + ls_appid;

                    break;

                case "stock_info":      //库存资料

                    lds_Data = obj as IEnumerable;

                    foreach (xdic row in lds_Data)
                    {
                        // Composite rows use the parent code from the query's id column, so stock
                        // is reported against the sellable item.
                        row["goods_number"] = row["id"];
                        row["store_number"] = row["organ"];

                        switch (row.GetString("nature"))
                        {
                            // For '组装商品', stock is the available quantity divided by the
                            // per-parent quantity, then truncated toward zero. For example,
                            // (10-3)/2 = 3.5 gives 3. A conversion of 0 or less is treated as 1.
                            case "组装商品":
                                row["stock"] = Math.Truncate((row.GetDecimal("stock_amou") 
                                    - row.GetDecimal("sell_amou")) 
                                    / (row.GetDecimal("conversion")>0?row.GetDecimal("conversion"):1));
                                break;
                            // '捆绑商品' and '生鲜成品' use the same division without truncating, so the
                            // same numbers give 3.5.
                            case "捆绑商品":
                            case "生鲜成品":
                                row["stock"] = (row.GetDecimal("stock_amou") 
                                    - row.GetDecimal("sell_amou"))
                                    / (row.GetDecimal("conversion") > 0 ? row.GetDecimal("conversion") : 1); 
                                break;
                            default:
                                // Plain goods send stock minus the day's sales, which can be
                                // negative.
                                row["stock"] = row.GetDecimal("stock_amou") - row.GetDecimal("sell_amou"); 
                                break;
                        }
                    }

                    lo_Data["goods"] = lds_Data;
                    ls_Res = "https://www.xcooteam.cn/api/retail/openApi/goods/stock?appid=" + ls_appid;

                    break;

                case "vip_cards":           //会员资料

                    lds_Data = obj as IEnumerable;

                    foreach (xdic row in lds_Data)
                    {
                        row["card_number"] = row["card_face"];
                        // Missing point, balance or prepaid amounts are sent as 0 rather than
                        // null.
                        row["point"] = row["integral_all"] ?? 0;
                        row["balance"] = row["card_money"] ?? 0;
                        row["balance_vip"] = row["card_pre"] ?? 0;
                    }

                    // Member data goes under "member", where the other two items use "goods".
                    lo_Data["member"] = lds_Data;

                    ls_Res = "https://www.xcooteam.cn/api/retail/openApi/member/info?appid=" + ls_appid;

                    break;
            }

            #endregion

            #region 请求WS

            // An as_item with no case above leaves the URL empty and stops here, before any
            // request is made.
            if (ls_Res == string.Empty)
                throw new ServerWarningException("未正确配置服务器地址,无法继续");

            try
            {
                ls_tmpfile = NoName.ApplicationPath + "\\Temp\\xsk_" +
                             as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";

                ls_reqdata = xjson.to_string(lo_Data);
                ls_sign = xapi.md5(ls_reqdata + ls_AppSecret);

                ls_res = n_httpobject.GetWebMethodResult(ls_Res, "POST", null,
                    ls_reqdata, "sign=" + ls_sign, "application/json", ProtocolType);

                // If the call or the parse throws, lo_Data still holds the request. That has no
                // "200" resCode, so the check below raises the warning.
                lo_Data = xjson.to_object(ls_res) as xdic;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.StackTrace);

                ls_res = ex.Message + "\r\n\r\n";
            }
            finally
            {

                // The log records URL, body, signature, reply or error text, and the protocol
                // value, whether the call succeeded or not.
                System.IO.File.WriteAllText(ls_tmpfile, ls_Res + "\r\n\r\ndata:\r\n" + ls_reqdata +
                    "\r\n\r\nsign:" + ls_sign + "\r\n\r\n" + ls_res + "\r\n\r\n" + ProtocolType);
            }

            if (lo_Data?.GetString("resCode") != "200")
                throw new WarningException(lo_Data?.GetString("resMsg"));

            #endregion

            return null;
        }
        #endregion 发送到线上商城

        #region 线上商城获取
        /// <summary>
        /// Signs an outgoing reply: MD5 of rs, which must be a string, with "&amp;key=" and the
        /// secret appended. For example, "a=1" hashes "a=1&amp;key=" plus the secret.
        /// </summary>
        public override object CreateResponseSign(object rs, string as_appsecret = "", string as_parm = "")
        {
            string ls_signStr = rs as string;
            ls_signStr = ls_signStr + "&key=" + as_appsecret;
            return xapi.md5(ls_signStr);
        }
        /// <summary>
        /// Fetches sales or point records for the window between the startdate and enddate in obj1,
        /// which must be an xdic. Records are fetched in pages of 500 until CreateResponse returns
        /// null. The result is a list with one converted page per entry.
        /// </summary>
        public override object StartReceive(string as_item, object obj1)
        {
            var ls_Res = string.Empty;
            var ls_reqdata = string.Empty;

            var ls_tmpfile = string.Empty;
            string ls_res = string.Empty;
            string ls_url = string.Empty;
            string ls_appid = string.Empty;
            string ls_AppSecret = string.Empty;
            string ls_sign = string.Empty;

            ls_appid = __config.GetString("appid");
            ls_AppSecret = __config.GetString("SecretKey");

            var lds_result = new StringBuilder();

            // startrow is 1-based and moves by 500 per page: 1, 501, 1001 and so on.
            int total = 1;//由线上Pos控制
            string pageNum = string.Empty;
            switch (as_item)
            {
                case "sell_waste_day":      //销售流水
                    ls_url = "https://www.xcooteam.cn/api/retail/openApi/goods/salesRecords?appid=" + ls_appid;
                    break;

                case "account_integral":    //会员积分
                    ls_url = "https://www.xcooteam.cn/api/retail/openApi/member/pointRecords?appid=" + ls_appid;
                    break;
            }
            var ds_result = new xdic();
            xdic param = obj1 as xdic;
            var dsRes = new List<object>();
            while (true)
            {
                // Dates are sent with millisecond precision.
                ls_Res = ls_url
                   + "&startdate=" + param.GetDateTime("startdate").ToString("yyyy-MM-dd HH:mm:ss.fff")
                   + "&enddate=" + param.GetDateTime("enddate").ToString("yyyy-MM-dd HH:mm:ss.fff")
                   + "&startrow=" + total.ToString()
                   + "&rowcount=500";
                try
                {
                    ls_tmpfile = NoName.ApplicationPath + "\\Temp\\xsk_" +
                            as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";

                    ls_reqdata = xjson.to_string(ds_result);
                    ls_sign = xapi.md5(ls_reqdata + ls_AppSecret);

                    // This GET passes 13 in place of the configured ProtocolType.
                    ls_res = n_httpobject.GetWebMethodResult(ls_Res, "GET", null,
                        null, null, null, 13);

                    ds_result = xjson.to_object(ls_res) as xdic;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.StackTrace);

                    ls_res = ex.Message + "\r\n\r\n";
                    // A failed call or a non-object reply clears the result, so the check below
                    // throws WarningException and ends the paging.
                    ds_result = null;
                }
                finally
                {

                    System.IO.File.WriteAllText(ls_tmpfile, ls_Res + "\r\n\r\n" + ls_res);
                }

                if (ds_result?.GetString("resCode") != "200")
                    throw new WarningException(ds_result?.GetString("resMsg"));

                // CreateResponse returns null only when resData is missing or empty; that is the
                // only way the loop ends.
                var res = this.CreateResponse(ds_result, as_item);
                if (res == null)
                    break;

                dsRes.Add(res);
                total += 500;
            }

            return dsRes;
        }

        /// <summary>
        /// Converts one page of API records into local rows. Sales become item rows plus one
        /// payment row per order. Point records become account_integral rows. Any other type is
        /// handled by the base class.
        /// </summary>
        public override object CreateResponse(object obj1, string as_type = "", string as_ticks = "")
        {
            var ldo_Obj = new object();

            object[] lds_zips = null;
            xdic lo_row = null;
            int i = 0;
            string ls_code = string.Empty;
            string ls_barcode = string.Empty;

            var lds_result = new StringBuilder();

            var lds_Obj = new List<object>();

            switch (as_type)
            {
                case "sell_waste_day":      //销售流水

                    lds_zips = (obj1 as xdic)["resData"] as object[];

                    if (lds_zips == null || lds_zips.Length == 0)
                        return null;

                    // Groups the page by order id. Tuple<string> compares by value, so equal ids
                    // fall into one group.
                    var lds_data = lds_zips.GroupBy(row => new Tuple<string>((row as xdic).GetString("id")));

                    foreach (IGrouping<Tuple<string>, object> group in lds_data)
                    {
                        i = 1;

                        // Re-filters the page by id each time it is enumerated. Every pass yields
                        // the same dictionary objects, so fields set in the loop below are what
                        // AddRange, Max and Sum see.
                        var lds_group = lds_zips.Where(row => (row as xdic).GetString("id") == group.Key.Item1);

                        //线上客已修改，此处不用拆分
                        foreach (xdic lo_good in lds_group)
                        {
                            lo_good["corpid"] = corpid;
                            lo_good["selldate"] = lo_good["sales_time"];
                            lo_good["posid"] = "线上客";
                            // Order id "123" becomes receipt "00000123", matching the receipt
                            // format used elsewhere.
                            lo_good["receipt"] = group.Key.Item1.PadLeft(8, '0');
                            lo_good["receid"] = "网上商城";
                            lo_good["class"] = "";
                            lo_good["code"] = lo_good["goods_number"];
                            lo_good["amount"] = lo_good["sales_num"];
                            lo_good["sum_sell"] = lo_good["sales_amount"];
                            lo_good["depart"] = "";
                            lo_good["discount"] = 0;
                            lo_good["price"] = 0;
                            lo_good["agio"] = 100;
                            // A quantity of 0 or less is booked as '退货' (a return).
                            lo_good["type"] = lo_good.GetDecimal("amount") > 0 ? "单品销售" : "退货";
                            lo_good["region"] = "";
                            lo_good["payment"] = "";
                            lo_good["state"] = 0;
                            lo_good["barcode"] = "";
                            lo_good["selltype"] = 0;
                            lo_good["billid"] = lo_good["order_sn"];
                            // kd numbers the lines within each order from 1, because i is reset at
                            // the start of each group. For example, "线上客商城,00000123,2" is the
                            // second line.
                            lo_good["kd"] = "线上客商城," + lo_good.GetString("receipt") + "," + i;
                            i++;

                        }


                        lds_Obj.AddRange(lds_group);

                        var r = new xdic();

                        r["corpid"] = corpid;
                        // The payment row takes the latest sale time by string comparison and the
                        // sum of the item totals.
                        r["selldate"] = lds_group.Max(row => (row as xdic).GetString("selldate"));
                        r["posid"] = "线上客";
                        r["receipt"] = group.Key.Item1.PadLeft(8, '0');
                        r["receid"] = "网上商城";
                        r["class"] = "";
                        r["code"] = "";
                        r["amount"] = 0;
                        r["sum_sell"] = lds_group.Sum(row => (row as xdic).GetDecimal("sum_sell"));
                        r["depart"] = "";
                        r["discount"] = 0;
                        r["price"] = 0;
                        r["agio"] = 100;
                        r["type"] = "付款";
                        r["region"] = "";
                        r["payment"] = "网上商城";
                        r["state"] = 0;
                        r["barcode"] = "";
                        r["selltype"] = 0;
                        r["billid"] = "";
                        // The fixed line number 9999 keeps the payment row's kd distinct from the
                        // numbered item lines of the same receipt.
                        r["kd"] = "线上客商城," + r.GetString("receipt") + ",9999";
                        lds_Obj.Add(r);
                    }
                    ldo_Obj = lds_Obj;
                    break;

                case "account_integral":    //会员积分

                    lds_zips = (obj1 as xdic)["resData"] as object[];

                    if (lds_zips == null || lds_zips.Length == 0)
                        return null;

                    // Records without a card number are dropped. The result is a deferred query
                    // over the same objects, so an all-dropped page gives an empty sequence rather
                    // than null and paging continues.
                    var ls_data = lds_zips.Where(row => (row as xdic).GetString("card_number") != string.Empty);

                    foreach (xdic lo_good in ls_data)
                    {
                        lo_good["busdate"] = lo_good["created_at"];
                        // book_id and card_id are left empty here; GetReceiveOtherResult fills
                        // them in later from vip_cards.
                        lo_good["book_id"] = "";
                        lo_good["card_id"] = "";
                        lo_good["card_face"] = lo_good["card_number"];
                        lo_good["organ"] = organ;
                        lo_good["depart"] = "";
                        lo_good["orderid"] = "";
                        // The record id is padded to eight digits and reused in billid, receipt
                        // and kd.
                        lo_good["billid"] = "线上客信息 " + lo_good.GetString("id").PadLeft(8, '0');
                        lo_good["code"] = "";
                        lo_good["resume"] = lo_good["title"];
                        lo_good["sum_price"] = 0;
                        lo_good["integral"] = lo_good["point"];
                        lo_good["state"] = 1;
                        lo_good["posid"] = "线上客信息";
                        lo_good["receid"] = "线上客信息";
                        lo_good["receipt"] = lo_good.GetString("id").PadLeft(8, '0');
                        lo_good["organ_code"] = organ;
                        lo_good["kd"] = "线上客信息," + lo_good.GetString("id").PadLeft(8, '0');
                    }
                    
                        ldo_Obj = ls_data;
                    break;

                default:
                    ldo_Obj = base.CreateResponse(obj1, as_type);
                    break;
            }


            return ldo_Obj;
        }

        /// <summary>
        /// Returns SQL to run after import, which fills fields the API data lacks. Other items fall
        /// back to the base class.
        /// </summary>
        public override string GetReceiveOtherResult(string as_item)
        {
            var ds_sql = string.Empty;

            switch (as_item)
            {
                case "sell_waste_day":      //销售流水
                    // The first statement gives imported sale and return lines the depart recorded
                    // in sell_data for this organ. The second sets payment and change rows to the
                    // lowest-coded department of the organ with grade '是' and state '正常'.
                    ds_sql = string.Format(@"update sell_waste_day inner join sell_data on sell_data.code=sell_waste_day.code and sell_data.organ='{0}'
						set sell_waste_day.depart=sell_data.depart
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('单品销售','退货','更正');
					update sell_waste_day set depart=(select min(sys_depart.code) from sys_depart where sys_depart.organ='{0}' and sys_depart.grade='是' and sys_depart.state='正常')
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('付款','找钱');", organ);
                    break;

                case "account_integral":    //会员积分
                    // Links today's imported point rows, which still have an empty book_id, to
                    // their card by matching card_face.
                    ds_sql = string.Format(@"update account_integral inner join vip_cards on vip_cards.card_face=account_integral.card_face
							set account_integral.book_id=vip_cards.book_id,account_integral.card_id=vip_cards.card_id
						where account_integral.moditime>=date_format(now(),'%Y-%m-%d') and account_integral.book_id=''; ");
                    break;

                default:
                    ds_sql = base.GetReceiveOtherResult(as_item);
                    break;
            }

            return ds_sql;
        }

        /// <summary>
        /// 更正订单状态
        /// </summary>
        /// <param name="list"></param>
        public override List<xdic> UpdateOrderStatus(List<xdic> list)
        {
            // Sends each row's billid as "orderno" to the write-off endpoint and updates the row
            // in place. Unlike the other senders, it does not re-read AgentID and uses whatever
            // ProtocolType is currently set.
            var ls_url = string.Empty;
            var ls_appid = __config.GetString("appid");
            var ls_AppSecret = __config.GetString("SecretKey");

            var ls_reqdata = string.Empty;
            var ls_sign = string.Empty;
            var ls_res = string.Empty;
            var ls_path = string.Empty;
            var ls_tmpfile = string.Empty;

            ls_url = "https://www.xcooteam.cn/api/retail/openApi/order/writeOff?appid=" + ls_appid;
            // Each row gets its own log under Logs\Push, named by billid and tick count, so
            // repeated calls never overwrite earlier logs.
            ls_path = NoName.ApplicationPath + "\\Logs\\Push\\";

            if (!System.IO.Directory.Exists(ls_path))
                System.IO.Directory.CreateDirectory(ls_path);

            foreach (var lo_row in list)
            {
                var dt_param = new xdic { { "orderno", lo_row.GetString("billid") } };

                ls_reqdata = xjson.to_string(dt_param);
                ls_sign = xapi.md5(ls_reqdata + ls_AppSecret);

                try
                {

                    ls_tmpfile = ls_path + lo_row.GetString("billid") + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                    ls_res = n_httpobject.GetWebMethodResult(ls_url, "POST", null,
                        ls_reqdata, "sign=" + ls_sign, "application/json", ProtocolType);

                    var lo_res = xjson.to_object(ls_res) as xdic;

                    // Success sets status 9. An API refusal stores resMsg in errmsg. A thrown
                    // error changes nothing on the row and only appears in the log.
                    if (lo_res.GetString("resCode") == "200")
                    {
                        lo_row["status"] = 9;
                    }
                    else
                    {
                        lo_row["errmsg"] = lo_res["resMsg"];
                    }
                }
                catch (Exception ex)
                {
                    ls_res = ex.Message + "\r\n\r\n" + ex.StackTrace;
                }
                finally
                {
                    System.IO.File.WriteAllText(ls_tmpfile, "URL:\r\n" + ls_url + "\r\n\r\nRequest:\r\n" +
                        ls_reqdata + "\r\n\r\nResult:\r\n" + ls_res + "\r\n");
                }
            }

            // Returns the same list, with the status and error fields added to its rows.
            return list;
        }

        #endregion
    }
}
