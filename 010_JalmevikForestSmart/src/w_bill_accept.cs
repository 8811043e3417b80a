/*
 * Acceptance bill form built on w_bill_fath that sets up its controls, validates the supplier and
 * checks the order number typed in txtTargetID. SetFormObject adjusts visible controls and may
 * fill the receiver list from the organ table. ue_check_data rejects unknown suppliers and two
 * excluded jyfs kinds. CheckOrderID resolves a typed order ID against order_fath, blocks or asks
 * about orders that already have acceptance records, then copies the resolved ID and provider back
 * into the form before calling ue_SetProvider.
 */
using System;

using System.Windows.Forms;
using System.Data;


namespace Jalmevik.Forest.Smart
{
	public class w_bill_accept : w_bill_fath
	{

		public w_bill_accept()
		{
		}
		#region "方法"
		public override void SetFormObject()
		{
			System.Data.IDataReader dr = null;

			VisibleObjects += ",cboSupplier,";//显示供应商
			
			dr = sqlca.GetReader("select 1 from organ where name like '%鑫兴连锁超市%'");

			// The receiver combo is shown and filled only when some organ name contains the fixed
			// pattern; the reader is closed before it is reused for the organ list.
			if(dr.Read())
			{
				VisibleObjects += ",cboReceiver,";
				dr.Close();
				// Lists every organ except the one whose code equals the Main/ShopCode option.
				dr=sqlca.GetReader("SELECT name FROM organ WHERE code<>'{0}'",Options.GetString("Main","ShopCode"));

				while(dr.Read())
				{
					cboReceiver.Items.Add(dr[0]);
				}
				
			}
			// Closes whichever reader is current: the first one when nothing matched, otherwise
			// the organ-list reader.
			dr.Close();

			label2.Text = "订单号:";

			// Here the supplier cannot be picked by hand, because CheckOrderID sets it from the
			// matched order.
			if(Program.sysmsg.accept_check == "YES"  || this.BillType == "预收货")
			{
				cboSupplier.Enabled = false;
				txtTargetID.Focus();
			}
		}

		public override bool ue_check_data()
		{
			string strProviderID = string.Empty; 
			System.Data.IDataReader rd = null;

			// Only these four bill types are checked; any other type passes.
			if(this.BillType == "验收" || this.BillType == "退货" || this.BillType == "预收货" || this.BillType == "药品验收" )
			{
				strProviderID = Jalmevik.NoName.GetQuoteID(cboSupplier.Text);
			
				if(strProviderID == string.Empty)
					strProviderID = Jalmevik.NoName.GetQuoteID(comProvider.Text);
				
				// Single quotes are doubled before the code is embedded in the SQL text.
				rd = sqlca.GetReader("select code,name,jyfs from provider where code='{0}'",strProviderID.Replace("'","''"));
				if(!rd.Read())
				{
					rd.Close();
					Errmsg = "供应商编号无效!";
					return false;
				}
				
				// Rejects suppliers whose jyfs column is "联营" or "租赁", unless Program.Corpid is
				// "6107".
				string ls_jyfs=rd.GetString(2);
				if((ls_jyfs =="联营" || ls_jyfs =="租赁") && Program.Corpid !="6107")
				{
					rd.Close();
					Errmsg = ls_jyfs + "类供应商不允许进行此项操作!";
					return false;
				}

				rd.Close();
			}

			return true;
		}

