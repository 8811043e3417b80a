/*
 * Collects a batch of VIP cards to top up by one amount and returns them through Tag. A background
 * thread started in OnLoad waits for one card on the VipDevice reader and hands the result to the
 * UI thread through ReadFinishEvent. The text box takes further card numbers on Enter. Both routes
 * end in GetCardInfo, which fetches the card's row from the HTTP service, rejects duplicates and
 * appends it to dw_1. Callers set iSQLConn, hc, CardType and ad_supply first.
 */
using Maxvip;
using Sybase.DataWindow;
using System;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using g;
using Jalmevik;
using Jalmevik.Data;
using System.Collections.Generic;
using Jalmevik.Forest.Shared;

namespace Jalmevik.Forest.Maxpos
{
	public class w_supply : Form
	{
		private SplitContainer splitContainer1;
		private TextBox txtInput;
		private Label label1;
		public n_local_datawindow dw_1;
		
		/// <summary>
		/// Raised on the UI thread through Invoke. The args' Object carries error text, and null
		/// means no error was set.
		/// </summary>
		private event EventHandler<ProgressEventArgs> ReadFinishEvent;
		
		public SQLDbConnection iSQLConn = null;
		private Thread tRead = null;
		public long Ticks = DateTime.Now.Ticks;
		
		public VipDeviceStatus CardStatus = default(VipDeviceStatus);
		
		public HttpConnection hc = null;
		public string CardType = string.Empty;
		private string is_cardid = string.Empty;
		/// <summary>
		/// Written into each new row's cur_pay and into each returned entry's sum_supply.
		/// </summary>
		public double ad_supply = 0;
		public string as_type = string.Empty;
		/// <summary>
		/// Shared by both input paths: whichever last split off a three-character tail sets it. It
		/// is then sent with every later GetCardInfo request.
		/// </summary>
		public string LRC = string.Empty;
		private IContainer components = null;
		
		public w_supply()
		{
			this.InitializeComponent();
			this.ReadFinishEvent += delegate(object sender, ProgressEventArgs e)
			{
				if (e.Object != null)
					return;
				GetCardInfo("",is_cardid,CardType);
			};
		}
		
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			this.ActiveControl = this.txtInput;
			txtInput.Focus();
			// As a background thread the reader won't keep the process alive. It reads a single
			// card and then ends; later cards come through txtInput.
			tRead = new Thread(new ThreadStart(this.readwrapper));
			tRead.IsBackground = true;
			tRead.Start();
			
		}
		
