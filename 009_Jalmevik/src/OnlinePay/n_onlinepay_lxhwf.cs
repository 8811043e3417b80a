/*
 * Forces pay_type "0" and, when Func is empty, copies paytype into it before the base request flow
 * runs.
 */
using System;
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
	public class n_onlinepay_lxhwf : n_onlinepay_lxhf
	{
		public override object OnlinePay(xdic js)
		{
			ForestJson.SetItem(js, "pay_type", "0");
			if (ForestJson.GetItem(js, "Func") == string.Empty) ForestJson.SetItem(js, "Func", ForestJson.GetItem(js, "paytype"));
			return base.OnlinePay(js);
		}
		public override string ExecFunction(object ls_input)
		{
			return DllExecuteOnlinePay(ls_input);
		}
	}
}
