/*
 * A print-preview form that fills the DataWindow dw_1 and then prints it, or only confirms when
 * ShowOnly is set. OnLoad picks its source from the type of Tag. An xdic builds text from the
 * template files through uf_print_text, using the dic field as the substitution values. A string
 * is shown as given. Anything else fills the columns of a voucher layout from dic, or from the
 * InfoData JSON when dic is null. The caller must set Tag, dic or InfoData, and ShowOnly before
 * the form loads, because OnLoad reads them once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Windows.Forms;
using Sybase.DataWindow;
using g;
using System.IO;

namespace Jalmevik.Forest.Maxpos
{
	/// <summary>
	/// Summary description for w_voucher_print.
	/// </summary>
	public class w_voucher_print : System.Windows.Forms.Form
	{
		private Button cbxPrint;
		private Button button1;
		public TextBox txtInfo;

        public n_dwobject dw_1;

        public string InfoData = string.Empty;
        public g.xdic dic = null;
        public bool ShowOnly = false;
		private System.ComponentModel.IContainer components = null;
        
        public w_voucher_print()
		{
			InitializeComponent();
        }

        #region uf_print_text 打印类型为文本的打印样式
        /// <summary>
        /// Only the Func value "打印汇总" is handled; any other value shows an error and returns an
        /// empty string. The main template 汇总对帐.txt is read without an existence check. The
        /// optional header, Detail and Footer files replace the [header], [Detail] and [Footer]
        /// markers in that template, and a missing file leaves its marker in place.
        /// </summary>
        public string uf_print_text(g.xdic df, g.xdic sys_config)
        {
            string ls_exec_function = string.Empty;
            string prn_type = string.Empty;
            string prn_file = string.Empty;
            string tmp_text = string.Empty;
            string ls_val = string.Empty;
            string ls_line = string.Empty;
            string ls_prn_title = string.Empty;

            string ls_fh_return = string.Empty;
            double sum_price = 0;
            string money_item = string.Empty;
            int li_i;

            ls_exec_function = ForestJson.GetItem(df, "Func");

            switch (ls_exec_function)
            {
                case "打印汇总":
                    prn_type = Jalmevik.NoName.ApplicationPath + @"\PrnStyle\汇总对帐\";

                    prn_file = prn_type + "汇总对帐.txt";

                    ls_prn_title = File.ReadAllText(prn_file, System.Text.Encoding.Default);

                    prn_file = prn_type + "header.txt";

                    if (File.Exists(prn_file))
                    {
                        tmp_text = File.ReadAllText(prn_file, System.Text.Encoding.Default);
                        foreach (KeyValuePair<string, object> kv in sys_config)
                        {
                            // Each sys_config key is inserted into a regex pattern of the form
                            // {key} and matched case-insensitively, so a key is read as pattern
                            // text rather than as a literal.
                            tmp_text = Regex.Replace(tmp_text, "{" + kv.Key + "}", kv.Value.ToString(), RegexOptions.IgnoreCase);
                        }

                        ls_prn_title = ls_prn_title.Replace("[header]", tmp_text);
                    }

                    prn_file = prn_type + "Detail.txt";

                    if (File.Exists(prn_file))
                    {
                        tmp_text = File.ReadAllText(prn_file, System.Text.Encoding.Default);

                        DeviceInterface.n_device_print ndp = new DeviceInterface.n_device_print();
                        // Each parsed style gives a row item name (Item), the placeholder text to
                        // replace in the line (Text), a column width (Length) and an alignment.
                        System.Collections.Generic.List<DeviceInterface.n_style> uo_style = ndp.uf_get_PrnDetail(tmp_text);

                        // 格式化输出后字符串
                        ls_fh_return = tmp_text;

                        tmp_text = string.Empty;

                        money_item = "money";

                        // Each result row gets a fresh copy of the detail template, and every
                        // style placeholder is replaced with that row's formatted value, one
                        // output line per row.
                        foreach (object item in df["result"] as object[])
                        {
                            g.xdic row = item as g.xdic;

                            ls_line = ls_fh_return;

                            foreach (DeviceInterface.n_style s in uo_style)
                            {
                                if (row[s.Item] is double || row[s.Item] is decimal)
                                {
                                    // A double or decimal value is rounded to two places and
                                    // written with exactly two decimals, so 3.456 becomes "3.46".
                                    ls_val = Math.Round(double.Parse(ForestJson.GetItem(row, s.Item)), 2).ToString("0.00");
                                }
                                else
                                {
                                    ls_val = ForestJson.GetItem(row, s.Item);
                                }
                                // Only the "money" column adds to sum_price, which the footer
                                // later prints. It adds the unrounded value, and a non-numeric
                                // item is parsed from its text form.
                                if (s.Item == money_item)
                                {
                                    if (row[s.Item] is double)
                                    {
                                        sum_price += (double)row[s.Item];
                                    }
                                    else if (row[s.Item] is decimal)
                                    {
                                        sum_price += (double)(decimal)row[s.Item];
                                    }
                                    else
                                    {
                                        sum_price += double.Parse(ForestJson.GetItem(row, s.Item));
                                    }
                                }

                                // The value is measured as a display width, not as a character
                                // count, so truncation and padding line up in fixed-width columns.
                                li_i = DeviceInterface.n_device_print.GetStringWidthLength(ls_val);
                                // 如果数据列宽度大于定义的打印列宽度时截断打印
                                if (li_i >= s.Length)
                                {
                                    ls_val = DeviceInterface.n_device_print.GetSubstring(ls_val, s.Length);
                                }
                                else
                                {
                                    // 打印列宽> 数据列宽度时，定义对齐方式
                                    switch (s.Alignment)
                                    {
                                        case "R":    // 右对齐
                                            // The 32-space string yields exactly s.Length - li_i
                                            // leading spaces. For example, Length 10 and width 4
                                            // take Substring(26), which gives 6 spaces. The
                                            // padding needed must not exceed 32 here, or 42 in the
                                            // left-aligned case.
                                            ls_val = "                                ".Substring(32 - (s.Length - li_i)) + ls_val;
                                            break;
                                        default:
                                            // 默认打印列左对齐
                                            ls_val = ls_val + "                                          ".Substring(0, s.Length - li_i);
                                            break;
                                    }
                                }
                                ls_line = ls_line.Replace(s.Text, ls_val);
                            }

                            tmp_text += ls_line + "\r\n";

                        }
                        ls_prn_title = ls_prn_title.Replace("[Detail]", tmp_text);
                    }

                    prn_file = prn_type + "Footer.txt";

                    if (File.Exists(prn_file))
                    {
                        tmp_text = File.ReadAllText(prn_file, System.Text.Encoding.Default);
                        foreach (KeyValuePair<string, object> kv in sys_config)
                        {
                            tmp_text = Regex.Replace(tmp_text, "{" + kv.Key + "}", kv.Value.ToString(), RegexOptions.IgnoreCase);
                        }
                        // sys_config is applied before {sum_price}, so a sys_config key named
                        // sum_price would fill that placeholder first.
                        tmp_text = tmp_text.Replace("{sum_price}", sum_price.ToString("0.00"));

                        ls_prn_title = ls_prn_title.Replace("[Footer]", tmp_text);
                    }

                    break;

                default:
                    MsgBox.ShowError("无效的打印选项!");
                    break;
            }

            return ls_prn_title;
        }
        #endregion

        protected override void OnLoad(EventArgs e)
		{
			string ret;
            xdic tag = new xdic();
			
			base.OnLoad (e);

			if (this.Tag is xdic)
			{
                // The xdic branch renders the report to plain text and places it in the single
                // "text" column of the dw_text_print layout. Redraw is turned off while the row is
                // inserted and filled.
                dw_1.LibraryList = "corn.dll";
                dw_1.DataWindowObject = "dw_text_print";

                tag = this.Tag as xdic;

                ret = uf_print_text(tag, this.dic);

				 dw_1.SetRedrawOff();

                 dw_1.InsertRow(0);

                 dw_1.SetItemString(1, "text", ret);
                 
                 dw_1.SetRedrawOn();           
			}
			else if (this.Tag is string)
			{
                // This branch shows the caller's string as given, in the same single-column text
                // layout.
                dw_1.DataWindowObject = "dw_text_print";

                ret = this.Tag as string;

                dw_1.SetRedrawOff();

                dw_1.InsertRow(0);

                dw_1.SetItemString(1, "text", ret);

                dw_1.SetRedrawOn();

                cbxPrint.Focus();
			}
			else
			{
				// The default voucher layout is used only when no DataWindow object was set
				// beforehand, so a caller can choose a different layout.
				if (dw_1.DataWindowObject == string.Empty) 
				{
                    dw_1.LibraryList = "corn.dll";
                    dw_1.DataWindowObject = "dw_corn_voucher_print";
				}

				// Reset followed by InsertRow(0) leaves exactly one row, so row 1 is the row
				// filled below.
				dw_1.Reset();

				dw_1.InsertRow(0);

                xdic dic = new xdic();

                // The local dic hides the field. The field takes precedence, and InfoData is
                // parsed as JSON only when the field is null.
                if (this.dic == null) dic = xjson.to_object(this.InfoData) as xdic;
                else dic = this.dic;

                foreach (KeyValuePair<String, Object> kv in dic)
                {
                    // Only keys that match an existing column are written, and all values go in as
                    // strings.
                    if (dw_1.DataWindowColumnExists(kv.Key))
                        dw_1.SetItemString(1, kv.Key, kv.Value.ToString());
                }

                ret = ForestJson.GetItem(dic, "PRORESULT");

                List<xdic> list = ForestJson.to_xdiclist(ret);

                // The first entry of the PRORESULT list overwrites any same-named columns that
                // were set from the outer dictionary.
                if (list.Count > 0)
                {
                    dic = list[0];

                    foreach (KeyValuePair<String, Object> kv in dic)
                    {
                        if (dw_1.DataWindowColumnExists(kv.Key))
                            dw_1.SetItemString(1, kv.Key, kv.Value.ToString());
                    }
                }
			}
		}

        private void w_voucher_print_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                // Enter calls the click handler directly. When the form prints, nothing sets
                // DialogResult, so the form stays open; only ShowOnly closes it with OK.
                cbxPrint_Click(sender, e);
            }
            else if (e.KeyChar == (char)Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>
        /// With ShowOnly the form only returns OK without printing; otherwise dw_1 is printed, and
        /// any exception from printing is caught here. When the button itself is clicked, its
        /// designer DialogResult of OK also closes the form.
        /// </summary>
        private void cbxPrint_Click(object sender, EventArgs e)
        {
            try
            {
                if (ShowOnly)
                {
                    DialogResult = DialogResult.OK;
                }
                else
                {
                    dw_1.Print();
                }
            }
            catch
            {

            }
        }

        #region Dispose
        //------------------------------------------
		// Cleanup any resources being used
		//------------------------------------------
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}
        #endregion

        #region 
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(w_voucher_print));
            this.dw_1 = new n_dwobject();
            this.cbxPrint = new Button();
            this.button1 = new Button();
            this.txtInfo = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // dw_1
            // 
            this.dw_1.DataWindowObject = "";
            this.dw_1.Icon = ((System.Drawing.Icon)(resources.GetObject("dw_1.Icon")));
            this.dw_1.LibraryList = "";
            this.dw_1.Location = new System.Drawing.Point(7, 7);
            this.dw_1.Name = "dw_1";
            this.dw_1.ScrollBars = Sybase.DataWindow.DataWindowScrollBars.VerticalOnly;
            this.dw_1.Size = new System.Drawing.Size(318, 369);
            this.dw_1.TabIndex = 0;
            this.dw_1.Text = "dataWindowControl1";
            // 
            // cbxPrint
            // 
            this.cbxPrint.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.cbxPrint.Location = new System.Drawing.Point(333, 24);
            this.cbxPrint.Name = "cbxPrint";
            this.cbxPrint.Size = new System.Drawing.Size(86, 23);
            this.cbxPrint.TabIndex = 1;
            this.cbxPrint.Text = "(&P) 打 印";
            this.cbxPrint.UseVisualStyleBackColor = true;
            this.cbxPrint.Click += new EventHandler(this.cbxPrint_Click);
            // 
            // button1
            // 
            this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button1.Location = new System.Drawing.Point(333, 68);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(86, 23);
            this.button1.TabIndex = 2;
            this.button1.Text = "(&C) 关　闭";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // txtInfo
            // 
            this.txtInfo.Location = new System.Drawing.Point(321, 192);
            this.txtInfo.Name = "txtInfo";
            this.txtInfo.Size = new System.Drawing.Size(126, 21);
            this.txtInfo.TabIndex = 3;
            this.txtInfo.Visible = false;
            // 
            // w_voucher_print
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(429, 383);
            this.Controls.Add(this.txtInfo);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.cbxPrint);
            this.Controls.Add(this.dw_1);
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "w_voucher_print";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "打 印";
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.w_voucher_print_KeyPress);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
