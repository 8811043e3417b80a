/*
 * Runs the header step of bill entry for a shop. On load it fills the department list from sqlca,
 * and for supplier bills it also fills the supplier or client list. The user then picks values and
 * opens a detail form. btnNext_Click builds the header INSERT text and hands it, with the chosen
 * ids, to a w_bill_detail subclass chosen by BillType; the menu's browse entry reopens a stored
 * header through the same subclass choice. BillType and VisibleObjects decide the labels, the
 * laid-out controls, the lookup tables and the detail class. CheckUpload recounts pending detail
 * rows in sqldata after each dialog or upload and enables btnUpload when any remain.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Jalmevik;

namespace Jalmevik.Forest.Smart
{
    /// <summary>
    /// Base header form for bill entry; subclasses change behaviour by overriding the virtual hooks
    /// SetFormObject, SetFormStyle, SetMenuItem, CheckOrderID, ue_check_data, ue_SetProvider,
    /// ue_SetClient and CheckUpload.
    /// </summary>
    public class w_bill_fath : w_basic_smart
    {
        /// <summary>
        /// When still empty at Load, this is taken from the form's Tag. It then drives the button
        /// text, the title, the supplier or client table, the detail form class and the command
        /// value of stored headers.
        /// </summary>
        public string BillType = string.Empty;
        /// <summary>
        /// Set to "xxxx" when a new bill starts, or to the id returned by the list dialog when an
        /// existing bill is browsed.
        /// </summary>
        public string BillID = string.Empty;

        public ComboBox cboReceiver;
        public TextBox cboSupplier;
        public string is_sender = string.Empty;

        /// <summary>
        /// Comma-delimited control names read with IndexOf, so each test is a substring match. The
        /// default lays out only txtTargetID below the department box.
        /// </summary>
        public string VisibleObjects = ",cboDepart,txtTargetID,";
        public Button btnUpload;
        public ComboBox cboDepart;
        public Label label2;
        public Button btnNext;
        public TextBox txtTargetID;
        public Label label1;

        public bool IsConfirm = false;
        /// <summary>
        /// When non-empty, this replaces the receiver text as the parm value written into the
        /// header.
        /// </summary>
        public string is_moveFs = string.Empty;
        private Button btnQmenu;
        public ContextMenu QMenu;
        public Label label3;
        public Label label4;
        public ComboBox comProvider;
        /// <summary>
        /// Shop code read from the options at Load, before CheckUpload first uses it to filter
        /// headers.
        /// </summary>
        public string Organ = string.Empty;
        private IContainer components = null;

        public w_bill_fath()
        {
            //
            // Windows 窗体设计器支持所必需的
            //
            InitializeComponent();
        }

        /// <summary>
        /// The setup calls run in a fixed order: SetFormStyle must run before the provider list is
        /// loaded, because it is what makes comProvider visible.
        /// </summary>
        private void w_bill_fath_Load(object sender, EventArgs e)
        {
            string ls_sql = string.Empty;
            string ls_Code = string.Empty, ls_Name = string.Empty, ls_Item = string.Empty;

            this.SetMenuItem();
            this.SetFormObject();
            this.SetFormStyle();
            int li_depart = 0;

            if (BillType == string.Empty) BillType = this.Tag.ToString();

            // Short bill types get a prefix. "验收" (2 characters) gives "开始验收", while "在线要货" (4
            // characters) is shown as is.
            btnNext.Text = (BillType.Length >= 4 ? string.Empty : "开始") + BillType;
            this.Text = BillType + "区域";
            Organ = Options.GetString("Main", "ShopCode");
            // Returns a row only if the shop has a department whose nature is M1, M2 or M4. In
            // that case "卖场" becomes the first list entry.
            IDataReader rs = sqlca.GetReader(
            @"SELECT '卖场' FROM depart WHERE branch_id='{0}' and nature in ('M1','M2','M4')", Organ);
            if (rs.Read())
            {
                this.cboDepart.Text = "卖场";
                this.cboDepart.Items.Add("卖场");
                li_depart++;
            }
            rs.Close();
            rs = sqlca.GetReader("SELECT code,name FROM depart WHERE branch_id='{0}'", Options.GetString("Main", "ShopCode"));
            int li_count = 0;
            while (rs.Read())
            {
                // Each department entry reads "[code] name", with a space after the bracket.
                cboDepart.Items.Add("[" + ((IDataRecord)rs)[0].ToString().Trim() + "] " + ((IDataRecord)rs)[1]);
                li_count++;
            }
            rs.Close();
            // Index 0 is selected only when it is unambiguous: either "卖场" was added first, or the
            // shop has exactly one department. With no departments nothing is selected, so the
            // empty list is never indexed.
            if (li_count == 1 || li_depart > 0)
            {
                cboDepart.SelectedIndex = 0;
            }

            if (this.comProvider.Visible || this.VisibleObjects.IndexOf("cboSupplier") >= 0)
            {
                switch (BillType)
                {
                    case "批发":
                        // Wholesale lists come from pf_batch_client and leave out codes A to F. In
                        // the default branch the ternary always yields provider.
                        ls_sql = string.Format(@"select code,name from {1} where code not in ('A','B','C','D','E','F')", this.comProvider.Text, BillType == "批发" ? "pf_batch_client" : "provider");
                        break;
                    default:
                        ls_sql = string.Format(@"select code,name from {1}",this.comProvider.Text, BillType == "批发" ? "pf_batch_client" : "provider");
                        break;
                }
                ls_Item = string.Empty;
                rs = sqlca.GetReader(ls_sql);

                while (rs.Read())
                {
                    // Rows with a null or empty code are skipped. The others become "[code]name",
                    // with no space, which is the form that ue_SetClient produces too.
                    ls_Code = rs.IsDBNull(0) ? string.Empty : rs.GetString(0);
                    if (ls_Code == string.Empty)
                        continue;
                    ls_Name = rs.IsDBNull(1) ? string.Empty : rs.GetString(1);

                    ls_Item = "[" + ls_Code + "]" + ls_Name;
                    this.comProvider.Items.Add(ls_Item);
                }
                rs.Close();
            }

            CheckUpload();
        }
        /// <summary>
        /// Stacks the optional controls under cboDepart, each placed 10 px below the bottom of the
        /// one before, with its label 5 px lower at label2's X. With the default VisibleObjects,
        /// txtTargetID goes to 55 + 10 = 65, since cboDepart's bottom is 32 + 23.
        /// </summary>
        public virtual void SetFormStyle()
        {
            int h = cboDepart.Bottom;

            this.ResumeLayout(false);
            if (this.VisibleObjects.IndexOf("cboReceiver") >= 0)
            {
                this.cboReceiver.Visible = true;
                this.cboReceiver.Top = h + 10;
                this.cboReceiver.Location = new Point(cboReceiver.Location.X, h + 10);
                this.label4.Visible = true;
                this.label4.Height = cboReceiver.Height;
                this.label4.Top = cboReceiver.Top + 5;
                this.label4.Location = new Point(label2.Location.X, label4.Top);
                h = this.cboReceiver.Bottom;
            }

            if (this.VisibleObjects.IndexOf("cboSupplier") >= 0)
            {
                this.cboSupplier.Visible = true;
                this.cboSupplier.Top = h + 10;
                this.cboSupplier.Location = new Point(cboSupplier.Location.X, cboSupplier.Top);
                this.label3.Visible = true;
                this.label3.Height = cboSupplier.Height;
                this.label3.Top = cboSupplier.Top + 5;
                this.label3.Location = new Point(label2.Location.X, label3.Top);
                h = this.cboSupplier.Bottom;
            }
            if (this.VisibleObjects.IndexOf("txtTargetID") >= 0)
            {
                this.txtTargetID.Visible = true;
                this.txtTargetID.Top = h + 10;
                this.txtTargetID.Location = new Point(txtTargetID.Location.X, txtTargetID.Top);
                this.label2.Height = txtTargetID.Height;
                this.label2.Top = txtTargetID.Top + 5;
                this.label2.Location = new Point(label2.Location.X, label2.Top);
                h = this.txtTargetID.Bottom;
            }
            // comProvider takes cboSupplier's place and the text box is hidden. The text box still
            // receives the combo's text through comProvider_TextChanged, so btnNext_Click can read
            // it.
            if (this.cboSupplier.Visible || this.VisibleObjects.IndexOf("cboSupplier") >= 0)
            {
                this.comProvider.Visible = true;
                this.comProvider.Top = this.cboSupplier.Top;
                this.comProvider.Left = this.cboSupplier.Left;
                this.cboSupplier.Visible = false;
                this.comProvider.BringToFront();
            }
            this.ResumeLayout(true);
        }

        public virtual void SetFormObject()
        {
            // These Tags are set before SetFormStyle runs. The label text set below replaces the
            // designer's text for label2.
            this.cboSupplier.Tag = "NO";
            this.cboReceiver.Tag = "NO";
            //如果进货号码文本框需要输入,而且必须输入,就保持下面这句话
            //否则,就删除下面这句话!
            this.txtTargetID.Tag = "YES";

            this.label2.Text = "备 注:";
        }

        /// <summary>
        /// Validation hook, true by default. If it returns false, btnNext_Click shows Errmsg, so an
        /// override should fill Errmsg before returning false.
        /// </summary>
        public virtual bool ue_check_data()
        {
            return true;
        }


        /// <summary>
        /// Checks run in a fixed order: a department is required, then CheckOrderID runs and stops
        /// silently on false, then ue_check_data runs and shows Errmsg on false. Only after all of
        /// them does the header text get built and the detail form open.
        /// </summary>
        private void btnNext_Click(object sender, EventArgs e)
        {
            string ls_depart = string.Empty;
            string ls_receiver = string.Empty;
            string ls_supplier = string.Empty;
            string ls_parm = string.Empty;
            string ls_sql = string.Empty;

            if (this.cboDepart.Text.Trim().Length == 0)
            {
                SmartForm.MsgBox("部门信息不全", MessageBoxIcon.Warning);
                return;
            }
            ls_depart = NoName.GetQuoteID(cboDepart.Text);
            ls_receiver = NoName.GetQuoteID(cboReceiver.Text);
            ls_supplier = NoName.GetQuoteID(cboSupplier.Text);
            // A hidden, empty cboSupplier falls back to the combo's text.
            if (ls_supplier == string.Empty) ls_supplier = NoName.GetQuoteID(comProvider.Text);
            ls_parm = cboReceiver.Text;
            if (this.is_moveFs != string.Empty) ls_parm = is_moveFs;
            bool check = CheckOrderID();
            if (!check)
            {
                return;
            }
            check = ue_check_data();
            if (!check)
            {
                MessageBox.Show(Errmsg); return;
            }
            this.BillID = "xxxx";
            {
                //部门连锁单据会通过同步数据自行产生，此处禁止产生
                ls_supplier = NoName.GetQuoteID(cboSupplier.Text);
                if (ls_supplier == string.Empty) ls_supplier = NoName.GetQuoteID(comProvider.Text);

                switch (BillType)
                {
                    case "销售":
                        // For "销售" the client column gets the text "[is_client]" instead of a
                        // supplier code. User-entered values pass through SqlText; the shop code
                        // is inserted as read.
                        ls_sql = string.Format(@"INSERT INTO datachange_fath_bak(id,COMMAND,billid,organ,depart,export,import,client,operator,parm) VALUES('billid','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}');" + "\n",
                        BillID,
                        BillType,
                        SqlText(this.txtTargetID.Text),
                        Options.GetString("Main", "ShopCode"),
                        SqlText(NoName.GetQuoteID(this.cboDepart.Text)),
                        SqlText(ls_depart),
                        SqlText(ls_receiver),
                        "[is_client]",
                        SqlText(Program.op_name),
                        SqlText(ls_parm));
                        break;
                    default:
                        ls_sql = string.Format(@"INSERT INTO datachange_fath_bak(id,COMMAND,billid,organ,depart,export,import,client,operator,parm) VALUES('billid','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}');" + "\n",
                        BillID,
                        BillType,
                        SqlText(this.txtTargetID.Text),
                        Options.GetString("Main", "ShopCode"),
                        SqlText(NoName.GetQuoteID(this.cboDepart.Text)),
                        SqlText(ls_depart),
                        SqlText(ls_receiver),
                        SqlText(ls_supplier),
                        SqlText(Program.op_name),
                        SqlText(ls_parm));
                        break;
                }
                // After this line ls_sql holds two statements: the INSERT into
                // datachange_fath_bak, followed by the same INSERT into datachange_fath. The
                // detail form receives both as is_fath.
                ls_sql += ls_sql.Replace("datachange_fath_bak", "datachange_fath");

                this.Hide();
                w_bill_detail command;

                // This choice of detail class is repeated in QMenuItem_Click; both places must
                // list the same bill types.
                switch (BillType)
                {
                    case "在线要货":
                    case "在线补货":
                        command = new w_bill_sendapply_chi();
                        break;
                    case "药品入库":
                        command = new w_bill_drug();
                        break;
                    default:
                        command = new w_bill_detail();
                        break;
                }
                command.BillType = BillType;
                command.BillID = this.BillID;
                command.is_provider = ls_supplier;
                string orderid = txtTargetID.Text;
                command.as_id = orderid;

                command.is_fath = ls_sql;
                command.Depart = NoName.GetQuoteID(this.cboDepart.Text);
                // The header stays hidden while the modal detail form is open. Afterwards
                // CheckUpload recounts rows, because the detail form may have written new ones.
                command.ShowDialog();
                this.Show();
                CheckUpload();
            }
        }

        /// <summary>
        /// Key preview is turned off and the button disabled for the duration of the upload. Both
        /// are restored only after the loop and CheckUpload finish.
        /// </summary>
        private void btnUpload_Click(object sender, EventArgs e)
        {
            KeyPreview = false;
            string ls_sql;
            btnUpload.Enabled = false;
            // Cleans every datachange_chi row, whatever its bill type. Makedates outside
            // 2000-01-01 to 2099-12-31 become null, and amount, costprice or price values above
            // 50000 become 0.
            ls_sql = @"update datachange_chi set makedate=null where makedate is not null and makedate<>'' 
				and (makedate<'2000-01-01' or makedate>='2099-12-31');
			update datachange_chi set amount=0 where amount>50000;
			update datachange_chi set costprice=0 where costprice>50000;
			update datachange_chi set price=0 where price>50000;";
            sqldata.ExecuteTransaction(ls_sql);

            // Only headers of this bill type and shop that have at least one detail row are sent.
            ls_sql = string.Format(@"select id from datachange_fath where command='{0}'
			and organ='{1}'
            and exists(select 1 from datachange_chi where datachange_chi.id=datachange_fath.id);", BillType, Program.ShopCode);

            string id;
            IDataReader rsfath;
            rsfath = sqldata.GetTableReader(ls_sql);
            while (rsfath.Read())
            {
                id = rsfath.IsDBNull(0) ? string.Empty : rsfath.GetString(0);
                if (id == string.Empty)
                    continue;

                // Program.zg is passed by ref. The per-bill result is not checked, so a failed
                // bill simply leaves rows for the next CheckUpload to count.
                bool ok = UpBillToServer(ref Program.zg, id, BillType);
            }
            rsfath.Close();
            CheckUpload();
            // The message appears only when no pending rows remain. If some remain, the button is
            // re-enabled and no message is shown.
            if (btnUpload.Enabled == false) SmartForm.MsgBox("数据上传完毕!");

            KeyPreview = true;
        }
        public virtual void CheckUpload()
        {
            int li_count = 0;
            //判断是否可以上传
            string sql = string.Format(
            @"SELECT COUNT(*) FROM datachange_chi WHERE id IN (SELECT id FROM datachange_fath WHERE COMMAND='{0}' and organ='{1}')",
            BillType, Organ);
            IDataReader rsfath = sqldata.GetReader(sql);
            if (rsfath.Read()) li_count = rsfath.IsDBNull(0) ? 0 : rsfath.GetInt32(0);
            rsfath.Close();

            btnUpload.Enabled = li_count > 0;
        }

        private void cboSupplier_TextChanged(object sender, EventArgs e)
        {
        }

        private void cboSupplier_GotFocus(object sender, EventArgs e)
        {
            cboSupplier.SelectAll();
        }

        private void cboSupplier_LostFocus(object sender, EventArgs e)
        {
            ue_SetProvider();
        }

        /// <summary>
        /// Called when cboSupplier loses focus. For the four supplier or client bill types, a bare
        /// code such as "1001" whose row has name N becomes "[1001]N" in both fields. Other types,
        /// and codes with no row, leave the text unchanged.
        /// </summary>
        public virtual void ue_SetProvider()
        {
            string ls_sql = string.Empty;
            IDataReader rs = null;
            switch (BillType)
            {
                case "预收货":
                case "验收":
                case "退货":
                case "批发":
                    // The whole text is used as the code. Text already in "[code]name" form
                    // therefore matches only a row whose code is that exact text.
                    ls_sql = string.Format(@"select name from {1} where code='{0}'", SqlText(cboSupplier.Text), BillType == "批发" ? "pf_batch_client" : "provider");
                    break;
                default:
                    break;
            }
            if (ls_sql != string.Empty)
            {
                rs = sqlca.GetReader(ls_sql);
                if (rs.Read())
                {
                    // Setting comProvider.Text also copies the value into cboSupplier through its
                    // TextChanged handler; the next line writes the same value again.
                    this.comProvider.Text = "[" + cboSupplier.Text.ToString() + "]" + rs.GetString(0);
                    this.cboSupplier.Text = "[" + cboSupplier.Text.ToString() + "]" + rs.GetString(0);
                }
                rs.Close();
            }
        }

        private void cboSupplier_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Moving focus to btnNext also fires LostFocus, which runs the name lookup.
                this.btnNext.Focus();
            }
        }

        /// <summary>
        /// Order number hook, true by default. btnNext_Click stops without a message when it
        /// returns false, so an override must report its own error.
        /// </summary>
        public virtual bool CheckOrderID()
        {
            return true;
        }

        private static string SqlText(string value)
        {
            // Doubles each single quote, so "a'b" becomes "a''b"; null gives an empty string.
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        private void txtTargetID_GotFocus(object sender, EventArgs e)
        {
            this.txtTargetID.SelectAll();
        }

        private void txtTargetID_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                // The result is ignored here. Only btnNext_Click acts on it.
                CheckOrderID();
            }
        }

        private void txtTargetID_LostFocus(object sender, EventArgs e)
        {
        }

        private void txtTargetID_TextChanged(object sender, EventArgs e)
        {
            // Any edit of the number clears the confirmation flag, so it has to be set again for
            // the new text.
            this.IsConfirm = false;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Opens the menu at the top-left corner of btnQmenu.
            QMenu.Show(this.btnQmenu, new Point(0, 0));
        }
        /// <summary>
        /// Subclasses can override this to offer another comma-separated list. Each text must match
        /// a case label in QMenuItem_Click, or clicking it does nothing.
        /// </summary>
        public virtual void SetMenuItem()
        {
            //界面短缺的菜单选项应该被加入
            string ls_MenuList = @"浏览,上传";
            SetMenuItem(ls_MenuList);
        }
        public virtual void SetMenuItem(string MenuList)
        {
            #region 菜单

            MenuItem mi = null;
            // Each comma-separated entry becomes one menu item, and every item shares one click
            // handler. An empty string produces a single item with blank text.
            foreach (string item in MenuList.Split(','))
            {
                mi = new MenuItem();
                mi.Text = item;
                mi.Click += new EventHandler(QMenuItem_Click);
                QMenu.MenuItems.Add(mi);
            }

            #endregion
        }
        public virtual void QMenuItem_Click(object sender, EventArgs e)
        {
            string sql = string.Empty;
            MenuItem mi = sender as MenuItem;
            DialogResult ldg_result = DialogResult.OK;
            string ls_provider = string.Empty;
            #region 菜单项处理

            // Dispatch is by the item's visible text. "重打小票" runs only if a subclass's menu list
            // includes it.
            switch (mi.Text)
            {
                case "浏览":
                    w_bill_list query = new w_bill_list();
                    query.BillType = this.BillType;
                    ldg_result = query.ShowDialog();
                    // Only a Retry result from the list dialog means a bill was chosen; its id is
                    // then read from the dialog's Tag.
                    if (ldg_result != DialogResult.Retry)
                    {
                        return;
                    }
                    this.BillID = query.Tag.ToString();
                    //载入订单明细以便修改
                    this.Hide();
                    w_bill_detail command;

                    switch (BillType)
                    {
                        case "在线要货":
                        case "在线补货":
                            command = new w_bill_sendapply_chi();
                            break;
                        case "药品入库":
                            command = new w_bill_drug();
                            break;
                        default:
                            command = new w_bill_detail();
                            break;
                    }
                    command.BillType = BillType;
                    command.BillID = this.BillID;
                    command.is_provider = ls_provider;
                    command.OrderID = txtTargetID.Text;
                    command.is_fath = "只要不为空的任意值都可以";
                    command.Depart = NoName.GetQuoteID(this.cboDepart.Text);
                    // When the stored header row exists, its client, billid and depart replace the
                    // values taken from the form fields above.
                    IDataReader rs = sqldata.GetReader(@"select client,billid,depart from datachange_fath where id='{0}'", SqlText(BillID));
                    if (rs.Read())
                    {
                        command.is_provider = rs.IsDBNull(0) ? string.Empty : rs.GetString(0);
                        command.OrderID = rs.IsDBNull(1) ? string.Empty : rs.GetString(1);
                        command.Depart = rs.IsDBNull(2) ? string.Empty : rs.GetString(2);
                    }
                    rs.Close();
                    command.ShowDialog();
                    this.Show();
                    CheckUpload();
                    break;
                case "上传":
                    if (btnUpload.Enabled) btnUpload_Click(null, null);
                    break;
                case "重打小票":
                    // Marks every "销售" header, for any organ, before running the upload.
                    sql = @"update datachange_fath set parm='重打小票' where command='销售'";
                    sqldata.ExecuteTransaction(sql);
                    if (btnUpload.Enabled) btnUpload_Click(null, null);
                    break;
                default:
                    break;
            }

            #endregion 菜单项处理

        }

        private void comProvider_GotFocus(object sender, EventArgs e)
        {
        }

        private void comProvider_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                this.btnNext.Focus();
            }
        }

        private void comProvider_LostFocus(object sender, EventArgs e)
        {
            ue_SetClient();
        }

        /// <summary>
        /// Keeps the hidden cboSupplier in step with the combo, because btnNext_Click and
        /// ue_SetProvider read cboSupplier.
        /// </summary>
        private void comProvider_TextChanged(object sender, EventArgs e)
        {
            this.cboSupplier.Text = comProvider.Text;
        }

        /// <summary>
        /// Same lookup as ue_SetProvider, but only for the combo. A list entry already in
        /// "[code]name" form is left as is, while a bare typed code gets its name added.
        /// </summary>
        public virtual void ue_SetClient()
        {
            string ls_sql = string.Empty;
            string newProvider = string.Empty;
            IDataReader rs = null;
            switch (BillType)
            {
                case "预收货":
                case "验收":
                case "退货":
                case "批发":
                    ls_sql = string.Format(@"select name from {1} where code='{0}'", SqlText(comProvider.Text), BillType == "批发" ? "pf_batch_client" : "provider");
                    break;
                default:
                    break;
            }
            if (ls_sql != string.Empty)
            {
                rs = sqlca.GetReader(ls_sql);
                if (rs.Read())
                {
                    newProvider = "[" + comProvider.Text.ToString() + "]" + rs.GetString(0);
                    this.comProvider.Text = newProvider;
                }
                rs.Close();
            }
        }

		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Sets the designer defaults. Load then replaces btnNext's text and the form title, and
		/// SetFormObject replaces label2's text. btnUpload starts disabled until CheckUpload finds
		/// rows.
		/// </summary>
		private void InitializeComponent()
		{
            this.cboReceiver = new System.Windows.Forms.ComboBox();
            this.cboSupplier = new System.Windows.Forms.TextBox();
            this.btnUpload = new System.Windows.Forms.Button();
            this.cboDepart = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.btnNext = new System.Windows.Forms.Button();
            this.txtTargetID = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnQmenu = new System.Windows.Forms.Button();
            this.QMenu = new System.Windows.Forms.ContextMenu();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.comProvider = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // cboReceiver
            // 
            this.cboReceiver.Location = new System.Drawing.Point(75, 62);
            this.cboReceiver.Name = "cboReceiver";
            this.cboReceiver.Size = new System.Drawing.Size(153, 23);
            this.cboReceiver.TabIndex = 1;
            this.cboReceiver.Visible = false;
            // 
            // cboSupplier
            // 
            this.cboSupplier.Location = new System.Drawing.Point(75, 98);
            this.cboSupplier.Name = "cboSupplier";
            this.cboSupplier.Size = new System.Drawing.Size(153, 23);
            this.cboSupplier.TabIndex = 2;
            this.cboSupplier.Visible = false;
            this.cboSupplier.TextChanged += new System.EventHandler(this.cboSupplier_TextChanged);
            this.cboSupplier.GotFocus += new System.EventHandler(this.cboSupplier_GotFocus);
            this.cboSupplier.KeyDown += new System.Windows.Forms.KeyEventHandler(this.cboSupplier_KeyDown);
            this.cboSupplier.LostFocus += new System.EventHandler(this.cboSupplier_LostFocus);
            // 
            // btnUpload
            // 
            this.btnUpload.Enabled = false;
            this.btnUpload.Location = new System.Drawing.Point(119, 185);
            this.btnUpload.Name = "btnUpload";
            this.btnUpload.Size = new System.Drawing.Size(72, 26);
            this.btnUpload.TabIndex = 8;
            this.btnUpload.Text = "上传数据";
            this.btnUpload.Click += new System.EventHandler(this.btnUpload_Click);
            // 
            // cboDepart
            // 
            this.cboDepart.Location = new System.Drawing.Point(75, 32);
            this.cboDepart.Name = "cboDepart";
            this.cboDepart.Size = new System.Drawing.Size(153, 23);
            this.cboDepart.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(-3, 135);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(72, 20);
            this.label2.Text = "货架编号:";
            this.label2.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // btnNext
            // 
            this.btnNext.Location = new System.Drawing.Point(34, 185);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(72, 26);
            this.btnNext.TabIndex = 5;
            this.btnNext.Text = "开始盘点";
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // txtTargetID
            // 
            this.txtTargetID.Location = new System.Drawing.Point(75, 134);
            this.txtTargetID.Name = "txtTargetID";
            this.txtTargetID.Size = new System.Drawing.Size(153, 23);
            this.txtTargetID.TabIndex = 3;
            this.txtTargetID.TextChanged += new System.EventHandler(this.txtTargetID_TextChanged);
            this.txtTargetID.GotFocus += new System.EventHandler(this.txtTargetID_GotFocus);
            this.txtTargetID.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtTargetID_KeyPress);
            this.txtTargetID.LostFocus += new System.EventHandler(this.txtTargetID_LostFocus);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(-3, 36);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(72, 20);
            this.label1.Text = "部门:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // btnQmenu
            // 
            this.btnQmenu.Location = new System.Drawing.Point(196, 185);
            this.btnQmenu.Name = "btnQmenu";
            this.btnQmenu.Size = new System.Drawing.Size(20, 26);
            this.btnQmenu.TabIndex = 11;
            this.btnQmenu.Text = "...";
            this.btnQmenu.Click += new System.EventHandler(this.button1_Click);
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(3, 101);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(72, 20);
            this.label3.Text = "供应商:";
            this.label3.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.label3.Visible = false;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(0, 65);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(72, 20);
            this.label4.Text = "收货部门:";
            this.label4.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.label4.Visible = false;
            // 
            // comProvider
            // 
            this.comProvider.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.comProvider.Location = new System.Drawing.Point(75, 105);
            this.comProvider.Name = "comProvider";
            this.comProvider.Size = new System.Drawing.Size(153, 23);
            this.comProvider.TabIndex = 14;
            this.comProvider.Visible = false;
            this.comProvider.LostFocus += new System.EventHandler(this.comProvider_LostFocus);
            this.comProvider.GotFocus += new System.EventHandler(this.comProvider_GotFocus);
            this.comProvider.KeyDown += new System.Windows.Forms.KeyEventHandler(this.comProvider_KeyDown);
            this.comProvider.TextChanged += new System.EventHandler(this.comProvider_TextChanged);
            // 
            // w_bill_fath
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(238, 233);
            this.Controls.Add(this.comProvider);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.btnQmenu);
            this.Controls.Add(this.cboReceiver);
            this.Controls.Add(this.cboSupplier);
            this.Controls.Add(this.btnUpload);
            this.Controls.Add(this.cboDepart);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.txtTargetID);
            this.Controls.Add(this.label1);
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "w_bill_fath";
            this.Text = "『门店助手』 000-00000000";
            this.Load += new System.EventHandler(this.w_bill_fath_Load);
            this.ResumeLayout(false);

		}
		#endregion

	}
}
