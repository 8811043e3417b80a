/*
 * Looks up member-card data in a card database and returns it as a JSON string, and records that a
 * card has been validated. Init must run first: it chooses the secret stored in AppSecrect, which
 * both GetCardMoney and CardinfoSure set as the connection certificate. GetCardMoney cleans the
 * incoming card identifier and resolves it to one card row through a chain of lookups. It then
 * loads that card's bags and lowers their balances by pending orders held in __vip_orders, and
 * lowers the integral by pending records in __account_integral. The connection type depends on the
 * module name: "puma" opens a VeldavioConnection from the ini section CardServerInfo, and other
 * modules use an SQL connection to database "db" plus corpid.
 */
using System.Collections.Generic;
using System.Text;
using System.Linq;
using g;
using Jalmevik.Forest;
using System;
using System.Threading;

namespace Jalmevik.OnlinePay
{
    #region prinelix

    /// <summary>
    /// 在线支付统一方法类
    /// </summary>
    public partial class n_onlinepay_prinelix : n_onlinepay_mispay
    {
        /// <summary>
        /// Picks the secret row by precedence. If a RemoteCardServer row has message "yes" and
        /// status "1", VipSecrect is used. Otherwise, if a VIP_SYSTEM row has message "yes",
        /// AppSecrect is used. Otherwise RemoteSecrect is used, falling back to AppSecrect. Codes
        /// and messages are compared case-insensitively through ToLower, but status must be exactly
        /// "1".
        /// </summary>
        public override void Init(List<xdic> __system_config)
        {
            xdic page_row = null;
            xdic reg_row = null;

            page_row = __system_config == null ? null : __system_config.FirstOrDefault(row => row.GetString("code").ToLower() == "RemoteCardServer".ToLower() && row.GetString("message").ToLower() == "yes" && row.GetString("status") == "1");
            if (page_row != null)
            {
                reg_row = __system_config == null ? null : __system_config.FirstOrDefault(row => row.GetString("code").ToLower() == "VipSecrect".ToLower());
            }
            else
            {
                page_row = __system_config == null ? null : __system_config.FirstOrDefault(row => row.GetString("code").ToLower() == "VIP_SYSTEM".ToLower() && row.GetString("message").ToLower() == "yes");
                if (page_row != null)
                {
                    reg_row = __system_config == null ? null : __system_config.FirstOrDefault(row => row.GetString("code").ToLower() == "AppSecrect".ToLower());
                }
                else
                {
                    reg_row = __system_config == null ? null : __system_config.FirstOrDefault(row => row.GetString("code").ToLower() == "RemoteSecrect".ToLower());
                    if (reg_row == null)
                    {
                        reg_row = __system_config == null ? null : __system_config.FirstOrDefault(row => row.GetString("code").ToLower() == "AppSecrect".ToLower());
                    }
                }
            }

            // When the config is null or no matching secret row exists, AppSecrect becomes null.
            AppSecrect = reg_row?.GetString("message");
        }
        /// <summary>
        /// 获取会员卡信息
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns>传入卡号,返回卡信息</returns>
        /// <example>
        ///  prinelix.GetCardMoney({"sourceid":"passtr",});
        /// </example>
        public override object GetCardMoney(object obj1)
        {
            IForestConnection _socket = null;
            string ls_sql = string.Empty;
            string ls_book_id = string.Empty;
            string ls_cardid = string.Empty;
            string ls_card = string.Empty;
            string state = string.Empty;
            string ls_card_face = string.Empty;
            string nature = string.Empty;
            int pos_index = 0;
            xdic js = null;
            xdic rs1 = null;
            List<xdic> page_rows = null;
            string card_state = string.Empty;
            string card_nature = string.Empty;
            string nature_int = string.Empty;
            decimal order_money = decimal.Zero;
            string[] cards = null;

            string url = string.Empty, data = string.Empty, result = string.Empty;

            js = obj1 as xdic;

            // A request with item "cardlist" is handed to GetCardListByAny, and its result is
            // returned unchanged, skipping all card lookups below.
            if (js.GetString("item") == "cardlist")
            {
                return this.GetCardListByAny(js);
            }

            // Removes ';', '?' and single quotes, and their full-width forms '；' and '？', from
            // sourceid before it is used in lookups.
            ls_card = ForestJson.GetItem(js, "sourceid").Replace(";", "").Replace("?", "").Replace("'", "");
            ls_card = ls_card.Replace("；", "").Replace("？", "");
            ls_cardid = ForestJson.GetItem(js, "card_id");
            ls_card_face = ForestJson.GetItem(js, "card_face");
            nature_int = ForestJson.GetItem(js, "nature");

            // At least one of card_id, sourceid or card_face must be given. When card_id is empty,
            // card_face takes its place.
            if (ls_cardid == string.Empty && ls_card == string.Empty && ls_card_face == string.Empty) { throw new Exception("无效的卡号输入!"); }
            if (ls_cardid == string.Empty && ls_card_face != string.Empty)
            {
                ls_cardid = ls_card_face;
            }
            // nature must be present, otherwise a ServerWarningException is raised before any
            // connection is opened.
            if (nature_int == string.Empty)
            {
                throw new ServerWarningException("参数nature为空,不能进行本项操作");
            }

            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                _socket = ((hc != null) ? hc : new VeldavioConnection());
                _socket = new VeldavioConnection();
                _socket.Certificate = AppSecrect;
                _socket.Open(iniFile, "CardServerInfo");
            }
            else
            {
                _socket = ((hc != null) ? hc : new SQLDbConnection());
                _socket.Open();
                _socket.Database = ("db" + corpid);
                _socket.Certificate = AppSecrect;
            }
            // The using block disposes the connection whenever the method leaves it, whether it
            // returns normally, jumps to a label or throws.
            using (_socket)
            {
                #region 扫描卡片编号
                // An 18-character code beginning with "16" is exchanged for a card number through
                // the remote GetCardNum API. If the API succeeds with a non-empty card_num,
                // control jumps straight to the card query and skips all local lookups. If it
                // fails, the exception is swallowed and ls_cardid keeps its earlier value. If it
                // succeeds with an empty card_num, ls_cardid is left empty.
                if (ls_cardid.Length == 18 && ls_cardid.StartsWith("16"))
                {
                    url = Helper.createapiurlv3ex(wxid, "GetCardNum", null);
                    data = string.Format("code={0}", ls_cardid);
                    try
                    {
                        result = n_httpobject.GetWebMethodResult(url, "POST", null, data);
                        var data1 = xjson.to_object(result) as xdic;
                        if (data1.GetString("result_code") != "success")
                        {
                            throw new Exception(data1.GetString("errmsg"));
                        }
                        ls_cardid = data1.GetString("card_num");
                        if (!string.IsNullOrEmpty(ls_cardid))
                        {
                            goto label;
                        }
                    }
                    catch { }
                    finally
                    {
                        // The finally block runs even after the goto. It writes one trace file per
                        // call under ResultFiles, in a folder per day, named with a millisecond
                        // timestamp plus ticks. The file holds the URL, the request JSON, the
                        // posted data and the response. Failures while writing are ignored.
                        var ls_path = NoName.ApplicationPath + @"\ResultFiles\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                        if (!System.IO.Directory.Exists(ls_path))
                        { System.IO.Directory.CreateDirectory(ls_path); }
                        ls_path = ls_path + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_GetCardMoney" + System.DateTime.Now.Ticks + ".txt";
                        try
                        {
                            System.IO.File.WriteAllText(ls_path, url + "\r\n\r\n" +
                                         xjson.to_string(js) +
                                        "\r\n\r\ndata:\r\n" + data + "\r\n\r\n" +
                                           "result:\r\n" + result + "\r\n\r\n" +
                                         "End:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.Default);
                        }
                        catch { }
                    }
                }
                #endregion
                ///先精准查询到卡
                ls_sql = string.Format("select 1 from {0}.vip_cards where card_id='{1}'", _socket.Database, sql_text(ls_cardid));

                // An exact card_id match needs no translation, so the empty branch falls through
                // to the card query with ls_cardid as given.
                if (ls_cardid != string.Empty && _socket.GetString(ls_sql) != string.Empty)
                {


                }
                else
                {
                    ///多个卡号以逗号分隔时,按卡号列表查询
                    if (ls_cardid.IndexOf(",") > 0)
                    {
                        cards = ls_cardid.Replace(";", "").Replace("'", "").Replace("\"", "").Replace("\\", "").Replace("\r", "").Replace("\n", "").Split(',');
                        ls_cardid = "'" + string.Join("','", cards) + "'";
                        ls_sql = string.Format(@"select 
					vip_bags.book_id,
					vip_cards.card_id,
					vip_cards.card_face,
					vip_bags.nature,
					vip_bags.nature as cardtype,
					vip_bags.nature as region,
					vip_bags.nature_name,
					vip_bags.unit,
					vip_bags.state,
					vip_cards.card_money as card_all,
					vip_bags.card_money,
					vip_bags.acceptid,
					vip_bags.startdate,
					vip_bags.losedate
				from {0}.vip_bags vip_bags,{0}.vip_cards vip_cards
				where vip_cards.card_id in ({2})
					and vip_bags.book_id=vip_cards.book_id 
					and vip_bags.card_money>=(case when vip_bags.nature in ('00','01','02','05') then 0 else 0.0001 end)
					and (vip_bags.startdate is null or vip_bags.startdate<=date_format(now(),'%Y-%m-%d')) 
				order by (case when vip_bags.nature='09' then 0 else 1 end),vip_bags.startdate,vip_bags.nature asc", _socket.Database, ls_book_id, ls_cardid, ls_card_face, order_money);
                        // js is reset to an empty object, and control jumps to label_bags. This
                        // skips the single-card query and the state check, so the totals land on a
                        // fresh object.
                        js = new xdic();
                        goto label_bags;
                    }

                    ///解码是否是卡
                    try
                    {
                        // Cuts the input at the first run of eight zeros, unless that run starts
                        // the string. For example, "123400000000" becomes "1234". The result is
                        // then passed to DecodeVipNumber.
                        pos_index = ls_card.IndexOf("00000000");
                        if (pos_index > 0)
                        {
                            ls_card = ls_card.Substring(0, pos_index);
                        }
                        ls_cardid = Maxvip.VipCard.DecodeVipNumber(ls_card);
                        if (ls_cardid != string.Empty)
                        {
                            ls_sql = string.Format("select 1 from {0}.vip_cards where card_id='{1}'", _socket.Database, sql_text(ls_cardid));
                            if (_socket.GetString(ls_sql) != string.Empty)
                            {
                                // A decoded number that exists in vip_cards is used directly. A
                                // decode error is only printed to the console, and the lookup
                                // continues.
                                goto label;
                            }
                        }
                    }
                    catch (Exception ee)
                    {
                        Console.WriteLine(ee.Message);
                    }
                    // Next, the cleaned raw input itself is tried as a card_id.
                    ls_sql = string.Format("select 1 from {0}.vip_cards where card_id='{1}'", _socket.Database, sql_text(ls_card));
                    if (ls_card != string.Empty)
                    {
                        if (_socket.GetString(ls_sql) != string.Empty)
                        {
                            ls_cardid = ls_card;
                            goto label;
                        }
                    }

                    // Inputs of 14 or more characters are translated through get_keyPress.
                    // ls_cardid is cleared first, so a throwing translation leaves it empty for
                    // the fallback below.
                    if (ls_card.Length >= 14)
                    {
                        ///再翻译按键分析器的码
                        try
                        {
                            ls_cardid = string.Empty;
                            ls_cardid = base_function.get_keyPress(ls_card);
                        }
                        catch { }
                    }
                    // When every translation left ls_cardid empty, the raw input is used as the
                    // card number.
                    if (ls_cardid == string.Empty) { ls_cardid = ls_card; }
                }
                label:
                ///如果是手机号码，再查询是否验证过

                ls_sql = string.Format(@"
select 
				vip_cards.book_id,
				vip_cards.card_id,
				vip_cards.card_face,
				vip_cards.customer_id,
				vip_cards.card_type,
				vip_cards.agent_type,
				vip_cards.vip_type,
				ifnull(vip_cards.password,'') as password,
				vip_cards.state,
				vip_cards.integral_all,
				vip_cards.card_money,
				vip_cards.card_money as card_all,
				0 as card_pre,
				(case when vip_cards.agent_type='WX' then now() else vip_cards.valitime end) as valitime,
				(case when vip_cards.agent_type='WX' or vip_cards.valitime is not null or vip_cards.agent_type='WX' or vip_cards.card_face=vip_customers.mobile then 'YES' else 'NO' end) as valistate,
				vip_cards.lrc,
				vip_cards.manager,
				vip_customers.name,
				vip_customers.id_card,
				vip_customers.sex,
				vip_customers.birthday,
				vip_customers.mobile,
				vip_customers.homephone,
				vip_customers.workphone,
				vip_customers.fax,
				vip_customers.email,
				vip_customers.address,
				vip_customers.QQ,
				vip_customers.wechatno,
				vip_customers.openid,
				vip_cards.organ,
				vip_cards.stopdate,
				(select count(*) from {0}.wkq_list wkq_list,{0}.wkq_type wkq_type 
					where wkq_list.card_id=vip_cards.card_id and wkq_list.enddate>=date_format(now(),'%Y-%m-%d') and wkq_list.state='正常'
							and wkq_type.id=wkq_list.card_type and wkq_type.state='正常'
							and wkq_type.enddate>=wkq_type.startdate
							and wkq_type.enddate>=date_format(now(),'%Y-%m-%d')) as coupon
			from {0}.vip_cards vip_cards left join {0}.vip_customers vip_customers on vip_cards.customer_id=vip_customers.id
			where vip_cards.card_id='{1}' or vip_cards.card_face='{2}' or ('{3}'='YES' and vip_customers.mobile='{2}' and '{2}'<>'')
			order by (case when vip_cards.card_id='{1}' then 0 else 1 end) limit 1", _socket.Database, sql_text(ls_cardid), sql_text(ls_cardid), sql_text(js.GetString("isHandInput")));
                page_rows = _socket.GetSQLJSon(ls_sql);

                // When no card is found, the timestamp, request and SQL are logged through xerr
                // before the error is thrown.
                if (page_rows == null || page_rows.Count == 0)
                {
                    xerr.save_exception(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                            "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + ls_sql);
                    throw new Exception("信息读取失败!");
                }
                // From here on, js is the card row itself, and the bag totals below are written
                // onto it.
                js = page_rows[0];

                card_state = ForestJson.GetItem(js, "state");
                ls_cardid = ForestJson.GetItem(js, "card_id");
                ls_card_face = js.GetString("card_face");
                ls_book_id = ForestJson.GetItem(js, "book_id");
                order_money = js.GetDecimal("card_all");
                nature = "00,01,02";

                // Only cards in state 正常 continue; any other state is reported to the caller as a
                // warning.
                if (card_state != "正常")
                {
                    throw new ServerWarningException("该卡状态为:" + card_state + "!");
                }

                // The card's total balance is inserted as a literal card_all column. Bags of
                // nature 00, 01, 02 and 05 are listed even at zero balance, while other natures
                // need a positive balance. Bags whose start date is still in the future are
                // excluded. Nature 09 bags sort first, then by start date and nature.
                ls_sql = string.Format(@"select 
				vip_bags.book_id,
				'{2}' as card_id,
				'{3}' as card_face,
				vip_bags.nature,
				vip_bags.nature as cardtype,
				vip_bags.nature as region,
				vip_bags.nature_name,
				vip_bags.unit,
				vip_bags.state,
				{4} as card_all,
				vip_bags.card_money,
				vip_bags.acceptid,
				vip_bags.startdate,
				vip_bags.losedate
			from {0}.vip_bags vip_bags
			where vip_bags.book_id='{1}' 
				and vip_bags.card_money>=(case when vip_bags.nature in ('00','01','02','05') then 0 else 0.0001 end)
				and (vip_bags.startdate is null or vip_bags.startdate<=date_format(now(),'%Y-%m-%d')) 
			order by (case when vip_bags.nature='09' then 0 else 1 end),vip_bags.startdate,vip_bags.nature asc", _socket.Database, sql_text(ls_book_id), sql_text(ls_cardid), sql_text(ls_card_face), order_money);

                label_bags:
                //+++增加中间价(卡余额加上未完成的订单金额)
                if (true)
                {
                    // Takes a snapshot of this book's pending orders (state -1) before any
                    // background processing runs. The balance adjustment below works from this
                    // snapshot.
                    List<xdic> vip_orders = __vip_orders.FindAll(row => row.GetString("book_id") == ls_book_id && row.GetInt32("state") == -1).ToArray().ToList();
                    page_rows = _socket.GetSQLJSon(ls_sql);
                    if (page_rows != null && page_rows.Count > 0)
                    {
                        if (__vip_orders.Count > 0)
                        {
                            // When this card has pending orders, PaymentProcess is started on a
                            // background thread with every entry of __vip_orders under
                            // account_card. The caller waits at most 600 ms and then closes the
                            // signal. The thread's Set call is wrapped in try because the handle
                            // may already be closed. Exceptions from PaymentProcess are logged and
                            // not rethrown.
                            if (__vip_orders.FindAll(row => row.GetString("card_id") == ls_cardid)?.Count > 0)
                            {
                                {
                                    AutoResetEvent signal = new AutoResetEvent(false);
                                    new Thread((ThreadStart)(() =>
                                    {
                                        Thread.CurrentThread.IsBackground = true;
                                        try
                                        {
                                            this.PaymentProcess(null, new xdic("account_card", __vip_orders));
                                        }
                                        catch (Exception ex)
                                        {
                                            xerr.save_exception(ex);
                                        }
                                        finally
                                        {
                                            try
                                            {
                                                if (signal != null) { signal.Set(); }
                                            }
                                            catch { }
                                        }
                                    })).Start();
                                    signal.WaitOne(600);
                                    signal.Close();
                                    signal = null;
                                }
                            }
                        }

                        // Each bag's balance is reduced by the pending orders with the same
                        // book_id, nature and acceptid, because money is multiplied by state -1.
                        // For example, a balance of 100 with a pending order of 30 gives 100 + 30
                        // × -1 = 70.
                        foreach (var item in page_rows)
                        {
                            var order_moneys = decimal.Zero;
                            order_moneys = vip_orders.Sum(row => row.GetString("book_id") == item.GetString("book_id") && row.GetString("nature") == item.GetString("nature") && row.GetString("acceptid") == item.GetString("acceptid") ? row.GetDecimal("money") * row.GetDecimal("state") : 0);
                            item["card_money"] = item.GetDecimal("card_money") + order_moneys;
                        }
                        // card_money and card_all are summed over natures found in the string
                        // "00,01,02", card_pre over nature 05, cashstore over nature 02, and
                        // card_fqdz over nature 09 bags that have not expired. For example, bags
                        // 01:70, 05:20 and 09:10 with no lose date give card_money 70, card_pre 20
                        // and card_fqdz 10.
                        js["card_money"] = page_rows.Sum(row => "00,01,02".Contains(row.GetString("nature")) ? row.GetDecimal("card_money") : 0);
                        js["card_all"] = js["card_money"];
                        js["card_pre"] = page_rows.Sum(row => row.GetString("nature") == "05" ? row.GetDecimal("card_money") : 0);
                        js["card_fqdz"] = page_rows.Sum(row => row.GetString("nature") == "09" && (row["losedate"] == null || row.GetDateTime("losedate") >= DateTime.Today) ? row.GetDecimal("card_money") : 0);
                        js["cashstore"] = page_rows.Sum(row => row.GetString("nature") == "02" ? row.GetDecimal("card_money") : 0);
                        js["vip_bags"] = page_rows;
                        js["vip_hyfl"] = page_rows.FindAll(row => row.GetString("nature") == "05");

                        // Pending integral records (state -1) for this card are subtracted from
                        // integral_all in the same way, by multiplying integral by state.
                        order_money = __account_integral.Sum(row => row.GetString("card_id") == js.GetString("card_id") && row.GetInt32("state") == -1 ? row.GetDecimal("integral") * row.GetDecimal("state") : 0);
                        js["integral_all"] = js.GetDecimal("integral_all") + order_money;
                    }
                }
                //---增加中间价
                return xjson.to_string(js);
            }
        }

        /// <summary>
        /// 确认会员卡已验证
        /// </summary>
        /// <param name="js"></param>
        /// <returns>返回传入的参数</returns>
        public override object CardinfoSure(xdic js)
        {
            // Marks a card as validated using the same connection choice as GetCardMoney, and
            // returns the input unchanged.
            IForestConnection _socket = null;
            string sql = string.Empty;

            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                _socket = ((hc != null) ? hc : new VeldavioConnection());
                _socket = new VeldavioConnection();
                _socket.Certificate = AppSecrect;
                _socket.Open(iniFile, "CardServerInfo");
            }
            else
            {
                _socket = ((hc != null) ? hc : new SQLDbConnection());
                _socket.Open();
                _socket.Database = ("db" + corpid);
                _socket.Certificate = AppSecrect;
            }
            using (_socket)
            {
                // Matches the given value against both card_id and card_face. Only rows with a
                // null valitime are updated, so the first validation time is kept on repeated
                // calls.
                sql = string.Format("update {0}.vip_cards set valitime=now() where (card_id='{1}' or card_face='{1}') and valitime is null;", _socket.Database, sql_text(Convert.ToString(js["card_id"])));
                _socket.ExecuteSQL(sql);
            }
            return js;
        }
    }

    #endregion //ThirdForest mis
}
