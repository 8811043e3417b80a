/*
 * Configures the inherited payment client: after the base Init runs, it copies open_id, open_key
 * and Subject into the base's fields and fixes the payment tag and the service endpoint.
 */
using System.Net.Security;
using System.Web;
using Velvovio;
using g;
using g.http;
using g.web;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_sxxh : n_onlinepay_xh
    {
        internal string open_id { get; set; }
        internal string open_key { get; set; }

        public string Subject { get; set; }
        public n_onlinepay_sxxh()
        {
        }
        public override void Init(xdic ji)
        {
            base.Init(ji);
            __open_id = open_id;
            __open_key = open_key;
            __Subject = this.Subject;
            __pmt_tag = "NXNX";
            __url = "https://api.sx.tlinx.com";
        }
    }
}