		public override bool CheckOrderID()
		{
			string strOrderid = string.Empty;
			string strProvider = string.Empty;
			string strSQL = string.Empty;
			int i = 0;

			System.Data.IDataReader rd = null;
			// A local copy lets a pre-receipt force the YES rule without changing the shared
			// sysmsg setting, which the later duplicate check still reads.
			string accept_check = sysmsg.accept_check;


			strOrderid = this.txtTargetID.Text;
			if(this.BillType == "预收货" && strOrderid == string.Empty)
			{
				System.Windows.Forms.MessageBox.Show("预收货必须输入订单号!");
				return false;
			}
			

			if(this.BillType == "预收货")
			{
				
					accept_check = "YES";
			}
//检查订单号是否是该供应商的有效订单
			if( this.BillType == "预收货" || this.BillType == "验收")
			{
				strOrderid = this.txtTargetID.Text;
				strProvider = this.cboSupplier.Text;

				if(strOrderid == string.Empty && accept_check == "YES")
				{
					SmartForm.MsgBox("无效的订单号1！");
					this.txtTargetID.Focus();
					this.txtTargetID.SelectAll();
					return false;
				}

				if(strOrderid != string.Empty) 
				{
					// Matches order IDs ending with the typed text, so typing 0123 finds an ID
					// ending in 0123; if two orders match, the count is 2 and the order is
					// rejected below when checking is on.
					strSQL = string.Format("select count(*),max(id),max(provider) from order_fath where id like '%{0}'",strOrderid.Replace("'","''"));
					
					rd = sqlca.GetReader(strSQL);
					if(rd.Read())
					{
						// With no match the count is 0 and the max columns are null, so the typed
						// ID and the current supplier text are kept.
						i = rd.IsDBNull(0)?0:rd.GetInt32(0);
						strOrderid = rd.IsDBNull(1)?strOrderid:rd.GetString(1);
						strProvider = rd.IsDBNull(2)?strProvider:rd.GetString(2);
					}

					rd.Close();

				}
				
				// Without checking, an unmatched or ambiguous order number is allowed through.
				if(((strOrderid == string.Empty || i!=1) && accept_check == "YES"))
				{
					SmartForm.MsgBox("无效的订单号2！");
					this.txtTargetID.Focus();
					this.txtTargetID.SelectAll();
					return false;
				}

				i = 0;
				if(sysmsg.accept_check == "YES")
				{
					i = 0;
					// A null op_name gives an empty string in Format, so acceptances by any named
					// operator count.
					strSQL = string.Format("select count(*) from accept_fath where orderid='{0}' and operator<>'{1}' ",strOrderid.Replace("'","''"),op_name == null ? null : op_name.Replace("'","''"));

					rd = sqlca.GetReader(strSQL);
					if(rd.Read())
					{
						i +=rd.IsDBNull(0)?0:rd.GetInt32(0);
					}
					rd.Close();
					
					if(i > 0)
					{
						System.Windows.Forms.MessageBox.Show("该订单已经到货!");
						this.txtTargetID.Focus();
						this.txtTargetID.SelectAll();
						return false;
					}
					// Archived acceptance records with detail rows, read through sqldata, add to
					// the count and lead only to the prompt below, not a hard block.
					strSQL = string.Format("select count(*) from datachange_fath_bak where command='验收' and billid = '{0}' \r\n\t\t\t\t\t\t\t"+
						"and exists(select 1 from datachange_chi_bak where datachange_chi_bak.id=datachange_fath_bak.id)",strOrderid.Replace("'","''"));

					rd = sqldata.GetReader(strSQL);
					if(rd.Read())
					{
						i +=rd.IsDBNull(0)?0:rd.GetInt32(0);
					}

					rd.Close();

				}


				if(i > 0)
				{
					
					System.Windows.Forms.DialogResult rtn;
					rtn =System.Windows.Forms.MessageBox.Show("该订单已经到货，是否继续？\r\n如果收货未完成，请点击YES继续！","提示",
						MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button3);
					
					

					// Cancel is the default button; only Yes continues.
					if(rtn != System.Windows.Forms.DialogResult.Yes)
					{
						this.txtTargetID.Focus();
						this.txtTargetID.SelectAll();
						return false;
					}
					
				}


				// Replaces the typed suffix with the full resolved ID, only when something was
				// typed.
				if(txtTargetID.Text != string.Empty)
					txtTargetID.Text = strOrderid;

				cboSupplier.Text = strProvider;
				ue_SetProvider();
				
				this.btnNext.Focus();
			}

			return true;
		}

		#endregion
	}
}
