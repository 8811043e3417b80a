namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// 销售: the detail form on its own (it builds its own header); the running total shows in
	/// the quantity box.
	/// </summary>
	public class w_bill_sale : w_bill_detail
	{
	}

	/// <summary>
	/// 盘点, 抄表, 价签, 库存修正, 商品调价: the bill header with its 货架编号 layout.
	/// </summary>
	public class w_bill_check : w_bill_fath
	{
	}

	/// <summary>
	/// 订单: the plain bill header.
	/// </summary>
	public class w_bill_order : w_bill_fath
	{
	}

	/// <summary>
	/// 退货: the receipt header (supplier, order number); ue_check_data checks the supplier.
	/// </summary>
	public class w_bill_reced : w_bill_accept
	{
	}

	/// <summary>
	/// 药品入库: the receipt header; its lines are entered in w_bill_drug.
	/// </summary>
	public class w_bill_medicine_ys : w_bill_accept
	{
	}

	/// <summary>
	/// 存货统计: the detail form showing stock.
	/// </summary>
	public class w_repo_stock : w_bill_detail
	{
	}

	/// <summary>
	/// 在线要货, 在线补货 lines: the detail form that also shows 在途数量 from the server.
	/// </summary>
	public class w_bill_sendapply_chi : w_repo_online
	{
	}

	/// <summary>
	/// 配送: the bill header with the receiving department (收货部门).
	/// </summary>
	public class w_bill_move : w_bill_fath
	{
		public override void SetFormObject()
		{
			base.SetFormObject();
			VisibleObjects += ",cboReceiver,";
			System.Data.IDataReader rs = sqlca.GetReader("SELECT code,name FROM depart WHERE branch_id='{0}'", Options.GetString("Main", "ShopCode").Replace("'", "''"));
			while (rs.Read())
				cboReceiver.Items.Add("[" + rs.GetString(0).Trim() + "] " + (rs.IsDBNull(1) ? string.Empty : rs.GetString(1)));
			rs.Close();
		}
	}
}
