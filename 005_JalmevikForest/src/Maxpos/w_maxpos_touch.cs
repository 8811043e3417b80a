/*
 * Runs a touch-screen point-of-sale window by hiding the inherited WinForms layout and showing a
 * local HTML page in an embedded browser, which receives all state as JavaScript calls with JSON
 * arguments. Touch input from the page, such as a chosen commodity, a raw key code or a
 * cashier-function button, is turned into command text in Fun.iCommand plus a KeyEventArgs for the
 * inherited w_winpos_main_KeyDown, and the page input is cleared afterwards. ShowSurface reads
 * hot-selling goods, the open bill's items and tenders, and suspended bills from the database, and
 * hands each result to the matching Show method. SetFormLayout creates _browser, so it must run
 * before any method that scripts the page. For weighed goods the scale is polled on a background
 * thread while the UI thread waits up to ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using System.Runtime.InteropServices;

using Jalmevik;
using Jalmevik.Forest;
using static Jalmevik.NoName;
using g;

using Jalmevik.Forest.Maxshop;
namespace Jalmevik.Forest.Maxpos
{
    /// <summary>
    /// Makes the public members of this form reachable through COM interop.
    /// </summary>
    [ComVisible(true)]
    public class w_maxpos_touch : w_winpos_main
    {
        /// <summary>
        /// Win32 imports; of these, only GetCursorPos and SetCursorPos are called in this class,
        /// from the more-functions path of WebProcess.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int MoveWindow(IntPtr hWnd, int x, int y, int nWidth, int nHeight, bool BRePaint);
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int msg, uint wParam, uint lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr PostMessage(IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern ulong SetCursorPos(int lx, int ly);
        [DllImport("user32.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool GetCursorPos(out Point pt);


        /// <summary>
        /// Generic callback: a type keyword plus an argument, returning an object; callme handles
        /// only the "keymap" type.
        /// </summary>
        public delegate object CallMeDelegate(string type, object arg);
        public CallMeDelegate CallMe = null;

        /// <summary>
        /// Process killed in OnFormClosed when set; any exception from Kill is ignored so closing
        /// still completes.
        /// </summary>
        System.Diagnostics.Process p = null;
        /// <summary>
        /// Embedded browser that hosts the touch page; it stays null until SetFormLayout runs.
        /// </summary>
        g.ElnobexWebBrowser _browser = null;

        public w_maxpos_touch()
        {
            // Default size 1024x768; SizeChanged scales the DataWindows from the actual size
            // later.
            Width = 1024;
            Height = 768;

            CallMe = new CallMeDelegate(callme);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void DefWndProc(ref Message m)
        {
            base.DefWndProc(ref m);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (p != null)
            {
                try
                {
                    p.Kill();
                }
                catch { }
            }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Looks up the key code mapped to a function name and replays it as a key press, so
        /// callers can trigger a function by name instead of by key.
        /// </summary>
        private object callme(string type, object arg)
        {
            string ls_sql = string.Empty;
            int ll_keycode = 0;
            switch (type)
            {
                case "keymap":
                    // The form is re-enabled on every keymap call, even when the argument is empty
                    // or no mapping is found.
                    this.Enabled = true;
                    if (arg is string && (arg as string) != string.Empty)
                    {
                        // Backslashes are doubled and single quotes doubled so the name fits
                        // inside the quoted SQL literals; it matches either the code or the
                        // program column for this POS id, and limit 1 takes a single row when
                        // several match.
                        ls_sql = string.Format("select keycode from keymap where posid='{0}' and keycode is not null and keycode>0 and (code='{1}' or program='{1}') limit 1", SYS.posid, (arg as string).Replace("\\", "\\\\").Replace("'", "''"));
                        ll_keycode = iSQLConn.GetInt32(ls_sql);
                        // A result of zero or less means no usable mapping, so no key is sent.
                        if (ll_keycode > 0)
                        {
                            KeyEventArgs e = new KeyEventArgs((Keys)ll_keycode);
                            this.w_winpos_main_KeyDown(this, e);
                        }
                    }
                    // The keymap case returns true whether or not a key was sent; any other type
                    // returns null.
                    return true;
                default:
                    break;
            }

            return null;
        }

        public override void SetFormLayout()
        {
            // The touch panel fills the form, and the inherited grids and the command box are
            // moved onto its sub-panels so the base logic can keep using them.
            this.PanelTouch.Visible = true;
            this.PanelTouch.Dock = DockStyle.Fill;

            tableLayoutPanel1.Parent = this.TouchLeft;
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Visible = true;
            tableLayoutPanel1.BringToFront();

            tableLayoutPanel4.Visible = false;

            tableLayoutPanel2.Dock = DockStyle.Fill;

            txtCommand.Parent = panel2;
            dw_salesitems.Parent = panel10;

            this.PanelTouch.Dock = DockStyle.Fill;
            // The browser loads index.htm from the html\Maxpos.Touch folder under the application
            // path.
            _browser = new g.ElnobexWebBrowser();
            _browser.Dock = DockStyle.Fill;

            Sashulin.CSharpBrowserSettings bs = new Sashulin.CSharpBrowserSettings();
            
            _browser.Initialize(bs);

            _browser.OpenUrl(Jalmevik.NoName.ApplicationPath + "\\html\\Maxpos.Touch\\index.htm");


            // Every existing child is hidden but not removed, so the DataWindows still hold data
            // (dw_total is read in ShowSurface); the browser is parented after this loop, so it is
            // the only visible control.
            foreach (Control c in this.Controls)
            {
                c.Visible = false;
            }
            _browser.Parent = this;
        }
        public override void w_winpos_main_SizeChanged(object sender, EventArgs e)
        {
            // The command box font grows with panel2, e.g. a 40-pixel-high panel gives 40 / 1.6 =
            // 25 points.
            Font ff = new Font("times new roman", (float)(panel2.Height / 1.6));
            txtCommand.Font = ff;

            //修改图表的比例
            int wp = this.Height;
            // wp takes the form height and wh the width left of panel2; each is divided by a base
            // size (460 high, 660 wide) and the smaller ratio is kept so the grids fit both ways.
            int wh = this.Width - panel2.Width;

            double xp = wp / 460.0;
            double xh = wh / 660.0;
            if (xp > xh) xp = xh;

            // Worked example: height 768 and 824 free width give 1.6696 and 1.2485, the smaller
            // wins, so every grid except dw_salesitems is set to zoom 124; dw_salesitems stays at
            // 100.
            wp = (int)(xp * 100);
            try
            {
                this.dw_salesitems.Modify("DataWindow.Zoom=100");
                this.dw_curitem_info.Modify("DataWindow.Zoom=" + wp.ToString());
                this.dw_cardid_info.Modify("DataWindow.Zoom=" + wp.ToString());
                this.dw_disinfo.Modify("DataWindow.Zoom=" + wp.ToString());
                this.dw_payinfo.Modify("DataWindow.Zoom=" + wp.ToString());
                this.dw_total.Modify("DataWindow.Zoom=" + wp.ToString());
                this.dw_status.Modify("DataWindow.Zoom=" + wp.ToString());
            }
            catch { }
        }

        #region UI Interface
        public override void ShowSurface(int li_Suspend)
        {
            // Defers the real refresh until the page raises its frame-load-end event, so the
            // script functions exist when the data is pushed.
            _browser.BrowserFrameLoadEnd += (s1, e1) =>
            {
                ShowSurface(li_Suspend, "");
            };
        }
        /// <summary>
        /// Rebuilds the whole page from the database: system info, then hot goods, then the open
        /// bill, then receipt and suspended-bill count; as_type is not read.
        /// </summary>
        public override void ShowSurface(int li_Suspend, string as_type)
        {
            string ls_sql = string.Empty;
            List<xdic> li_list = null;
            // SYS.ExportJson supplies the system info shown in the page header area.
            xdic dic = SYS.ExportJson();
            this.ShowSystemInfo(dic);

            //显示热点商品
            if (li_Suspend >= -99999)
            {
                // Lists enabled commodities whose code is in sh_tld, ranked by quantity sold
                // (single sale, correction and return rows) since midnight seven days ago; the
                // left join keeps unsold items, which get a null sum.
                ls_sql = @"select
	commodity.code,
	commodity.depart,
	commodity.name,
	commodity.spec,
	commodity.sort,
	commodity.unit,
	commodity.costprice,
	commodity.price,
	commodity.memprice,
	commodity.batchprice,
	commodity.tradeprice,
	commodity.provider,
	commodity.spell,
	commodity.nature,
	commodity.state,
	commodity.ifsale,
	commodity.jjfs,
	0 as spec_price,
	0 as agio
from commodity left join sell_waste_bak sell_waste_all on sell_waste_all.selldate >= date_add(date_format(now(), '%Y-%m-%d'), interval - 7 day) and sell_waste_all.type in ('单品销售','更正','退货') and sell_waste_all.code = commodity.code
where ifnull(commodity.state,'')<>'禁用'
	and commodity.code in (select code from sh_tld)
group by
	commodity.code,
	commodity.depart,
	commodity.name,
	commodity.spec,
	commodity.sort,
	commodity.unit,
	commodity.costprice,
	commodity.price,
	commodity.memprice,
	commodity.batchprice,
	commodity.tradeprice,
	commodity.provider,
	commodity.spell,
	commodity.nature,
	commodity.state,
	commodity.ifsale,
	commodity.jjfs
order by sum(sell_waste_all.amount) desc ";
                // The same query is fetched in three pages of 24 using MySQL offset syntax: rows
                // 1-24, 25-48 and 49-72, each sent as one titled tab.
                li_list = iSQLConn.GetSQLJSon(ls_sql + " limit 24") as List<xdic>;
                List<xdic> li_dic = new List<xdic>();
                xdic item = new xdic();
                item["title"] = "推荐商品";
                item["commodity"] = li_list;
                li_dic.Add(item);
                li_list = iSQLConn.GetSQLJSon(ls_sql + " limit 24,24") as List<xdic>;
                item = new xdic();
                item["title"] = "第二页";
                item["commodity"] = li_list;
                li_dic.Add(item);
                li_list = iSQLConn.GetSQLJSon(ls_sql + " limit 48,24") as List<xdic>;
                item = new xdic();
                item["title"] = "第三页";
                item["commodity"] = li_list;
                li_dic.Add(item);

                this.ShowCommodityList(li_dic);
            }

            //如果当前有单过 重新显示当前单
            if (Fun.Bill.id > 0)
            {
                // Amounts are multiplied by sales.returngoods, so the factor stored on the sale
                // sets the sign of quantity and value on return bills.
                ls_sql = string.Format(@"select
	salesitems.id,
	salesitems.line_no,
	salesitems.selldate,
	salesitems.code,
	commodity.name,
	commodity.spec,
	commodity.unit,
	commodity.costprice,
	salesitems.amount * sales.returngoods as amount,
	salesitems.sum_sell  * sales.returngoods as sum_sell ,
	salesitems.sum_price  * sales.returngoods as sum_price,
	salesitems.price,
	salesitems.depart,
	salesitems.discount,
	salesitems.price,
	salesitems.agio,
	salesitems.zg_agio,
	salesitems.type,
	salesitems.selltype,
	salesitems.specflag,
	salesitems.barcode
from sales,salesitems,commodity
where salesitems.id={0} and sales.id={0} and salesitems.id=sales.id
	and salesitems.code=commodity.code order by salesitems.line_no", Fun.Bill.id);
                li_list = iSQLConn.GetSQLJSon(ls_sql) as List<xdic>;
                // The page list is cleared first so redrawn items are not appended to old ones.
                this.ClearSalesitemsList();
                this.ShowSalesitemsList(li_list);

                ls_sql = string.Format(@"select
	salestender.id,
	salestender.line_no,
	salestender.selldate,
	salestender.payment,
	salestender.sum_sell,
	salestender.cardtype,
	salestender.cardid,
	salestender.card_face,
	salestender.organ,
	salestender.billid,
	salestender.status
from salestender
where salestender.id={0}", Fun.Bill.id);
                li_list = iSQLConn.GetSQLJSon(ls_sql) as List<xdic>;
                this.ClearSalesTenderInfo();
                this.ShowSalesTenderInfo(li_list);

                //显示汇总
                if (this.dw_total.RowCount > 0)
                {
                    li_list = this.dw_total.GetJson(1);
                    if (li_list[0].GetDouble("sum_paid") > 0)
                    {
                        this.SetPayTotalInfo(li_list[0]);
                    }
                }
            }
            // Receipt info is shown whenever a bill object exists, even with id 0.
            if (Fun.Bill != null) this.ShowReceiptInfo(Fun.Bill);

            // Each suspended bill's total is its item sum times the bill discount as a fraction,
            // minus rebate, rounded to 2 places; e.g. items 50.00, discount 90, rebate 2 give
            // 43.00.
            ls_sql = @"SELECT 
	   sales.id,
	   SALES.Suspend,   
         SALES.SELLDATE,   
         SALES.RECEIPT,
	    round((SELECT SUM(SUM_SELL) FROM SALESITEMS WHERE SALESITEMS.ID = SALES.ID) * (case when ifnull(sales.discount, 100)<= 0 or ifnull(sales.discount, 100)> 100 then 100.00 else sales.discount * 0.01 end)  -sales.rebate,2) AS total

	FROM SALES
	WHERE SALES.Suspend = 1
	ORDER BY SALES.id desc";
            li_list = iSQLConn.GetSQLJSon(ls_sql) as List<xdic>;
            // The suspend count is sent only when at least one suspended bill exists.
            if (li_list.Count > 0)
            {
                this.ShowSuspendInfo(li_list);
            }
        }

        /// <summary>
        /// Handles a commodity tapped on the page: as_code is a JSON object carrying code and jjfs,
        /// the code is entered as a command, and weighed goods get their quantity from the scale.
        /// </summary>
        public override void WebChooseCommodity(string as_type, string as_num, string as_code)
        {
            int li_row = 0;
            Keys keys = Keys.Return;
            KeyEventArgs ke = new KeyEventArgs(keys);
            int li_jjfs = -1;
            double ld_weight = -1;
            string ls_data = string.Empty;
            bool lb_retain = false;

            xdic dic = xjson.to_object(as_code) as xdic;
            as_code = dic["code"] as string;
            li_jjfs = dic.GetInt32("jjfs");

            Fun.amount = 0;
            // The leading "?" marks the rest of the string as typed input for the key handler.
            Fun.iCommand = "?" + as_code;


            if (Fun.Bill != null)
            {
                // The last row before the key press is remembered so a newly added line can be
                // detected afterwards.
                li_row = Fun.Bill.lastrow;
            }

            //计价方式为0为称量计价
            if (li_jjfs == 0 && SYS.posetup["UseWeigthScale"] == "YES" && n_scale != null)
            {
                Fun.amount = 0;

                ld_weight = 0;

                // The worker writes ld_weight through the closure and signals when done; the UI
                // thread waits on this event.
                AutoResetEvent signal = new AutoResetEvent(false);
                new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.CurrentThread.IsBackground = true;

                    int ll_idx = 0;
                    double ld_weight2 = -1;
                    // Up to 10 reads 400 ms apart, about 4 seconds plus read time, well inside the
                    // 10-second wait.
                    while (ll_idx < 10)//最多尝试 10次
                    {
                        // After the UI thread times out it nulls signal, so a late worker stops
                        // here and never touches the closed event.
                        if (signal == null)//超时在此线程结束
                        {
                            break;
                        }

                        ld_weight2 = n_scale.GetWeight();
                        // A read counts only when the scale status is 正常 and the weight is zero or
                        // more.
                        if (n_scale.status == "正常" && ld_weight2 >= 0) break;

                        System.Threading.Thread.Sleep(400);
                        ll_idx = ll_idx + 1;
                    }
                    if (signal != null)
                    {
                        // The weight is copied only on success; after 10 failures ld_weight stays
                        // at the 0 set above.
                        if (ll_idx < 10) ld_weight = ld_weight2;
                        signal.Set();
                    }
                }).Start();

                // Blocks for at most 10 seconds; the event is then closed and nulled whether or
                // not the worker finished.
                signal.WaitOne(10000);
                signal.Close();
                signal = null;

                Fun.amount = (decimal)ld_weight;
            }

            // Enter key submits the "?code" command to the base handler, which adds the item line.
            this.w_winpos_main_KeyDown(this, ke);
            // The weight is applied only when lastrow is above 10000 and has grown past the row
            // recorded before the key press.
            if (Fun.Bill != null && Fun.Bill.lastrow > 10000)
            {
                if (Fun.Bill.lastrow > li_row)
                {
                    //计价方式为0为称量计价
                    if (li_jjfs==0 && SYS.posetup["UseWeigthScale"] == "YES" && n_scale != null)
                    {
                        if (ld_weight > 0)
                        {
                            // Weight is sent as four decimals, e.g. 0.35 kg becomes "?0.3500", and
                            // the function name is passed as the sender.
                            Fun.iCommand = "?" + ld_weight.ToString("0.0000");
                            this.w_winpos_main_KeyDown("ue_key_amount", ke);

                            this.SetStatusBarInfo(new xdic("status", "重量:" + ld_weight.ToString("0.0000")));
                        }
                    }
                }
            }

            // Page input and the command buffer are reset after every tap so the next command
            // starts empty.
            this.ClearInputMessage();
            Fun.iCommand = string.Empty;
            return;
        }

        /// <summary>
        /// Lets the page send a raw key code with its typed text; the text goes into the command
        /// buffer before the key is handled.
        /// </summary>
        public void WebrowserKeyDown(int keycode, string as_data)
        {
            Fun.iCommand = "?" + as_data;

            KeyEventArgs ke = new KeyEventArgs((Keys)keycode);
            this.w_winpos_main_KeyDown(this, ke);

            this.ClearInputMessage();
            Fun.iCommand = string.Empty;
            return;
        }


        /// <summary>
        /// Routes a page button: cashier-function buttons (key tag 收银功能) are mapped to a ue_key
        /// function name and sent with F16, and anything else is sent as the given key.
        /// </summary>
        public override void WebProcess(Keys key, string as_butvalue, string as_input, string as_keytag)
        {
            string ls_functionname = string.Empty;
            string ls_sql = string.Empty;
            string ls_err = "aaaaaaaa";
            int li_rows = 0;
            KeyEventArgs ke = null;
            // Stays true only for buttons that are dispatched after the switch; the credit-card,
            // more-functions and unknown buttons clear it.
            bool lb_keydown = true;

            Fun.iCommand = "?" + as_input;
            if (as_keytag == "收银功能")
            {
                switch (as_butvalue)
                {
                    case "会员卡":
                        ls_functionname = "ue_key_customerid";
                        ls_functionname = "ue_key_vipcard";
                        break;
                    case "更正":
                        ls_functionname = "ue_key_correct";
                        break;
                    case "交易挂帐":
                        ls_functionname = "ue_key_suspend";
                        break;
                    case "现金":
                        ls_functionname = "ue_key_cash";
                        break;
                    case "信用卡":
                        ls_functionname = "ue_key_bankmis";
                        lb_keydown = false;
                        break;
                    case "微信/支付宝":
                        ls_functionname = "ue_key_payment";
                        break;
                    case "更多功能":
                        bool retflag = false;
                        // Lists every active mapped function (state 0 with a positive key code)
                        // for the picker dialog, sorted by its notes.
                        ls_sql = string.Format("select code,notes as name,program from keymap where keycode is not null and keycode>0 and state=0 order by notes");
                        List<xdic> src = iSQLConn.GetSQLJSon(ls_sql) as List<xdic>;

                        w_keymap_win ctrl = new w_keymap_win();
                        // The dialog gets the list through Tag and returns the chosen row, an
                        // xdic, in the same Tag.
                        ctrl.Tag = src;
                        DialogResult res = ctrl.ShowDialog(this);
                        try
                        {
                            // Cancel, an empty choice or a non-xdic Tag return early; the finally
                            // block still runs.
                            if (res != DialogResult.OK) return;
                            if (ctrl.Tag == null) return;
                            if (!(ctrl.Tag is xdic)) return;

                            ls_functionname = (ctrl.Tag as xdic).GetItem("program");
                            ke = new KeyEventArgs(Keys.F16);
                            this.w_winpos_main_KeyDown(ls_functionname, ke);
                        }
                        finally
                        {
                            // After the dialog closes, the pointer is saved, two left clicks are
                            // sent at screen point (10,10), and the pointer is put back.
                            Point pt;
                            GetCursorPos(out pt);
                            SetCursorPos(10, 10);
                            Jalmevik.Forest.Maxpos.Program.mouse_event((uint)(Jalmevik.Forest.Maxpos.Program.MouseEventFlag.LeftDown | Jalmevik.Forest.Maxpos.Program.MouseEventFlag.LeftUp), 0, 0, 0, 0);
                            Jalmevik.Forest.Maxpos.Program.mouse_event((uint)(Jalmevik.Forest.Maxpos.Program.MouseEventFlag.LeftDown | Jalmevik.Forest.Maxpos.Program.MouseEventFlag.LeftUp), 0, 0, 0, 0);
                            SetCursorPos(pt.X, pt.Y);
                        }
                        // The chosen function was already dispatched inside the try, so the common
                        // dispatch below is skipped.
                        lb_keydown = false;
                        break;
                    case "dfafassdfafa":
                        break;
                    default:
                        lb_keydown = false;
                        break;
                }

                if (lb_keydown)
                {
                    ke = new KeyEventArgs(Keys.F16);
                    this.w_winpos_main_KeyDown(ls_functionname, ke);
                }
            }
            else
            {
                ke = new KeyEventArgs(key);
                this.w_winpos_main_KeyDown(this, ke);
            }

            // Input is cleared after any real key or cashier-function button; a zero key with
            // another tag keeps the buffer.
            if (key != 0 || as_keytag == "收银功能")
            {
                this.ClearInputMessage();
                Fun.iCommand = string.Empty;
            }

            // Item-level price and discount functions change only the last row, so just that row
            // is redrawn.
            if (Fun.Bill.id > 0 && Fun.Bill.lastrow > 0)
            {
                if (ls_functionname == "ue_key_itemrebate" || ls_functionname == "ue_key_itemdiscount" || ls_functionname == "ue_key_changeprice" || ls_functionname == "ue_key_price")
                {
                    this.ShowSalesitemsList(dw_salesitems, Fun.Bill.lastrow);
                }
            }

            // Bill-level discounts change every total, so the whole surface is rebuilt from the
            // database.
            if (ls_functionname == "ue_key_billdiscount"
                || ls_functionname == "ue_key_billrebate")
            {
                this.ShowSurface(-1, "");
            }

            return;
        }
        #endregion


        public virtual void ClearInputMessage()
        {
            string ls_sql = "ClearInputMessage()";
            this._browser.ExecuteScript(ls_sql);
        }
        public override void ClearSalesitemsList()
        {
            string ls_sql = "saleItemClear()";
            this._browser.ExecuteScript(ls_sql);
        }
        /// <summary>
        /// Converts the given row of a DataWindow to JSON and sends it through the list overload.
        /// </summary>
        public override void ShowSalesitemsList(n_local_datawindow dw_items, int li_row)
        {
            List<xdic> dic = null;
            dic = dw_items.GetJson(li_row);

            this.ShowSalesitemsList(dic);
            return;
        }


        public override void ShowSalesitemsList(List<xdic> list)
        {
            // The JSON is inserted unquoted, so the page receives it as a JavaScript array
            // literal.
            string ls_sql = xjson.to_string(list);
            ls_sql = string.Format("ShowSalesitemsList({0})", ls_sql);
            this._browser.ExecuteScript(ls_sql);
        }


        /// <summary>
        /// Accepts a row list, a bill_status, or null, which clears the receipt area.
        /// </summary>
        public override void ShowReceiptInfo(object obj1)
        {
            string ls_sql;
            List<xdic> dic = null;
            if (obj1 is List<xdic>)
            {
                dic = obj1 as List<xdic>;
            }
            else if (obj1 is bill_status)
            {
                xdic item = new xdic();
                xdic item2 = null;
                bill_status bak = obj1 as bill_status;
                // Card details from the first dw_cardid_info row, when present, are merged into
                // the bill export.
                if (this.dw_cardid_info.RowCount > 0) item2 = this.dw_cardid_info.GetJson(1)[0];
                item = bak.ExportJson(item2);

                //重新计算数量、金额
                item["buy_cute"] = 0;

                // Overrides fields for the page: buy_cute 0, sum_ifcard copied from sum_skyh,
                // suspend 1, and for member bills an empty card_face falls back to card_id.
                item["sum_ifcard"] = item["sum_skyh"];
                item["suspend"] = 1;
                if (item.GetItem("vip") != string.Empty)
                    item["card_face"] = item.GetItem("card_face") == string.Empty ? item["card_id"] : item["card_face"];

                dic = new List<xdic>();
                dic.Add(item);
            }

            if (obj1 == null)
            {
                this._browser.ExecuteScript("ShowReceiptInfo(null)");
            }
            else
            {
                // Only the first row of a list is sent.
                this._browser.ExecuteScript("ShowReceiptInfo(" + xjson.to_string(dic[0]) + ")");
            }
        }

        public override void ClearSalesTenderInfo()
        {
            this._browser.ExecuteScript("paymentClear()");
        }
        public override void ShowSalesTenderInfo(List<xdic> dic)
        {
            // Null and empty lists both reach the page as updatePaymentInfo(null).
            if (dic == null || dic.Count == 0)
            {
                this._browser.ExecuteScript("updatePaymentInfo(null)");
            }
            else
            {
                this._browser.ExecuteScript("updatePaymentInfo(" + xjson.to_string(dic) + ")");
            }
        }
        public override void ShowSuspendInfo(object obj)
        {
            // The count comes from a list's length or a plain int; any other object shows 0.
            int li_count = 0;
            if (obj is List<xdic>)
            {
                li_count = (obj as List<xdic>).Count;
            }
            else if (obj is int)
            {
                li_count = (int)obj;
            }
            this._browser.ExecuteScript("ShowSuspendInfo(" + li_count.ToString() + ")");
        }
        public virtual void ShowSystemInfo(xdic dic)
        {
            this._browser.ExecuteScript("ShowSystemInfo(" + xjson.to_string(dic) + ")");
        }
        public virtual void ShowCommodityList(List<xdic> dic)
        {
            // Here the JSON is wrapped in a single-quoted JavaScript string, so backslashes and
            // single quotes are escaped first; a null result becomes an empty string.
            this._browser.ExecuteScript(@"load_goods('" + (xjson.to_string(dic) ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'") + @"')");
        }
        public override void SetPayTotalInfo(xdic dic)
        {
            string ls_sql = string.Empty;
            // A null argument is replaced by an object with both totals null, which blanks the
            // total display.
            if (dic == null)
            {
                dic = new xdic();
                dic["sum_paid"] = null;
                dic["sum_tender"] = null;
            }

            // A string sum_tender is parsed to a double so the page receives a number rather than
            // text.
            if (dic["sum_tender"] is string)
            {
                ls_sql = dic["sum_tender"] as string;
                dic["sum_tender"] = double.Parse(ls_sql);
            }
            this._browser.ExecuteScript("SetPayTotalInfo(" + xjson.to_string(dic) + ")");
        }
        /// <summary>
        /// Clears items, payments and receipt but keeps the pay totals; ClearMessage also blanks
        /// those.
        /// </summary>
        public override void ResetSurface()
        {
            this.ClearSalesitemsList();
            this.ClearSalesTenderInfo();
            this.ShowReceiptInfo(null);
        }

        /// <summary>
        /// Shows the given text in a message box and returns a fixed string.
        /// </summary>
        public string TestInForm(string p)
        {
            string ls_val = string.Empty;
            MessageBox.Show(p);
            return @"TestInForm C# 返回值";
        }

        public override void SwitchContral()
        {
            // Keyboard focus goes to the browser so key presses reach the page.
            this._browser.Focus();

            this.ActiveControl = this._browser;
        }

        public override void ClearMessage()
        {
            SetPayTotalInfo(null);
            ClearSalesitemsList();
            ClearSalesTenderInfo();
            ShowReceiptInfo(null);
        }
        /// <summary>
        /// Empty override, so the base positioning does not run for this layout.
        /// </summary>
        public override void SetCurrentPos()
        {

        }
        public override void SetStatusBarInfo(xdic dic)
        {
            this._browser.ExecuteScript("SetStatusBarInfo(" + xjson.to_string(dic) + ")");
        }
    }
}
