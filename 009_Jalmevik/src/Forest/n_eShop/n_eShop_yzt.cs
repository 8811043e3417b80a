/*
 * Connects the store database to an external online-shop API in both directions. StartProcess
 * pushes commodity rows, single added commodities and per-store stock and price rows; ReplaceSQL
 * supplies the queries that produce those rows, and for stock it first copies missing sell_data
 * rows into shop_comm. StartReceive pages through order, refund and delivery-order lists and hands
 * each page to CreateResponse, which turns every order into item sales rows plus one payment row.
 * GetReceiveOtherResult returns follow-up SQL that assigns departments and can book points. Each
 * outbound request is signed with MD5 over the JSON body, four header values and the configured
 * SecretKey, and every exchange is written to a timestamped file under Temp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Jalmevik;
using g;
using System.IO;

namespace Jalmevik.Forest.n_eShop
{
    /// <summary>
    /// 赢智通接口
    /// </summary>
    internal class n_eShop_yzt : n_eShop
    {
        /// <summary>
        /// Another name for sys_token. The appid, SecretKey, Partnerid, AgentID and parm reads
        /// below all go through this one dictionary.
        /// </summary>
        public xdic __config
        {
            get
            {
                return sys_token;
            }
            set
            {
                sys_token = value;
            }
        }

        public n_eShop_yzt()
        {
            // These are comma-separated item lists. Init may append another receive item after
            // construction.
            ActionList = "GetCommodityList,card_info,card_point_journal,card_listcoupon,WxRecharge,wxcard_create,wxcard_create1,GetVipCardsList,VipCardPay,GetOrderStatus,balance,ModifyVipInfo,card_listcoupon,";
            SendItems = "commodity_info,stock_info,stock_info1";
            ReceiveItems = "sell_waste_day,sell_waste_reced,";
        }

        /// <summary>
        /// 签名检查
        /// </summary>
        /// <param name="rq"></param>
        /// <param name="as_appsecret"></param>
        public override void CheckSign(xdic rq, string as_appsecret, string as_sign)
        {
            // Checks an incoming request's signature. The sign comes from as_sign, or from the
            // request's own "sign" field when as_sign is empty. That field is then removed from
            // the caller's dictionary. The remaining pairs are sorted by key, joined as key=value
            // with '&', suffixed with "&appsecrect=" and the secret, MD5-hashed and compared.
            // Example: {b:2, a:1} with secret S hashes "a=1&b=2&appsecrect=S". A mismatch throws
            // ServerWarningException.
            string ls_temp = string.Empty;
            string sysSign = string.Empty;
            if (as_sign == null || as_sign == string.Empty)
                as_sign = rq.GetString("sign");
            // The sign must be excluded because the hash is computed over every other field.
            if (rq.ContainsKey("sign"))
                rq.Remove("sign");
            // Copying into a SortedDictionary makes the joined string independent of the order in
            // which the request arrived.
            System.Collections.Generic.SortedDictionary<string, object> sortRq = new System.Collections.Generic.SortedDictionary<string, object>();
            foreach (KeyValuePair<string, object> kv in rq)
            {
                sortRq[kv.Key] = kv.Value;
            }
            foreach (var row in sortRq)
            {
                ls_temp += (ls_temp == string.Empty ? string.Empty : "&") + row.Key + "=";
                // Nested dictionaries and arrays are written as JSON. ToString on them would
                // produce only a type name, so the hash would not reflect their content.
                if (row.Value is xdic || row.Value is object[] || row.Value is  List<object>)
                {
                    ls_temp += xjson.to_string(row.Value);
                }
                else
                {
                    ls_temp += row.Value.ToString();
                }
            }
            sysSign = xapi.md5(ls_temp + "&appsecrect=" + as_appsecret);
            // The comparison ignores case, so an upper- or lower-case hex digest both match.
            if (sysSign.ToLower() != as_sign.ToLower())
                throw new Jalmevik.ServerWarningException("签名不正确!");
        }
        public override string ReplaceSQL(string as_item, string as_sql, string as_lastdate)
        {
            // Returns the SQL for a send item. Only commodity_info, stock_info and stock_info1 get
            // built queries; any other item returns as_sql unchanged. In the built queries, {0} is
            // as_lastdate, so only rows changed since then are selected. {1} is eShopPriceMode:
            // when it equals the offline-price literal, commodity prices are used; otherwise the
            // shop-setting price is used, falling back to the commodity price when null.
            string ls_sql = string.Empty, temp = string.Empty;
            switch (as_item)
            {
                case "commodity_info":
                    // For this one corpid, commodities that already have an online-mall row in
                    // client_comm are excluded. StartProcess inserts that row after a successful
                    // upload, so each code is sent only until it has been accepted.
                    if (corpid == "502276")
                        temp = string.Format(" and not exists(select 1 from client_comm where client_comm.code=commodity.code and client_comm.client='网上商城') ");
                    // Selects shop-setting rows joined to their commodity and left-joins any
                    // special-price promotion active today for the same organ. A row counts as
                    // changed when the setting, the commodity or a promotion for it has a moditime
                    // at or after as_lastdate. spec_price is 0 when salefq_info.type is '0'.
                    // bigsort is the lowest comm_sort code that prefixes commodity.sort. Example:
                    // sort 010203 with sort codes 01 and 0102 takes the name of 01.
                    ls_sql = string.Format(@"select 
						salefq_info.organ,
						commodity.code,
						(case when ifnull(commodity.main_barcode,'')='' then commodity.code else commodity.main_barcode end) as main_barcode,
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
						pop_info.enddate,
						(select comm_sort.name from comm_sort where commodity.sort like concat(comm_sort.code,'%') order by comm_sort.code asc limit 1)  as bigsort,
						(select comm_sort.name from comm_sort where comm_sort.code=commodity.sort limit 1) as smallsort
					from commodity,salefq_info left join pop_info on pop_info.code=salefq_info.code and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.startdate<=date_format(now(),'%Y-%m-%d') and pop_info.bill_type in ('商品特价促销') and pop_info.organ=salefq_info.organ
					where (salefq_info.moditime>='{0}' or commodity.moditime>='{0}' or exists(select 1 from pop_info p1 where p1.moditime>='{0}' and p1.code=commodity.code and p1.organ=salefq_info.organ) ) 
						and salefq_info.bill_type='网上商城商品设置'
						and commodity.code=salefq_info.code
						and commodity.sort in (select code from comm_sort)
						and commodity.state='正常'
						and ifnull(commodity.name,'')<>''
						and salefq_info.state='正常'
						{2}
					order by salefq_info.code,
						salefq_info.enddate;", as_lastdate, eShopPriceMode, temp);
                    break;
                case "stock_info":
                case "stock_info1":
                    // This runs immediately, not just as returned text. It adds to shop_comm every
                    // sell_data row whose kd is not there yet, so the stock query below sees all
                    // store items.
                    ls_sql = @"replace into shop_comm(CORPID, ORGAN, DEPART, CODE, ACCDATE, COSTPRICE, PRICE, MEMPRICE, BATCHPRICE, EMPHASES, MODIPRICE, ORDERSITE, ORDERTYPE, STYLE, SALE_START, SALE_END, SALE_AMOUNT, SUM_PRICE, AVE_SALE, SAFEDAY, PERIOD, LEADTIME, COEFFICIENT, MIN_STOCK, MAX_STOCK, MODITIME_FD, SALE_PROFIT, ENTERDATE, PROVIDER, STOCK_START, STOCK_END, NATURE, MAST_STOCK, SALEADD, STATE, OPERATOR, KD)
						select CORPID, ORGAN, DEPART, CODE, ACCDATE, COSTPRICE, PRICE, MEMPRICE, BATCHPRICE, EMPHASES, MODIPRICE, ORDERSITE, ORDERTYPE, STYLE, SALE_START, SALE_END, SALE_AMOUNT, SUM_PRICE, AVE_SALE, SAFEDAY, PERIOD, LEADTIME, COEFFICIENT, MIN_STOCK, MAX_STOCK, MODITIME_FD, SALE_PROFIT, ENTERDATE, PROVIDER, STOCK_START, STOCK_END, NATURE, MAST_STOCK, SALEADD, STATE, OPERATOR, KD from sell_data
							where not exists(select 1 from shop_comm where shop_comm.kd=sell_data.kd);";
                    sqlconn.ExecuteTransaction(ls_sql);

                    // Builds one row per store item. A commodity with commodity_chi children
                    // yields one row per child: stock_code is the child code and conversion is the
                    // child amount. conversion is forced to 1 when the amount is null or ≤0.
                    // stock_amou sums cur_stock for stock_code in the organ, and sell_amou sums
                    // sell_waste_day for the code and depart. spec_price is also 0 when the
                    // window_config flag row exists. StartProcess turns these rows into the stock
                    // payload.
                    ls_sql = string.Format(@"select
						shop_comm.organ,
						shop_comm.depart,
						IFNULL(commodity_chi.code,commodity.code) AS stock_code,
						commodity.code as id,
						shop_comm.code,
						commodity.nature,
						(case when IFNULL(commodity_chi.amount,1)<=0 then 1 ELSE IFNULL(commodity_chi.amount,1) END)  AS conversion,
						ifnull((select sum(amount) from cur_stock where cur_stock.code=IFNULL(commodity_chi.code,commodity.code) and cur_stock.organ=shop_comm.organ),0) as stock_amou,
						IfNULL((SELECT SUM(sell_waste_day.amount) FROM sell_waste_day WHERE sell_waste_day.code=shop_comm.code AND sell_waste_day.depart=shop_comm.depart ),0) as sell_amou,
						(case when '{1}'='同步线下价格模式' then commodity.price else ifnull(salefq_info.price,commodity.price) end) as price,
						(case when '{1}'='同步线下价格模式' then commodity.memprice else ifnull(salefq_info.memprice,commodity.memprice) end) as memprice,
						(select salefq_info.state from salefq_info where salefq_info.code=shop_comm.code and salefq_info.bill_type='网上商城商品设置' and salefq_info.organ=shop_comm.organ limit 1) as state,
						commodity.jjfs,
						(case when commodity.nature='捆绑商品' then (select c1.nature from commodity c1 where c1.code=commodity_chi.code limit 1) else commodity.nature end) as nature,
						(case when salefq_info.type='0' or exists(select 1 from window_config where `window`='w_bill_eshopcomm' and code='eshopspecmode' and message='网上商城不执行特价') then 0 else pop_info.spec_price end) as spec_price,
						pop_info.startdate,
						pop_info.enddate
					from shop_comm,commodity LEFT JOIN commodity_chi ON commodity_chi.ID=commodity.code
						,salefq_info left join pop_info on pop_info.code=salefq_info.code and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.startdate<=date_format(now(),'%Y-%m-%d') and pop_info.bill_type in ('商品特价促销') and pop_info.organ=salefq_info.organ
					where
						commodity.code=shop_comm.code
						-- and commodity.nature not in ('组装商品','联x营号','联营x单品','生鲜成品','捆绑商品')
						and (shop_comm.moditime>='{0}' or salefq_info.moditime>='{0}' or commodity.moditime>='{0}' or exists(select 1 from sell_waste_day where sell_waste_day.moditime>='{0}' and sell_waste_day.code=shop_comm.code and sell_waste_day.depart=shop_comm.depart) or exists(select 1 from pop_info p1 where p1.moditime>='{0}' and p1.code=commodity.code and p1.organ=salefq_info.organ))
						and salefq_info.code=shop_comm.code and salefq_info.bill_type='网上商城商品设置' and salefq_info.organ=shop_comm.organ
						and commodity.sort in (select code from comm_sort)
						and commodity.state='正常'
						-- and salefq_info.state='正常'
						-- and commodity.jjfs<>0
					", as_lastdate, eShopPriceMode);
                    break;
                default:
                    // Items without a built query keep the caller's SQL.
                    ls_sql = as_sql;
                    break;
            }

            return ls_sql;
        }
        public override void Init()
        {
            // The base setup runs first. For every corpid except the one named, delivery orders
            // are also received.
            base.Init();
            if (corpid != "501468")
                this.ReceiveItems += ",sell_waste_wmdd";
        }
        /// <summary>
        /// Static, so the value is shared by all instances. StartProcess overwrites it from a
        /// numeric AgentID, and StartReceive sends with whatever value was last set.
        /// </summary>
        public static int ProtocolType = 2;
        /// <summary>
        /// 发送网上商城 商品信息、库存及限时折扣单据
        /// </summary>
        /// <param name="as_item"></param>
        public override object StartProcess(string as_item, object obj)
        {

            // Sends one send item to the API and always returns null. commodity_info and the stock
            // items build one batch body and go through the shared sign, post and log steps below.
            // commodity_addtive posts one request per row inside its own case and returns early. A
            // response code other than "200" raises WarningException carrying the message and the
            // log file path.
            string ls_url = string.Empty, ls_sign = string.Empty, ls_result = string.Empty, ls_filename = string.Empty, ls_sql = string.Empty, ls_appid = string.Empty, ls_secretkey = string.Empty, ls_provincecode = string.Empty,
                ls_login_txt = string.Empty, ls_pass2 = string.Empty, lx_data = string.Empty, ls_cinema = string.Empty, ls_hallcode = string.Empty;
            xdic rc = null;
            List<xdic> goodsList = new List<xdic>();
            StringBuilder sbErr = new StringBuilder();

            ls_appid = __config.GetString("appid");
            ls_secretkey = __config.GetString("SecretKey");
            string ps_proxy = __config.GetString("AgentID");
            // Only a non-empty numeric AgentID changes the protocol value passed to
            // GetWebMethodResult.
            if (ps_proxy != string.Empty && base_function.IsNumber(ps_proxy))
                ProtocolType = int.Parse(ps_proxy);
            System.Collections.IEnumerable objL = null;

            ls_url = "http://api.sr.ystpay.cn/dj-client/open/api";    //测试
            xdic hdr = new xdic();

            var jobj = new xdic();
            List<xdic> lo_goods = null;
            // Wrapping parm in commas makes IndexOf match whole entries only. Example: parm
            // "stock_info" becomes ",stock_info," (12 characters), so stock_info is sent and
            // commodity_info returns null. A parm whose wrapped form is 10 characters or fewer,
            // such as empty giving ",,", disables the filter, and every item goes on.
            ls_result = "," + sys_token.GetString("parm") + ",";
            //跳过不联网发送接口
            if (ls_result.Length > 10 && ls_result.IndexOf("," + as_item + ",") < 0)
                return null;
            lo_goods = new List<xdic>();
            // merchNo, reqSeq and timestamp travel as headers and are also part of the signed
            // string, so they must be set before signing.
            hdr["merchNo"] = __config.GetString("Partnerid");
            hdr["reqSeq"] = xapi.nonce();
            hdr["timestamp"] = xapi.unixtime(DateTime.Now).ToString();
            switch (as_item)
            {
                case "commodity_info":
                    objL = obj as System.Collections.IEnumerable;
                    // Maps each query row to the API field names. barCode falls back to id when
                    // main_barcode is empty. status is "O" when state equals the normal-state
                    // literal and "F" otherwise. The remaining fields are constants.
                    foreach (xdic oldrow in objL)
                    {
                        xdic row = new xdic();
                        //转换为小程序需要的字段名（pos商品资料字段不同）
                        row["prodCode"] = oldrow["code"];
                        row["productName"] = oldrow["name"];
                        row["barCode"] = oldrow.GetString("main_barcode") == string.Empty ? oldrow["id"] : oldrow["main_barcode"];
                        row["status"] = oldrow.GetString("state") == "正常" ? "O" : "F";
                        row["weighted"] = "N";
                        row["weight"] = "0.05";

                        row["stockType"] = "S";
                        row["spec"] = oldrow["spec"];
                        row["units"] = oldrow["unit"];
                        row["autoMatchPic"] = "Y";
                        row["goodsSrc"] = "E";
                        row["isPresale"] = "N";

                        lo_goods.Add(row);
                    }
                    // All rows go in a single goodsUpload batch under goodsList.
                    jobj["goodsList"] = lo_goods;
                    hdr["reqType"] = "goodsBatchUpload";
                    break;
                case "commodity_addtive":
                    objL = obj as System.Collections.IEnumerable;
                    try
                    {
                        // Each row is signed and posted separately with reqType goodsUpload. Every
                        // response text is appended to sbErr for the log. A response that does not
                        // parse as JSON is ignored, and rc is not checked in this case.
                        foreach (xdic oldrow in objL)
                        {
                            Console.WriteLine("正在偿试新增商品:" + oldrow.GetString("code"));
                            xdic row = new xdic();
                            //转换为小程序需要的字段名（pos商品资料字段不同）
                            row["prodCode"] = oldrow["code"];
                            row["productName"] = oldrow["name"];
                            row["barCode"] = oldrow.GetString("main_barcode") == string.Empty ? oldrow["id"] : oldrow["main_barcode"];
                            row["status"] = oldrow.GetString("state") == "正常" ? "O" : "F";
                            row["weighted"] = "N";
                            row["weight"] = "0.05";

                            row["stockType"] = "S";
                            row["spec"] = oldrow["spec"];
                            row["units"] = oldrow["unit"];
                            row["autoMatchPic"] = "Y";
                            row["goodsSrc"] = "E";
                            row["isPresale"] = "N";
                            // This second assignment replaces the "O"/"F" value set above, so the
                            // row is sent with status "N".
                            row["status"] = "N";

                            hdr["reqType"] = "goodsUpload";
                            lx_data = xjson.to_string(row);
                            // The sign input is the JSON body followed by merchNo, reqType,
                            // reqSeq, timestamp and SecretKey, with no separators. Example: body
                            // {"a":1}, merchNo M, reqType T, reqSeq R, timestamp 100, secret S
                            // gives md5 of {"a":1}MTR100S.
                            string ls_temp = lx_data + hdr.GetString("merchNo") + hdr.GetString("reqType") + hdr.GetString("reqSeq") + hdr.GetString("timestamp") + __config.GetString("SecretKey");
                            ls_sign = xapi.md5(ls_temp);
                            hdr["sign"] = ls_sign;

                            ls_result = n_httpobject.GetWebMethodResult(ls_url, "POST", null, lx_data, hdr, "application/json", ProtocolType);
                            sbErr.AppendLine(ls_result);
                            try
                            {
                                rc = xjson.to_object(ls_result) as xdic;
                            }
                            catch {
                                
                            }

                        }
                    }
                    catch (Exception e0)
                    {
                        // The exception text is kept so the finally block logs it. The exception
                        // is then rethrown to the caller.
                        ls_result = e0.Message + "\r\n" + e0.StackTrace;
                        throw;
                    }
                    finally
                    {
                        // The log name carries the item and a millisecond timestamp. The file
                        // holds all input rows and every response collected in sbErr.
                        ls_filename = Jalmevik.NoName.ApplicationPath + "\\" + @"Temp\yzt_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                        File.WriteAllText(ls_filename,
                        ls_url + "\r\n\r\n" + xjson.to_string(objL) + "\r\n\r\nsign:\r\n\r\nResult:\r\n" + ls_result + "\r\n\r\n" + sbErr.ToString() + "\r\n\r\n" + ProtocolType.ToString()); //写入XX.txt
                    }
                    // Returning here skips the shared send and response checks below, which apply
                    // only to batch items.
                    return null;

                case "stock_info":
                case "stock_info1":
                    objL = obj as System.Collections.IEnumerable;
                    foreach (xdic row in objL)
                    {
                        // Skips a row whose id is already in goodsList as prodCode. When a
                        // commodity yields several child rows, only the first one is sent.
                        if (goodsList.Exists(row1 => row1.GetString("prodCode") == row.GetString("id")))
                            continue;
                        //我们这边ID是小程序端的商品code
                        row["prodCode"] = row["id"];
                        row["storeCode"] = row["organ"];    //门店code
                        // Prices go out in cents. Example: price 12.50 becomes 1250.00.
                        row["price"] = row.GetDecimal("price") * 100.00M;
                        row["vipPrice"] = row.GetDecimal("memprice") * 100.00M;
                        // A positive special price replaces both prices when today falls between
                        // startdate and enddate, inclusive.
                        if (row.GetDecimal("spec_price") > 0 && row.GetDateTime("startdate") <= DateTime.Today && row.GetDateTime("enddate") >= DateTime.Today)
                        {
                            row["price"] = row.GetDecimal("spec_price") * 100.00M;
                            row["vipPrice"] = row.GetDecimal("spec_price") * 100.00M;
                        }
                        // Stock is derived by nature from stock_amou − sell_amou. Example: 25 − 3
                        // = 22 with conversion 4 gives 5 for 组装商品 (truncated) but 5.5 for 捆绑商品 and
                        // 生鲜成品. The two 联营 natures always send 5. All other natures send 22.
                        switch (row.GetString("nature"))
                        {
                            case "组装商品":
                                row["stock"] = Math.Truncate((row.GetDecimal("stock_amou") - row.GetDecimal("sell_amou")) / (row.GetDecimal("conversion") <= 0 ? 1 : row.GetDecimal("conversion")));
                                break;
                            case "捆绑商品":
                            case "生鲜成品":
                                row["stock"] = (row.GetDecimal("stock_amou") - row.GetDecimal("sell_amou")) / (row.GetDecimal("conversion") <= 0 ? 1 : row.GetDecimal("conversion"));
                                break;
                            case "联营号":
                            case "联营单品":
                                row["stock"] = 5;
                                break;
                            default:
                                row["stock"] = row.GetDecimal("stock_amou") - row.GetDecimal("sell_amou");
                                break;
                        }
                        // For a normal-state item that is not one of the fixed-stock natures and
                        // has non-zero jjfs, the item is open only when the raw stock_amou, not
                        // net of sales, is positive. Otherwise it is open when state is normal or
                        // empty.
                        if (row.GetString("state") == "正常" && row.GetString("nature") != "联营号" && row.GetString("nature") != "联营单品" && row.GetInt32("jjfs") != 0)
                        {
                            row["status"] = row.GetDecimal("stock_amou") > 0 ? "O" : "F";
                        }
                        else
                        {
                            row["status"] = row.GetString("state") == "正常" || row.GetString("state") == "" ? "O" : "F";
                        }
                        //该客户状态本机处理过程相反（我们认为在的是关闭，但实际是开着的）
                        if (corpid == "501970")
                        {
                            row.Remove("status");
                        }
                        goodsList.Add(row);
                    }
                    // organ is the store code for the whole batch. Rows with jjfs 999 are dropped
                    // from what is sent. isAllot is "Y" for stock_info and "N" for stock_info1.
                    jobj["storeCode"] = organ;
                    jobj["goodsList"] = goodsList.FindAll(row => row.GetInt32("jjfs") != 999);
                    jobj["isAllot"] = as_item == "stock_info" ? "Y" : "N";
                    hdr["reqType"] = "storeGoodsUpload";
                    break;
                default:
                    // Items with no mapping send nothing.
                    return null;
            }
            if (ls_url == string.Empty)
                throw new Jalmevik.ServerWarningException("未正确配置服务器地址,无法继续");
            try
            {
                // This is the shared send for the batch items: serialize the body, sign it as in
                // the per-row case, post it and parse the reply into rc. Exceptions are written to
                // the console and their message becomes the logged result.
                ls_filename = Jalmevik.NoName.ApplicationPath + "\\" + @"Temp\yzt_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                ls_login_txt = xjson.to_string(jobj);
                string ls_temp = ls_login_txt + hdr.GetString("merchNo") + hdr.GetString("reqType") + hdr.GetString("reqSeq") + hdr.GetString("timestamp") + __config.GetString("SecretKey");
                ls_sign = xapi.md5(ls_temp);
                hdr["sign"] = ls_sign;

                ls_result = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_login_txt, hdr, "application/json", ProtocolType);
                rc = xjson.to_object(ls_result) as xdic;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                ls_result = ex.Message + "\r\n\r\n";
            }
            finally
            {
                // The log holds the URL, the body, the sign, the response or error text and the
                // protocol value.
                File.WriteAllText(ls_filename,
                ls_url + "\r\n\r\n" + xjson.to_string(jobj) + "\r\n\r\nsign:" + ls_sign + "\r\n\r\n" + ls_result + "\r\n\r\n" + ProtocolType.ToString()); //写入XX.txt
            }
            // For the stock items the reply's data is an object holding uploadErrors. For
            // commodity_info, data is handled as an array in its own case below.
            var ddata = rc["data"] as xdic;
            object[] uploadErrors = null;
            switch (as_item)
            {
                case "commodity_info":
                    // The first entry not marked isSuccess "Y" supplies resMsg as prodCode
                    // followed by msg.
                    var firstNotSuccess = (rc["data"] as object[]).FirstOrDefault((row) => (row as xdic).GetString("isSuccess") != "Y") as xdic;
                    if (firstNotSuccess != null)
                    {
                        uploadErrors = new object[] { firstNotSuccess };
                        rc["resMsg"] = firstNotSuccess.GetString("prodCode") + firstNotSuccess.GetString("msg");
                    }
                    List<xdic> successItems = (rc["data"] as object[])?.Cast<xdic>()?.ToList()?.FindAll(row => row.GetString("isSuccess") == "Y");
                    if (successItems != null && successItems.Count > 0)
                    {
                        //发送成功则更新配送商城对应关系
                        ls_hallcode = "'" + string.Join("','", successItems.Select(row => row.GetString("prodCode").Replace("\\", "\\\\").Replace("'", "''"))) + "'";
                        // Records each newly accepted code in client_comm for the online-mall
                        // client unless it is already there. The organ comes from system_config
                        // code MS and kd gets a fresh uuid. These rows are what the corpid filter
                        // in ReplaceSQL checks.
                        ls_sql = string.Format(@"replace into client_comm(corpid,organ,client,code,price,last_price,kd)
							select
								'{1}' as corpid,
								(select message from system_config where code='MS') as organ,
								'网上商城' as client,
								commodity.code,
								commodity.price,
								commodity.price as last_price,
								uuid() as kd
							from commodity
							where commodity.code in ({0})
								and not exists(select 1 from client_comm where client_comm.code=commodity.code and client_comm.client='网上商城');", ls_hallcode, corpid);
                        // The insert runs on a cloned connection that is opened here and disposed
                        // at the end of the block.
                        using (SQLDbConnection sqlStart = sqlconn.Clone() as SQLDbConnection)
                        {
                            sqlStart.Open();
                            sqlStart.ExecuteTransaction(ls_sql);
                        }
                    }
                    break;
                case "stock_info":
                case "stock_info1":
                    if (ddata != null)
                    {
                        // The first entry of uploadErrors supplies resMsg as prodCode followed by
                        // errorMsg.
                        uploadErrors = ddata["uploadErrors"] as object[];
                        if (uploadErrors != null && uploadErrors.Length > 0)
                        {
                            xdic firstError = uploadErrors.FirstOrDefault() as xdic;
                            rc["resMsg"] = firstError.GetString("prodCode") + firstError.GetString("errorMsg"); ;
                        }
                    }
                    break;
                default:
                    break;
            }

            // When no item error set resMsg, the reply's own message is used.
            if (rc["resMsg"] == null)
                rc["resMsg"] = rc["message"];
            // Any code other than "200" becomes a WarningException that includes the log file
            // path, so the logged exchange can be found.
            if (rc?.GetString("code") != "200")
                throw new Jalmevik.WarningException(rc?.GetString("resMsg") + " " + ls_filename);

            return null;
        }

        /// <summary>
        /// 计算签名
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public override object CreateResponseSign(object rs, string as_appsecret = "", string as_parm = "")
        {
            // Signs an outgoing response string by appending "&key=" and the secret, then hashing
            // with MD5. Example: "a=1&b=2" with secret S hashes "a=1&b=2&key=S". A non-string rs
            // becomes null here, and the concatenation then treats it as empty.
            string ls_curstr = rs as string;
            ls_curstr = ls_curstr + "&key=" + as_appsecret;
            return xapi.md5(ls_curstr);
        }
        /// <summary>
        /// 接受网上商城订单及退货
        /// </summary>
        /// <param name="obj1"></param>
        public override object StartReceive(string as_item, object obj1)
        {
            // Fetches one receive item page by page and returns a list with one CreateResponse
            // result per page. Each request sends the date range from obj1, queryDateType 2, the
            // current page and a fixed size of 500, signed the same way as StartProcess. The loop
            // stops once page passes the page count in the last reply, or when CreateResponse
            // returns null because a page holds no records for this organ.
            string ls_url = string.Empty, ls_filename = string.Empty, ls_par = string.Empty, ls_result = string.Empty,
                ls_login_txt = string.Empty, ls_sign = string.Empty, ls_pass2 = string.Empty, ls_appid = string.Empty, ls_secretkey = string.Empty;
            StringBuilder sbErr = new StringBuilder();
            int li_temp = 1;
            string ls_start = string.Empty, ls_end = string.Empty;
            // pages starts high so the first request always runs. Each reply then replaces it with
            // the server's count.
            int pages = 9999, page = 0;
            xdic dd = null;
            ls_url = "http://api.sr.ystpay.cn/dj-client/open/api";//测试
            xdic hdr = new xdic();

            ls_appid = __config.GetString("appid");
            ls_secretkey = __config.GetString("SecretKey");

            hdr["merchNo"] = __config.GetString("Partnerid");
            hdr["reqSeq"] = xapi.nonce();
            hdr["timestamp"] = xapi.unixtime(DateTime.Now).ToString();
            // Picks the remote query for the item. Other items leave reqType unset.
            switch (as_item)
            {
                case "sell_waste_day":
                    hdr["reqType"] = "queryOrderList";
                    break;
                case "sell_waste_reced":
                    hdr["reqType"] = "queryRefundOrderList";
                    break;
                case "sell_waste_wmdd":
                    hdr["reqType"] = "queryWmOrderList";
                    break;
            }
            xdic row = new xdic();
            // obj1 must be a dictionary with startdate and enddate values.
            xdic row1 = obj1 as xdic;
            var parmList = new List<object>();
            page = 1;
            while (page <= pages)
            {
                row["startDate"] = row1.GetDateTime("startdate").ToString("yyyy-MM-dd HH:mm:ss");
                row["endDate"] = row1.GetDateTime("enddate").ToString("yyyy-MM-dd HH:mm:ss");
                if (row.GetDateTime("startdate") < DateTime.Today.AddMonths(-2))
                    row["startDate"] = DateTime.Today.AddMonths(-2);
                row["queryDateType"] = "2"; // 查询时间类型(1:订单创建时间 2:订单完成时间) string
                // current is 1-based. Together with size it selects records (current − 1) × 500 +
                // 1 onward.
                row["current"] = page;
                row["size"] = 500;
                try
                {
                    // reqSeq and timestamp were set once before the loop, so every page reuses
                    // them, and only the body changes the sign.
                    ls_filename = Jalmevik.NoName.ApplicationPath + "\\" + @"Temp\yzt_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    ls_login_txt = xjson.to_string(row);
                    string ls_temp = ls_login_txt + hdr.GetString("merchNo") + hdr.GetString("reqType") + hdr.GetString("reqSeq") + hdr.GetString("timestamp") + __config.GetString("SecretKey");
                    ls_sign = xapi.md5(ls_temp);
                    hdr["sign"] = ls_sign;

                    ls_result = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_login_txt, hdr, "application/json", ProtocolType);
                    dd = xjson.to_object(ls_result) as xdic;
                    // The page count from each reply becomes the loop bound.
                    pages = dd.GetInt32("pages");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.StackTrace);
                    ls_result = ex.Message + "\r\n\r\n";
                    // After a transport or parse failure dd is null, so the code check below
                    // throws WarningException.
                    dd = null;
                }
                finally
                {
                    // li_temp is written to the log as the first record ordinal of the page.
                    // Example: page 3 gives 1 + 2 × 500 = 1001.
                    File.WriteAllText(ls_filename,
                    ls_url + "\r\n\r\n" + li_temp.ToString() + "\r\n\r\nh:\r\n" + xjson.to_string(hdr) + "\r\n\r\nreq:\r\n" + xjson.to_string(row) + "\r\n\r\nsign:\r\n" + ls_sign + "\r\n\r\nresult:\r\n" + ls_result + "\r\n\r\n" + ProtocolType.ToString()); //写入XX.txt
                }
                var dr = dd?["data"] as xdic;
                if (dd?.GetString("code") != "200")
                    throw new Jalmevik.WarningException(dd?.GetString("msg"));
                //处理并加载数据
                var nobj = CreateResponse(dr, as_item, "");
                if (nobj == null)
                    break;
                parmList.Add(nobj);
                page++;
                li_temp = li_temp + 500;
            }
            return parmList;
        }
        /// <summary>
        /// 将返回的数据转为系统相应格式
        /// </summary>
        /// <param name="obj1"></param>
        /// <param name="as_type"></param>
        /// <param name="as_ticks"></param>
        /// <returns></returns>
        public override object CreateResponse(object obj1, string as_type = "", string as_ticks = "")
        {
            // Converts one received page into the system's row layout. For sales and delivery
            // orders, records are filtered to storeCode equal to organ, and each order with goods
            // becomes one row per item followed by one payment row. Refunds follow the same shape
            // with negated values. account_integral maps points records. Other types are delegated
            // to the base class.
            object objReturn = new object();
            List<object> rowList = null;
            xdic dic = null;
            int li_temp = 0;
            string ls_cinema = string.Empty, ls_hallcode = string.Empty, ls_memberid = string.Empty;
            StringBuilder sqlSb = new StringBuilder();
            List<object> nItemList = new List<object>();
            List<object> itemList = null;
            bool eshop_flag = false;
            // eshop_flag is true only when corpid equals this literal. It controls whether
            // delivery contact fields are copied onto the rows.
            if (corpid == "502276xxx")
                eshop_flag = true;
            switch (as_type)
            {
                case "sell_waste_day":
                case "sell_waste_wmdd":
                    // Missing records, or none for this organ, return null, which stops
                    // StartReceive paging.
                    rowList = (obj1 as xdic)["records"] as object[] == null ? null : ((obj1 as xdic)["records"] as object[]).Where(row1 => (row1 as xdic).GetString("storeCode") == organ).ToList();
                    if (rowList != null && rowList.Count > 0)
                    {
                        //遍历每个小超的订单，订单中含多个商品的（以符1为key）
                        foreach (xdic row1 in rowList)
                        {
                            // The ordinal restarts for each order, so kd is unique within an
                            // order's item rows.
                            li_temp = 1;
                            //每个订单中的集合
                            itemList = (row1["goodsList"] as object[])?.ToList();
                            // An order without goods produces no rows at all, not even a payment
                            // row.
                            if (itemList == null || itemList.Count <= 0)
                                continue;
                            if (eshop_flag)
                            {
                                // Pulls nested djOrderDelivery values: the contact name goes to
                                // client, the mobile number to cardid and card_face, and the
                                // address to uncode. statusRemark goes to billid.
                                row1["client"] = row1.query("djOrderDelivery.contactName");
                                row1["cardid"] = row1.query("djOrderDelivery.conatctMobile");
                                row1["card_face"] = row1.query("djOrderDelivery.conatctMobile");
                                row1["uncode"] = row1.query("djOrderDelivery.deleveryAddress");
                                row1["billid"] = row1["statusRemark"];
                            }
                            foreach (xdic o1 in itemList)
                            {
                                o1["corpid"] = corpid;
                                o1["selldate"] = row1["finishTime"];
                                o1["posid"] = "赢智通";
                                o1["receipt"] = row1["orderNo"];// "1888888" (String) : 订单号 , 
                                o1["receid"] = "网上商城";
                                o1["class"] = "";
                                o1["code"] = o1["prodCode"];
                                o1["amount"] = o1["quantity"];
                                // Fees arrive in cents. lastApprTotalFee, when present, overrides
                                // actualFee. Example: actualFee 1250 and lastApprTotalFee 1000
                                // give sum_sell 10.00.
                                o1["sum_sell"] = o1.GetDecimal("actualFee") * 0.01M;
                                o1["sum_sell"] = o1.ContainsKey("lastApprTotalFee") ? (o1.GetDecimal("lastApprTotalFee") * 0.01M) : o1["sum_sell"];
                                o1["depart"] = "";
                                o1["discount"] = 0;
                                o1["price"] = 0;
                                o1["agio"] = 100;
                                // A positive quantity is a sale; a quantity of zero or less is a
                                // return.
                                o1["type"] = o1.GetDecimal("amount") > 0 ? "单品销售" : "退货";
                                o1["region"] = "";
                                o1["card_face"] = row1["cardNo"];
                                o1["payment"] = "";
                                o1["state"] = 0;
                                o1["barcode"] = "";
                                o1["selltype"] = 0;
                                o1["billid"] = o1["orderNo"];
                                // Order-level values set by the eshop_flag block take precedence;
                                // when they are null, the item's own values are kept.
                                o1["client"] = row1["client"] ?? o1["client"];
                                o1["cardid"] = row1["cardid"] ?? o1["cardid"];
                                o1["card_face"] = row1["card_face"] ?? o1["card_face"];
                                o1["uncode"] = row1["uncode"] ?? o1["uncode"];
                                o1["billid"] = row1["billid"] ?? o1["billid"];
                                // kd is the fixed prefix, the order number and the item ordinal.
                                // Example: the second item of order 123 gets "<prefix>,123,2".
                                o1["kd"] = "赢智通商城," + o1.GetString("receipt") + "," + li_temp.ToString();
                                li_temp++;
                            }
                            // Item rows are added ahead of their order's payment row.
                            nItemList.AddRange(itemList);
                            //有订单集合并生成1行付款记录
                            var row2 = new xdic();
                            row2["corpid"] = corpid;
                            row2["selldate"] = row1["finishTime"];
                            row2["posid"] = "赢智通";
                            row2["receipt"] = row1["orderNo"];
                            row2["receid"] = "网上商城";
                            row2["class"] = "";
                            row2["code"] = "";
                            row2["amount"] = 0;
                            // The payment amount is the sum of the converted item amounts.
                            // Example: 10.00 + 2.50 gives 12.50.
                            row2["sum_sell"] = itemList.Sum(row => (row as xdic).GetDecimal("sum_sell"));
                            row2["depart"] = "";
                            row2["discount"] = 0;
                            row2["price"] = 0;
                            row2["agio"] = 100;
                            row2["type"] = "付款";
                            row2["region"] = "";
                            row2["card_face"] = row1["cardNo"];
                            row2["payment"] = "网上商城";
                            row2["state"] = 0;
                            row2["barcode"] = "";
                            row2["selltype"] = 0;
                            row2["billid"] = "";
                            row2["client"] = row1["client"] ?? row2["client"];
                            row2["cardid"] = row1["cardid"] ?? row2["cardid"];
                            row2["card_face"] = row1["card_face"] ?? row2["card_face"];
                            row2["uncode"] = row1["uncode"] ?? row2["uncode"];
                            row2["billid"] = row1["billid"] ?? row2["billid"];
                            // The suffix 9999 sets the payment row's kd apart from the item
                            // ordinals, which count up from 1.
                            row2["kd"] = "赢智通商城," + row2.GetString("receipt") + ",9999";
                            nItemList.Add(row2);
                        }
                    }
                    else
                        return null;
                    objReturn = nItemList;
                    break;
                case "sell_waste_reced":
                    // Refund records are filtered to this organ the same way, and a page with none
                    // returns null.
                    rowList = (obj1 as xdic)["records"] as object[] == null ? null : ((obj1 as xdic)["records"] as object[]).Where(row1 => (row1 as xdic).GetString("storeCode") == organ).ToList();
                    if (rowList != null && rowList.Count > 0)
                    {
                        //遍历每个小超的订单，订单中含多个商品的（以符1为key）
                        foreach (xdic row1 in rowList)
                        {
                            li_temp = 1;
                            //每个订单中的集合
                            itemList = (row1["refundGoodsList"] as object[])?.ToList();
                            if (itemList == null || itemList.Count <= 0)
                                continue;

                            foreach (xdic o1 in itemList)
                            {
                                o1["corpid"] = corpid;
                                o1["selldate"] = row1["finishTime"];
                                o1["posid"] = "赢智通";
                                o1["receipt"] = row1["refundOrderNo"];
                                o1["receid"] = "网上商城";
                                o1["class"] = "";
                                o1["code"] = o1["outGoodsId"];
                                // Refund quantities and fees are negated. Example: refundQuantity
                                // 2 and actualFee 500 give amount −2 and sum_sell −5.00, so the
                                // type resolves to return.
                                o1["amount"] = 0 - o1.GetDecimal("refundQuantity");
                                o1["sum_sell"] = 0 - o1.GetDecimal("actualFee") * 0.01M;
                                o1["depart"] = "";
                                o1["discount"] = 0;
                                o1["price"] = 0;
                                o1["agio"] = 100;
                                o1["type"] = o1.GetDecimal("amount") > 0 ? "单品销售" : "退货";
                                o1["region"] = "";
                                o1["payment"] = "";
                                o1["state"] = 0;
                                o1["barcode"] = "";
                                o1["selltype"] = 0;
                                // billid comes from each item's own refundOrderNo, while receipt
                                // uses the order's.
                                o1["billid"] = o1["refundOrderNo"];
                                o1["kd"] = "赢智通商城," + o1.GetString("receipt") + "," + li_temp.ToString();
                                li_temp++;

                            }
                            nItemList.AddRange(itemList);
                            //有订单集合并生成1行付款记录
                            var row2 = new xdic();
                            row2["corpid"] = corpid;
                            row2["selldate"] = row1["finishTime"];
                            row2["posid"] = "赢智通";
                            row2["receipt"] = row1["refundOrderNo"];
                            row2["receid"] = "网上商城";
                            row2["class"] = "";
                            row2["code"] = "";
                            row2["amount"] = 0;
                            // The refund payment row carries the negative total of its items.
                            row2["sum_sell"] = itemList.Sum(row => (row as xdic).GetDecimal("sum_sell"));
                            row2["depart"] = "";
                            row2["discount"] = 0;
                            row2["price"] = 0;
                            row2["agio"] = 100;
                            row2["type"] = "付款";
                            row2["region"] = "";
                            row2["payment"] = "网上商城";
                            row2["state"] = 0;
                            row2["barcode"] = "";
                            row2["selltype"] = 0;
                            row2["billid"] = "";
                            row2["kd"] = "赢智通商城," + row2.GetString("receipt") + ",9999";
                            nItemList.Add(row2);
                        }
                    }
                    else
                        return null;
                    objReturn = nItemList;
                    break;
                case "account_integral":
                    // Points records come from resData. Null or empty input returns null.
                    rowList = ((obj1 as xdic)["resData"] as object[])?.ToList();
                    if (rowList == null || rowList.Count <= 0)
                        return null;
                    // Rows without a card_number are skipped. list0 is a deferred query over the
                    // same row objects, so the changes made in the loop are visible when the
                    // caller enumerates it.
                    var list0 = rowList.Where(row1 => (row1 as xdic).GetString("card_number") != string.Empty);
                    foreach (xdic oRow in list0)
                    {
                        oRow["busdate"] = oRow["created_at"];
                        oRow["book_id"] = "";
                        oRow["card_id"] = "";
                        oRow["card_face"] = oRow["card_number"];
                        oRow["organ"] = organ;
                        oRow["depart"] = "";
                        oRow["orderid"] = "";
                        // The id is left-padded to 8 digits. Example: id 42 gives "00000042", and
                        // billid, receipt and kd are built from it.
                        oRow["billid"] = "线上客信息 " + oRow.GetString("id").PadLeft(8, '0');
                        oRow["code"] = "";
                        oRow["resume"] = oRow["title"];
                        oRow["sum_price"] = 0;
                        oRow["integral"] = oRow["point"];
                        oRow["state"] = 1;
                        oRow["posid"] = "线上客信息";
                        oRow["receid"] = "线上客信息";
                        oRow["receipt"] = oRow.GetString("id").PadLeft(8, '0');
                        oRow["organ_code"] = organ;
                        oRow["kd"] = "线上客信息," + oRow.GetString("id").PadLeft(8, '0');
                    }
                    objReturn = list0;
                    break;
                default:
                    // Any other type uses the base conversion.
                    objReturn = base.CreateResponse(obj1, as_type);
                    break;
            }

            return objReturn;
        }

        /// <summary>
        /// 当某商品唯一码uncode解决不了问题时才使用这个位置
        /// </summary>
        /// <returns></returns>
        public override string GetReceiveOtherResult(string as_item)
        {
            // Returns SQL text to run after received rows have been stored; nothing is executed
            // here. For the three order items it always includes the department updates. The
            // points statement is appended only when the eShopIntegral flag is set or for two
            // corpids.
            string ls_sql = string.Empty;
            StringBuilder sbs = new StringBuilder();
            string ls_result = string.Empty;
            switch (as_item)
            {
                case "sell_waste_day":
                case "sell_waste_reced":
                case "sell_waste_wmdd":
                    //外卖单保存在另外的work卡中，需要指定默认门店
                    ls_sql = string.Format(@"update sell_waste_day inner join sell_data on sell_data.code=sell_waste_day.code and sell_data.organ='{0}'
						set sell_waste_day.depart=sell_data.depart
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('单品销售','退货','更正');
					update sell_waste_day set depart=(select min(sys_depart.code) from sys_depart where sys_depart.organ='{0}' and sys_depart.grade='是' and sys_depart.state='正常')
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('付款','找钱');", organ);
                    sbs.AppendLine(ls_sql);

                    // A failing flag query is ignored and leaves the result empty, which counts as
                    // not set.
                    ls_sql = @"select 1 from system_config where code='eShopIntegral' and message='YES'";
                    try
                    {
                        ls_result = sqlconn.GetString(ls_sql);
                    }
                    catch { }
                    if (ls_result == "1" || corpid == "502306" || corpid == "502322")
                    {
                        // Books points for online-mall sales and returns from the last 3 days on
                        // cards found in vip_cards. There is one row per receipt, and integral
                        // equals the summed sum_sell. Example: lines of 10.00 and −2.00 give 8.00.
                        // Receipts already booked within 4 days (kd = receipt) are skipped, so
                        // repeated runs do not double-book.
                        ls_sql = @"replace into account_integral(busdate,book_id,card_id,card_face,organ,depart,orderid,billid,code,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd)
select
	min(sell_waste_day.selldate) as busdate,
	vip_cards.book_id,
	vip_cards.card_id,
	sell_waste_day.card_face,
	(select message from system_config where code='MS') as organ,
	'' as depart,
	sell_waste_day.receipt as orderid,
	sell_waste_day.receipt as billid,
	'' as code,
	'自动积分' as resume,
	sum(sell_waste_day.sum_sell) as sum_price,
	sum(sell_waste_day.sum_sell) as integral,
	1 as state,
	sell_waste_day.posid,
	sell_waste_day.receid,
	sell_waste_day.receipt,
	(select message from system_config where code='MS') as organ_code,
	sell_waste_day.receipt as kd
from sell_waste_day inner join vip_cards on vip_cards.card_face=sell_waste_day.card_face
where 
	sell_waste_day.selldate>=date_add(now(),interval -3 day)
	and sell_waste_day.receid='网上商城'
	and sell_waste_day.type IN ('单品销售','退货')
	and not exists(select 1 from account_integral where account_integral.busdate>=date_add(now(),interval -4 day) and account_integral.kd=sell_waste_day.receipt)
group by
	vip_cards.book_id,
	vip_cards.card_id,
	sell_waste_day.card_face,
	sell_waste_day.receipt,
	sell_waste_day.posid,
	sell_waste_day.receid,
	sell_waste_day.receipt;
";
                        sbs.AppendLine(ls_sql);
                    }
                    // The statements are joined one per line into a single script.
                    ls_sql = sbs.ToString();
                    break;
                default:
                    // Other items use the base follow-up SQL.
                    ls_sql = base.GetReceiveOtherResult(as_item);

                    break;
            }

            return ls_sql;
        }

    }
}
