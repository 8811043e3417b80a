/*
 * Handles point-of-sale key actions and helpers in key_function. The main ones reload the current
 * sale into Bill from the local sales tables, check the last item line, open card-server
 * connections from ini settings, sync data down from and up to the server, and query a
 * stored-value card before payment. Bill is the shared state: the reload methods fill it from
 * sales, salesitems and salestender, and the other handlers read Bill.id, lastrow, paid and
 * pay_total to decide whether they may act. Errmsg carries the up/down choice into uf_updown and
 * carries error text back out. The card handlers read a card through a w_cardinput dialog, connect
 * via uf_server_connect, and pass a g.xdic of request values to the server and to the info dialog.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using Jalmevik;
using Jalmevik.Data;
using Jalmevik.Drawing;
using Jalmevik.Forest.Tom;
using Jalmevik.Forest.Maxpos.TomObject;
using Jalmevik.Forest.Shared;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        //初始化打开最近交易单
        public int uf_reload_billinfo()
        {
            // Finds the newest non-suspended sale dated today or later that has at least one item
            // or tender line; the placeholder is filled with today's date as yyyy-MM-dd.
            string ls_sql = @"select max(id) from sales where selldate>='{0}'
	and sales.suspend=0 and (exists(select 1 from salesitems where salesitems.id=sales.id) 
		or exists(select 1 from salestender where salestender.id=sales.id))";
            string ls_sql1;
            IDataReader DR;
            ls_sql1 = String.Format(ls_sql, DateTime.Today.ToString("yyyy-MM-dd"));
            DR = iw_parent.iSQLConn.GetReader(ls_sql1);
            // An aggregate max() always returns one row, so Read succeeds; when no sale qualifies
            // the value is NULL and Bill.id becomes 0, which makes the overload skip loading and
            // only redraw the surface.
            if (DR.Read()) Bill.id = DR.IsDBNull(0) ? 0 : DR.GetInt32(0);
            DR.Close();
            // Removes the other non-suspended sales that have neither items nor tenders, keeping
            // the one just chosen, so empty headers do not accumulate.
            string ls_del = @"delete from sales where id<>{0} and Suspend=0 and not exists(select 1 from salesitems where salesitems.id=sales.id)
and not exists(select 1 from salestender where salestender.id=sales.id);";
            ls_sql1 = String.Format(ls_del, Bill.id.ToString(), DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd"));
            try
            {
                iw_parent.iSQLConn.ExecuteTransaction(ls_sql1);
            }
            catch
            {
                // If the cleanup fails the method returns 0 without loading the bill, although
                // Bill.id has already been overwritten by then.
                return 0;
            }

            // The overload fills the remaining Bill fields and returns 1.
            return uf_reload_billinfo(Bill.id);

        }


        /// <summary>
        /// Loads sale li_id into Bill from its header, item and tender rows and then refreshes; for
        /// li_id of 0 or less nothing is read and only the surface is redrawn, and the result is 1
        /// in both cases.
        /// </summary>
        public int uf_reload_billinfo(long li_id)
        {
            IDataReader DR = null; string ls_sql = ""; string sqlout = "";
            if (li_id > 0)
            {
                //初始化主表 
                ls_sql = "select receipt,receid,seller,cardid,cardtype,returngoods,rebate,discount,roomid from sales where id=" + li_id.ToString();
                DR = iw_parent.iSQLConn.GetReader(ls_sql);
                if (DR.Read())
                {

                    // Fields are set only when the header row exists; receid and posid come from
                    // the terminal settings rather than the row, and NULL columns get defaults
                    // such as receipt 00000001.
                    Bill.id = li_id;
                    Bill.receipt = DR.IsDBNull(0) ? "00000001" : DR.GetString(0);
                    Bill.receid = iw_parent.SYS.receid;
                    Bill.posid = iw_parent.SYS.posid;
                    Bill.seller = DR.IsDBNull(2) ? string.Empty : DR.GetString(2);
                    Bill.vip = DR.IsDBNull(3) ? string.Empty : DR.GetString(3);
                    Bill.cardtype = DR.IsDBNull(4) ? string.Empty : DR.GetString(4);
                    Bill.vip_type = Bill.cardtype;
                    // ReturnGoods defaults to 1; a stored -1 later forces Bill.state to 4.
                    Bill.ReturnGoods = DR.IsDBNull(5) ? 1 : DR.GetInt32(5);
                    Bill.rebate = DR.IsDBNull(6) ? 0m : (decimal)DR.GetDouble(6);
                    // discount is a percentage, so a NULL column means 100, that is, no discount.
                    Bill.discount = DR.IsDBNull(7) ? 100m : (decimal)DR.GetDouble(7);
                    sqlout = DR.IsDBNull(8) ? string.Empty : DR.GetString(8);
                    // The roomid column also acts as a marker: the value 盘点 switches the
                    // terminal's sys_status to that same value.
                    if (sqlout == "盘点") iw_parent.SYS.sys_status = "盘点";

                }
                DR.Close();
                // A sale that has a card number but no card type gets its type from vip_cards, and
                // the type is written back to sales so later reloads find it there.
                if (Bill.vip != string.Empty && Bill.cardtype == string.Empty)
                {
                    ls_sql = string.Format("select vip_type from vip_cards where card_id='{0}'", Bill.vip);
                    Bill.cardtype = iw_parent.iSQLConn.GetString(ls_sql);
                    ls_sql = string.Format("update sales set cardtype='{1}' where id={0}", li_id, Bill.cardtype);
                    iw_parent.iSQLConn.ExecuteSQLTransaction(ls_sql);
                    Bill.vip_type = Bill.cardtype;
                }
                //获取金额
                ls_sql = "select sum(sum_sell),max(line_no),max(case when type='赠送' then type else '' end) from salesitems where id=" + Bill.id.ToString();
                DR = iw_parent.iSQLConn.GetReader(ls_sql);
                if (DR.Read())
                {
                    Bill.total = DR.IsDBNull(0) ? 0m : (decimal)DR.GetDouble(0);
                    // Worked example: total 100, discount 90 and rebate 5 give 100*90*0.01 = 90,
                    // plus 0.001, minus 5 = 85.001, which rounds to 85.00. The 0.001 lifts exact
                    // half-cents because decimal Math.Round rounds halves to even: 12.345 becomes
                    // 12.346 and rounds to 12.35 instead of 12.34.
                    Bill.pay_total = Math.Round((Bill.total * Bill.discount * 0.01m + 0.001m - Bill.rebate),2);
                    Bill.lastrow = DR.IsDBNull(1) ? 0 : DR.GetInt32(1);
                    Bill.selltype = DR.IsDBNull(2) ? string.Empty : DR.GetString(2);

                    DR.Close();


                }
                DR.Close();

                //查询付款信息
                ls_sql = "select sum(sum_sell) from salestender where id=" + Bill.id.ToString();
                DR = iw_parent.iSQLConn.GetReader(ls_sql);
                if (DR.Read())
                {
                    Bill.paid = DR.IsDBNull(0) ? 0m : (decimal)DR.GetDouble(0);
                }
                // A returned-goods sale goes straight to state 4, the same number that
                // uf_set_billstatus gives the 付款 stage.
                if (Bill.ReturnGoods == -1) Bill.state = 4;

                DR.Close();

                //刷新变量
                uf_refresh();
            }
            // Runs whether or not a bill was loaded.
            iw_parent.ShowSurface(-1, "");
            return 1;
        }

        /// <summary>
        /// Returns 0 with Errmsg set when the bill's last line has a zero sale amount and a
        /// selltype of 0 or less. It returns 1 when there is no bill, no lines or no such zero
        /// line, or when the selltype is positive. Example: lastrow 3 with sum_sell 0 and selltype
        /// 0 fails; the same line with selltype 1 passes.
        /// </summary>
        public int uf_salesitems_verify()
        {
            string ls_sql = string.Empty;
            int li_selltype = 0;
            if (Bill.id <= 0) return 1;
            if (Bill.lastrow <= 0) return 1;
            ls_sql = "select selltype from salesitems where id=" + Bill.id.ToString() + " and sum_sell = 0 and line_no=" + Bill.lastrow;
            IDataReader DR = iw_parent.iSQLConn.GetReader(ls_sql);
            if (DR.Read())
            {
                li_selltype = DR.GetInt32(0);
                if (li_selltype <= 0)
                {
                    Errmsg = "上一个商品销售金额不能为零!";
                    DR.Close();
                    return 0;
                }
            }
            DR.Close();
            return 1;

        }
        //按配置节连接服务器
        public HttpConnection uf_server_connect(string iniSec)
        {
            string ServerHost = string.Empty;
            string ServerPort = string.Empty;
            // The ini file is named after the module and lives in the application folder.
            string Inipath = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
            OptionCarry iniFile = new OptionCarry(Inipath);
            // Key fallbacks within the section are Server then ServerHost, and Port then
            // ServerPort then 7295.
            ServerHost = iniFile.GetString(iniSec, "Server", iniFile.GetString(iniSec, "ServerHost"));
            ServerPort = iniFile.GetString(iniSec, "Port", iniFile.GetString(iniSec, "ServerPort", "7295"));
            // When the section has no host, both host and port come from ServerConfig instead, and
            // there the port has no 7295 default.
            if (ServerHost == string.Empty)
            {
                ServerHost = iniFile.GetString("ServerConfig", "Server", iniFile.GetString("ServerConfig", "ServerHost"));
                ServerPort = iniFile.GetString("ServerConfig", "Port", iniFile.GetString("ServerConfig", "ServerPort"));
            }
            // A null result means the port text was not numeric. The Database name is still read
            // from the requested section even when host and port came from ServerConfig.
            HttpConnection zg = uf_server_connect(ServerHost, ServerPort);
            if (zg != null) zg.Database = iniFile.GetString(iniSec, "Database");
            return zg;
        }

        /// <summary>
        /// Returns null without connecting when the port text is not numeric, and throws
        /// WarningException with the connection's error text when the connect fails, so callers
        /// must handle both outcomes.
        /// </summary>
        public HttpConnection uf_server_connect(string ServerHost, string ServerPort)
        {
            if (!base_function.IsNumber(ServerPort)) return null;
            HttpConnection zg = new HttpConnection();
            if (!zg.Connect(ServerHost, int.Parse(ServerPort)))
                throw new WarningException("服务器连接失败:" + zg.ErrorMessage);
            return zg;
        }

        /// <summary>
        /// Maps a stage name to its state number: 初始 0, 销售 1, 折扣 2, 折让 3 and 付款 4; any other name,
        /// null included, gives 9.
        /// </summary>
        public int uf_set_billstatus(string ls_name)
        {
            int li_state = 9;
            switch (ls_name)
            {
                case "初始":
                    li_state = 0;
                    break;
                case "销售":
                    li_state = 1;
                    break;
                case "折扣":
                    li_state = 2;
                    break;
                case "折让":
                    li_state = 3;
                    break;
                case "付款":
                    li_state = 4;
                    break;
            }
            return li_state;
        }


        /*	               
* 功能说明：检查服务端连接状态，下载数据，上传销售流水帐、积分流水帐和储值卡余额日志
* 通过Errmsg传递过来的字符串
* down是否下传
* up是否上传
*/

        public void uf_updown(object sender, EventArgs e)
        {
            // By default both directions run. A non-empty Errmsg on entry replaces this choice,
            // and the checks below only test whether the text contains up or down.
            string lsa_down = @"up,down";
            string ls_sql = string.Empty;

            ExData_Function exdata = new ExData_Function("PUMA");

            string li_lastdate = "2000-01-01";
            string ldt_cur = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            IDataReader DataReader = null;
            if (Errmsg != string.Empty) lsa_down = Errmsg;
            // Errmsg is cleared so that afterwards it holds only this run's error.
            Errmsg = string.Empty;
            // The sync connection always uses ServerConfig from the program options, with 7296 as
            // the default port.
            string rnPort = Program.Options.GetString("ServerConfig", "Port", "7296");
            HttpConnection rn = new HttpConnection();
            rn.ServerName = Program.Options.GetString("ServerConfig", "Server", "");
            rn.ServerPort = rnPort;

            if (!rn.Connect())
            {
                // If the server cannot be reached neither direction runs, and only this message is
                // left.
                Errmsg = "未处理联网状态,不能上传!";
            }
            else
            {
                // The shared zg field is created once, copying this server and port; a failed
                // connect throws out of the handler.
                if (zg == null)
                {
                    zg = new HttpConnection();
                    zg.ServerName = rn.ServerName;
                    zg.ServerPort = rn.ServerPort;
                    if (!zg.Connect())
                        throw new WarningException("服务器连接失败");
                }
                bool lb_goon = true;
                // IsDownload stops a second download from starting while one is running; the
                // finally block clears it again.
                if (lsa_down.IndexOf("down") >= 0 && !IsDownload)
                {
                    try
                    {

                        ls_sql = String.Format("select lastdate from poslist where corpid='{0}' and serverid='{1}' and posid='{2}'",
                            iw_parent.SYS.corpid, iw_parent.SYS.Organ, iw_parent.SYS.posid);
                        // The server keeps the last sync time per corp, organ and terminal. A
                        // missing or unparsable value falls back to 2000-01-01, so everything from
                        // that date is fetched.
                        li_lastdate = rn.GetSQLResult(ls_sql);
                        li_lastdate = li_lastdate.Replace("\n", "");
                        if (!Jalmevik.Forest.base_function.IsDateTime(li_lastdate)) li_lastdate = "2000-01-01";

                        IsDownload = true;

                        // Builds local SQL for the window from the last sync time to the start of
                        // this run, with % as the filter argument.
                        ls_sql = exdata.DownloadDataSQL(rn, iw_parent.SYS.corpid, iw_parent.SYS.Organ, iw_parent.SYS.posid,
                                "%", li_lastdate, ldt_cur);
                        if (ls_sql != string.Empty)
                            iw_parent.iSQLConn.ExecuteTransaction(ls_sql);

                        // The server's lastdate moves to this run's start time only after the
                        // local apply succeeds, so a failure leaves the same window to be fetched
                        // next time.
                        ls_sql = String.Format("update poslist set lastdate='{2}' where corpid='{0}' and serverid='{1}' and posid='{3}';",
                            iw_parent.SYS.corpid, iw_parent.SYS.Organ, ldt_cur, iw_parent.SYS.posid);
                        if (rn.ExecuteSQL(ls_sql) < 0)
                            throw new Exception(rn.ErrorMessage);
                    }
                    catch (Exception ex)
                    {
                        Errmsg = ex.Message;
                        // A download failure also cancels the upload through lb_goon.
                        lb_goon = false;
                    }
                    finally
                    {
                        IsDownload = false;
                    }
                }
                //若被锁住则不上传
                if (lb_goon && lsa_down.IndexOf("up") >= 0 && !IsUpload
                    && !iw_parent.iSQLConn.Exists("select 1 from sys_lock"))
                {
                    try
                    {
                        ls_sql = string.Empty;
                        IsUpload = true;
                        // The lock row is written before any work, so another run sees it and
                        // skips the upload.
                        iw_parent.iSQLConn.Execute("insert into sys_lock(recdate) values(now());");
                        // Marking pending rows as 1 fixes the batch. Rows written during the
                        // upload keep state 0 and wait for the next run, because only rows marked
                        // 1 are read and deleted below.
                        ls_sql = @"update sell_waste_day set state=1 where state=0 or state is null;
					update account_integral set status=1 where status is null or status<>1;update vip_active set statu=1 where statu is null or statu<>1;";
                        iw_parent.iSQLConn.ExecuteTransaction(ls_sql);
                        //销售流水帐
                        DataReader = iw_parent.iSQLConn.GetReader("select CORPID,SELLDATE,POSID,RECEIPT,RECEID,CODE,AMOUNT,SUM_SELL,DEPART,DISCOUNT,PRICE,AGIO,TYPE,REGION,SELLER,CARDID,PAYMENT,STATE,BARCODE,UNCODE,ZG_AGIO,SELLTYPE,KD from sell_waste_day where state=1");
                        // Sales lines and integral rows are built in replace mode, and vip_active
                        // rows with DataReaderToInsertSQL; all three are appended into one script.
                        ls_sql = iw_parent.iSQLConn.BuildMariaDBInsertStatement(DataReader, "sell_waste_day", "replace");
                        DataReader.Close();
                        //积分本金帐户数据
                        DataReader = iw_parent.iSQLConn.GetReader("select BUSDATE,BOOK_ID,CARD_ID,CARD_FACE,ORGAN,DEPART,ORDERID,BILLID,RESUME,SUM_PRICE,INTEGRAL,STATE,POSID,RECEID,RECEIPT,ORGAN_CODE,moditime,KD from account_integral where status=1;");
                        ls_sql += iw_parent.iSQLConn.BuildMariaDBInsertStatement(DataReader, "account_integral", "replace");
                        DataReader.Close();
                        //储值卡余额变化日志
                        DataReader = iw_parent.iSQLConn.GetReader("select book_id,card_id,card_face,active_date,posid,receid from vip_active where statu=1;");
                        ls_sql += iw_parent.iSQLConn.DataReaderToInsertSQL(DataReader, "vip_active");
                        DataReader.Close();
                        if (ls_sql != string.Empty)
                        {
                            // The delete of marked rows and of the lock runs in a local
                            // transaction that commits only after the server accepts the script.
                            // If the server rejects it, the rollback keeps the rows for a later
                            // attempt and the error is shown.
                            System.Data.Common.DbTransaction tran = iw_parent.iSQLConn.BaseConnection.BeginTransaction();
                            System.Data.Common.DbCommand cmd = iw_parent.iSQLConn.BaseConnection.CreateCommand();
                            cmd.Transaction = tran;
                            cmd.CommandType = CommandType.Text;
                            string sqlshort = @"delete from sell_waste_day where state=1;delete from account_integral where status=1;delete from vip_active where statu=1;delete from sys_lock;";
                            cmd.CommandText = sqlshort;
                            // CommandTimeout is in seconds, so 10000 allows nearly three hours.
                            cmd.CommandTimeout = 10000;
                            cmd.ExecuteNonQuery();
                            if (rn.UpdataToServer(ls_sql))
                            {
                                tran.Commit();
                            }
                            else
                            {
                                tran.Rollback();
                                uf_errorwait(rn.ErrorMessage);
                            }
                            cmd.Dispose();
                            tran.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Upload errors are left in Errmsg for the caller, and IsUpload is cleared
                        // either way.
                        Errmsg = ex.Message;
                    }
                    finally
                    {
                        IsUpload = false;
                    }
                }
            }
            try
            {
                // The final cleanup swallows errors, so a failed close never leaves the handler.
                if (DataReader != null && !DataReader.IsClosed) DataReader.Close();
                rn.Close();
            }
            catch { }
        }

        public double uf_get_discount()
        {
            return 0;
        }


        public int ue_key_jawbone()
        {
            return 1;
        }

        public int ue_key_cheque()
        {

            return 1;
        }

        /// <summary>
        /// Pays with a discount voucher. The amount is the number typed in the command box when it
        /// is numeric, otherwise the remaining balance pay_total minus paid; for example, pay_total
        /// 85, paid 50 and an empty command pay 35.
        /// </summary>
        public int ue_key_discounts()
        {

            int li_rt = 0;
            double ld_amt = 0;
            if (iCommand == string.Empty || !base_function.IsNumber(iCommand))
            {
                ld_amt = (double)(Bill.pay_total - Bill.paid);
            }
            else
            {
                ld_amt = double.Parse(iCommand);
            }
            // This check runs after the amount is worked out, so a typed amount is also refused
            // once the bill is fully paid.
            if (Bill.paid >= Bill.pay_total)
            {
                uf_errornowait("付款已完成!");
                return 0;
            }
            li_rt = uf_payment("折扣券", ld_amt, "", "", "", "");

            return li_rt;
        }

        public int ue_key_callbackfund()
        {
            return 1;
        }


        public int ue_key_business_in()
        {
            return 1;
        }


        public int ue_key_business_out()
        {
            return 1;
        }

        /// 取消
        public int ue_key_cancel()
        {
            return 1;
        }



        /// 赠送
        public int ue_key_present()
        {
            // A loaded bill with at least one line and no tender yet is required.
            string ls_sql = string.Empty;
            if (Bill.id <= 0) return 0;
            if (Bill.lastrow <= 0) return 0;
            if (Bill.paid > 0)
            {
                uf_errorwait("已付款，不允许赠送.");
                return 0;
            }
            // Applies to every line of the bill, not only the last: each line's sum_sell is added
            // to discount, then set to 0, and the line's type becomes 赠送. MariaDB applies the
            // assignments left to right, so discount must come before sum_sell is zeroed; a line
            // with discount 0 and sum_sell 12 ends with discount 12 and sum_sell 0.
            ls_sql = string.Format("update salesitems set type='赠送',discount = discount + sum_sell,sum_sell = 0 where id={0}", Bill.id);
            if (!iw_parent.iSQLConn.ExecuteSQLTransaction(ls_sql))
            {
                uf_errorwait("赠送失败：" + iw_parent.iSQLConn.ErrorMessage);
                return 0;
            }
            // The no-argument reload reads today's newest sale again and recomputes the totals;
            // state is set again afterwards so it stays 4 whatever the reload left.
            Bill.state = 4;
            uf_reload_billinfo();
            Bill.state = 4;
            return 1;
        }
        /// <summary>
        /// Switches focus between the item grid and the command box, scrolling the grid to its last
        /// row when it has rows. It returns -1 after a switch and 0 when there is no bill or no
        /// line.
        /// </summary>
        public int ue_key_itemsbrow()
        {
            if (Bill.id <= 0) return 0;
            if (Bill.lastrow <= 0) return 0;
            if (iw_parent.CurrentControlName == "dw_salesitems")
            {
                iw_parent.CurrentControlName = "txtCommand";
                iw_parent.txtCommand.Focus();
            }
            else
            {
                iw_parent.CurrentControlName = "dw_salesitems";
                if (iw_parent.dw_salesitems.RowCount > 0)
                {
                    iw_parent.dw_salesitems.Focus();
                    iw_parent.dw_salesitems.ScrollToRow(iw_parent.dw_salesitems.RowCount);
                }
            }
            return -1;
        }
        /// <summary>
        /// Runs a stored-value card query with every parameter at its default.
        /// </summary>
        public int ue_key_cardquery()
        {
            return uf_cardquery();
        }

        /// <summary>
        /// Reads a card, asks the card server for its data and shows it in w_vip_card_info. It
        /// returns 1 only when the user confirms an amount of at least 0.01, leaving card_id,
        /// card_face, vip_type, card_money, ad_pay and cur_pay in js; otherwise it returns 0. js
        /// also supplies inputs: resume, ad_pay, sum_sell, sum_cxje, sum_skyh and Action. A zg1
        /// passed in is used instead of opening a ServerConfig connection.
        /// </summary>
        public int uf_cardquery(string as_cardtype = "储值卡", string as_nature = "", HttpConnection zg1 = null, global::g.xdic js = null)
        {
            string ls_card = string.Empty;
            string ls_data = string.Empty;
            string ls_temp = string.Empty;
            string ls_sourceid = string.Empty;
            global::g.xdic xd = new global::g.xdic();
            string ls_json = string.Empty;
            string ls_lrc = string.Empty;

            bool lb_closezg = true;
            w_vip_card_info iw_cardinfo = new w_vip_card_info();
            double ad_pay = 0;

            string ls_face = string.Empty;
            double ld_miniamt = 0;
            double ld_dis_money = 0;
            double ld_sumsell = 0;
            double ld_vali_money = 0;
            string ls_vali_money = string.Empty;
            double ld_cardface = 0;
            double ld_paid = 0;
            string ls_resume = string.Empty;
            // With a null js a fresh dictionary collects the request values, but the caller cannot
            // read the results back from it.
            if (js == null) js = new global::g.xdic();
            w_cardinput W_cardinfo = new w_cardinput();
            DialogResult Dresult = W_cardinfo.ShowDialog(iw_parent);
            if (Dresult != DialogResult.OK) return 0;
            // On the demo terminal under the demo user, hand input is treated as a swipe so the
            // checks below pass.
            if (iw_parent.SYS.posid.ToLower() == "posdemo" && Environment.UserName.ToLower() == "posdemo")
            {
                W_cardinfo.isHandInput = false;
            }
            // Strips ;, ? and ' from the raw input before any check.
            ls_card = W_cardinfo.Tag.ToString().Replace(";", "").Replace("?", "").Replace("'", "");
            // For these two corp ids, hand input is accepted when it is at least 12 characters
            // long; for every other corp id, hand input is refused.
            if (iw_parent.SYS.corpid == "501380"||iw_parent.SYS.corpid=="501382")
            {
                if (W_cardinfo.isHandInput && ls_card.Length < 12)
                {
                    uf_errorwait("储值卡不允许手工输入!");
                    return 0;
                }
            }
            else
            {
                if (W_cardinfo.isHandInput)
                {
                    uf_errorwait("储值卡不允许手工输入!");
                    return 0;
                }
            }
            if (ls_card == String.Empty)
            {
                uf_errornowait("未能正确读卡!");
                return 0;
            }
            ls_lrc = W_cardinfo.LRC;
            ls_sourceid = ls_card;
            // uf_get_keyPress turns the swiped text into the card number, and the text before
            // conversion is kept as sourceid for the server request.
            ls_card = DecryptCardInfo.uf_get_keyPress(iw_parent.iSQLConn, ls_card, "");
            try
            {
                // uf_server_connect throws WarningException when the connect fails; the message is
                // shown and the query ends with 0.
                if (zg1 == null) zg1 = uf_server_connect("ServerConfig");
                else lb_closezg = false;
            }
            catch (Exception ex)
            {
                uf_errorwait(ex.Message);
                return 0;
            }
            ls_sourceid = ls_card;
            ls_card = DecryptCardInfo.uf_get_keyPress(iw_parent.iSQLConn, ls_card, "");
            // Escaped copy for use inside SQL string literals; the unescaped number still goes
            // into js.
            string ls_card_sql = uf_sql_text(ls_card);
            ls_resume= js.GetString("resume");
            iw_cardinfo.dw_1.LibraryList = "tomlibrary.dll";
            Sybase.DataWindow.DataStore lds_card = new Sybase.DataWindow.DataStore();
            // The DataWindow's own select text is the base query, sent to the server as sql.
            switch (as_cardtype)
            {
                // Pickup cards use dw_magcardinfo as is, with no card or nature filter added, and
                // send an empty LRC.
                case "提货卡":
                    iw_cardinfo.dw_1.DataWindowObject = "dw_magcardinfo";
                    lds_card.LibraryList = iw_cardinfo.dw_1.LibraryList;
                    lds_card.DataWindowObject = iw_cardinfo.dw_1.DataWindowObject;
                    ls_temp = lds_card.Describe("DataWindow.Table.Select");
                    ls_lrc = "";
                    break;
                default:
                    // A resume of 续款 switches to the supply variant of the info layout.
                    iw_cardinfo.dw_1.DataWindowObject = ls_resume== "续款" ? "dw_cardinfo_supply": "dw_cardinfo";
                    lds_card.LibraryList = iw_cardinfo.dw_1.LibraryList;
                    lds_card.DataWindowObject = iw_cardinfo.dw_1.DataWindowObject;
                    ls_temp = lds_card.Describe("DataWindow.Table.Select");
                    // A nature other than empty, 00 or 01 filters on that nature alone; anything
                    // else filters on 00 and 01.
                    if (as_nature != string.Empty && as_nature != "00" && as_nature != "01")
                    {
                        ls_temp = base_function.gf_add_where(ls_temp, " and vip_bags.nature in ('" + as_nature +"') ");
                    }
                    else
                    {
                        ls_temp = base_function.gf_add_where(ls_temp, " and vip_bags.nature in ('00','01') ");
                    }
                    // With AllowCardInfoFace set to YES, the number may match either card_id or
                    // card_face.
                    if (iw_parent.SYS.posetup["AllowCardInfoFace"] == "YES")
                        ls_temp = base_function.gf_add_where(ls_temp, string.Format(" and (vip_cards.card_id='{0}' or vip_cards.card_face='{0}') ", ls_card_sql));
                    else
                        ls_temp = base_function.gf_add_where(ls_temp, String.Format(" and vip_cards.card_id='{0}' ", ls_card_sql));
                    break;
            }
            ForestJson.SetItem(js, "sql", ls_temp);
            ForestJson.SetItem(js, "sourceid", ls_sourceid);
            ForestJson.SetItem(js, "card_id", ls_card);
            ForestJson.SetItem(js, "PayType", as_cardtype);
            ForestJson.SetItem(js, "Payment", as_cardtype);
            ForestJson.SetItem(js, "nature", as_nature);
            ForestJson.SetItem(js, "LRC", ls_lrc);
            // The caller's requested pay amount, which may later be capped by the promotion rules
            // and changed in the info dialog.
            ad_pay = js.GetDouble("ad_pay");
            ls_json = global::g.xjson.to_string(js);
            // The whole js dictionary goes to the server as JSON; an IsCompleted other than 1
            // means the call failed, and its error is shown.
            ls_data = zg1.GetCardMoney(ls_json);
            if (zg1.IsCompleted != 1)
            {
                uf_errorwait(zg1.ErrorMessage);
            }
            else
            {

                global::g.xdic jsonobj = global::g.xjson.to_object(ls_data) as global::g.xdic;
                switch (as_cardtype)
                {
                    // For 每乐购 the balance is balance plus score from the server reply. If the card
                    // also exists in local vip_cards, the displayed row comes from a local query
                    // that uses that sum; otherwise the server's Result text is used.
                    case "每乐购":
                        ls_data = jsonobj["Result"] as string;
                        jsonobj["card_money"] = jsonobj.GetDouble("balance") + jsonobj.GetDouble("score");
                        ls_temp = String.Format("select 1 from vip_cards where card_id='{0}'", ls_card_sql);
                        if (iw_parent.iSQLConn.Exists(ls_temp))
                        {
                            ls_temp = lds_card.Describe("DataWindow.Table.Select");
                            ls_temp = global::g.xapi.replace(ls_temp, "sum(vip_bags.card_money)", ForestJson.GetItem(jsonobj, "balance") + " + "+ ForestJson.GetItem(jsonobj, "score"));
                            ls_temp = global::g.xapi.replace(ls_temp, "sum(vip_bags.card_money)", ForestJson.GetItem(jsonobj, "balance") + " + " + ForestJson.GetItem(jsonobj, "score"));
                            ls_temp = global::g.xapi.replace(ls_temp, "sum(vip_bags.card_money) as", "(" + ForestJson.GetItem(jsonobj, "balance") + " + " + ForestJson.GetItem(jsonobj, "score") + ") as");
                            ls_temp = global::g.xapi.replace(ls_temp, "sum(vip_bags.card_money)", ForestJson.GetItem(xd, "balance") + " + " + ForestJson.GetItem(xd, "score"));
                            ls_temp = global::g.xapi.replace(ls_temp, "and vip_bags.nature in ('00','01')", "");
                            ls_temp = global::g.xapi.replace(ls_temp, "vip_bags.unit", "'元'");
                            ls_temp = global::g.xapi.replace(ls_temp, "and vip_bags.nature in ('00','01')", "");
                            ls_temp = global::g.xapi.replace(ls_temp, ",vip_bags", "");
                            ls_temp = System.Text.RegularExpressions.Regex.Replace(ls_temp, "sum(vip_cards.card_money)",ForestJson.GetItem(jsonobj, "balance") + " + " + ForestJson.GetItem(jsonobj, "score"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            ls_temp = System.Text.RegularExpressions.Regex.Replace(ls_temp, "sum(vip_bags.CARD_MONEY)", ForestJson.GetItem(jsonobj, "balance") + " + " + ForestJson.GetItem(jsonobj, "score"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            ls_temp = System.Text.RegularExpressions.Regex.Replace(ls_temp, "sum(vip_cards.CARD_MONEY)", ForestJson.GetItem(jsonobj, "balance") + " + " + ForestJson.GetItem(jsonobj, "score"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            ls_temp = System.Text.RegularExpressions.Regex.Replace(ls_temp, "vip_bags.unit", "'元'", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            ls_temp = System.Text.RegularExpressions.Regex.Replace(ls_temp, "and vip_bags.nature in ('00','01')", "");
                            // Fixed local select for the card row: {1} is the balance-plus-score
                            // expression used as card_money and vali_money, with valistate YES and
                            // the promotion columns set to zero.
                            ls_temp = String.Format(@"select 
	vip_cards.card_id,
	vip_cards.card_face,
	vip_cards.customer_id,
	vip_customers.NAME,
	(case when vip_cards.customer_id = '不记名' then '不记名' else concat('[', vip_cards.customer_id, ']', vip_customers.name) end) as disname,
	{1} as card_money,
	0.00 as cur_pay,
	'YES' as valistate,
	ifnull(vip_cards.password, '') AS PASSWORD,
	 ifnull(vip_cards.vip_type, '') as vip_type,
	ifnull(vip_cards.LRC, '') as LRC,
	'元' as unit,
	vip_cards.card_type,
	0.00 as sum_sell,
	0.00 as sum_cxje,
	0.00 as sum_skyh,
	{1} as vali_money
from vip_cards left join vip_customers on vip_cards.customer_id = vip_customers.ID 
 where  vip_cards.card_id = '{0}' ",
   ls_card_sql, ForestJson.GetItem(jsonobj, "balance") + " + " + ForestJson.GetItem(jsonobj, "score"));
                            ls_temp = base_function.gf_add_where(ls_temp, " and vip_cards.card_id='" + ls_card_sql + "'");
                            ls_data = iw_parent.iSQLConn.GetSQLResult(ls_temp);
                        }
                        break;
                    default:
                        // For other card types the server's Result text is shown as returned.
                        ls_data = jsonobj["Result"] as string;
                        break;
                }
                // The usable balance is card_money, capped by vali_money when the reply has one;
                // for example, card_money 500 with vali_money 300 gives 300.
                ld_cardface = jsonobj.GetDouble(("card_money"));
                ls_vali_money = ForestJson.GetItem(jsonobj, "vali_money");
                if (ls_vali_money != string.Empty)
                {
                    ld_vali_money = double.Parse(ls_vali_money);
                    if (ld_vali_money < ld_cardface) ld_cardface = ld_vali_money;
                }
               

                // A valistate of NO means the card must be confirmed by typing its number. The
                // entry is left-padded with zeros to 30 characters and must contain card_face, so
                // an entry of 1234 passes for a card_face of 1234 or 234.
                if (jsonobj.GetString("valistate").ToUpper() == "NO")
                {
                    MessageBox.Show(iw_parent, "该卡需要输入卡号验证,请按确定输入卡号");
                    ls_face = jsonobj["card_face"] as string;
                    w_invoiceid  wg = new w_invoiceid();

                    wg.st_info.Text = "请输入卡号:";
                    Dresult = wg.ShowDialog(iw_parent);
                    if (Dresult != DialogResult.OK) return 0;
                    if (wg.Tag == null) return 0;
                    string cardrc = wg.Tag.ToString().PadLeft(30, '0');
                    if (cardrc.IndexOf(ls_face) < 0)
                    {
                        uf_errorwait("卡号验证失败!");
                        return 0;
                    }
                    ForestJson.SetItem(js, "card_face", ls_face);
                    // The confirmed face is sent back through CardinfoSure, and the query
                    // continues only if the server accepts it.
                    if (!zg1.CardinfoSure(js))
                    {
                        uf_errorwait("卡信息确认失败:" + zg1.ErrorMessage);
                        return 0;
                    }
                }
                // An empty reply or a bare line break counts as no card data.
                if (ls_data == String.Empty || ls_data == "\r\n" || ls_data == "\n")
                {
                    uf_errorwait("未能读取卡信息,请与系统管理员联系!");
                    return 0;
                }
                // A connection opened here is closed now, once the server exchange is over.
                if (zg1 != null && lb_closezg) zg1.Close();

                // The promotion figures are read from js under sum_sell, sum_cxje and sum_skyh and
                // are passed to the dialog unchanged.
                ld_sumsell = js.GetDouble("sum_sell");
                ld_dis_money = js.GetDouble("sum_cxje");
                ld_miniamt = js.GetDouble("sum_skyh");
                iw_cardinfo.Action = ForestJson.GetItem(js, "Action");
                iw_cardinfo.InfoData = ls_data;
                iw_cardinfo.LRC = ls_lrc;
                iw_cardinfo.ad_pay= ad_pay;
                iw_cardinfo.as_resume= ls_resume;
                iw_cardinfo.ad_sum_sell =ld_sumsell;
                iw_cardinfo.ad_sum_cxje =ld_dis_money;
                iw_cardinfo.ad_sum_skyh =ld_miniamt;

                // The amount already tendered on the bill is subtracted in each threshold below.
                ld_paid = (double)Bill.paid;

                // When sum_skyh is positive and resume is not 续款, ad_pay is capped. If the balance
                // and the request both reach sum_cxje - sum_skyh - paid, the pay becomes the
                // smaller of the request and sum_sell - sum_skyh - paid when the balance covers
                // that figure, otherwise the smaller of balance and request. Example: sum_sell
                // 200, sum_cxje 150, sum_skyh 20, paid 0, balance 300, request 500 meet thresholds
                // 130 and 180, so ad_pay becomes 180.
                if (ld_miniamt > 0 && ls_resume!="续款")
                {
                    if (ld_cardface >= ld_dis_money - ld_miniamt - ld_paid)
                    {
                        if (ad_pay >= ld_dis_money - ld_miniamt - ld_paid)
                        {
                            if (ld_cardface >= ld_sumsell - ld_miniamt - ld_paid)
                            {
                                if (ad_pay >= ld_sumsell - ld_miniamt - ld_paid)
                                {
                                    iw_cardinfo.ad_pay = ld_sumsell - ld_miniamt - ld_paid;
                                }
                                else
                                {
                                    iw_cardinfo.ad_pay = ad_pay;
                                }
                            }
                            else
                            {
                                if (ld_cardface < ad_pay)
                                {
                                    iw_cardinfo.ad_pay = ld_cardface;
                                }
                                else
                                {
                                    iw_cardinfo.ad_pay = ad_pay;
                                }
                            }
                        }
                        else
                        {
                            // The request is below the promotion threshold, so it is kept and the
                            // dialog warns that the promotion will not apply.
                            iw_cardinfo.ad_pay = ad_pay;
                            iw_cardinfo.as_msg = "支付金额低于促销金额\r\n将无法享受促销优惠!";
                        }
                    }
                    else
                    {
                        // The balance is below the threshold, so the pay becomes the whole balance
                        // and the dialog shows the matching warning.
                        iw_cardinfo.ad_pay = ld_cardface;
                        iw_cardinfo.as_msg = "储值卡余额低于促销金额\r\n将无法享受促销优惠!";
                    }
                }

                // The values confirmed in the dialog overwrite js, including card_id and
                // card_face.
                Dresult = iw_cardinfo.ShowDialog(iw_parent);
                if (Dresult == DialogResult.OK)
                {
                    ForestJson.SetItem(js, "card_face", iw_cardinfo.as_cardface);
                    ForestJson.SetItem(js, "card_money", iw_cardinfo.ad_card_money);
                    ForestJson.SetItem(js, "ad_pay", iw_cardinfo.ad_pay);
                    js["card_id"] = iw_cardinfo.as_card_id;
                    js["card_face"] = iw_cardinfo.as_cardface;
                    js["vip_type"] = iw_cardinfo.as_vip_type;
                    ld_cardface = iw_cardinfo.ad_card_money;
                    ad_pay = iw_cardinfo.ad_pay;
                    // An amount below 0.01 is treated as a zero balance, and the query falls
                    // through to return 0.
                    if (ad_pay < 0.01)
                    {
                        uf_errorwait("该卡余额为0,不能进行本项操作!");
                    }
                    else
                    {
                        js["cur_pay"] = ad_pay;
                        js["card_money"] = iw_cardinfo.ad_card_money;
                        return 1;
                    }
                }
            }
            // Reached after a server error, a cancel in the info dialog or a zero amount.
            if (zg1 != null) zg1.Close();
            return 0;


        }


        //字符串常量转义
        private static string uf_sql_text(string value)
        {
            // Null becomes empty. Backslashes and single quotes are doubled for use in a quoted
            // literal, so it's becomes it''s and a\b becomes a\\b.
            if (value == null) return string.Empty;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }


        /// 功能切换
        public int ue_key_functionswitch()
        {
            return 1;
        }



        /// 修改卡密码
        public int ue_key_debitcard_password()
        {
            // Reads a card like the card query, but hand input is always refused and the raw text
            // is used with no cleanup or conversion.
            string ls_card = string.Empty;
            w_cardinput W_cardinfo = new w_cardinput();
            DialogResult Dresult = W_cardinfo.ShowDialog(iw_parent);
            if (Dresult != DialogResult.OK) return 0;
            if (W_cardinfo.isHandInput)
            {
                uf_errorwait("不允许手工输入!");
                return 0;
            }
            ls_card = W_cardinfo.Tag.ToString();
            if (ls_card == String.Empty)
            {
                uf_errornowait("未能正确读卡!");
                return 0;
            }
            // The old and new passwords are read from the dialog's text boxes, and only after OK.
            w_change_cardpwd dlg = new w_change_cardpwd();
            Dresult = dlg.ShowDialog(iw_parent);
            if (Dresult != DialogResult.OK) return 0;
            try
            {
                // The connection is kept in the zgcard field; uf_server_connect throws when the
                // connect fails, which ends the handler here with 0.
                zgcard = uf_server_connect("ServerConfig");
            }
            catch (Exception ex)
            {
                uf_errorwait(ex.Message);
                return 0;
            }
            // Asks the server to change the password of this card in vip_cards; if the server
            // refuses, its error text is shown and the result is 0.
            if (!zgcard.ChangePassword("vip_cards", ls_card, dlg.pwdOld.Text, dlg.pwdNew.Text))
            {
                uf_errorwait(zgcard.ErrorMessage);
                return 0;
            }
            if (zgcard != null) zgcard.Close();
            MessageBox.Show(iw_parent, "密码修改成功，请牢记新密码!", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
            return 1;

        }


        /// 计算器
        public int ue_key_counter()
        {
            w_calculator lw_calculator = new w_calculator();
            lw_calculator.ShowDialog(iw_parent);
            return 1;
        }
    }
}
