/*
 * Shows the change owed after a cash payment and lets the cashier keep part of it on a member card
 * instead of handing it back. The caller fills posid, card_id, total, paid and sqlconn before
 * showing the form. OnLoad looks up the card-key code and any preset card, then splits paid minus
 * total into a whole-unit part to hand back and a fractional part suggested for storing.
 * Confirming checks the stored amount, and a nonzero amount first requires a card picked through
 * ChangeVipCard. The result is OK with the amount text in Tag, Cancel on Q or a quick double Esc,
 * and Retry from the exit button or a lone Esc.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Threading;
using System.Data.OleDb;
using Jalmevik.Forest.Shared;

namespace Jalmevik.Forest.Maxpos
{
    /// <summary>
    /// 前台-结算-找零窗口.
    /// </summary>
    public partial class w_cashstore : Form
    {
        /// <summary>
        /// Both buttons are wired here; the Enter key reaches the same confirm handler through
        /// OnKeyPress.
        /// </summary>
        public w_cashstore()
        {
            InitializeComponent();
            cmbEnter.Click += new EventHandler(cmbEnter_Click);
            cmbExit.Click += new EventHandler(cmbExit_Click);
        }

        /// <summary>
        /// 窗口使用的前台号.
        /// </summary>
        public String posid = String.Empty;

        /// <summary>
        /// 存入的会员卡号
        /// </summary>
        public String card_id = String.Empty;

        /// <summary>
        /// 存入的会员卡面,
        /// </summary>
        public String card_face = String.Empty;

        /// <summary>
        /// 窗口中可使用的总金额.
        /// </summary>
        public Double total = 0;

        /// <summary>
        /// 窗口中显示的已收金额.
        /// </summary>
        public Double paid = 0;

        /// <summary>
        /// 窗口中显示的现金金额.
        /// </summary>
        public Double cach = 0;

        /// <summary>
        /// 窗口所用的功能键盘位置.
        /// </summary>
        public int keynum = 0;

        /// <summary>
        /// 窗口所用的数据库连接.
        /// </summary>
        public SQLDbConnection sqlconn = null;

        /// <summary>
        /// 窗口内是否双击过按钮，用于过滤重复点击.
        /// </summary>
        public Boolean EnterDbClicked = false;
        public Boolean EscDbClicked = false;

        /// <summary>
        /// Time of the last Esc in 100-nanosecond ticks. It is seeded at construction, so an Esc
        /// within 0.6 s of the form being created already counts as the second press.
        /// </summary>
        public long Ticks = DateTime.Now.Ticks;

        //SQL字符串转义.
        private static String SqlText(String value)
        {
            // Doubles each single quote so the value fits inside a '...' SQL literal, e.g. ab'c
            // becomes ab''c; null becomes an empty string.
            return value == null ? String.Empty : value.Replace("'", "''");
        }

        //载入
        protected override void OnLoad(EventArgs e)
        {
            String ls_sql = String.Empty;
            String ls_face = String.Empty;
            String ls_name = String.Empty;

            base.OnLoad(e);

            // Reads the key code bound to ue_key_vipcard for this terminal; OnKeyPress compares
            // typed characters against it to reopen card selection.
            ls_sql = String.Format("select keycode from keymap where posid='{0}' and program='ue_key_vipcard' limit 1", SqlText(posid));
            keynum = sqlconn.GetInt32(ls_sql);

            // Only a card preset by the caller is shown at load; otherwise the card boxes stay
            // blank until ChangeVipCard fills them.
            if (card_id != String.Empty)
            {
                ls_sql = String.Format(
@"select vip_cards.card_face,vip_customers.name from vip_cards left join vip_customers on vip_cards.customer_id=vip_customers.id 
						where vip_cards.card_id='{0}'", SqlText(card_id));

                IDataReader reader = sqlconn.GetTableReader(ls_sql);

                // With no matching row, both face and name stay empty; a null holder name shows a
                // fixed placeholder text instead.
                if (reader.Read())
                {
                    ls_face = reader.IsDBNull(0) ? String.Empty : reader.GetString(0);
                    ls_name = reader.IsDBNull(1) ? "不记名" : reader.GetString(1);
                }
                reader.Close();

                txtCardFace.Text = ls_face;
                txtName.Text = ls_name;
            }

            txtTotal.Text = total.ToString("0.00");
            txtPaid.Text = paid.ToString("0.00");
            // Worked example: paid 100.00 and total 87.30 give change 12.70, a suggested store of
            // 12.70 - 12 = 0.70, and 12.00 to hand back. The designer defaults 100.00/99.50 give
            // 0.50 stored and 0.00 back.
            txtCach.Text = (paid - total).ToString("0.00");
            txtStore.Text = (paid - total - Math.Truncate(paid - total)).ToString("0.00");
            txtQuite.Text = Math.Truncate(paid - total).ToString("0.00");
            // Focuses and selects the store box so the first typed digits replace the suggested
            // amount.
            txtStore.Focus();
            txtStore.SelectAll();
            txtStore.Focus();
        }

        //按键事件;
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            // 27 is Esc. A second Esc within 6,000,000 ticks (0.6 s) of the last recorded one sets
            // Cancel. Otherwise the time is recorded, and a non-numeric store box is reset to the
            // full change; if the box is not reset, a thread sets Retry after 300 ms.
            if (e.KeyChar == 27)
            {
                long a = DateTime.Now.Ticks - Ticks;

                if (a < 6000000)
                {
                    this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                }
                else
                {
                    Ticks = DateTime.Now.Ticks;
                    if (txtStore.Text != String.Empty && !base_function.IsNumber(txtStore.Text))
                    {
                        txtStore.Text = (paid - total).ToString();
                    }
                    else
                    {
                        System.Threading.Thread thread = new System.Threading.Thread(cbExit);
                        thread.Start();
                    }
                    
                }
            }
            else if(e.KeyChar == '\r')
            {
                // Enter confirms exactly like the button; KeyPreview lets the form see it even
                // while a text box has focus.
                cmbEnter_Click(null, null);
            }
            else if (e.KeyChar == 'q' || e.KeyChar == 'Q')
            {
                // Q cancels at once without storing; Handled keeps the letter out of the store
                // box.
                this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                e.Handled = true;
            }
            else if (e.KeyChar == this.keynum)
            {
                this.ChangeVipCard(true);
                e.Handled = true;
            }
        }

        //取消
        public void cbExit()
        {
            // Called on the separate thread started by a lone Esc in OnKeyPress.
            Thread.Sleep(300);
            this.DialogResult = System.Windows.Forms.DialogResult.Retry;
        }

        //确定
        public void cbEnter()
        {
            // Waits 300 ms, then, unless EnterDbClicked is set, makes sure a card is chosen before
            // running the normal confirm. The card is chosen without hiding the form or refreshing
            // its boxes, and a cancelled card choice stops here.
            Thread.Sleep(300);
            if (!EnterDbClicked)
            {
                if (card_id == String.Empty)
                {
                    if (!ChangeVipCard(false))
                        return;
                }

                cmbEnter_Click(null, null);//确定
            }
        }

        //事件
        private void cmbExit_Click(Object sender, EventArgs e)
        {
          
            // Retry, not Cancel, separates the exit button from the Q and double-Esc paths.
            this.DialogResult = System.Windows.Forms.DialogResult.Retry;
        }

        //事件
        private void cmbEnter_Click(Object sender, EventArgs e)
        {
            
            String as_store = txtStore.Text;
            Double af_store = 0;//存零金额
            
            // Only an empty box or a zero amount skips the card requirement.
            if (as_store == String.Empty)
                as_store = "0";

            if (!base_function.IsNumber(as_store))
            {
                return;
            }

            // A nonzero amount needs a card; if none is set yet and ChangeVipCard fails or is
            // backed out of, nothing is confirmed.
            if (Double.Parse(as_store) != 0)
            {
                if (card_id == String.Empty)
                {
                    if (!ChangeVipCard(true))
                        return;
                }
            }
            af_store = Double.Parse(as_store);
            
            //判断面额.
            if ((af_store + total - paid) > 0.01)
            {
                return;
            }

            // The stored amount is returned as this text, while card_id and card_face hold the
            // chosen card.
            this.Tag = as_store;

            this.DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        //取会员卡标签信息.
        //取自键盘输入。
        private Boolean ChangeVipCard(Boolean ab_refresh = true)
        {
            String ls_cardid = String.Empty;
            String ls_sql = String.Empty;
            String ls_face = String.Empty;
            String ls_name = String.Empty;

            try
            {
                // With ab_refresh, the form is hidden while the card dialogs run and shown again
                // in the finally block on every exit path.
                if (ab_refresh) 
                    this.Hide();

                w_cardinput window = new w_cardinput();

                window.StartPosition = FormStartPosition.CenterScreen;

                DialogResult dlgrst = window.ShowDialog();

                if (dlgrst != System.Windows.Forms.DialogResult.OK)
                    return false;
                
                // The card input window returns what was read or typed in its Tag.
                ls_cardid = window.Tag.ToString();

                if (ls_cardid == String.Empty)
                {
                    MessageBox.Show(this, "未能正确读卡。", "提示", MessageBoxButtons.OK,
                        MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    return false;
                }

                // An 8-digit numeric entry not already flagged as typed is treated as typed, so it
                // goes to the customer search. Any other entry is passed through
                // DecryptCardInfo.uf_get_keyPress before use.
                if (ls_cardid.Length == 8 && base_function.IsNumber(ls_cardid) && !window.isHandInput)
                {
                    window.isHandInput = true;
                }
                else
                {
                    ls_cardid = DecryptCardInfo.uf_get_keyPress(this.sqlconn, ls_cardid, "");
                }


                // Typed entries become the search condition of w_customer_choose, whose Tag
                // supplies the actual card id; cancelling, a null Tag or an empty pick aborts.
                if (window.isHandInput)//..手工输入
                {
                    w_customer_choose window2 = new w_customer_choose();

                    window2.dw_1.LibraryList = "tomlibrary.dll";
                    window2.dw_1.DataWindowObject = "dw_customer_choose";
                    window2.sqlca = this.sqlconn;
                    window2.is_condition = ls_cardid;
                    DialogResult dlgrst2 = window2.ShowDialog(this);

                    if(dlgrst2 != System.Windows.Forms.DialogResult.OK)
                        return false;

                    if (window2.Tag == null)
                        return false;

                    ls_cardid = window2.Tag.ToString();
                    if (ls_cardid == String.Empty)
                        return false;
                }

                ls_sql = String.Format(
@"select vip_cards.card_face,vip_customers.name from vip_cards left join vip_customers on vip_cards.customer_id=vip_customers.id 
						where vip_cards.card_id='{0}'", SqlText(ls_cardid));

                IDataReader reader = sqlconn.GetTableReader(ls_sql);

                if (reader.Read())
                {
                    ls_face = reader.IsDBNull(0) ? String.Empty : reader.GetString(0);
                    ls_name = reader.IsDBNull(1) ? "不记名" : reader.GetString(1);
                }
                reader.Close();

                // An empty face, from no matching card or a null face, rejects the card and leaves
                // card_id and card_face unchanged.
                if (ls_face == String.Empty)
                {
                    MessageBox.Show(this, "读取卡号失败。", "提示", MessageBoxButtons.OK,
                        MessageBoxIcon.Information, MessageBoxDefaultButton.Button1); 
                    return false;
                }

                // Only a card that passed every check above replaces the stored id and face.
                card_id = ls_cardid;
                card_face = ls_face;

                if (ab_refresh)
                {
                    txtCardFace.Text = ls_face;
                    txtName.Text = ls_name;
                }
            }
            catch (Exception ex)
            {
                // Any exception is handed to g.xerr.save_exception and reported as a failed
                // selection.
                g.xerr.save_exception(ex);
                return false;
            }
            finally
            {
                if (ab_refresh)
                    base.Show();
            }

            return true;
            
        }
    }
}
