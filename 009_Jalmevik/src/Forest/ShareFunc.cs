/*
 * Turns a stored-value card sale into a top-up bill and the account records that go with it.
 * GetSupplyInfo checks the order's items and tenders, stamps fixed values onto the order, builds a
 * bill id and a header, and then walks each item. For each item it first expands the item's
 * discount rules into points, rebate-money and voucher records. It then rewrites the item into a
 * bill detail row, with matching top-up and rebate records. Voucher numbers take their last digits
 * from NextCardSerial. The input order and its item dictionaries are changed in place, and the
 * items themselves are returned as the detail rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using g;

namespace Jalmevik.Forest
{
    public class ShareFunc
    {
        /// <summary>
        /// Returns a uniformly distributed value from 0 to maxValue-1, drawn from cryptographic
        /// random bytes; maxValue must be positive.
        /// </summary>
        private static int NextCardSerial(int maxValue)
        {
            byte[] buf = new byte[4];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                // Rejection sampling: limit is the largest multiple of maxValue that fits in a
                // uint, and draws at or above it are repeated, so every remainder is equally
                // likely. For 999999, uint.MaxValue % 999999 is 971589, so limit is 4293995706,
                // which is 4294 × 999999. Only draws from 4293995706 up to 4294967295 are retried.
                uint limit = uint.MaxValue - (uint.MaxValue % (uint)maxValue);
                uint v;
                do
                {
                    rng.GetBytes(buf);
                    v = BitConverter.ToUInt32(buf, 0);
                } while (v >= limit);
                return (int)(v % (uint)maxValue);
            }
        }

        /// <summary>
        /// Requires a non-empty salesitems list and a non-empty salestender list in vip_orders, and
        /// a non-empty book_id on every item; otherwise it throws. scc may be null; voucher amounts
        /// are then not looked up and come out as zero. Returns a new dictionary with the header
        /// under supply_fath and the rewritten items under supply_chi; each account list is added
        /// only when it has entries.
        /// </summary>
        public static xdic GetSupplyInfo(IForestConnection scc, xdic vip_orders)
        {
            string lssql = string.Empty;
            string ls_card_type = string.Empty;
            StringBuilder sbResume = new StringBuilder();
            object[] discs = null;
            string ls_billid = string.Empty;
            string disc_info = string.Empty;
            List<xdic> salesitems = null;
            List<xdic> payments = null;
            List<xdic> account_integral = new List<xdic>();
            List<xdic> account_card = new List<xdic>();
            List<xdic> account_wkq = new List<xdic>();
            string remark = string.Empty;
            string resume = string.Empty;
            string paytype = string.Empty;
            string posid = string.Empty;
            string ls_card_num = string.Empty;
            string ls_card_money = string.Empty;
            int ln_io = 0;

            salesitems = vip_orders["salesitems"] as List<xdic>;
            if (salesitems == null || salesitems.Count <= 0)
                throw new Exception("salesitems无效!");

            payments = vip_orders["salestender"] as List<xdic>;
            if (payments == null || payments.Count <= 0)
                throw new Exception("salestender无效!");

            //book_id有效性验证
            List<xdic> xl = salesitems.FindAll(row => row.GetString("book_id") == string.Empty);
            if (xl != null && xl.Count > 0)
                throw new WarningException("请求参数book_id错误!");

            // The bill header takes the payment of the tender with the largest sum_sell.
            // OrderByDescending is stable, so on a tie the earliest tender in the list wins.
            paytype = payments.OrderByDescending(row => row.GetDecimal("sum_sell")).First().GetString("payment");

            // These assignments overwrite the caller's order in place, so any values the caller
            // set under these keys are lost; busdate and ver_date both copy selldate.
            vip_orders["paytype"] = "储值卡";
            vip_orders["busdate"] = vip_orders["selldate"];
            vip_orders["ver_date"] = vip_orders["selldate"];
            vip_orders["depart"] = "";
            vip_orders["debittype"] = "储值卡";
            vip_orders["payment"] = "储值卡";
            vip_orders["card_id"] = "";
            vip_orders["card_face"] = "";
            vip_orders["parm"] = "";
            vip_orders["sum_pay"] = 0;
            vip_orders["state"] = 1;
            vip_orders["resume"] = "续款";
            vip_orders["status"] = 0;

            posid = vip_orders.GetString("posid");

            // For these three module names the bill id is built from the terminal, the sale date
            // and the receipt; any other module gets an id starting with WX.
            if (NoName.ModuleFileName.ToLower() == "maxpos" || NoName.ModuleFileName.ToLower() == "sspos.desktop" || NoName.ModuleFileName.ToLower() == "sspos")
            {
                ls_billid = posid;
                // posid is padded on the right with zeros to at least five characters and then cut
                // to its last five: "12" becomes "12000" and "POS001" becomes "OS001". Six date
                // digits (yyMMdd of selldate) and five receipt characters starting at index 3 are
                // then added, giving 16 characters. A receipt shorter than 8 characters makes
                // Substring throw.
                if (ls_billid.Length < 5)
                    ls_billid = (ls_billid + "00000").Substring(0, 5);
                ls_billid = ls_billid.Substring(ls_billid.Length - 5);
                ls_billid += vip_orders.GetDateTime("selldate").ToString("yyyyMMdd").Substring(2, 6) + vip_orders.GetString("receipt").Substring(3, 5);
            }
            else
            {
                // Random.Next(100, 999) yields 100 to 998, so exactly three digits follow the part
                // taken from orderid by right(10).
                ls_billid = "WX" + vip_orders.GetString("orderid").right(10) + new Random().Next(100, 999);
                if (ls_billid.Length < 10)
                    throw new Exception("单据号生成失败!");
            }

            // 主表订单内容
            xdic supply_fath = new xdic();
            supply_fath["id"] = ls_billid;
            supply_fath["busdate"] = vip_orders.GetDateTime("selldate").ToString("yyyy-MM-dd");
            supply_fath["organ"] = vip_orders["organ"];
            // Order nature "05" is the only value carried over; every other nature becomes "00".
            supply_fath["money_type"] = vip_orders.GetString("nature") == "05" ? "05" : "00";
            supply_fath["money"] = decimal.Zero;
            supply_fath["money_pre"] = decimal.Zero;
            supply_fath["payment"] = paytype;
            supply_fath["operator"] = vip_orders["name"];
            supply_fath["verifier"] = vip_orders["name"];
            supply_fath["recdate"] = vip_orders["selldate"];
            supply_fath["ver_date"] = vip_orders["ver_date"];
            supply_fath["organ_code"] = vip_orders["organ"];
            supply_fath["remark"] = vip_orders.GetString("posid") + " " + vip_orders.GetString("receipt") + "续款";
            supply_fath["orderid"] = vip_orders["billid"];
            supply_fath["bill_type"] = "提货卡续款单";

            // 生成明细行、赠送积分、赠送卡内容            
            string ls_be_sendtype = string.Empty;

            foreach (var sel in salesitems)
            {
                remark = "";
                // uncode and barcode replace the existing card_id and card_face whenever they are
                // not null.
                sel["card_id"] = sel["uncode"] ?? sel["card_id"];
                sel["card_face"] = sel["barcode"] ?? sel["card_face"];
                // disc_info stores its JSON with # in place of double quotes, so the quotes are
                // restored before parsing. A single object and an array are both accepted; any
                // other result counts as no discount.
                disc_info = sel.GetString("disc_info").Replace("#", "\"");
                discs = null;

                if (disc_info != string.Empty)
                {
                    var obj=xjson.to_object(disc_info);
                    if (obj is xdic)
                    {
                        discs = new object[] { obj };
                    }
                    else if (obj is object[])
                    {
                        discs = (obj as object[]);
                    }
                }
                // The empty placeholder lets the loop run once, but it is skipped below because it
                // has fewer than two keys.
                if (discs == null || discs.Length <= 0)
                    discs = new object[] { new xdic() };

                // The foreach casts each element to xdic, so an array element of another type
                // throws InvalidCastException. Null elements and entries with fewer than two keys
                // are skipped.
                foreach (xdic ld in discs)
                {
                    if (ld == null)
                        continue;

                    if (ld.Keys.Count < 2)
                        continue;

                    ls_be_sendtype = ld.GetString("t");
                    // Only the first usable rule sets the remark: c formatted with two decimals,
                    // then s, then t, except that t is left out when it is the plain gift word.
                    if (remark == string.Empty)
                        remark = string.Format("充{0}送{1}{2}", ld.GetDecimal("c").ToString("0.00"), ld.GetDecimal("s"), ((ls_be_sendtype == "赠送") ? "" : ls_be_sendtype));

                    #region 赠送积分
                    // t selects the kind of record; a rule whose t matches none of these cases
                    // only contributes to the remark.
                    switch (ls_be_sendtype)
                    {
                        case "积分":
                            xdic lc_Int = new xdic();
                            lc_Int["busdate"] = sel["selldate"];
                            lc_Int["book_id"] = sel["book_id"];
                            lc_Int["card_id"] = sel["card_id"];
                            lc_Int["card_face"] = sel["card_face"];
                            lc_Int["organ"] = vip_orders["organ"];
                            lc_Int["depart"] = "";
                            lc_Int["orderid"] = vip_orders.GetString("posid") + " " + vip_orders.GetString("receipt");
                            lc_Int["billid"] = ls_billid;
                            lc_Int["code"] = "";
                            lc_Int["resume"] = "奖励积分";
                            lc_Int["sum_price"] = decimal.Zero;
                            // The points record carries s as its integral. Its kd ends with the
                            // item's line_no, so each item gets its own key.
                            lc_Int["integral"] = ld.GetDecimal("s");
                            lc_Int["state"] = 1;
                            lc_Int["posid"] = vip_orders["posid"];
                            lc_Int["receid"] = vip_orders["receipt"];
                            lc_Int["receipt"] = vip_orders["receipt"];
                            lc_Int["organ_code"] = vip_orders["organ"];
                            lc_Int["kd"] = vip_orders.GetString("posid") + "," +
                                            vip_orders.GetDateTime("selldate").ToString("yyMMddHHmmss") + "," +
                                            vip_orders.GetString("receipt") + ",积分," + sel.GetString("line_no");
                            account_integral.Add(lc_Int);
                            break;
                        case "会员返利":
                            xdic lc_Vipr = new xdic();
                            lc_Vipr["busdate"] = sel["selldate"];
                            lc_Vipr["book_id"] = sel["book_id"];
                            lc_Vipr["card_id"] = sel["card_id"];
                            lc_Vipr["card_face"] = sel["card_face"];
                            lc_Vipr["billid"] = ls_billid;
                            lc_Vipr["resume"] = "赠送";
                            lc_Vipr["nature"] = "05";
                            lc_Vipr["acceptid"] = "";
                            lc_Vipr["sum_sell"] = decimal.Zero;
                            // The rebate-money record carries s as money and is tagged with nature
                            // "05".
                            lc_Vipr["money"] = ld.GetDecimal("s");
                            lc_Vipr["state"] = 1;
                            lc_Vipr["organ"] = vip_orders["organ"];
                            lc_Vipr["depart"] = "";
                            lc_Vipr["posid"] = vip_orders["posid"];
                            lc_Vipr["receid"] = vip_orders["receid"];
                            lc_Vipr["receipt"] = vip_orders["receipt"];
                            lc_Vipr["orderid"] = vip_orders["billid"];
                            lc_Vipr["balance"] = decimal.Zero;
                            lc_Vipr["cs"] = null;
                            lc_Vipr["statu"] = 0;
                            lc_Vipr["kd"] = vip_orders.GetString("posid") + "," +
                                            vip_orders.GetDateTime("selldate").ToString("yyMMddHHmmss") + "," +
                                            vip_orders.GetString("receipt") + ",05," + sel.GetString("line_no");
                            account_card.Add(lc_Vipr);
                            break;
                        case "微卡券":

                            #region 提货券循环部分
                            // The counter restarts for each rule. When scc is given, the voucher
                            // type's card_money is read once per rule, with single quotes in n
                            // doubled inside the SQL literal.
                            ln_io = 0;
                            if (scc!=null)
                            {
                                lssql = string.Format("select card_money from wkq_type where id='{0}'", ld.GetString("n").Replace("'", "''"));
                                ls_card_money = scc.GetString(lssql);
                            }
                            // Loops while the counter is below s, and s is re-read on every pass:
                            // s of 2 issues two vouchers, a fractional s such as 2.5 issues three,
                            // and s of zero or less issues none.
                            while (ln_io < ld.GetDecimal("s"))
                            {
                                // The number is a 12-digit timestamp plus an 8-digit padded
                                // serial, 20 characters in all. The serial is below 999999, so its
                                // first two digits are always 00.
                                ls_card_num = DateTime.Now.ToString("yyMMddHHmmss") + NextCardSerial(999999).ToString().PadLeft(8, '0');
                                List<xdic> xllll = account_wkq.FindAll(row => row.GetString("card_num") == ls_card_num);
                                // Uniqueness is checked only against vouchers already built in
                                // this call; on a clash the code waits 80 ms and draws again.
                                while (xllll != null && xllll.Count > 0)
                                {
                                    System.Threading.Thread.Sleep(80);
                                    ls_card_num = DateTime.Now.ToString("yyMMddHHmmss") + NextCardSerial(999999).ToString().PadLeft(8, '0');
                                    xllll = account_wkq.FindAll(row => row.GetString("card_num") == ls_card_num);
                                }

                                xdic lc_wkq = new xdic();
                                lc_wkq["busdate"] = sel["selldate"];
                                lc_wkq["book_id"] = sel["book_id"];
                                lc_wkq["card_id"] = sel["card_id"];
                                lc_wkq["card_face"] = sel["card_face"];
                                lc_wkq["card_num"] = ls_card_num;
                                lc_wkq["billid"] = ls_billid;
                                lc_wkq["resume"] = "赠送";
                                lc_wkq["card_type"] = ld.GetString("n");
                                lc_wkq["nature"] = "";
                                lc_wkq["acceptid"] = "";
                                lc_wkq["sum_sell"] = decimal.Zero;
                                // A missing or non-numeric card_money, or the absence of a
                                // connection, gives the voucher a value of zero.
                                lc_wkq["money"] = (base_function.IsNumber(ls_card_money))?decimal.Parse(ls_card_money):decimal.Zero;
                                lc_wkq["state"] = 1;
                                lc_wkq["organ"] = vip_orders["organ"];
                                lc_wkq["depart"] = "";
                                lc_wkq["posid"] = vip_orders["posid"];
                                lc_wkq["receid"] = vip_orders["receid"];
                                lc_wkq["receipt"] = vip_orders["receipt"];
                                lc_wkq["orderid"] = vip_orders["billid"];
                                lc_wkq["recdate"] = DateTime.Now;
                                lc_wkq["kd"] = vip_orders.GetString("posid") + "," +
                                                vip_orders.GetString("receipt") + "," +
                                                ls_card_num;
                                account_wkq.Add(lc_wkq);

                                ln_io += 1;
                            }
                            #endregion
                            break;
                    }
                    #endregion
                }


                #region 商品充值卡明细行
                // From here on, the item itself becomes the bill detail row: it is rewritten in
                // place and returned under supply_chi.
                sel["id"] = ls_billid;
                sel["card_id"] = sel["uncode"] ?? sel["card_id"];
                sel["card_face"] = sel["barcode"] ?? sel["card_face"];
                sel["acceptid"] = "";
                sel["amount"] = 1;
                sel["money"] = sel["sum_sell"];
                // money_pre is price minus the amount paid: price 120 with sum_sell 100 gives 20,
                // and the value goes negative when sum_sell exceeds price.
                sel["money_pre"] = ((sel.GetDecimal("price"))) - sel.GetDecimal("sum_sell");//更改配置金为总价减明细实售
                sel["money_old"] = decimal.Zero;
                sel["money_preold"] = decimal.Zero;
                sel["regular"] = "";
                // This overwrites the item's own nature before the two blocks below read it. Those
                // blocks therefore see "05" only when the order's nature is "05", and an empty
                // value otherwise.
                sel["nature"] = vip_orders.GetString("nature") == "05" ? "05" : ""; //所有余款为积分的情况使用
                sel["integral_bl"] = decimal.Zero;
                sel["integral"] = decimal.Zero;
                sel["integral_all"] = decimal.Zero;
                sel["remark"] = remark;
                // An existing kd on the item is kept; otherwise kd is posid, the bill id and
                // line_no joined by commas.
                sel["kd"] = sel.GetString("kd") != string.Empty ? sel.GetString("kd") : vip_orders.GetString("posid") + "," + ls_billid + "," + sel.GetString("line_no");
                sel["tick"] = 0;
                #endregion

                #region 续款到卡
                // A top-up record is added only when price is positive. Its money is the amount
                // paid, and its nature is "00" unless the order's nature made it "05".
                if (sel.GetDecimal("price") > decimal.Zero)
                {
                    xdic lc_cr = new xdic();
                    lc_cr["busdate"] = sel["selldate"];
                    lc_cr["book_id"] = sel["book_id"];
                    lc_cr["card_id"] = sel["card_id"];
                    lc_cr["card_face"] = sel["card_face"];
                    lc_cr["billid"] = ls_billid;
                    lc_cr["resume"] = "续款";
                    lc_cr["nature"] = (sel.GetString("nature") == "") ? "00" : sel.GetString("nature");
                    lc_cr["acceptid"] = "";
                    lc_cr["sum_sell"] = decimal.Zero;
                    lc_cr["money"] = sel.GetDecimal("sum_sell");//续款
                    lc_cr["state"] = 1;
                    lc_cr["organ"] = vip_orders["organ"];
                    lc_cr["depart"] = "";
                    lc_cr["posid"] = vip_orders["posid"];
                    lc_cr["receid"] = vip_orders["receid"];
                    lc_cr["receipt"] = vip_orders["receipt"];
                    lc_cr["orderid"] = vip_orders["billid"];
                    lc_cr["balance"] = decimal.Zero;
                    lc_cr["cs"] = null;
                    lc_cr["statu"] = 0;
                    // When the order has a kd, that one value is shared by every top-up record in
                    // the bill.
                    lc_cr["kd"] = (vip_orders.GetString("kd") != string.Empty) ? vip_orders.GetString("kd") : vip_orders.GetString("posid") + "," +
                                                                                    vip_orders.GetDateTime("selldate").ToString("yyMMddHHmmss") + "," +
                                                                                    vip_orders.GetString("receipt") + ",00," + sel.GetString("line_no");
                    account_card.Add(lc_cr);
                }
                #endregion

                #region 设置返利
                // The rebate is the unpaid part of the price and is skipped for nature "05". For
                // example, price 120 with sum_sell 100 yields a top-up of 100 and a rebate of 20
                // with nature "01".
                if (sel.GetDecimal("price") > sel.GetDecimal("sum_sell") && sel.GetString("nature") != "05")
                {
                    xdic lc_cr = new xdic();
                    lc_cr["busdate"] = sel["selldate"];
                    lc_cr["book_id"] = sel["book_id"];
                    lc_cr["card_id"] = sel["card_id"];
                    lc_cr["card_face"] = sel["card_face"];
                    lc_cr["billid"] = ls_billid;
                    lc_cr["resume"] = "赠送";
                    lc_cr["nature"] = "01";
                    lc_cr["acceptid"] = "";
                    lc_cr["sum_sell"] = decimal.Zero;
                    lc_cr["money"] = sel.GetDecimal("price") - sel.GetDecimal("sum_sell");
                    lc_cr["state"] = 1;
                    lc_cr["organ"] = vip_orders["organ"];
                    lc_cr["depart"] = "";
                    lc_cr["posid"] = vip_orders["posid"];
                    lc_cr["receid"] = vip_orders["receid"];
                    lc_cr["receipt"] = vip_orders["receipt"];
                    lc_cr["orderid"] = vip_orders["billid"];
                    lc_cr["balance"] = decimal.Zero;
                    lc_cr["cs"] = null;
                    lc_cr["statu"] = 0;
                    lc_cr["kd"] = vip_orders.GetString("posid") + "," +
                                    vip_orders.GetDateTime("selldate").ToString("yyMMddHHmmss") + "," +
                                    vip_orders.GetString("receipt") + ",01," + sel.GetString("line_no");
                    account_card.Add(lc_cr);
                }
            }
            #endregion

            xdic arr = new xdic(new object[] { "Func", "付款信息" });
            arr["supply_fath"] = supply_fath;
            arr["supply_chi"] = salesitems.ToArray();

            // The three account keys appear only when their lists have entries, so a consumer must
            // read a missing key as no records.
            if (account_integral != null && account_integral.Count > 0)
                arr["account_integral"] = account_integral;
            if (account_card != null && account_card.Count > 0)
                arr["account_card"] = account_card;
            if (account_wkq != null && account_wkq.Count > 0)
                arr["account_wkq"] = account_wkq;

            return arr;
        }
    }
}
