/*
 * Forces pay_type "1" and maps total_fee, dynamic_id and billid onto the Total, ScanPayNo and
 * order_sn keys the base flow reads. It then copies the reply's SaleMoney into total_amount,
 * buyer_pay_amount and total_fee.
 */
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
	public class n_onlinepay_lxhzf : n_onlinepay_lxhf
	{
		public override object OnlinePay(xdic js)
		{
			ForestJson.SetItem(js, "pay_type", "1");
			ForestJson.SetItem(js, "Total", ForestJson.GetItem(js, "total_fee"));
			ForestJson.SetItem(js, "ScanPayNo", ForestJson.GetItem(js, "dynamic_id"));
			ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
			xdic result_json_total = base.OnlinePay(js) as xdic;
			// SaleMoney holds the unconverted request amount only when retcode is OK; otherwise it
			// is whatever the gateway reply carried.
			result_json_total["total_amount"] = result_json_total["SaleMoney"];
			result_json_total["buyer_pay_amount"] = result_json_total["SaleMoney"];
			result_json_total["total_fee"] = result_json_total["SaleMoney"];
			return result_json_total;
		}
		public override string ExecFunction(object ls_input)
		{
			return DllExecuteOnlinePay(ls_input);
		}
	}
}
