/*
 * Exchanges data with an online shop platform: it pushes item, stock and sale records as signed
 * JSON POSTs, checks the signature on incoming requests, and turns incoming daily sales orders
 * into a batch of SQL text. Init must run before StartProcess, because it loads the secret into
 * appSecret, and StartProcess signs every request with it. CheckSign and CreateResponseSign build
 * the same string to sign: keys sorted, "key=value" pairs joined by "&", then "&appsecret=" plus
 * the secret, hashed with MD5. CreateResponse only builds SQL and returns it; running it is up to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using System.Data.Sql;
using PB=Sybase.PowerBuilder;
using Velvovio;
using Velvovio.Forest;

namespace Jalmevik.Forest.n_eShop
{
    class n_eShop_lrw : n_eShop
    {
        public n_eShop_lrw()
        {
            // ActionList names the incoming actions and SendItems the push items; StartProcess
            // also maps "shop_comm" and "stock_amou" to endpoints.
            ActionList = "GetCommodityInfo,UpOrderInfo";
            SendItems = "commodity_info,stock_info,sale_info";
        }
        public override void Init()
        {
            // Reads the secret from the token store into appSecret, which StartProcess passes to
            // CreateResponseSign for outgoing requests.
            appSecret = sys_token.GetString("SecretKey");
        }

        public override void BeforDataPost()//推送数据之前处理未处理的商品
        {
            string ls_sql = string.Empty;

            // Runs a stored procedure on the open connection before any push, so pending sale rows
            // are handled first.
            ls_sql = @"call ex_update_sellinfo();";
            ((SQLDbConnection)sqlconn).Execute(ls_sql);
        }

        

        public override object StartProcess(string as_item, object obj)
        {
            string ls_url = string.Empty;
            string ls_prm = string.Empty;
            string ls_result = string.Empty;
            string ls_temp = string.Empty;
            // Each push gets its own log file under the application's temp folder, stamped to the
            // millisecond, so calls for the same item rarely share a name.
            string ls_path = NoName.ApplicationPath + @"\temp\" + as_item + "_" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";

            switch (as_item.ToLower())
            {
                case "commodity_info":
                    ls_url = "https://www.eshop-platform.example/api/TWL/ChangeCommodityPrice";
                    break;
                case "shop_comm":
                    ls_url = "https://www.eshop-platform.example/api/twl/changePrice";
                    break;
                case "stock_amou":
                case "stock_info":
                    ls_url = "https://www.eshop-platform.example/api/TWL/ChangeCommodityStock";
                    break;
                case "sale_info":
                    ls_url = "https://www.eshop-platform.example/api/TWL/ChangeCommoditySales";
                    break;
            }
            // The host swap runs before the empty check; an unknown item leaves ls_url empty,
            // Replace keeps it empty, and the check then throws.
            ls_url = ls_url.Replace("https://www.eshop-platform.example/", "https://gateway.shop-relay.example:1443/");
            if (ls_url == string.Empty)
                throw new ServerWarningException("未正确配置服务器地址,无法继续");

            g.xdic o1 = new g.xdic();
            o1["item"] = as_item;
            o1["data"] = obj;
            // Adds a "sign" key to o1 in place, so the JSON built next carries the signature.
            CreateResponseSign(o1, appSecret);

            ls_prm = g.xjson.to_string(o1);

            try
            {
                ls_result = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_prm);
            }
            catch (Exception e){
                ls_result = e.Message + "\r\n\r\n" + e.StackTrace;
                // The exception text is kept in ls_result only so the finally block logs it; the
                // exception is still rethrown.
                throw;
            }
            finally
            {
                try{
                    // Logs the URL, the request and the reply or error; a write failure is
                    // swallowed so logging never hides the call's result.
                    System.IO.File.WriteAllText(ls_path, ls_url + "\r\n\r\n" + ls_prm + "\r\n\r\n" + ls_result);
                }
                catch
                {
                }
            }
            // The reply must be a JSON object whose "status" is "OK"; otherwise its "errMsg" is
            // raised as a warning.
            o1 = g.xjson.to_object(ls_result) as g.xdic;
            if (o1.GetString("status") != "OK")
                throw new ServerWarningException(o1.GetString("errMsg"));
            return null;
        }

        public override string GetOtherCondition(string as_item)
        {
            string ls_prm = string.Empty;
            
            // No extra condition is added for any item.
            return ls_prm;
        }

        public override void CheckSign(g.xdic rq, string as_appsecret, string as_sign)
        {
            string ls_pre = string.Empty;
            string ls_sign = string.Empty;

            // An empty as_sign falls back to the "sign" field of the request itself.
            if (as_sign == null || as_sign == string.Empty)
                as_sign = rq.GetString("sign");
            // "sign" is removed from rq before hashing, so the caller's dictionary no longer holds
            // it after this call.
            if (rq.ContainsKey("sign"))
                rq.Remove("sign");

            // Sorting gives the same key order on both sides; for example {item, data} is joined
            // as "data=…&item=…".
            SortedDictionary<string, object> dicNa = new SortedDictionary<string, object>();
            foreach (KeyValuePair<string, object> item in rq)
            {
                dicNa[item.Key] = item.Value;
            }
            foreach (KeyValuePair<string, object> item in dicNa)
            {
                ls_pre += (ls_pre == string.Empty ? string.Empty : "&") + item.Key + "=";
                // Nested objects and arrays are added as JSON text; any other value uses its
                // ToString form.
                if ((item.Value is g.xdic) || (item.Value is object[]) || (item.Value is List<object>))
                {
                    ls_pre += g.xjson.to_string(item.Value);
                }
                else
                {
                    ls_pre += item.Value.ToString();
                }
            }
            // For example, with secret S the string hashed is
            // "data=[…]&item=stock_info&appsecret=S".
            ls_sign = g.xapi.md5(ls_pre + "&appsecret=" + as_appsecret);
            if (!SignEquals(ls_sign, as_sign))
                throw new ServerWarningException("签名不正确!");
        }

        private static bool SignEquals(string a, string b)
        {
            if (a == null || b == null)
                return a == b;
            // A length difference makes diff nonzero on its own; the loop then ORs every character
            // difference, so it checks every char of the shorter string and never stops at the
            // first mismatch.
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// Signs rq in place: any old "sign" is dropped, the hash is computed like in CheckSign,
        /// then stored under "sign" and returned.
        /// </summary>
        public override object CreateResponseSign(object obj, string as_appsecret = "", string as_parm = "")
        {
            string ls_pre = string.Empty;
            string ls_sign = string.Empty;
            g.xdic rq = obj as g.xdic;

            if (rq.ContainsKey("sign"))
                rq.Remove("sign");

            SortedDictionary<string, object> dicNa = new SortedDictionary<string, object>();
            foreach (KeyValuePair<string, object> item in rq)
            {
                dicNa[item.Key] = item.Value;
            }
            foreach (KeyValuePair<string, object> item in dicNa)
            {
                ls_pre += (ls_pre == string.Empty ? string.Empty : "&") + item.Key + "=";
                if ((item.Value is g.xdic) || (item.Value is object[]) || (item.Value is List<object>))
                {
                    ls_pre += g.xjson.to_string(item.Value);
                }
                else
                {
                    ls_pre += item.Value.ToString();
                }
            }

            ls_sign = g.xapi.md5(ls_pre + "&appsecret=" + as_appsecret);
            rq["sign"] = ls_sign;
            return ls_sign;
        }

        private static string SqlQuote(object value)
        {
            // Doubles single quotes so a value can sit inside a quoted SQL literal.
            return Convert.ToString(value).Replace("'", "''");
        }

        public override object CreateResponse(object obj1, string as_type = "", string as_ticks = "")
        {
            object obj = new object();
            object[] oba1;
            g.xdic od1;
            int ln_rowno = 0;
            String ls_sql = string.Empty;
            String ls_sql1 = string.Empty;
            StringBuilder ls_result = new StringBuilder();

            switch (as_type)
            {
                // Each order row becomes: a delete of its earlier lines, an insert of its item
                // lines, one payment line, and an update of depart.
                case "sell_waste_day":
                    oba1 = obj1 as object[];
                    foreach (object row in oba1)
                    {
                        od1 = row as g.xdic;
                        od1["sum_sell"] = 0;
                        // Line numbers restart at 1 for each order and feed the "kd" key below.
                        object[] oba2 = od1["salesitems"] as object[];
                        ln_rowno = 1;
                        foreach (object rr in oba2)
                        {
                            g.xdic rr1 = rr as g.xdic;
                            // Any item with an empty code aborts the whole batch, not just this
                            // order.
                            if (rr1.GetString("code") == string.Empty)
                                throw new ServerWarningException("商品编号无效!");
                            rr1["corpid"] = corpid;
                            rr1["selldate"] = od1["selldate"];
                            rr1["POSID"] = "网上商城";
                            rr1["class"] = "";
                            rr1["receipt"] = od1["orderid"];
                            rr1["receid"] = "网上商城";
                            rr1["depart"] = "";
                            // A positive amount gets the sale type label; zero or negative gets
                            // the return label, though zero-amount lines are left out of the
                            // insert.
                            rr1["type"] = rr1.GetDecimal("amount") > 0M ? "单品销售" : "退货";
                            rr1["selltype"] = 0;
                            // For order "A1" the first item gets kd "A1,001", the second "A1,002";
                            // the payment line uses "A1,099".
                            rr1["kd"] = od1["orderid"] + "," + ln_rowno.ToString().PadLeft(3, '0');
                            // sum_sell on the order adds up its item totals, for example 10 and 5
                            // give 15, and is written on the payment line.
                            od1["sum_sell"] = od1.GetDecimal("sum_sell") + rr1.GetDecimal("sum_sell");
                            ln_rowno++;
                        }
                        // The delete skips receipts that have a row in vip_orders, so those orders
                        // keep their earlier lines while the new ones are inserted with replace.
                        ls_sql = string.Format("delete from sell_waste_day where receipt='{1}' and posid='网上商城' and not exists(select 1 from vip_orders where billid='{1}');", od1.GetDateTime("selldate").ToString("yyyy-MM-dd"), SqlQuote(od1["orderid"]));
                        ls_result.AppendLine(ls_sql);
                        // Only dictionary items with a nonzero amount are written, using the
                        // listed columns.
                        ls_sql = ForestJson.to_sql(from r in oba2 where r is g.xdic && (r as g.xdic).GetDecimal("amount") != 0 select r, "sell_waste_day", "insertfs=replace"
                            , "CORPID,SELLDATE,POSID,RECEIPT,RECEID,CLASS,CODE,AMOUNT,SUM_SELL,DEPART,DISCOUNT,PRICE,AGIO,TYPE,REGION,SELLER,CARDID,CARD_FACE,PAYMENT,BARCODE,UNCODE,ZG_AGIO,SELLTYPE,CLIENT,BILLID,KD", "", ";");
                        ls_result.AppendLine(ls_sql);


                        // These order-level fields turn the order itself into the payment line of
                        // the same receipt.
                        od1["corpid"] = corpid;
                        od1["POSID"] = "网上商城";
                        od1["class"] = "";
                        od1["receipt"] = od1["orderid"];
                        od1["receid"] = "网上商城";
                        od1["type"] = "付款";
                        od1["payment"] = "网上商城";
                        od1["kd"] = od1.GetString("orderid") + ",099";

                        ls_sql = ForestJson.to_sql(od1, "sell_waste_day", "insertfs=replace"
                            , "CORPID,SELLDATE,POSID,RECEIPT,RECEID,CLASS,CODE,AMOUNT,SUM_SELL,DEPART,DISCOUNT,PRICE,AGIO,TYPE,REGION,SELLER,CARDID,CARD_FACE,PAYMENT,BARCODE,UNCODE,ZG_AGIO,SELLTYPE,CLIENT,BILLID,KD", "", ";");
                        ls_result.AppendLine(ls_sql);

                        // The depart code comes from the order's own organ, or this instance's
                        // organ when the order has none.
                        ls_sql = string.Format(@"update sell_waste_day set depart=(select min(code) from sys_depart where organ='{0}' and grade='是') where posid='网上商城' and receipt='{1}';"
                            , SqlQuote(od1.GetString("organ") == string.Empty ? organ : od1.GetString("organ")), SqlQuote(od1["orderid"]));
                        ls_result.AppendLine(ls_sql);
                    }
                    // The result is the StringBuilder itself, not a string.
                    obj = ls_result;
                    break;
                default:
                    // Every other type goes to the base handler without as_ticks.
                    obj = base.CreateResponse(obj1, as_type);
                    break;

            }
            return obj;
        }

    }
}
