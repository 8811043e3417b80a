/*
 * Looks up VIP cards for a value the caller puts in is_condition and returns the chosen card_id
 * through Tag. OnLoad runs the query while the form is hidden. With no rows it closes at once with
 * OK. Otherwise it shows the grid, where Enter picks the current row and Escape cancels. Callers
 * set sqlca and is_condition before showing the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Sybase.DataWindow;
using g;
using Jalmevik;
using Jalmevik.Data;
using System.Runtime.Remoting;

namespace Jalmevik.Forest.Maxpos
{
	public class w_customer_choose : Form
	{
		public n_local_datawindow dw_1;
		public SQLDbConnection sqlca = null;
		/// <summary>
		/// Holds either a bare lookup value or a complete SQL statement. OnLoad replaces a bare
		/// value with the generated query.
		/// </summary>
		public string is_condition = string.Empty;
		public string card_face = string.Empty;
		private IContainer components = null;
		
		public w_customer_choose()
		{
			this.InitializeComponent();
		}
		
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Saved before is_condition is overwritten, so the zero-row path hands back what the
			// caller passed in, not the generated SQL.
			string sql = this.is_condition;
			dw_1.is_FirstColumn = "card_id";
			string ls_temp = string.Empty;
			this.Hide();
			if (this.is_condition != string.Empty)
			{
				dw_1.SetRedrawOff();
                dw_1.Reset();
				// The test is case-sensitive and matches "and" anywhere, even inside a word. Any
				// match makes the text run unchanged as SQL.
				if (is_condition.IndexOf("and") < 0)
				{
					// Anonymous cards match only by card face; customer-linked cards also match by
					// mobile or ID card. Backslashes and quotes are doubled to keep the value
					// inside its literals. Rows with vip_type SV get sort 1 and come last.
					ls_temp = string.Format(@"
select
	vip_cards.card_id as card_id,
	vip_cards.card_face as code,
	concat('[',vip_cards.card_face,']不记名') as name,
	'' as id_card,
	'' as homephone,
	'' as mobile,
	'' as smallmobile,
	vip_cards.integral_all as integral_all,
	 (case when vip_cards.vip_type='SV' then 1 else 0 end) as sort
from vip_cards 
 where  
	vip_cards.card_face='{0}' 
	and (vip_cards.customer_id is null or vip_cards.customer_id = '' or vip_cards.customer_id='不记名' or vip_cards.customer_id='未记名')
	and vip_cards.card_id<>vip_cards.customer_id   
	and vip_cards.state='正常' 
	and (vip_cards.vip_type<>'SV' or vip_cards.card_id=vip_cards.book_id)
union all
select
	vip_cards.card_id as card_id,
	vip_cards.card_face as code,
	concat('[',vip_cards.card_face, ']',ifnull(vip_customers.name,'')) as name,
	vip_customers.id_card as id_card,
	vip_customers.homephone as homephone,
	vip_customers.mobile as mobile,
	'' as smallmobile,
	vip_cards.integral_all as integral_all,
	 (case when vip_cards.vip_type='SV' then 1 else 0 end) as sort
from vip_cards,vip_customers 
 where  
	vip_cards.customer_id = vip_customers.id
	and (vip_customers.mobile = '{0}' or vip_customers.id_card = '{0}' or vip_cards.card_face='{0}') 
	and vip_cards.card_id<>vip_cards.customer_id   
	and  vip_cards.state='正常' 
	and (vip_cards.vip_type<>'SV' or vip_cards.card_id=vip_cards.book_id)
order by sort asc",is_condition.Replace("\\", "\\\\").Replace("'", "''"));
					is_condition = ls_temp;
				}
				dw_1.RetrieveData(this.sqlca, this.is_condition);
				dw_1.SetRedrawOff();
			}
			// Setting DialogResult closes the modal form before it is seen. With no match, the
			// caller gets OK plus the original input in Tag instead of a card_id.
			if (dw_1.RowCount == 0)
			{
				this.Tag = sql;
				this.DialogResult = global::System.Windows.Forms.DialogResult.OK;
			}
			else
			{
				dw_1.Focus();
				dw_1.SetRedrawOn();
				this.Show();
			}
		}
		
		protected override void OnKeyDown(KeyEventArgs e)
		{
			string card_id = string.Empty;
			base.OnKeyDown(e);
			if (e.KeyCode == Keys.Enter)
			{
				// DataWindow rows are 1-based, so a valid current row lies in 1..RowCount. Enter
				// with no valid row does nothing.
				if ((dw_1.RowCount > 0) && (dw_1.CurrentRow > 0) && (dw_1.CurrentRow <= dw_1.RowCount))
				{
					card_id = dw_1.IsItemNull(dw_1.CurrentRow, "card_id") ? string.Empty : dw_1.GetItemString(dw_1.CurrentRow, "card_id");
					this.Tag = card_id;
					this.DialogResult = global::System.Windows.Forms.DialogResult.OK;
					return;
				}
				else
				{
					return;
				}
				
			}
			else if (e.KeyCode == Keys.Escape)
			{
				this.DialogResult = global::System.Windows.Forms.DialogResult.Cancel;
			}
		}
		
		protected override void Dispose(bool disposing)
		{
			
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new global::System.ComponentModel.ComponentResourceManager(typeof(w_customer_choose));
			this.dw_1 = new Jalmevik.Forest.n_local_datawindow();
			this.SuspendLayout();
			// 
			// dw_1
			// 
			this.dw_1.DataWindowObject = "";
			this.dw_1.Icon = ((System.Drawing.Icon)(resources.GetObject("dw_1.Icon")));
			this.dw_1.LibraryList = "";
			this.dw_1.Location = new System.Drawing.Point(2, 3);
			this.dw_1.Name = "dw_1";
			this.dw_1.Size = new System.Drawing.Size(572, 303);
			this.dw_1.TabIndex = 0;
			this.dw_1.Text = "n_local_datawindow1";
			// 
			// w_customer_choose
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(576, 309);
			this.Controls.Add(this.dw_1);
			this.FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "w_customer_choose";
			this.ShowInTaskbar = false;
			this.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "请确认用户信息......";
			this.ResumeLayout(false);
		}
	}
}
