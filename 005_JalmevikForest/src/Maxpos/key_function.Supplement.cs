using System;
using System.Data;
using System.Windows.Forms;
using g;

namespace Jalmevik.Forest.Maxpos
{
	// The key_function members that the other pieces call and none of them holds.
	public partial class key_function
	{
		/// <summary>
		/// Reads a member card (swiped or typed, by card id or card face) and makes it the sale's
		/// member card; with ab_show its face and type are shown in the status line. 1 when the
		/// card is known, else 0.
		/// </summary>
		public int uf_customerid(bool ab_show)
		{
			w_cardinput input = new w_cardinput();
			if (input.ShowDialog(iw_parent) != DialogResult.OK || input.Tag == null) return 0;
			string card = input.Tag.ToString().Replace(";", "").Replace("?", "").Trim();
			if (card == string.Empty) return 0;
			string card_id = string.Empty, card_face = string.Empty, vip_type = string.Empty;
			IDataReader reader = iw_parent.iSQLConn.GetReader("select card_id,card_face,vip_type from vip_cards where card_id='{0}' or card_face='{0}' limit 1", uf_sqlquote(card));
			try
			{
				if (reader.Read())
				{
					card_id = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
					card_face = reader.IsDBNull(1) ? card_id : reader.GetString(1);
					vip_type = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
				}
			}
			finally
			{
				reader.Close();
			}
			if (card_id == string.Empty)
			{
				uf_errorwait("无效的会员卡:" + card);
				return 0;
			}
			Bill.vip = card_id;
			Bill.card_face = card_face;
			Bill.vip_type = vip_type;
			Bill.cardtype = vip_type;
			if (Bill.id > 0)
				iw_parent.iSQLConn.ExecuteTransaction(string.Format("update sales set cardid='{1}',cardtype='{2}' where id={0};", Bill.id, uf_sqlquote(card_id), uf_sqlquote(vip_type)));
			if (iw_parent.dw_cardid_info.RowCount == 0) iw_parent.dw_cardid_info.InsertRow(0);
			iw_parent.dw_cardid_info.SetItemString(1, "card_id", card_face);
			if (ab_show) uf_errornowait("会员卡:" + card_face + " " + vip_type);
			return 1;
		}

		/// <summary>
		/// Uploads the rebates (account_card rows not yet sent, statu&lt;&gt;1) to the server and
		/// marks them sent; runs on its own thread after a sale, so failures are only logged.
		/// </summary>
		public void uf_upload_autofx()
		{
			HttpConnection rn = null;
			try
			{
				rn = uf_server_connect("ServerConfig");
				IDataReader reader = iw_parent.iSQLConn.GetReader("select * from account_card where statu<>1 or statu is null");
				string sql = iw_parent.iSQLConn.BuildMariaDBInsertStatement(reader, "account_card", "replace");
				reader.Close();
				if (sql.Trim() == string.Empty) return;
				if (!rn.UpdataToServer(sql)) throw new Exception(rn.ErrorMessage);
				iw_parent.iSQLConn.ExecuteTransaction("update account_card set statu=1 where statu<>1 or statu is null;");
			}
			catch (Exception ex)
			{
				xerr.save_exception(ex);
			}
			finally
			{
				if (rn != null) rn.Close();
			}
		}

		/// <summary>翼支付 taken by hand (the amount typed, or what is left to pay), as the other manual wallet tenders.</summary>
		public int ue_key_bestpay()
		{
			double pay = iCommand != string.Empty && iCommand.IsNumber() ? double.Parse(iCommand) : (double)(Bill.pay_total - Bill.paid);
			if (Bill.paid >= Bill.pay_total)
			{
				uf_errornowait("付款已完成!");
				return 0;
			}
			if (pay <= 0 || pay > Math.Round((double)(Bill.pay_total - Bill.paid), 2))
			{
				uf_errornowait("无效支付金额");
				return 0;
			}
			return uf_payment("翼支付", pay, string.Empty, string.Empty, string.Empty, string.Empty);
		}
	}
}