		protected override void OnKeyDown(KeyEventArgs e)
		{
			string card_id = string.Empty;string card_face=string.Empty;
			base.OnKeyDown(e);
			switch (e.KeyCode)
			{
				case Keys.Enter:
					long cha_ = DateTime.Now.Ticks - Ticks;
					Ticks = DateTime.Now.Ticks;
		
					// After a swipe, the first Enter looks the card up and clears the box. A
					// second Enter then arrives with empty text and finishes, as the form title
					// asks.
					if (txtInput.Text==string.Empty)
					{
						List<xdic> li = new List<xdic>();
						for (int i = 1; i <= dw_1.RowCount; i++)
						{
							card_id = dw_1.IsItemNull(i, "card_id") ? string.Empty : dw_1.GetItemString(i, "card_id");
							card_face = dw_1.IsItemNull(i, "card_face") ? string.Empty : dw_1.GetItemString(i, "card_face");
							
							// Fully blank rows are skipped. A row with only one of card_id or
							// card_face cancels the finish and keeps the dialog open.
							if (card_id == string.Empty && card_face==string.Empty)
							{
								continue;
							}
							if (card_face == string.Empty || card_id == string.Empty)
							{
								MessageBox.Show(this,"密卡号输入错误!", "提示",MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
								return;
							}
							
							xdic nd = new xdic();
							nd["card_id"] = card_id;
							nd["card_face"] = card_face;
							nd["sum_supply"] = this.ad_supply;
							li.Add(nd);
						}
						this.Tag = li;
						this.DialogResult = global::System.Windows.Forms.DialogResult.OK;
						return;
					}
					
					card_id = txtInput.Text.Replace(";", "").Replace("?", "");
					// When 00000000 occurs past index 0, the last 3 characters go to LRC and the
					// last 11 are cut off. For example, a 30-character input keeps its first 19
					// characters.
					int keyPos = card_id.IndexOf("00000000");
					if (keyPos > 0)
					{
						LRC = card_id.Substring(card_id.Length - 3);
						card_id = card_id.Substring(0, card_id.Length - 11);
					}
					// The looked-up value is passed as as_cardid and the raw input as as_source.
					card_face = DecryptCardInfo.uf_get_keyPress(this.iSQLConn, card_id, "");
					GetCardInfo(card_id, card_face, CardType);
					txtInput.Text = "";
					txtInput.Focus();
					return;
				case Keys.Escape:
					this.DialogResult = global::System.Windows.Forms.DialogResult.Cancel;
					return;
				default:
					return;
			}
		}
		
		/// <summary>
		/// Requests one card over HTTP and appends it as dw_1's last row. The request carries
		/// dw_1's own SQL narrowed to as_cardid, the column list to return, and the CardType and
		/// LRC fields.
		/// </summary>
		protected  void GetCardInfo(string as_source,string as_cardid,string as_type)
		{
			string filter = string.Empty;
			string result = string.Empty;string retsql = string.Empty;
			string card_face = string.Empty;
			xdic nd=new xdic();
			string tempCardId = string.Empty;int pos=0;
			filter = this.dw_1.is_sql;
			filter = base_function.gf_add_where(filter, string.Format(" and vip_cards.card_id='{0}'  ", (as_cardid ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''")));
			// 重新读取最新数据需要重新取值
			nd["PayType"] = CardType;
			nd["sql"] = filter;
			nd["card_id"] = as_cardid;
			nd["sourceid"] = as_source;
			nd["LRC"] = LRC;
			
			nd["RetColumn"] = "card_id,card_face,customer_id,name,nature_name,disname,card_money,cur_pay,reward,valistate,password,vip_type,lrc,unit,employer,address,mobile";
			string sendData = xjson.to_string(nd);
			retsql = this.hc.GetCardMoney(sendData);
			// Any IsCompleted value other than 1 counts as failure: the service's ErrorMessage is
			// shown and nothing is added.
			if (this.hc.IsCompleted != 1)
			{
				MessageBox.Show(this, this.hc.ErrorMessage, "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				return;
			}
			xdic retnd = xjson.to_object(retsql) as xdic;
			tempCardId = retnd.GetString("card_id");
			// The duplicate check uses the card_id the service returned and searches all current
			// rows.
			pos = this.dw_1.FindRow(string.Format("card_id='{0}'", tempCardId), 1, this.dw_1.RowCount);
			if (pos > 0)
			{
				MessageBox.Show(this, "卡号已录入,次能重复录入!", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				txtInput.Text = string.Empty;
				txtInput.Focus();
				return;
			}
			result = retnd.GetString("Result");
			// ImportString appends, so the new card is row RowCount, which the reads and writes
			// below rely on.
			dw_1.ImportString(result, FileSaveAsType.Text);
			dw_1.ScrollToRow(dw_1.RowCount);
			card_face = dw_1.IsItemNull(dw_1.RowCount, "card_face") ? string.Empty : dw_1.GetItemString(dw_1.RowCount, "card_face");
			tempCardId = dw_1.IsItemNull(dw_1.RowCount, "card_id") ? string.Empty : dw_1.GetItemString(dw_1.RowCount, "card_id");
			
			
			dw_1.SetItemDouble(dw_1.RowCount, "cur_pay", ad_supply);
			// A missing card face is read from vip_cards through the direct SQL connection.
			if (card_face == string.Empty)
			{
				filter = "select card_face from vip_cards where card_id='{0}'";
				filter = string.Format(filter,tempCardId.Replace("\\", "\\\\").Replace("'", "''"));
				card_face = this.iSQLConn.GetString(filter);
				dw_1.SetItemString(dw_1.RowCount, "card_face", card_face);
			}
			txtInput.Focus();
		}
		
		private void readwrapper()
		{
			try
			{
				ReadNfcCardInfo();
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception e)
			{
				MessageBox.Show(this,"读卡错误:" + e.Message);
			}
		}
		
		private void ReadNfcCardInfo()
		{
			string data_Renamed = string.Empty;
			string errMsg = null;
			// Polls every 200 ms while the reader reports NoCard; any other status ends the loop.
			while((this.CardStatus = VipDevice.Current.Read(out data_Renamed)) == VipDeviceStatus.NoCard)
				Thread.Sleep(200);
			switch (this.CardStatus)
			{
				
				case VipDeviceStatus.Success:
					try
					{
						this.is_cardid = VipCard.DecodeVipNumber(data_Renamed);
						int cardIdLength = this.is_cardid.Length;
						// A 19-character number splits into a 16-character card id and a
						// 3-character LRC.
						if (cardIdLength == 19)
						{
							LRC = this.is_cardid.Substring(16);
							this.is_cardid = this.is_cardid.Substring(0, 16);
						}
						VipDevice.Current.Beep(true);
					}
					catch (Exception ex)
					{
						VipDevice.Current.Beep(false);
						throw new Exception("", ex);
					}
					break;
					
				case VipDeviceStatus.Disconnected:
					errMsg = "读卡器未连接(01)";
					break;
				case VipDeviceStatus.InvalidDevice:
					VipDevice.Current.Beep(false);
					errMsg = "无法识别的卡片(02)";
					break;
				case VipDeviceStatus.Fail:
					this.CardStatus = VipDeviceStatus.Fail;
					break;
				default:
					errMsg = "未知错误(99)";
					break;
			}
			// In the Fail case errMsg stays null, so the handler still calls GetCardInfo with the
			// current is_cardid.
			this.Invoke(this.ReadFinishEvent, new object[] {null,new ProgressEventArgs{Object = errMsg}});

		}

		#region Nested Types
		
		private class ProgressEventArgs : EventArgs
		{
			#region Constructors
			public ProgressEventArgs()
			{
			}
			#endregion

			#region Properties
			public object Object
			{
				get;set;
			}
			#endregion
		}
		
		#endregion
		
		protected override void Dispose(bool disposing)
		{
			
			// Aborting the waiting reader ends its polling loop; readwrapper swallows the
			// ThreadAbortException.
			if (disposing && tRead != null && tRead.IsAlive)
			{
				tRead.Abort();
			}
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(w_supply));
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.dw_1 = new Jalmevik.Forest.n_local_datawindow();
			this.label1 = new System.Windows.Forms.Label();
			this.txtInput = new System.Windows.Forms.TextBox();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.SuspendLayout();
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.dw_1);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.label1);
			this.splitContainer1.Panel2.Controls.Add(this.txtInput);
			this.splitContainer1.Size = new System.Drawing.Size(653, 384);
			this.splitContainer1.SplitterDistance = 345;
			this.splitContainer1.TabIndex = 0;
			// 
			// dw_1
			// 
			this.dw_1.DataWindowObject = "dw_vip_supply";
			this.dw_1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dw_1.Icon = ((System.Drawing.Icon)(resources.GetObject("dw_1.Icon")));
			this.dw_1.LibraryList = "tomlibrary.dll";
			this.dw_1.Location = new System.Drawing.Point(0, 0);
			this.dw_1.Name = "dw_1";
			this.dw_1.Size = new System.Drawing.Size(653, 345);
			this.dw_1.TabIndex = 0;
			this.dw_1.Text = "n_local_datawindow1";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
			this.label1.Location = new System.Drawing.Point(3, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(64, 16);
			this.label1.TabIndex = 1;
			this.label1.Text = "请刷卡:";
			// 
			// txtInput
			// 
			this.txtInput.Location = new System.Drawing.Point(67, 7);
			this.txtInput.Name = "txtInput";
			this.txtInput.Size = new System.Drawing.Size(357, 21);
			this.txtInput.TabIndex = 0;
			// 
			// w_supply
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(653, 384);
			this.Controls.Add(this.splitContainer1);
			this.KeyPreview = true;
			this.Name = "w_supply";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "要充值的卡全部刷完后,按两次回车继续";
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.Panel2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
