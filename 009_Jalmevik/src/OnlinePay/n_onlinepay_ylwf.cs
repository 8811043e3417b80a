using System;

using Open;
using Velvovio;
using Velvovio.Core;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_ylwf : n_onlinepay_ylzf
    {
        public override object OnlinePay(g.xdic js)
        {
            // Marks the request as payment type "1" before the base handler runs, so the base sees
            // it already set.
            ForestJson.SetItem(js, "pay_type", "1");
            // An order without a Func names it in its PayType; must precede the base call.
            if (ForestJson.GetItem(js, "Func") == string.Empty) ForestJson.SetItem(js, "Func", ForestJson.GetItem(js, "paytype"));
            return base.OnlinePay(js);
        }
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
