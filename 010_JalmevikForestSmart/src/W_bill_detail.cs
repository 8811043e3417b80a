/*
 * Runs a data-entry form that looks up scanned goods, shows them as name/value rows in lvInfo and
 * saves them as detail rows of a bill whose kind is the string BillType. Load builds dwcolumn (one
 * lvInfo row per entry, in the same order), the quick menu, the layout and a header insert script
 * in is_fath. A scan runs uf_getitem, which fills the rows and sets is_code once every check
 * passes. SetNextFocusControl then either commits at once or waits for a quantity. ModifyQty
 * inserts the row, creates the bill id on the first insert and keeps the rowid in il_nd for later
 * price, amount, date or batch edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Text;
using System.Windows.Forms;
using Jalmevik.Data;

namespace Jalmevik.Forest.Smart
{
    /// <summary>
    /// 单据录入界面
    /// </summary>
    public class w_bill_detail : w_basic_smart
    {
        /// <summary>
        /// Serial-number column of listDetail, 20 pixels wide. It and columnHeader12 are created
        /// and added in the constructor rather than by InitializeComponent, so listDetail has both
        /// before Load runs.
        /// </summary>
        public ColumnHeader columnHeader11;		//商品编号列表
        /// <summary>
        /// Holds each long code entered in txtQty, next to its serial number, when txtQty_KeyPress
        /// appends a listDetail row.
        /// </summary>
        public ColumnHeader columnHeader12;		//国际条形码列表
        /// <summary>
        /// Comma-separated menu captions; SetMenuItem replaces this value in every branch of its
        /// switch before building QMenu. The tag in brackets names a shortcut that txtCode_KeyDown
        /// matches: S1 is F11, S2 is F12, Ctl is the Control key and Sft is the Shift key.
        /// </summary>
        private string MenuList = "单价(S1),生产日期(Ctl),总计(S2),浏览,连续扫描";	//参数信息列表		
        /// <summary>
        /// Filled by SetMenuItem with one item per caption. Every item is routed to
        /// QMenuItem_Click, which dispatches on the caption text, so the captions and the case
        /// labels there must agree.
        /// </summary>
        public ContextMenu QMenu;
        /// <summary>
        /// Input box for scans and codes. Menu actions also read their argument (a price, amount,
        /// date or batch) from its text, so the value is typed here before the action is chosen.
        /// </summary>
        public TextBox txtCode;
        /// <summary>
        /// Opens QMenu at its own top-left corner; SetFormStyle pins it to the right edge of
        /// lvInfo.
        /// </summary>
        public Button btnQmenu;

        /// <summary>
        /// 单据类型
        /// </summary>
        public string BillType = string.Empty;
        /// <summary>
        /// 单据编号
        /// </summary>
        public string BillID = string.Empty;
        /// <summary>
        /// 部门
        /// </summary>
        public string Depart = string.Empty;
        /// <summary>
        /// 商品编码
        /// </summary>
        public string is_code = string.Empty;
        /// <summary>
        /// 当前商品的主供应商
        /// </summary>
        public string is_provider = string.Empty;
        /// <summary>
        /// Raw text last scanned into txtCode. It is written to the barcode column of the inserted
        /// row and to the 国际条码 row, and ModifyQty clears it after each saved row.
        /// </summary>
        public string is_barcode = string.Empty;
        /// <summary>
        /// Set from a scan of 20 or more characters and saved in the uncode column;
        /// txtCode_KeyPress resets it to empty on every Enter.
        /// </summary>
        public string is_uncode = string.Empty;
        /// <summary>
        /// 商品转换比例
        /// </summary>
        public double id_conversion = 1;
        /// <summary>
        /// 最后录入日期
        /// </summary>
        public int il_nd = 0;
        /// <summary>
        /// Quantity input. In 销售 it is read-only and GetTotal writes the bill total into it; Load
        /// sets its MaxLength per bill type.
        /// </summary>
        public TextBox txtQty;
        /// <summary>
        /// 是否显示存货数量
        /// </summary>
        public string ShowStock = "YES";
        /// <summary>
        /// Copied from as_id in Load. When non-empty, 验收 and 预收货 show the ordered-quantity row, and
        /// ue_bill_check and uf_check_amou use it for their order checks against order_chi.
        /// </summary>
        public string OrderID = string.Empty;
        /// <summary>
        /// Two-column list where row i shows dwcolumn[i]: the title in column 0 and the value in
        /// column 1. SetListItem and GetListItem rely on that index match.
        /// </summary>
        public ListView lvInfo;
        /// <summary>
        /// 所有列头
        /// </summary>
        public List<DataWindowColumn> dwcolumn = new List<DataWindowColumn>();
        /// <summary>
        /// 自动连续扫描
        /// </summary>
        public bool ib_AutoScan = false;
        /// <summary>
        /// SQL script inserting the bill header into datachange_fath_bak and datachange_fath. It
        /// keeps the tokens 'billid' and [is_client], which ModifyQty replaces when it saves the
        /// first row. When a caller fills it before Load, Load neither rebuilds it nor resets
        /// BillID.
        /// </summary>
        public string is_fath = string.Empty;
        /// <summary>
        /// Sum of amount * costprice over all rows of the bill, refreshed from the database after
        /// each insert and after each price or amount edit.
        /// </summary>
        public double sum_cost = 0;
        /// <summary>
        /// Sum of amount * price over all rows of the bill, refreshed together with sum_cost.
        /// </summary>
        public double sum_price = 0;
        /// <summary>
        /// Quantity of the current commodity in this bill. uf_getitem loads what a saved bill
        /// already holds, ModifyQty adds each new entry, and ModifyItemAmount recomputes it from
        /// the rows.
        /// </summary>
        public double il_amount = 0;
        /// <summary>
        /// Stock of the current commodity summed over the departments of this shop, loaded by
        /// uf_getitem when ShowStock is YES.
        /// </summary>
        public decimal id_stock = 0;
        private Label label1;
        /// <summary>
        /// Caption beside txtQty; SetFormStyle shows it together with txtQty and changes its text
        /// to 总计 for 销售.
        /// </summary>
        public Label label2;
        /// <summary>
        /// Names of the bottom controls SetFormStyle should show. Entries are appended with or
        /// without commas and tested by substring search.
        /// </summary>
        public string ls_objects = string.Empty;
        /// <summary>
        /// Provider code last written through SetListItem to a provider row; uf_getitem uses it to
        /// look up the provider name. It changes only when such a row exists.
        /// </summary>
        public string comm_provider = string.Empty;
        /// <summary>
        /// Order id passed in by the caller; Load copies it to OrderID.
        /// </summary>
        public string as_id = string.Empty;
        /// <summary>
        /// Titles of rows to leave out, from the RemoveItem option for this bill type.
        /// InitializeListItems drops any row whose title occurs anywhere in this text.
        /// </summary>
        public string RemoveItems = string.Empty;
        /// <summary>
        /// FontConfig option for this bill type, expected as font name, size and 加粗 (bold)
        /// separated by commas. SetFontStyle reads the option again itself.
        /// </summary>
        public string FontConfig = string.Empty;
        /// <summary>
        /// Titles of all shown rows, each followed by a comma, built in Load.
        /// </summary>
        public string ListItems = string.Empty;
        /// <summary>
        /// Title column of lvInfo; SetFontStyle sets its width from the font size.
        /// </summary>
        public ColumnHeader columnHeader1;
        /// <summary>
        /// Value column of lvInfo; SetFontStyle stretches it over the rest of the list width.
        /// </summary>
        public ColumnHeader columnHeader2;
        /// <summary>
        /// Shown for 价签; each click saves one label with quantity 1.
        /// </summary>
        public Button cmbPrint;
        /// <summary>
        /// Shown for 药品入库. It lists the long codes entered in txtQty for the current commodity, one
        /// numbered row each.
        /// </summary>
        public ListView listDetail;
        public Label label3;
        public bool ib_tryconnect = false;
        private TextBox txtPty;
        /// <summary>
        /// For 批发, the manager code of the client held in is_provider, found in Load. uf_getitem
        /// falls back to the manager's special prices when the client has none, but only while this
        /// is non-empty.
        /// </summary>
        public string as_manager = string.Empty;
        /// <summary>
        /// Reset to 0 on every Enter in txtCode and after each saved row. A positive value replaces
        /// the commodity's list price in the row ModifyQty inserts.
        /// </summary>
        public double id_price = 0;			   //批发业务的特价
        /// <summary>
        /// Client code from the member card dialog. It goes into the header when the bill is first
        /// saved, or updates an existing header through ModifyBillItemInfo.
        /// </summary>
        public string is_client = string.Empty;
        /// <summary>
        /// Money amount read from a 13-digit barcode in uf_getitem. While it is positive,
        /// SetNextFocusControl commits with the marker quantity "9999", and ModifyQty turns the
        /// amount into a quantity.
        /// </summary>
        public double id_sum_sell = 0;
        /// <summary>
        /// True when the ChooseType option is set to something other than ALL. uf_getitem then lets
        /// the user pick when a scan of 12 or more characters is contained in several barcodes.
        /// </summary>
        public bool ab_choose = false;
        private IContainer components = null;

        /// <summary>
        /// Builds the designer controls, then adds the two listDetail columns, which
        /// InitializeComponent does not create.
        /// </summary>
        public w_bill_detail()
        {
            InitializeComponent();

            columnHeader11 = new ColumnHeader();
            columnHeader12 = new ColumnHeader();
            columnHeader11.Width = 20;
            columnHeader12.Width = 150;
            listDetail.Columns.Add(columnHeader11);
            listDetail.Columns.Add(columnHeader12);
            
        }
        
        /// <summary>
        /// Handles Esc for 验收 bills that already have an id. When the organ table matches a name
        /// pattern and the bill has detail rows, it asks for a remark through w_datainput and
        /// stores it on the header. Cancelling returns before base.OnKeyPress, so the base form
        /// never sees that Esc. KeyPreview is on, so this runs before the focused control gets the
        /// key.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            string ls_update = string.Empty;
            IDataReader iR_Temp=null;

            // Character 27 is Escape.
            if (EscCloseEnabled && e.KeyChar == (char)(27))
            {
                if (BillType == "验收" && BillID != string.Empty)
                {
                    // Only whether a matching organ row exists is kept; the reader is closed right
                    // after Read.
                    iR_Temp = sqlca.GetTableReader("select 1 from organ where name like '%鑫兴连锁超市%'");
                    bool found = iR_Temp.Read();
                    iR_Temp.Close();

                    if (found)
                    {
                        iR_Temp.Close();

                        // Detail and header tables are read through sqldata, while commodity and
                        // organ data come from sqlca.
                        iR_Temp = sqldata.GetReader("select 1 from datachange_chi where id='{0}'", BillID);
                        found = iR_Temp.Read();
                        iR_Temp.Close();
                        if (found)
                        {
                            w_datainput wi = new w_datainput();
                            // The dialog receives the bill id in Tag and hands the entered remark
                            // back in the same Tag.
                            wi.Tag=BillID;
                            DialogResult dr = wi.ShowDialog();
                            if (dr != DialogResult.OK)
                                return;
                            // SqlText doubles single quotes so the remark can sit inside a quoted
                            // SQL literal.
                            ls_update = string.Format("update datachange_fath set remark='{0}' where id='{1}'",SqlText(wi.Tag.ToString()),BillID);
                            sqldata.ExecuteTransaction(ls_update);
                        }
                    }
                }
            }
            base.OnKeyPress(e);
        }
        
        /// <summary>
        /// Prepares the form in a fixed order. BillType and the options come first, then the rows
        /// (which depend on RemoveItems and OrderID), the menu, the layout, the header script, the
        /// lvInfo rows and the font. For 批发 it also finds the client's manager.
        /// </summary>
        private void w_bill_detail_Load(object sender, EventArgs e)
        {
            string ls_update = string.Empty;
            
            // Maximized before SetFormStyle, so the layout is computed from the full client size.
            this.WindowState = FormWindowState.Maximized;
            Bar1.Visible = false;
            // A caller may set BillType directly; otherwise Tag must carry it.
            if(BillType==string.Empty)  BillType=this.Tag.ToString ();
            this.Text = BillType + " 当前用户:[" + Program.op_code + "]"+Program.op_name;
            
            // Must be read before InitializeListItems, which filters rows against it.
            RemoveItems = Options.GetString("RemoveItem", BillType, "");
            FontConfig  = Options.GetString("FontConfig", BillType, "");
            // ChooseType ALL (or unset): a barcode must match whole; another type offers the
            // barcodes a scan matches in w_commodity_choose.
            ab_choose = Options.GetString("Main", "ChooseType", "ALL") != "ALL" && Options.GetString("Main", "ChooseType") != string.Empty;

            //是否有订单?
            this.OrderID = as_id;

            //初始化设置
            InitializeListItems();

            //菜单设置
            this.SetMenuItem();

            //控件设置
            this.SetFormStyle();

            //SQL脚本初始化
            object[] args;

            // Without a prepared header script, builds one insert for datachange_fath_bak plus a
            // copy for datachange_fath, then marks the bill as new.
            if (is_fath == string.Empty)
            {
                ls_update = "INSERT INTO datachange_fath_bak(id,COMMAND,billid,organ,depart,export,import,client,operator) VALUES('billid','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}');\n";
                // The values fill {1} to {8} in order: command, billid, organ, depart, export,
                // import, client and operator. The client stays as the token [is_client], so a
                // member card chosen later can still go in when the first row is saved.
                args = new object[] {BillID,
                                    BillType,
                                    Program.op_name,
                                    Options.GetString("Main", "ShopCode"),		//卖场代码
                                    "卖场",								//部门名称
                                    "",
                                    "",
                                    "[is_client]",
                                    Program.op_code };
                
                ls_update = string.Format(ls_update, args);
                // The copy is the same statement with the table name changed, so both header
                // tables get the same row from one script.
                ls_update += ls_update.Replace("datachange_fath_bak", "datachange_fath");
         
                // "xxxx" marks a new bill. ModifyQty replaces it with a generated id on the first
                // insert, and the edit actions refuse to run while it is still in place; an empty
                // BillID means nothing is written at all.
                BillID = "xxxx";
                is_fath = ls_update;
            }

            //设置列头项目
            foreach (DataWindowColumn dw in dwcolumn)
            {
                ListItems += dw.ColTitle + ",";
                // Adds one lvInfo row per dwcolumn entry, in the same order and with an empty
                // value. SetListItem finds a row by the entry's index.
                lvInfo.Items.Add(new ListViewItem(new string[] { dw.ColTitle, string.Empty }));
            }

            // Called after the rows exist, so the column widths can be computed.
            SetFontStyle();

            //本次交易客户编码
            switch (this.BillType)
            {
                    //批发业务需要判断当前客户的采购组织
                case "批发":
                    // In 批发, is_provider holds the client code. A manager is taken only when that
                    // manager code is itself listed as a client.
                    ls_update = string.Format("select manager from pf_batch_client where code='{0}' and exists(select 1 from pf_batch_client p1 where p1.code=pf_batch_client.manager)", is_provider);
                    this.as_manager = sqlca.GetString(ls_update);
                    break;
            }

            txtCode.Focus();

            // 药品入库 allows 30 characters, so a long code typed into txtQty can reach the
            // 20-character branch of txtQty_KeyPress; with 6 characters, typed input stays short.
            switch (BillType)
            {
                case "药品入库":
                    txtQty.MaxLength = 30;
                    break;
                default:
                    txtQty.MaxLength = 6;
                    break;
            }

            OrderID = as_id;
        }

        /// <summary>
        /// lvInfo字体设置
        /// </summary>
        public virtual void SetFontStyle()
        {
            // Applies the FontConfig option to lvInfo. A valid value has three comma-separated
            // parts with a numeric size: "<name>,10,加粗" gives a bold 10-point font and a title
            // column 62 wide. Sizes 9 to 12 map to widths 58, 62, 70 and 82, and other sizes to
            // 60. An empty or malformed value keeps the current font and title width.
            int il_width = 60;
            string ls_help;
            ls_help= Options.GetString("FontConfig", BillType, "");

            if (ls_help != string.Empty)
            {
                string[] li_str1 = ls_help.Split(',');
                int i;

                if (li_str1.Length == 3 && base_function.IsNumber(li_str1[1]))
                {
                    i = int.Parse(li_str1[1]);

                    lvInfo.Font = new System.Drawing.Font(li_str1[0], i, (li_str1[2] == "加粗") ? FontStyle.Bold : FontStyle.Regular);
                    switch (i)
                    {
                        case 9:
                            il_width = 58;
                            break;
                        case 10:
                            il_width = 62;
                            break;
                        case 11:
                            il_width = 70;
                            break;
                        case 12:
                            il_width = 82;
                            break;
                    }
                    lvInfo.Columns[0].Width = il_width;
                }
            }
            // In every case the value column gets what remains of the list width after the title
            // column, less 4 pixels.
            il_width = lvInfo.Width - lvInfo.Columns[0].Width - 4;
            lvInfo.Columns[1].Width = il_width;

        }

        /// <summary>
        /// 删除不需要的选项
        /// </summary>
        public virtual void SetRemoveItems()
        {
            
        }

        /// <summary>
        /// Builds dwcolumn, the ordered list of rows shown in lvInfo. SetRemoveItems runs first so
        /// an override can change RemoveItems. Each row is then added only when its title does not
        /// occur in RemoveItems, and some rows depend on BillType or OrderID. AddListItems runs
        /// last, so rows an override adds come after these.
        /// </summary>
        public virtual void InitializeListItems()
        {
            SetRemoveItems();
            
            DataWindowColumn dw = new DataWindowColumn();
            dw.ColumnName = "code";
            dw.ColTitle = "商品编号";
            // IndexOf is a substring test: a RemoveItems value of "进价,售价" drops both rows.
            if (RemoveItems.IndexOf(dw.ColTitle) < 0)
            {
                dwcolumn.Add(dw);
            }

            dw = new DataWindowColumn();
            dw.ColumnName = "barcode";
            dw.ColTitle = "国际条码";
            if (RemoveItems.IndexOf(dw.ColTitle) < 0)
            {
                dwcolumn.Add(dw);
            }

            dw = new DataWindowColumn();
            dw.ColumnName = "name";
            dw.ColTitle = "商品名称";
            if (RemoveItems.IndexOf(dw.ColTitle) < 0)
            {
                dwcolumn.Add(dw);
            }

            dw = new DataWindowColumn();
            dw.ColumnName = "spec";
            dw.ColTitle = "规格单位";
            if (RemoveItems.IndexOf(dw.ColTitle) < 0)
            {
                dwcolumn.Add(dw);
            }

            dw = new DataWindowColumn();
            dw.ColumnName = "nature";
            dw.ColTitle = "性质";
            if (RemoveItems.IndexOf(dw.ColTitle) < 0)
            {
                dwcolumn.Add(dw);
            }

            // The purchase price is not shown for 销售 or 批发.
            if (BillType != "销售" && BillType != "批发")
            {
                dw = new DataWindowColumn();
                dw.ColumnName = "costprice";
                dw.ColTitle = "进价";
                if (RemoveItems.IndexOf(dw.ColTitle) < 0)
                {
                    dwcolumn.Add(dw);
                }
            }

            dw = new DataWindowColumn();
            dw.ColumnName = "price";
            dw.ColTitle = "售价";
            if (RemoveItems.IndexOf(dw.ColTitle) < 0)
            {
                dwcolumn.Add(dw);
            }

            // 会员价 appears only for 查询.
            if (BillType == "查询")
            {
                dw = new DataWindowColumn();
                dw.ColumnName = "memprice";
                dw.ColTitle = "会员价";
                if (RemoveItems.IndexOf(dw.ColTitle) < 0)
                {
                    dwcolumn.Add(dw);
                }
            }

            dw = new DataWindowColumn();
            dw.ColumnName = "stock_amou";
            dw.ColTitle = "存货数量";
            if (RemoveItems.IndexOf(dw.ColTitle) < 0)
            {
                dwcolumn.Add(dw);
            }

            // In 在线查询, 当前销量 here and 在途数量 below both use the column name sell_amou. SetListItem by
            // that name reaches the first of them; by title it reaches each one.
            if (BillType == "在线查询")
            {
                dw = new DataWindowColumn();
                dw.ColumnName = "sell_amou";
                dw.ColTitle = "当前销量";
                if (RemoveItems.IndexOf(dw.ColTitle) < 0)
                {
                    dwcolumn.Add(dw);
                }

                dw = new DataWindowColumn();
                dw.ColumnName = "stock_now";
                dw.ColTitle = "实时库存";
                if (RemoveItems.IndexOf(dw.ColTitle) < 0)
                {
                    dwcolumn.Add(dw);
                }
            }

            if (BillType == "在线补货" || BillType == "在线要货" || BillType == "在线查询")
            {
                dw = new DataWindowColumn();
                dw.ColumnName = "sell_amou";
                dw.ColTitle = "在途数量";
                if (RemoveItems.IndexOf(dw.ColTitle) < 0)
                {
                    dwcolumn.Add(dw);
                }
            }

            // Needs OrderID, which Load sets before calling this method.
            if ((BillType == "验收" || BillType == "预收货") && OrderID != string.Empty)		//验收要限制数量
            {
                dw = new DataWindowColumn();
                dw.ColumnName = "order_amou";
                dw.ColTitle = "订货数量";
                if (RemoveItems.IndexOf(dw.ColTitle) < 0)
                {
                    dwcolumn.Add(dw);
                }
            }

            // 本单数量 receives the quantity text from ModifyQty and ModifyItemAmount; the listed
            // types and the empty type leave it out.
            if (BillType != "价签" && BillType != "抄表" && BillType != "查询" && BillType != "商品调价" && BillType != string.Empty)
            {
                dw = new DataWindowColumn();
                dw.ColumnName = "total_amou";
                dw.ColTitle = "本单数量";
                if (RemoveItems.IndexOf(dw.ColTitle) < 0)
                {
                    dwcolumn.Add(dw);
                }
            }

            // The new price of a 商品调价 entry is shown in this row instead of a quantity.
            if (BillType == "商品调价" && BillType != string.Empty)
            {
                dw = new DataWindowColumn();
                dw.ColumnName = "price_new";
                dw.ColTitle = "新价格";
                if (RemoveItems.IndexOf(dw.ColTitle) < 0)
                {
                    dwcolumn.Add(dw);
                }
            }

            // Filled by uf_getitem from the earliest promotion that has not ended.
            dw = new DataWindowColumn();
            dw.ColumnName = "spec_price";
            dw.ColTitle = "商品特价";
            
            if (RemoveItems.IndexOf(dw.ColTitle) < 0)
            {
                dwcolumn.Add(dw);
            }

            dw = new DataWindowColumn();
            dw.ColumnName = "specdate";
            dw.ColTitle = "特价期间";
            
            if (RemoveItems.IndexOf(dw.ColTitle) < 0)
            {
                dwcolumn.Add(dw);
            }


            // For 验收, the provider row is replaced by expiry and production date rows, which the
            // date actions of ModifyBillItemInfo write into.
            if (BillType != "验收")
            {
                dw = new DataWindowColumn();
                dw.ColumnName = "provider";
                dw.ColTitle = "主供应商";
                if (RemoveItems.IndexOf(dw.ColTitle) < 0)
                {
                    dwcolumn.Add(dw);
                }
            }
            else
            {	//验收取消供应商,供应商可重新确定
                dw = new DataWindowColumn();
                dw.ColumnName = "expiredate";
                dw.ColTitle = "有效期";
                if (RemoveItems.IndexOf(dw.ColTitle) < 0)
                {
                    dwcolumn.Add(dw);
                }

                dw = new DataWindowColumn();
                dw.ColumnName = "makedate";
                dw.ColTitle = "生产日期";
                if (RemoveItems.IndexOf(dw.ColTitle) < 0)
                {
                    dwcolumn.Add(dw);
                }
            }

            this.AddListItems();
        }

        public virtual void AddListItems()
        {

        }

        private void btnQmenu_Click(object sender, EventArgs e)
        {
            QMenu.Show(btnQmenu, new Point(0, 0));
        }

        /// <summary>
        /// Shows the bottom controls named in ls_objects and stacks them upward from the bottom
        /// edge: txtQty or cmbPrint lowest, listDetail above, and lvInfo stretched between txtCode
        /// and them. il_height tracks the top of the space still free. With the designer client
        /// height of 283, il_height starts at 271, and txtQty (23 high) lands at 246. lvInfo,
        /// starting at 28 under txtCode, then gets 246 - 2 - 28 = 216.
        /// </summary>
        public virtual void SetFormStyle()
        {
            switch (BillType)
            {
                // 销售 saves each scan at once, so txtQty only displays the bill total.
                case "销售":				//销售
                    ls_objects+="txtQty";
                    ib_AutoScan = true;
                    txtQty.ReadOnly = true;

                    label2.Text = "总计:";
                    txtQty.BorderStyle = BorderStyle.FixedSingle;
                    break;
                
                case "在线查询":
                case "存货统计":
                case "抄表":
                case "查询":
                    break;
                case "价签":
                    // Label bills show the print button instead of a quantity box.
                    ls_objects += ",cmbPrint,";
                    break;
                case "药品入库":
                    // 药品入库 shows listDetail for long codes as well as txtQty.
                    ls_objects += ",ListDetail,txtQty,";
                    break;
                default:
                    ls_objects += "txtQty";
                    break;
            }
            int il_height = this.ClientSize.Height - 12;

            // txtQty wins when both names are listed; cmbPrint is placed only without txtQty.
            if (ls_objects.IndexOf("txtQty") >= 0 || ls_objects.IndexOf("cmbPrint") >= 0)
            {
                if (ls_objects.IndexOf("txtQty") >= 0)
                {
                    txtQty.Visible = true;
                    label2.Visible = true;

                    txtQty.Top = il_height - 2 - txtQty.Height;
                    txtQty.Width = this.Width - txtQty.Left - 26;
                    txtQty.Location = new Point(txtQty.Location.X, txtQty.Top);
                    label2.Top = txtQty.Top + 5;
                    label2.Location = new Point(label2.Location.X, label2.Top);
					il_height = txtQty.Top;
                }
                else if (ls_objects.IndexOf("cmbPrint") >= 0)
                {
                    cmbPrint.Visible = true;
                    cmbPrint.Left = 3;
                    cmbPrint.Top = il_height - 2 - cmbPrint.Height;
                    cmbPrint.Width = this.ClientSize.Width-3-15;
                    cmbPrint.Location = new Point(3, cmbPrint.Top);
		            il_height = cmbPrint.Top;
                } 
            }
            // Tested with a capital L, matching the name appended for 药品入库.
            if (ls_objects.IndexOf("ListDetail") >= 0)
            {
                listDetail.Visible = true;
                listDetail.Left = 3;
                listDetail.Width = this.ClientSize.Width - 15;
                listDetail.Location = new Point(3, il_height - listDetail.Height);
                il_height -= listDetail.Height;
            }

            //可以确定的设置
            label1.Left = 3;

            // lvInfo starts 2 pixels under txtCode and ends 2 pixels above the highest control
            // placed below it.
            lvInfo.Top = txtCode.Bottom + 2;
            lvInfo.Height = il_height - 2 - lvInfo.Top;
            lvInfo.Width = this.ClientSize.Width - 15;
            lvInfo.Location = new Point(lvInfo.Left, lvInfo.Top);

            // btnQmenu is aligned to the right edge of lvInfo, and txtCode then fills the gap
            // between label1 and the button.
            btnQmenu.Location = new Point(lvInfo.Right - btnQmenu.Width, 2);

            txtCode.Left = label1.Right + 2;
            txtCode.Width = btnQmenu.Left - txtCode.Left - 2;

            label2.Left = 3;
            // txtQty takes the width of lvInfo to the right of label2.
            txtQty.Width = lvInfo.Width - label2.Right;
            txtQty.Left = label2.Right + 2;
        }
        
        /// <summary>
        /// Chooses the menu captions for the bill type and builds one QMenu item per caption, all
        /// wired to QMenuItem_Click. Load calls this before SetFormStyle, so the ib_AutoScan value
        /// SetFormStyle sets for 销售 is applied afterwards.
        /// </summary>
        public virtual void SetMenuItem()
        {
            switch (BillType)
            {
                case "药品入库":
                    MenuList = "单价(S1),生产日期(Sft),批号(Ctl),浏览";
                    break;
                case "验收":
                    MenuList = "单价(S1),生产日期(Sft),批号(Ctl),浏览";
                    break;
                case "盘点":
                    MenuList = "浏览,新增";
                    break;
                case "销售":
                    MenuList = "单价(S1),数量(Sft),总计(S2),会员卡(Ctl),浏览";
                    break;
                case "价签":
                    MenuList = "浏览,连续扫描";
                    break;
                case "批发":
                    MenuList = "单价(S1),浏览";
                    break;
                case "":		//监听
                    MenuList = string.Empty;
                    break;
                default:
                    MenuList = "浏览";
                    break;
            }
            MenuItem mm = null;
            foreach (string smm in MenuList.Split(','))
            {
                mm = new MenuItem();
                mm.Text = smm;
                
                if (smm == "连续扫描")
                {
                    // The check mark and ib_AutoScan come from the saved AutoScan option, which
                    // counts as NO when unset.
                    mm.Checked = Options.GetString("Main", "AutoScan", "NO") == "YES";
                    ib_AutoScan = mm.Checked;
                }

                mm.Click += new EventHandler(this.QMenuItem_Click);
                QMenu.MenuItems.Add(mm);
            }

        }

        /// <summary>
        /// Runs the action named by a menu caption; it is reached by clicking QMenu or from
        /// txtCode_KeyDown through a shortcut key. Each action is listed under both its bare and
        /// its bracketed caption. Values come from txtCode, which is cleared and refocused after
        /// every action that does not return early.
        /// </summary>
        public virtual void QMenuItem_Click(object sender, EventArgs e)
        {
            MenuItem mm = sender as MenuItem;

            switch (mm.Text)
            {
                case "单价":
                case "单价(S1)":
                    // 验收 edits the purchase price of the last saved row; 销售, 批发 and the empty type
                    // edit the sale price; other types do nothing here.
                    if (BillType == "验收")
                    {
                        ModifyPrice(txtCode.Text, "costprice");
                        break;
                    }
                    else if (BillType == "" || BillType == "销售" || BillType == "批发")
                        ModifyPrice(txtCode.Text, "price");
                    

                    break;
                case "数量":
                case "数量(Sft)":
                    ModifyItemAmount(txtCode.Text);
                    break;
                case "会员卡":
                case "会员卡(Ctl)":			//用于销售单据的输入
                    // Any exception from the dialog is shown with its stack trace and ends the
                    // action without clearing txtCode.
                    w_vipcard window=new w_vipcard ();
                    DialogResult result = DialogResult.Cancel;
                    try
                    {
                        result = window.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace);
                        return;
                    }
                    if (result != DialogResult.OK)
                        return ;
                    if (window.Tag == null)
                        return;
                    // Stored first, so a bill not yet saved still gets this client in its header.
                    // ModifyBillItemInfo also updates an existing header, and returns false while
                    // no row has been saved.
                    is_client = window.Tag.ToString();
                    ModifyBillItemInfo("client", is_client);
                    break;
                case "保质期":
                case "保质期(Ct1l)":
                    ModifyBillItemInfo("expiredate", txtCode.Text);
                    break;

                case "生产日期":
                case "生产日期(Ctl)":
                    ModifyBillItemInfo("makedate", txtCode.Text);
                    break;

                case "批号":
                case "批号(Sft)":
                    ModifyBillItemInfo("acceptid", txtCode.Text);
                    break;

                case "总计":
                case "总计(S2)":
                    this.ue_key_total();
                    break;

                case "连续扫描":
                    // Toggles continuous scanning and saves it as the AutoScan option, so the next
                    // load restores it.
                    mm.Checked = !(mm.Checked);	//开关
                    ib_AutoScan = mm.Checked;
                    Options.SetString("Main", "AutoScan", ib_AutoScan ? "YES" : "NO");
                    Options.Save();
                    break;

                case "浏览":
                    ue_databrow();
                    break;
                case "新增":
                    ue_addtive();
                    break;
            }//switch mm.text

            txtCode.Text = string.Empty;
            txtCode.Focus();
        }

        /// <summary>
        /// 浏览
        /// </summary>
        public void ue_databrow()
        {
            // With nothing saved yet, 销售 opens the list of bills and other types report that no
            // data was entered. Otherwise w_bill_datashow shows the current bill, receiving its id
            // in both Tag and BillID.
            if (BillID == string.Empty || BillID == "xxxx" || il_nd <= 0)
            {
                if (BillType == "销售")
                {
                    w_bill_list wi = new w_bill_list();
                    wi.BillType = BillType;
                    wi.ShowDialog();
                }
                else
                {
                    SmartForm.MsgBox("未录入数据!");
                }
            }
            else
            {
                w_bill_datashow infoshow = new w_bill_datashow();
                infoshow.Tag = BillID;		//单据编号作为显示内容;
                infoshow.BillID = BillID;
                infoshow.BillType = this.BillType;
                infoshow.ShowDialog();
            }
        }

        /// <summary>
        /// 新增(盘点单)
        /// </summary>
        public void ue_addtive()
        {
            // Starts a new 盘点 bill. A shelf number must be typed first. When rows have been saved,
            // the bill is marked new ("xxxx") and lvInfo cleared, so the next saved row creates a
            // new id; other bill types ignore this action.
            if (this.BillType != "盘点")
                return;

            if (this.txtCode.Text == string.Empty)
            {
                MessageBox.Show("请输入货架编号,再按新增!");
            }
            else
            {
                if (il_nd <= 0)
                    return;
                BillID = "xxxx";
                this.ClearList();
            }
        }

        //总计变单
        public void ue_key_total()
        {
            // Closes the current bill once it has a saved id and at least one row. The id goes
            // back to "xxxx", so the next saved row starts a new bill. il_nd is kept, but the edit
            // actions refuse to run while BillID is "xxxx".
            if (BillID == string.Empty || BillID == "xxxx")
                return;

            if (il_nd <= 0)
                return;

            BillID = "xxxx";
            this.ClearList();
        }

        public bool ShowCommodityInfo(string as_code)
        {
            return true;
        }

        /// <summary>
        /// Decides what follows a lookup, with ab_continue true when the commodity was found.
        /// Depending on BillType, it saves at once, moves to txtQty for a quantity, or clears
        /// txtCode for the next scan.
        /// </summary>
        public virtual void SetNextFocusControl(bool ab_continue)
        {
            switch (BillType)
            {
                case "批发":
                    if (ab_continue)
                    {
                        // A weighed barcode already carried the money amount, so the row is saved
                        // at once with the marker "9999", and ModifyQty works out the quantity.
                        if (id_sum_sell > 0)
                        {
                            this.ModifyQty("9999");
                            txtCode.Text = string.Empty;
                            txtCode.Focus();
                            return;
                        }
                    }
                    // txtQty is focused only when SetFormStyle made it part of the layout.
                    if (ab_continue && ls_objects.IndexOf("txtQty") >= 0)
                    {
                        txtQty.Focus();
                    }
                    else
                    {
                        txtCode.Text = string.Empty;
                        txtCode.Focus();
                        txtCode.SelectAll();
                    }
                    break;
                case "销售":
                case "抄表":
                    if (ab_continue)
                    {
                        // Only 销售 uses the barcode amount; 抄表, and 销售 without an amount, save a
                        // quantity of 1 per scan.
                        bool ib_print;
                        if (id_sum_sell > 0)
                            ib_print = BillType == "销售";
                        else
                            ib_print = false;

                        if (ib_print)
                            this.ModifyQty("9999");
                        else
                            this.ModifyQty("1");
                    }

                    txtCode.Text = string.Empty;
                    txtCode.Focus();
                    break;
                case "价签":
                    if (ab_continue)
                    {
                        // Label scans are saved one each only with continuous scanning on;
                        // otherwise cmbPrint saves them.
                        if (ib_AutoScan)
                        {	//补价
                            this.ModifyQty("1");
                        }
                    }
                    txtCode.Text = "";
                    txtCode.Focus();
                    break;
                default:
                    // Other types wait for a quantity when the item was found and txtQty is shown;
                    // a failed lookup returns to a cleared txtCode.
                    if (ab_continue && ls_objects.IndexOf("txtQty") >= 0)
                    {
                        txtQty.Focus();
                    }
                    else
                    {
                        txtCode.Text = string.Empty;
                        txtCode.Focus();
                        txtCode.SelectAll();
                    }

                    break;
            }
        }

        /// <summary>
        /// On Enter, saves the quantity typed in txtQty. Text of 20 or more characters is instead
        /// treated as a long code of the commodity already looked up, and one unit is saved under
        /// it.
        /// </summary>
        private void txtQty_KeyPress(object sender, KeyPressEventArgs e)
        {
            bool ab_scan = false;
            string sql_stmt = string.Empty;
            double numbers = 0;

            if (e.KeyChar == '\r')
            {
                //当参数为扫描时,表示扫描了.扫描字符长度>=20
                string ls_amount = txtQty.Text.Trim();

                // Long codes need a looked-up commodity, since ModifyQty refuses to save without
                // is_code.
                if (ls_amount.Length >= 20)
                {
                    if (this.is_code == string.Empty)		//商品编码必须
                    {
                        SmartForm.MsgBox("请先扫描商品条码!");
                        txtCode.SelectAll();
                        txtCode.Focus();
                        return;
                    }
                    is_uncode = ls_amount;
                    // is_code and is_barcode are copied here because ModifyQty clears them after
                    // saving. Restoring them below lets several long codes be entered for the same
                    // commodity in a row.
                    string ls_code = is_code;
                    string ls_barcode = is_barcode;

                    // Saves one unit with is_uncode set to the long code.
                    ab_scan = ModifyQty("1");
                    
                    // Counts the distinct barcodes among this bill's rows for the commodity,
                    // matched by barcode or by code.
                    sql_stmt = string.Format("select count(distinct barcode) from datachange_chi where id='{0}' and (barcode='{1}' or code='{2}')",
                        BillID, SqlText(ls_barcode), ls_code);
                    IDataReader ls_temp = Program.sqldata.GetReader(sql_stmt);
                    
                    if(ls_temp.Read())
                        numbers= ls_temp.IsDBNull(0) ? 0 : ls_temp.GetDouble(0);
                    ls_temp.Close();
                    
                    // Goes to a row titled or named 数量, which only a row added by an override can
                    // supply; SetListItem does nothing when no row matches.
                    SetListItem("数量", numbers.ToString("0.00") );
                    // Appends the long code with a serial number one above the current count and
                    // scrolls it into view.
                    this.listDetail.Items.Add(new ListViewItem(new string[] {(this.listDetail.Items.Count+1).ToString (), is_uncode }));
                    this.listDetail.EnsureVisible(this.listDetail.Items.Count - 1);

                    e.Handled = true;
                    
                    is_code = ls_code;
                    is_barcode = ls_barcode;

                    txtQty.Focus();
                    txtQty.SelectAll();
                    return;
                }

                // On failure the quantity stays selected for correction; on success both boxes are
                // cleared and the next scan goes to txtCode.
                ab_scan = ModifyQty();
                if (!ab_scan)
                {
                    txtQty.Focus();
                    txtQty.SelectAll();
                }
                else
                {
                    txtQty.Text = string.Empty;
                    txtCode.Text = string.Empty;
                    txtCode.Focus();
                }
                
            }
        }

        /// <summary>
        /// 不同单据的特殊扩充内容
        /// </summary>
        /// <param name="as_code">扫描的条码或商品编码</param>
        /// <returns></returns>
        public virtual bool ue_bill_check(string as_code)
        {
            // Per-bill check run by uf_getitem after the commodity is read and before is_code is
            // set, so a rejection leaves nothing to save. The base rule covers 验收 with
            // accept_check YES and every 预收货: the commodity code must appear on the order in
            // OrderID.
            IDataReader ls_temp=null;

            if ((BillType == "验收" && sysmsg.accept_check == "YES")
                || BillType=="预收货"
                )        //验收要匹配订单存数
            {
                // A null count counts as 0, which rejects the scan.
                int AcceptCheck = 0;
                ls_temp = sqlca.GetReader("select count(*) from order_chi where id='{0}' and code='{1}' ", OrderID, as_code);

                if (ls_temp.Read())
                {
                    AcceptCheck = ls_temp.IsDBNull(0) ? 0 : ls_temp.GetInt32(0);
                }
                ls_temp.Close();

                if (AcceptCheck == 0)
                {
                    SmartForm.MsgBox("本订单无此商品！");
                    txtCode.Focus();
                    txtCode.SelectAll();
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// 根据商品条码或是商品编码自动赋值
        /// </summary>
        private void txtCode_KeyPress(object sender, KeyPressEventArgs e)
        {
            // On Enter, resets the per-scan amounts. A text of 20 or more characters is treated as
            // a long code for the commodity still pending; shorter text starts a new lookup.
            string sql_stmt = string.Empty;
            switch (e.KeyChar)
            {

                case '\r':
                    // id_price and id_sum_sell belong to one scan and must not carry over to the
                    // next.
                    id_price = 0;
                    this.id_sum_sell = 0;
                    is_uncode = string.Empty; 
                    // Saves one unit at once. ModifyQty refuses when no commodity is pending,
                    // which is the case after a row has been saved, since saving clears is_code.
                    if (txtCode.Text.Length >= 20)			//提取商品数量
                    {
                        this.is_uncode = txtCode.Text;
                        txtQty.Text = "1";
                        ModifyQty();
                        
                    }
                    else
                    {
                        // is_code is emptied before the lookup so a failed lookup leaves nothing
                        // to save; is_barcode keeps the raw text for the barcode column.
                        this.is_code = string.Empty;
                        this.is_barcode = txtCode.Text;

                        //获取扫描信息
                        bool found = this.uf_getitem(txtCode.Text);
                        this.SetNextFocusControl(found);

                        // Resetting il_nd blocks the price, amount and detail edits until the next
                        // row is saved.
                        if (found == false)
                            il_nd = 0;						//取消状态
                    }

                    break;
                case 'p':
                    MessageBox.Show("xxxx");
                    break;
            }
        }

        /// <summary>
        /// 根据条码或商品编码取得商品信息
        /// </summary>
        /// <param name="as_info"></param>
        /// <returns></returns>
        public virtual bool uf_getitem(string as_info)
        {
            // Looks up a commodity from a barcode or code, checks that it may be used in this
            // bill, fills the lvInfo rows and sets is_code; on each failed check it shows a
            // message and returns false. Lookups run in order: a choice among partial barcode
            // matches, an exact barcode, the commodity code, then the 13-digit scale formats. It
            // then loads special prices, provider, promotion, stock, and ordered and
            // already-entered quantities.
            string ls_sql = string.Empty;
            decimal ld_order=0;
            double ld_spec_price = 0;
            
            int ll_freeze = 0;
            string ls_state = string.Empty;
                      
            // Previous values are cleared first, so a failed lookup shows no stale data.
            this.ClearList();

            // An empty txtCode ends the lookup before any query.
            if (txtCode.TextLength == 0)
                return false;

            is_code = string.Empty;
            // il_nd goes to 0, so the edit actions stay blocked until this commodity is saved.
            il_nd = 0;
            
            // Column list shared by every lookup query below. Positions matter: 4 is nature, 17 is
            // style and 18 is state, all read by ordinal further down, so columns must not be
            // added or removed before them. Purchase price becomes the literal 0.00 when
            // ShowCostprice is NO, and spec is joined to unit with two spaces.
            string ls_item = string.Format("code,depart,name,spec||'  '||unit as spec,nature,{0} as costprice,price,memprice,'','','','','','',provider,conversion,"+
                                            "(select info from frame_info where frame_info.code=commodity.code limit 1) as frame_info,"+
                                            "style,state", Program.sysmsg.ShowCostprice != "NO" ? "costprice" : "0.00");
            
            IDataReader ls_helper = null;
            int ShopType = 0;
            bool lb_chosen = false;
            bool lb_found = false;
            
            // Text of 12 or more characters may be part of a barcode. With ab_choose set, more
            // than one barcode containing it opens w_commodity_choose; one or none goes on to the
            // normal lookups.
            if (as_info.Length >=12)
            {
                if (this.ab_choose)
                {
                    ls_sql = string.Format("select count(*) from comm_barcode where barcode like '%{0}%'", SqlText(as_info));
                    ShopType = sqlca.GetInt32(ls_sql);
                    if (ShopType > 1)
                    {
                        w_commodity_choose iw_window = new w_commodity_choose();
                        iw_window.as_info = as_info;
                        DialogResult result = iw_window.ShowDialog();
                        // Cancelling the choice, or getting no Tag back, ends the lookup with
                        // false.
                        if (result != DialogResult.OK)
                            return false;
                        if (iw_window.Tag == null)
                            return false;
                        // The chosen value replaces the scan and skips the exact barcode query, so
                        // it is looked up as a commodity code below.
                        as_info = iw_window.Tag.ToString();
                        lb_chosen = true;
                    }
                }
            }

            // Exact barcode lookup. When several commodities share the barcode, the highest code
            // is taken.
            if (!lb_chosen)
            {
                //普通条码
                ls_helper = sqlca.GetReader("select {0} from commodity where code=(select max(code) from comm_barcode where comm_barcode.barcode='{1}')", ls_item, SqlText(as_info));
                lb_found = ls_helper.Read();
            }

            if (!lb_found)
            {
                // The failed barcode reader is closed before it is replaced by the code lookup.
                if (ls_helper != null)
                {
                    if (!ls_helper.IsClosed)
                    {
                        ls_helper.Close();
                        ls_helper = null;
                    }
                }

                //商品编码
                ls_helper = sqlca.GetReader("select {0} from commodity where code='{1}'", ls_item, SqlText(as_info));
                // A hit on the commodity code ends the search here.
                lb_found = ls_helper.Read();

                //没有发现,如果长度=13的清况
                if (!lb_found && as_info.Length == 13)
                {
                    // A 13-character text not found so far is read as a scale barcode: part of it
                    // is looked up, and in some cases a money amount is taken from characters 8 to
                    // 12 into id_sum_sell.
                    if (base_function.IsNumber(as_info) && as_info.IndexOf(".") < 0)
                    {
                        //扫描枪类型
                        if (as_info.StartsWith("280"))
                        {
                            // For the 280 prefix, characters 3 to 7 are parsed as a number, which
                            // drops leading zeros, and looked up as a barcode. For
                            // "2800123456789", "00123" becomes barcode '123', and in 销售 "45678" ×
                            // 0.1 gives an amount of 4567.8.
                            ls_sql = string.Format("select {0} from commodity where code=(select max(code) from comm_barcode where barcode= '{1}')", ls_item, int.Parse(as_info.Substring(2, 5)).ToString());
                            ls_helper = sqlca.GetReader(ls_sql);
                            if (ls_helper.Read())
                            {
                                if (this.BillType == "销售")
                                    if (base_function.IsNumber(as_info.Substring(7, 5)))
                                        id_sum_sell = double.Parse(as_info.Substring(7, 5)) * 0.1;
                                lb_found = true;
                            }
                        }
                        else if (as_info.StartsWith("2") || as_info.StartsWith("1"))		//PLU码厂家提供
                        {
                            // Other texts starting with 1 or 2 match characters 2 to 7 against
                            // 8-character sh_tld codes, with one free character on each side. For
                            // "2123456012345" the pattern is '_123456_'. In 销售 or 批发, "01234"
                            // gives 123.4, or 12.34 for the Corpid prefixes in the switch.
                            ls_sql = string.Format("select {0} from commodity where code=(select max(sh_tld.code) from sh_tld where code like '_{1}_' and length(code)=8)", ls_item, as_info.Substring(1, 6));
                            ls_helper = sqlca.GetReader(ls_sql);
                            if (ls_helper.Read())
                            {
                                if (this.BillType == "销售" || this.BillType == "批发")
                                    if (base_function.IsNumber(as_info.Substring(7, 5)))
                                        switch (Program.Corpid.Substring(0, 4))
                                        {
                                            case "6120":
                                            case "6082":				//哈尔滨 传出1.00
                                                id_sum_sell = double.Parse(as_info.Substring(7, 5)) * 0.01;
                                                break;
                                            default:
                                                id_sum_sell = double.Parse(as_info.Substring(7, 5)) * 0.1;
                                                break;
                                        }
                                lb_found = true;
                            }
                            else
                            {
                                // Without a code pattern match, the same six characters are
                                // compared with the plu column as an unquoted number, with the
                                // same amount rules.
                                ls_helper.Close();

                                //厂家提供的内部编码
                                ls_sql = string.Format("select {0} from commodity where code=(select max(sh_tld.code) from sh_tld where plu={1})", ls_item, as_info.Substring(1, 6));
                                ls_helper = sqlca.GetReader(ls_sql);
                                if (ls_helper.Read())
                                {
                                    if (this.BillType == "销售" || this.BillType == "批发")
                                        if (base_function.IsNumber(as_info.Substring(7, 5)))
                                            switch (Program.Corpid.Substring(0, 4))
                                            {
                                                case "6120":
                                                case "6082":				//哈尔滨 传出1.00
                                                    id_sum_sell = double.Parse(as_info.Substring(7, 5)) * 0.01;
                                                    break;
                                                default:
                                                    id_sum_sell = double.Parse(as_info.Substring(7, 5)) * 0.1;
                                                    break;
                                            }
                                    lb_found = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A 13-character text that is not all digits, or that contains a dot, is
                        // looked up by its first 7 characters as a barcode.
                        ls_helper = sqlca.GetReader("select {0} from commodity where code=(select max(code) from comm_barcode where barcode= '{1}')", ls_item, SqlText(as_info.Substring(0, 7)));
                        if (ls_helper.Read())
                        {
                            if (this.BillType == "销售")
                                if (base_function.IsNumber(as_info.Substring(7, 5)))
                                    id_sum_sell = double.Parse(as_info.Substring(7, 5)) * 0.1;
                            lb_found = true;
                        }

                    }
                }

                // Any text still unmatched ends here, after a message.
                if (!lb_found)
                {
                    ls_helper.Close();
                    SmartForm.MsgBox("没有找到相关商品");
                    return false;
                }
            }

            // Nature is read from position 4. Types other than 查询, 销售, 批发 and 价签 reject items
            // whose nature is 联营号 or empty, except under one Corpid value.
            string ls_type = ls_helper.IsDBNull(4) ? string.Empty : ls_helper.GetString(4);
            if (BillType != "查询" && BillType != "销售" && BillType != "批发" && BillType != "价签")
            {
                if ((ls_type == "联营号" || ls_type == string.Empty ) && Program.Corpid != "6107")
                {
	                Errmsg = string.Format("该商品性质为{0},不允许{1}!", ls_type,BillType);
                    SmartForm.MsgBox(Errmsg);
                    return false;
                }
            }
	        
            // Position 17 (style) holds a lock count. It may come back as an integer or as text,
            // so both are read.
            if (ls_helper.GetValue(17) is int)
                ll_freeze = ls_helper.IsDBNull(17) ? 0 : ls_helper.GetInt32(17);
            else
				ll_freeze = ls_helper.IsDBNull(17) ? 0 : int.Parse (ls_helper.GetString(17));
            
            // A null state counts as 正常.
            ls_state = ls_helper.IsDBNull(18) ? "正常" : ls_helper.GetString(18);
					
            // 订货 and 验收 refuse commodities whose state is 禁用 or whose lock count is 1 or more.
            if(BillType=="订货" || BillType=="验收")
			{
				if( ls_state.Trim ()=="禁用" )
				{
					SmartForm.MsgBox("该商品状态为禁用!");
                    return false;
				}
				if(ll_freeze>=1)
				{
					SmartForm.MsgBox("该商品为已锁定");
					return false;
				}
			}

            string ls_depart = string.Empty;
            
            // Walks every column of the row. The column name picks the lvInfo row to fill, and
            // conversion and, for 批发, price are also kept in fields.
            for (int i = 0; i < ls_helper.FieldCount; i++)
            {

                if (ls_helper.GetName(i).ToLower() == "depart")
                    ls_depart = ls_helper.IsDBNull(i) ? string.Empty : ls_helper.GetValue(i).ToString().Trim();
                
                if (ls_helper.GetName(i).ToLower() == "conversion")
                    this.id_conversion = ls_helper.IsDBNull(i) ? 1 : ls_helper.GetDouble(i);


                // A missing, zero or negative conversion becomes 1, so the piece count in
                // ModifyQty does not divide by zero.
                if (this.id_conversion <= 0)
                    this.id_conversion = 1;

                // In 批发, the list price is the starting special price; it is replaced below when
                // the client has one.
                if (this.BillType == "批发" && ls_helper.GetName(i).ToLower() == "price")
                    this.id_price = (double)ls_helper.GetDecimal(i);

                // Each field goes to the row whose title or column name equals the field name;
                // fields without a row are dropped.
                SetListItem(ls_helper.GetName(i), ls_helper.IsDBNull(i) ? string.Empty : ls_helper.GetValue(i).ToString());
            }

            //处理供应商信息
            string ls_sub_provider;
            // comm_provider was just set if the provider field found a matching row. When no such
            // row exists, as for 验收, it keeps its earlier value.
            ls_sub_provider = this.comm_provider;

            // The code must be read before the reader is closed.
            string ls_code = ls_helper.GetString (0);

            ls_helper.Close();

            //查询单价
            if (this.BillType == "批发")
            {
                // A client-specific price wins. If there is none and a manager exists, the
                // manager's price is used.
                ls_sql = string.Format("select spec_price from pf_client_comm where client='{0}' and code='{1}'", this.is_provider, ls_code);
                ls_helper = sqlca.GetReader(ls_sql);
                if (ls_helper.Read())
                    ld_spec_price = ls_helper.IsDBNull(0) ? 0 : (double)ls_helper.GetDecimal(0);
                ls_helper.Close();

                if (ld_spec_price == 0 && this.as_manager != string.Empty)
                {	//取授权
                    ls_sql = string.Format("select spec_price from pf_client_comm where client='{0}' and code='{1}'", this.as_manager, ls_code);
                    ls_helper = sqlca.GetReader(ls_sql);
                    if (ls_helper.Read())
                        ld_spec_price = ls_helper.IsDBNull(0) ? 0 : (double)ls_helper.GetDecimal(0);
                    ls_helper.Close();
                }

                // Positive special prices are shown and used as id_price. For Corpid values
                // starting with the prefix tested here, even a zero result is applied.
                if(ld_spec_price > 0 ||  Program.Corpid.StartsWith("6151"))
                {
                    SetListItem("售价", ld_spec_price.ToString("0.00"));
                    this.id_price = ld_spec_price;
                }

            }

            //验收单如果可以更改供应商，则处理
            if((this.BillType == "验收" || this.BillType == "退货") && Program.ControlProviderPrice == "YES" )
            {
                // With provider price control on, 验收 and 退货 check the bill's provider
                // (is_provider) rather than the commodity's own.
                ls_sub_provider = this.is_provider;
                ls_sql = string.Format("select count(*) from provider_price where provider='{0}' and code='{1}'",ls_sub_provider,ls_code);
                ls_helper=sqlca.GetReader (ls_sql);
                int l_count=0;
                if(ls_helper.Read())
                    l_count = ls_helper.IsDBNull (0)?0: ls_helper.GetInt32 (0);
                ls_helper.Close();
                
                
                // Without a provider_price row, the scan is refused and the commodity's own
                // provider is shown; assembled goods (组装商品) are exempt.
                if(l_count == 0 && ls_type!="组装商品")
                {    
                    ls_sql = string.Format("select provider from commodity where code='{0}'", ls_code);
                    ls_type = sqlca.GetString(ls_sql);
                    SmartForm.MsgBox ("商品当前供应商为"+ ls_type);
                    return false;
                }
            }

            // Runs the bill-specific check before is_code is set.
            if (!ue_bill_check(ls_code))
            {
                return false;
            }
            SetListItem("国际条码",is_barcode );

            // is_code is set only after every check has passed; ModifyQty saves nothing without
            // it.
            is_code = ls_code;

            //查询供应商
            ls_sql = string.Format("select name from provider where code='{0}'", ls_sub_provider.Trim());
            // Shows the provider as "[code]name". An unknown code leaves the row as the field loop
            // wrote it.
            ls_helper = sqlca.GetReader(ls_sql);
            if (ls_helper.Read())
            {
                ls_sub_provider = "[" + ls_sub_provider.Trim() + "]" + (ls_helper.IsDBNull(0) ? string.Empty: ls_helper.GetString (0));
                SetListItem("主供应商", ls_sub_provider);
            }
            ls_helper.Close();

            // Picks the promotion that starts first among those not ended by today. Dates compare
            // as yyyy-MM-dd text, which sorts the same way as the dates themselves.
            ls_sql = "select spec_price,begindate,enddate from pop_info where code='{0}' and enddate>='{1}' order by begindate asc";	 //proc_refer_popinfo
            ls_helper = sqlca.GetReader(ls_sql, ls_code, DateTime.Now.ToString("yyyy-MM-dd"));

            if (ls_helper.Read())
            {
                SetListItem("商品特价", ls_helper.GetDouble(0).ToString("0.00"));
                // 特价开始 and 特价结束 are written only when an override added such rows.
                SetListItem("特价开始", ls_helper.GetString(1));
                SetListItem("特价结束", ls_helper.GetString(2));
                SetListItem("特价期间", ls_helper.GetString(1) + " - " + ls_helper.GetString(2));

                if (this.BillType == "销售")
                {
                    string ls_begindate = ls_helper.GetString(1);
                    string ls_enddate = ls_helper.GetString(2);
                    ld_spec_price = ls_helper.GetDouble(0);
                    // In 销售, the promotion price becomes the row price when it is positive and the
                    // end date is after the start date.
                    if (ld_spec_price > 0 && ls_enddate.CompareTo (ls_begindate) > 0)
                        this.id_price = ld_spec_price;
                }
            }
            ls_helper.Close();

            //查出存货
            if (ShowStock == "YES")
            {
                // Stock is summed over all departments belonging to this shop's branch.
                ls_sql = @"select sum(amount) from shop_stock where code='{0}' 
                        and exists(select 1 from depart where branch_id='{1}' and depart.code=shop_stock.depart)";
                ls_helper = sqlca.GetReader(ls_sql, ls_code, Program.ShopCode);
                if (ls_helper.Read())
                {
                    id_stock = ls_helper.IsDBNull(0) ? 0 : ls_helper.GetDecimal(0);
                }
                ls_helper.Close();

                //查找在途数量
                ls_sql = "select sum(amount) from sellinfo where code='{0}'";  //proc_refer_sellinfo
                ls_helper = sqlca.GetReader(ls_sql, ls_code);
                if (ls_helper.Read())
                {
                    ld_order = ls_helper.IsDBNull(0) ? 0 : ls_helper.GetDecimal(0);
                }
                ls_helper.Close();

                // Shows free stock over total stock: with 120 in stock and 20 in sellinfo, the row
                // reads "100.00 / 120.00".
                SetListItem("存货数量", (id_stock - ld_order).ToString("0.00") +" / " + id_stock.ToString("0.00"));
            }

            //如果是验收单，则需要查订购数量
            if ((BillType == "验收" || BillType == "预收货") && OrderID != string.Empty)
            {
                // Ordered quantity of this commodity on the linked order; with no row, 0.00 is
                // shown.
                ls_sql = string.Format("select sum(amount) as order_amou from order_chi where id='{0}' and code='{1}'", OrderID, ls_code);
                ls_helper = sqlca.GetReader(ls_sql);

                if (ls_helper.Read())
                {
                    SetListItem("订货数量", ls_helper.IsDBNull(0) ? "0.00": ls_helper.GetDouble(0).ToString("0.00"));
                }
                else
                {
                    SetListItem("订货数量", "0.00");
                }
                ls_helper.Close();
            }

            //最大值
            if (BillID != string.Empty && BillID != "xxxx")
            {
                // For a saved bill, loads how much of this commodity the bill already holds, shown
                // as "0 / total" and kept in il_amount. total() gives 0.0 rather than NULL when no
                // row matches, so the value is read without a null check.
                ls_sql = "select total(amount) from datachange_chi where id='{0}' and code='{1}'";
                ls_helper = sqldata.GetReader(ls_sql, BillID, ls_code);
                if (ls_helper.Read())
                {
                    SetListItem("本单数量", "0 / " + ls_helper.GetDecimal(0).ToString());
                    this.il_amount = (double)ls_helper.GetDecimal(0);
                }
                ls_helper.Close();
            }

            // Hook for overrides, called after all rows are filled.
            SetOtherInfo(ls_code);

            return true;

        }

        /// <summary>
        /// 子类用于设置更多信息
        /// </summary>
        /// <param name="as_code"></param>
        public virtual void SetOtherInfo(string as_code)
        {
            return;
        }
        /// <summary>
        /// 在单据录入界面显示数据内容
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="text"></param>
        public virtual void SetListItem(int idx, string text)
        {
            // DoEvents repaints the list at once, so values appear while the later queries of a
            // lookup still run.
            this.lvInfo.Items[idx].SubItems[1].Text = text;
            Application.DoEvents();
        }

        /// <summary>
        /// Writes a value into the first row whose title or column name equals item; nothing
        /// happens when no row matches. Writing the provider row also sets comm_provider.
        /// </summary>
        public virtual void SetListItem(string item, string avalue)
        {
            for (int i = 0; i < dwcolumn.Count; i++)
            {
                if (dwcolumn[i].ColTitle == item || dwcolumn[i].ColumnName == item)
                {
                    lvInfo.Items[i].SubItems[1].Text = avalue;
                    switch (item.ToLower())
                    {
                        case "主供应商":
                        case "provider":
                            comm_provider = avalue;
                            break;

                    }
                    Application.DoEvents();
                    return;
                }
            }
        }

        /// <summary>
        /// Clears the values and keeps the titles, so the row layout built in Load stays in place.
        /// </summary>
        public virtual void ClearList()
        {
            foreach (ListViewItem li in lvInfo.Items)
            {
                li.SubItems[1].Text = string.Empty;
            }

        }

        /// <summary>
        /// 取得当前所有列头的内容
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        private string GetListItem(int idx)
        {
            return lvInfo.Items[idx].SubItems[1].Text;
        }

        /// <summary>
        /// Returns the value of the first row matching by title or column name, or an empty string
        /// when none does.
        /// </summary>
        private string GetListItem(string item)
        {
            for (int i = 0; i < dwcolumn.Count; i++)
            {
                if (dwcolumn[i].ColTitle == item || dwcolumn[i].ColumnName == item)
                {
                    return lvInfo.Items[i].SubItems[1].Text;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// 修改明细数量
        /// </summary>
        /// <returns></returns>
        public bool ModifyQty()
        {
            // Saves the quantity typed in txtQty.
            return ModifyQty(txtQty.Text);
        }

        /// <summary>
        /// 本子类扩充数量检查
        /// </summary>
        /// <param name="as_code"></param>
        /// <param name="as_amount"></param>
        /// <returns></returns>
        public virtual bool uf_check_amou(string as_code,double as_amount)
        {
            //要检查
            if ((BillType == "验收" && Program.sysmsg.accept_check == "YES")
                || BillType=="预收货" 
                )					//判断订购量和收货量的大小
            {	
                // Order limit for 验收 with accept_check YES and for 预收货. The entered quantity may
                // not exceed the ordered quantity, nor what remains after the quantity already
                // received. It compares the single entry, not the total entered for the item in
                // this bill.
                IDataReader ls_helper=null;
                double allamou=0;
                double ld_amount = 0;
                string ls_sql = string.Empty;

                // Ordered quantity of this commodity on OrderID.
                ls_sql=string.Format ("select sum(amount) from order_chi where id='{0}' and code='{1}' ",OrderID,as_code);

                ls_helper=sqlca.GetReader(ls_sql);

                if (ls_helper.Read())
                {
                    allamou = ls_helper.IsDBNull(0)?0: ls_helper.GetDouble(0);
                    ls_helper.Close();

                    //查询已发送
                    ls_sql = string.Format(@"select sum(datachange_chi.amount) from datachange_fath_bak datachange_fath,datachange_chi_bak datachange_chi
                        where datachange_fath.command='{0}' and datachange_fath.billid='{1}'
                            and datachange_chi.id=datachange_fath.id and datachange_chi.code='{2}'", BillType, OrderID, as_code);
                    // Already received: rows in the _bak tables under headers that have this bill
                    // type as command and OrderID as billid.
                    ls_helper = sqldata.GetReader(ls_sql);
                    if (ls_helper.Read())
                    {
                        ld_amount = ls_helper.IsDBNull(0) ? 0:ls_helper.GetDouble (0);
                    }
                    ls_helper.Close();
                }
                ls_helper.Close();


                //如果有收货不扣，订购量小不允许
                if (allamou < as_amount)
                {
                    // An order without this commodity gives 0 ordered and gets its own message.
                    if (allamou == 0)
                        SmartForm.MsgBox("该订单未订无此商品！");
                    else
                        SmartForm.MsgBox("收货数量不能大于订货数量！", MessageBoxIcon.Exclamation);

                    txtQty.SelectionStart = 0;
                    txtQty.SelectionLength = txtQty.TextLength;
                    txtQty.Focus();
                    return false;
                }

                // Ordered 10 and received 6 leaves 4, so an entry of 5 is refused.
                if (ld_amount > 0 && allamou - ld_amount < as_amount)
                {
                    SmartForm.MsgBox(string.Format("订单订货数量{1},已收货{0},数量大于允许数量！", ld_amount.ToString(), allamou.ToString()), MessageBoxIcon.Exclamation);
                    txtQty.SelectionStart = 0;
                    txtQty.SelectionLength = txtQty.TextLength;
                    txtQty.Focus();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 修改明细数量
        /// </summary>
        /// <returns>是否有插入成功</returns>
        public bool ModifyQty(string as_amount)
        {
            // Validates a quantity for the pending commodity (is_code), saves it as a new row of
            // the bill and updates the shown totals. It returns false without saving when no
            // commodity is pending, when the value is refused, or when the insert fails. On
            // success it clears is_code, is_barcode, id_sum_sell and id_price, so each saved row
            // needs a new lookup.
            double numbers;
            double ld_amount;
            string ls_item;

            //判断单据是否建立
            if (is_code == "")
                return false;

            numbers = 0;

            // A product such as "3*4" is worked out to 12; a leading "*" is not treated as an
            // expression.
            if (as_amount.IndexOf("*") > 0)
                as_amount = Expression.ComputeExpression(as_amount).ToString();

            try
            {
                numbers = double.Parse(as_amount);
            }
            catch
            {
                // Text that cannot be parsed becomes -999999, which the range check below refuses.
                numbers = -999999;
            }

            // For 商品调价 the value is a new price: there are no range, order or decimal checks, and
            // il_amount simply takes the value.
            if (this.BillType != "商品调价")
            {
                // Allowed quantities lie above -999999 and up to 50000. Negative values come from
                // the '#' and '0000' rewrites in txtQty_TextChanged.
                if (numbers <= -999999 || numbers > 50000)
                {
                    SmartForm.MsgBox("数量只允许为数字" + numbers.ToString(), MessageBoxIcon.Exclamation);
                    return false;
                }
                //本身检查
                if (!uf_check_amou(is_code, numbers))
                    return false;

                ls_item = GetListItem("性质");
                // Fractions are allowed only for the natures 散货, 散货销售码, 生鲜原料 and 产成品, read from
                // the 性质 row.
                if (numbers != (int)numbers && ls_item != "散货" && ls_item != "散货销售码" && ls_item != "生鲜原料" && ls_item != "产成品")
                {
                    SmartForm.MsgBox("该商品不允许存在小数");
                    return false;
                }

                il_amount = il_amount + numbers;
            }
            else
            {
                il_amount = numbers;
            }

            // With an empty BillID nothing is written; only the shown quantity and totals change.
            if (BillID != "")
            {
                string sql_stmt = string.Empty;
                string ls_update = string.Empty;
                IDataReader ls_helper = null;
                //单据是否新建
                if (this.BillID == "xxxx")
                {
                    // A new bill gets an id made of the current time to the second plus a random
                    // number from 100 to 998, e.g. "20240315143005" followed by "512".
                    Random random = new Random();
                    this.BillID = DateTime.Now.ToString("yyyyMMddHHmmss");
                    this.BillID += random.Next(100, 999).ToString ();

                    //单据号码的保存
                    ls_update = is_fath.Replace("'billid'", string.Format("'{0}'", BillID));
                    // The header script, with the new id and the current client filled in, is put
                    // in front of the row inserts, so the header and the first row go in one call.
                    ls_update = ls_update.Replace("[is_client]",this.is_client);
                    sum_cost = 0;
                    sum_price = 0;

                }

                ls_helper = null;
                //插入数据库

                double costprice = 0;				//最后进价
                double price = 0;

                //取得进价和价钱
                sql_stmt = string.Format("select costprice,price from commodity where code='{0}';", is_code);
                ls_helper = sqlca.GetReader(sql_stmt);
                if (ls_helper.Read())
                {
                    costprice = ls_helper.IsDBNull(0) ? 0 : ls_helper.GetDouble(0);
                    costprice = 0;// 控制进价,批发用特价上面计算 设置批发成本价为零
                    price = ls_helper.IsDBNull(1) ? 0 : ls_helper.GetDouble(1);
                }
                ls_helper.Close();

                // A special or promotion price from the lookup replaces the list price.
                if (id_price > 0)
                    price = this.id_price;

                // The marker "9999" passed the checks above as an ordinary quantity and was added
                // to il_amount; here it is swapped for amount / price. 12.34 at a price of 5.00
                // gives 2.468, which is floored to 2 when sh_tld marks the item with jjfs=1, and
                // raised to at least 1.
                if (as_amount == "9999" && (this.BillType == "销售" || this.BillType == "批发") && this.id_sum_sell > 0)
                {
                    ld_amount=Math.Round (id_sum_sell / price,4);
                    //是否需要取整
                    if (sqlca.Exists(string.Format("select 1 from sh_tld where code='{0}' and jjfs=1", is_code)))
                    {
                        ld_amount = Math.Floor(ld_amount);
                        if (ld_amount <= 0)
                            ld_amount = 1;
                    }

                    il_amount = il_amount - numbers + ld_amount;
                    numbers = ld_amount;
                    as_amount = ld_amount.ToString("0.0000");
                }
               

                // The same row goes to datachange_chi_bak and then to datachange_chi; the amount
                // is inserted as text, recomputed when the marker was used.
                sql_stmt = "INSERT INTO datachange_chi_bak(id,code,barcode,uncode,amount,costprice,price,moditime) VALUES('{0}','{1}','{2}','{3}','{4}',{5},{6},'{7}');\n";
                sql_stmt = string.Format(sql_stmt, BillID,
                                                    this.is_code,
                                                    SqlText(this.is_barcode),
                                                    SqlText(this.is_uncode),
                                                    SqlText(as_amount), 
                                                    costprice.ToString(), 								
                                                    price.ToString(),
                                                    DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss") 
                                                    );
                ls_update += sql_stmt + sql_stmt.Replace("datachange_chi_bak", "datachange_chi");
                // Runs last, so last_insert_rowid() gives the datachange_chi row; the same call
                // also returns the bill's cost and sale totals.
                ls_update += string.Format("select last_insert_rowid(),sum(amount * costprice) as sum_cost,sum(amount * price) as sum_price from datachange_chi where id='{0}';", BillID);
                //处理提交
                try
                {
                    // The whole script, including the header when the bill is new, runs in one
                    // GetReader call.
                    ls_helper = sqldata.GetReader(ls_update);
                }
                catch (Exception ex)
                {
                    // On failure, the script and the error are shown and the pending commodity is
                    // dropped.
                    MessageBox.Show(ls_update);
                    try
                    {
                        ls_helper.Close();
                    }
                    catch { }
                    SmartForm.MsgBox(ex.Message);
                    this.is_barcode = string.Empty;
                    this.is_code = string.Empty;

                    return false;
                }

                if (ls_helper.Read())
                {
                    // il_nd identifies the saved row; the edit actions update datachange_chi where
                    // nd equals it.
                    il_nd = ls_helper.IsDBNull(0) ? 0 : ls_helper.GetInt32(0);
                    sum_cost = ls_helper.IsDBNull(1) ? 0 : ls_helper.GetDouble(1);
                    sum_price = ls_helper.IsDBNull(2) ? 0 : ls_helper.GetDouble(2);
                }
                ls_helper.Close();

                // No row id means nothing was saved.
                if (il_nd <= 0)
                {
                    SmartForm.MsgBox("数据插入失败!");
                    this.is_barcode = string.Empty;
                    this.is_code = string.Empty;

                    return false;
                }
            }

            if (this.BillType == "商品调价")
                SetListItem("新价格", numbers.ToString());
            else
            {
                // Shows this entry, the running total and the total in packages: 6 entered with 18
                // in the bill and a conversion of 12 gives "6 / 18   1.50件".
                SetListItem("本单数量", numbers.ToString() + " / " + il_amount.ToString() + "   " + Math.Round(il_amount / id_conversion, 2).ToString("0.00") + "件");
	
                // 本单总数 is not among the base rows. When an override adds it and it holds a number,
                // the entry is added to it.
                ls_item = GetListItem("本单总数");
                if (ls_item != string.Empty && base_function.IsNumber(ls_item))
                {
                    SetListItem("本单总数", (double.Parse(ls_item) + double.Parse(as_amount)).ToString());
                }
            }

            // GetTotal acts only in 销售.
            GetTotal();
            this.is_barcode = string.Empty;
            this.is_code = string.Empty;
            this.id_sum_sell = 0;
            this.id_price = 0;

            return true;
        }


        public void GetTotal()
        {
            // In 销售, writes the sale total of all rows of the bill into txtQty; other types, and
            // bills without an id, are left alone.
            if (this.BillType != "销售")
                return;

            if (this.BillID == string.Empty)
                return;

            string ls_sql = string.Format("select sum(amount * price) from datachange_chi where id='{0}'", BillID);
            IDataReader ls_helper = sqldata.GetReader(ls_sql);
            if (ls_helper.Read())
            {
                double ll_amou = ls_helper.IsDBNull(0) ? 0 : ls_helper.GetDouble(0);
                txtQty.Text = ll_amou.ToString("0.00");
            }
            ls_helper.Close();
        }

        /// <summary>
        /// SQL字符串中的单引号转义
        /// </summary>
        private static string SqlText(string value)
        {
            // Doubles single quotes for SQL text literals; null passes through unchanged.
            return value == null ? value : value.Replace("'", "''");
        }

        private void w_bill_detail_Resize(object sender, EventArgs e)
        {
        }

        private bool ModifyCostprice()
        {
            return this.ModifyPrice(this.txtCode.Text, "costprice");
        }

        private bool ModifyPrice()
        {
            return this.ModifyPrice(this.txtCode.Text, "price");
        }

        private bool ModifyPrice(string as_info, string as_item)
        {
            // Sets the price column named by as_item (costprice or price) on the last saved row,
            // from the text in txtCode. The value must be numeric and from 0 to 5000, and it needs
            // a saved bill with a saved row (il_nd > 0).
            if (!base_function.IsNumber(as_info))
            {
                SmartForm.MsgBox("请输入正确的价格!");
                return false;
            }
            double lb_cost = double.Parse(as_info);
		
            if (lb_cost < 0)
            {
                SmartForm.MsgBox("价格必须大于0");
                return false;
            }
            else if (lb_cost > 5000)
            {
                SmartForm.MsgBox("价格超出允许值!");
                return false;
            }
            else if (BillID == string.Empty || BillID == "xxxx")
            {
                return false;
            }

            //录入后更改
            if (il_nd <= 0)
            {
                return false;
            }
		
            // The update and the sums run in one script: the row's amount times the new price,
            // plus the bill's cost and sale totals. With 3 units and a new price of 2.50, the row
            // amount becomes 7.50.
            string ls_sql = string.Format("update datachange_chi set {2}={0} where nd={1};", lb_cost.ToString(), il_nd.ToString(),as_item);

            ls_sql += string.Format("select sum(case when nd = {1} then amount * {0} else 0 end) as sum_{0},\r\n\t\t\t\t\t" +
                "sum(amount * costprice) as total_cost,sum(amount * price) as total_price from datachange_chi where id='{2}'; ", as_item, il_nd.ToString(), BillID);

            IDataReader ls_helper = sqldata.GetReader(ls_sql);
            double ld_item = 0;
            if (ls_helper.Read())
            {
                ld_item = ls_helper.IsDBNull(0) ? 0 : ls_helper.GetDouble(0);
                sum_cost = ls_helper.IsDBNull(1) ? 0 : ls_helper.GetDouble(1);
                sum_price = ls_helper.IsDBNull(2) ? 0 : ls_helper.GetDouble(2);
            }
            ls_helper.Close();

            if (as_item.ToLower() == "costprice")
            {
                // 进价金额 and 金额 are not among the base rows; SetListItem ignores them unless an
                // override added them.
                SetListItem("进价", lb_cost.ToString("0.00"));
                SetListItem("进价金额", ld_item.ToString("0.00"));
            }
            else
            {
                SetListItem("售价", lb_cost.ToString("0.00"));
                SetListItem("金额", ld_item.ToString("0.00"));
            }

            GetTotal();
            return true;
        }

        private bool ModifyItemAmount(string as_info)
        {
            // Replaces the amount of the last saved row with the number typed in txtCode. Unlike
            // ModifyQty, there is no range or order check, but fractions are still refused for
            // goods that do not allow them.
            if (!base_function.IsNumber(as_info))
            {
                SmartForm.MsgBox("请输入正确的数量!");
                return false;
            }

            double lb_cost = double.Parse(as_info);
		
            if (BillID == string.Empty || BillID == "xxxx")
            {
                return false;
            }

            //录入后更改
            if (il_nd <= 0)
            {
                return false;
            }
		
            string sql_stmt = string.Empty;
            IDataReader ls_helper = null;

            string ls_item = GetListItem("性质");
            if (lb_cost != (int)lb_cost && ls_item != "散货" && ls_item != "散货销售码" && ls_item != "生鲜原料" && ls_item != "产成品")
            {
                SmartForm.MsgBox("该商品不允许存在小数");
                return false;
            }

            // One script updates the row and returns its cost and sale amounts, the bill totals,
            // and the total amount of the rows whose code equals is_code, which becomes il_amount.
            sql_stmt = string.Format("update datachange_chi set amount={0} where nd={1};", lb_cost.ToString(), il_nd.ToString());
            sql_stmt += string.Format("select sum(case when nd = {1} then amount * costprice else 0 end) as item_cost,\r\n\t\t\t\t\t" +
                "sum(case when nd={1} then amount * price else 0 end) as item_price,\r\n\t\t\t\t\t" +
                "sum(amount * costprice) as total_cost,\r\n                    " +
                "sum(amount * price) as total_price,\r\n                    " +
                "sum(case when code='{0}' then amount else 0 end) as sum_amou \r\n                " +
                "from datachange_chi where id='{2}'; ", is_code,il_nd.ToString(), BillID);

            ls_helper = sqldata.GetReader(sql_stmt);
            double ll_cost = 0;
            double ll_price = 0;
            if (ls_helper.Read())
            {
                ll_cost = ls_helper.IsDBNull(0)?0: ls_helper.GetDouble(0);
                ll_price = ls_helper.IsDBNull(1)?0:ls_helper.GetDouble (1);
                sum_cost = ls_helper.IsDBNull(2) ? 0 : ls_helper.GetDouble(2);
                sum_price = ls_helper.IsDBNull(3) ? 0 : ls_helper.GetDouble(3);
                il_amount = ls_helper.IsDBNull(4) ? 0 : ls_helper.GetDouble(4);
            }
            ls_helper.Close();

            // Shows the new amount over il_amount.
            SetListItem("本单数量", lb_cost.ToString("0.00") +" / " + il_amount.ToString("0.00"));
            SetListItem("进价金额",ll_cost.ToString ("0.00"));
            SetListItem("金额", ll_price.ToString("0.00"));

            return true;
        }

        /// <summary>
        /// 更改单据某一项的实际显示
        /// </summary>
        /// <returns></returns>
        public bool ModifyBillItemInfo(string as_item)
        {
            // Uses the text in txtCode as the value.
            return this.ModifyBillItemInfo(as_item, this.txtCode.Text);

        }
		
        /// <summary>
        /// 修改录入明细项目内容
        /// </summary>
        /// <param name="as_item"></param>
        /// <param name="as_info"></param>
        /// <returns></returns>
        public bool ModifyBillItemInfo(string as_item, string as_info)
        {
            // Writes one detail of the bill: a batch number, expiry date or production date on the
            // last saved row, or the client on the header. Any other item name is refused. The
            // client needs a saved bill, a saved row and a non-empty value; the row items skip
            // those checks.
            string ls_update = string.Empty;
            
            as_item = as_item.ToLower();

            if (as_item != "acceptid" && as_item != "expiredate" && as_item != "makedate" && as_item != "client")
            {
                MessageBox.Show("无效的修改项目!");
                return false;
            }

            if (as_item != "acceptid" && as_item != "expiredate" && as_item != "makedate")
            {
                if (il_nd <= 0)
                    return false;
                if (BillID == string.Empty || BillID == "xxxx")
                    return false;
                if (as_info == string.Empty)
                    return false;
            }
            switch (as_item)
            {
                case "expiredate":
                case "makedate":
                    if (as_info.Length == 8)
                    {
                        // Eight characters are read as yyyyMMdd: "20240315" becomes "2024-03-15".
                        as_info = as_info.Substring(0, 4) + "-" + as_info.Substring(4, 2) + "-" + as_info.Substring(6, 2);
                    }
                    if (!base_function.IsDateTime(as_info))
                    {
                        MessageBox.Show (as_info + "无效的日期格式!");
                        return false;
                    }

                    // Dates outside 2000-01-01 to 2099-12-31 are refused.
                    if (DateTime.Parse(as_info) > new DateTime(2099, 12, 31) || DateTime.Parse(as_info) < new DateTime(2000, 1, 1))
                    {
                        MessageBox.Show(as_info + "无效的日期!");
                        return false;
                    }
                    SetListItem(as_item == "expiredate" ? "有效期" : "生产日期", as_info);
                    ls_update = string.Format("update datachange_chi set {0} = '{1}' where nd={2};", as_item, as_info, il_nd.ToString());

                    break;
                case "client":
                    // The client is set on both header tables in one script.
                    ls_update = string.Format ("update datachange_fath set {0} = '{1}' where id='{2}';", as_item, SqlText(as_info), this.BillID);
                    ls_update += ls_update.Replace("datachange_fath", "datachange_fath_bak");
                    break;

                default:
                    ls_update = string.Format ("update datachange_chi set {0} = '{1}' where nd={2};", as_item, SqlText(as_info), il_nd.ToString());
                    break;
            }
            //处理
            sqldata.Execute(ls_update);

            return true;
        }

        private void w_bill_detail_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void QMenu_Popup(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Rewrites shortcuts typed into txtQty: "..." after the first character becomes "*", any
        /// '#' becomes '-', and a leading "0000" becomes '-'. Setting Text raises this event again,
        /// but the rewritten text no longer matches, so the rewriting stops.
        /// </summary>
        private void txtQty_TextChanged(object sender, EventArgs e)
        {
            int ll_pos;

            if (txtQty.Text.IndexOf( "...") > 0)
            {
                txtQty.Text = txtQty.Text.Replace("...", "*");
                txtQty.SelectionStart = txtQty.Text.Length;
            }

            if (txtQty.Text.IndexOf('#') != -1)
            {
                ll_pos = txtQty.SelectionStart;
                txtQty.Text = txtQty.Text.Replace('#', '-');
                txtQty.SelectionStart = ll_pos;
            }
            else if (txtQty.Text.IndexOf("0000") == 0)
            {
                ll_pos = txtQty.SelectionStart;
                txtQty.Text = "-" + txtQty.Text.Substring(4);
                // Four characters became one, so the caret moves back 3: "00005" with the caret at
                // the end (5) becomes "-5" with the caret at 2.
                txtQty.SelectionStart = ll_pos - 3;
            }
        }

        private void cmbPrint_Click(object sender, EventArgs e)
        {
            // Each click saves one label (quantity 1) for the commodity looked up last.
            ModifyQty("1");
            txtCode.Focus();
        }

        private void txtCode_KeyDown(object sender, KeyEventArgs e)
        {
            // Maps F11, F12, Control and Shift to the tags S1, S2, Ctl and Sft, then runs the
            // first menu item whose caption contains that tag in brackets; other keys pass
            // through. In 销售, Shift runs 数量(Sft), which sets the last row's amount from txtCode.
            string ls_item = string.Empty ;
            switch (e.KeyCode)
            {
                case Keys.F11:
                    ls_item = "S1";
                    break;
                case Keys.F12:
                    ls_item = "S2";
                    break;
                case Keys.ControlKey:
                    ls_item = "Ctl";
                    e.Handled = true;
                    break;
                case Keys.ShiftKey:
                    ls_item = "Sft";
                    e.Handled = true;
                    break;
                default:
                    return;
            }
            e.Handled = true;
            foreach (MenuItem m in QMenu.MenuItems)
            {
                if (m.Text.IndexOf("(" + ls_item + ")") > 0)
                {
                    QMenuItem_Click(m, e);
                    break;
                }
            }

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout with the base control positions; SetFormStyle moves and resizes most of
        /// them at load. KeyPreview is on, so the form's key handlers see keys before the focused
        /// control does.
        /// </summary>
        private void InitializeComponent()
        {
            this.label2 = new System.Windows.Forms.Label();
            this.QMenu = new System.Windows.Forms.ContextMenu();
            this.txtCode = new System.Windows.Forms.TextBox();
            this.btnQmenu = new System.Windows.Forms.Button();
            this.cmbPrint = new System.Windows.Forms.Button();
            this.txtQty = new System.Windows.Forms.TextBox();
            this.lvInfo = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.label1 = new System.Windows.Forms.Label();
            this.listDetail = new System.Windows.Forms.ListView();
            this.label3 = new System.Windows.Forms.Label();
            this.txtPty = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(3, 231);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(40, 16);
            this.label2.Text = "数量:";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.label2.Visible = false;
            // 
            // QMenu
            // 
            this.QMenu.Popup += new System.EventHandler(this.QMenu_Popup);
            // 
            // txtCode
            // 
            this.txtCode.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.txtCode.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.txtCode.Location = new System.Drawing.Point(56, 3);
            this.txtCode.Name = "txtCode";
            this.txtCode.Size = new System.Drawing.Size(86, 23);
            this.txtCode.TabIndex = 0;
            this.txtCode.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtCode_KeyDown);
            this.txtCode.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtCode_KeyPress);
            // 
            // btnQmenu
            // 
            this.btnQmenu.Location = new System.Drawing.Point(148, 2);
            this.btnQmenu.Name = "btnQmenu";
            this.btnQmenu.Size = new System.Drawing.Size(28, 25);
            this.btnQmenu.TabIndex = 2;
            this.btnQmenu.TabStop = false;
            this.btnQmenu.Text = ".....";
            this.btnQmenu.Click += new System.EventHandler(this.btnQmenu_Click);
            // 
            // cmbPrint
            // 
            this.cmbPrint.Location = new System.Drawing.Point(0, 196);
            this.cmbPrint.Name = "cmbPrint";
            this.cmbPrint.Size = new System.Drawing.Size(209, 23);
            this.cmbPrint.TabIndex = 3;
            this.cmbPrint.TabStop = false;
            this.cmbPrint.Text = "打印价签";
            this.cmbPrint.Visible = false;
            this.cmbPrint.Click += new System.EventHandler(this.cmbPrint_Click);
            // 
            // txtQty
            // 
            this.txtQty.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.txtQty.Location = new System.Drawing.Point(27, 224);
            this.txtQty.MaxLength = 30;
            this.txtQty.Name = "txtQty";
            this.txtQty.Size = new System.Drawing.Size(133, 23);
            this.txtQty.TabIndex = 4;
            this.txtQty.Visible = false;
            this.txtQty.TextChanged += new System.EventHandler(this.txtQty_TextChanged);
            this.txtQty.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtQty_KeyPress);
            // 
            // lvInfo
            // 
            this.lvInfo.Columns.Add(this.columnHeader1);
            this.lvInfo.Columns.Add(this.columnHeader2);
            this.lvInfo.FullRowSelect = true;
            this.lvInfo.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.lvInfo.Location = new System.Drawing.Point(3, 30);
            this.lvInfo.Name = "lvInfo";
            this.lvInfo.Size = new System.Drawing.Size(208, 113);
            this.lvInfo.TabIndex = 7;
            this.lvInfo.TabStop = false;
            this.lvInfo.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 58;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Value";
            this.columnHeader2.Width = 168;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(0, 7);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(40, 16);
            this.label1.Text = "条码:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // listDetail
            // 
            this.listDetail.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listDetail.Location = new System.Drawing.Point(4, 150);
            this.listDetail.Name = "listDetail";
            this.listDetail.Size = new System.Drawing.Size(205, 40);
            this.listDetail.TabIndex = 9;
            this.listDetail.View = System.Windows.Forms.View.Details;
            this.listDetail.Visible = false;
            // 
            // label3
            // 
            this.label3.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.label3.Location = new System.Drawing.Point(163, 231);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(44, 16);
            this.label3.Text = "总件数";
            this.label3.Visible = false;
            // 
            // txtPty
            // 
            this.txtPty.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.txtPty.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.txtPty.Location = new System.Drawing.Point(205, 224);
            this.txtPty.Name = "txtPty";
            this.txtPty.Size = new System.Drawing.Size(40, 19);
            this.txtPty.TabIndex = 14;
            this.txtPty.Visible = false;
            // 
            // w_bill_detail
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(248, 283);
            this.Controls.Add(this.txtPty);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.listDetail);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lvInfo);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtQty);
            this.Controls.Add(this.cmbPrint);
            this.Controls.Add(this.btnQmenu);
            this.Controls.Add(this.txtCode);
            this.KeyPreview = true;
            this.Name = "w_bill_detail";
            this.Text = "w_bill_detail";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.w_bill_detail_KeyDown);
            this.Resize += new System.EventHandler(this.w_bill_detail_Resize);
            this.Load += new System.EventHandler(this.w_bill_detail_Load);
            this.ResumeLayout(false);

        }
    }
}
