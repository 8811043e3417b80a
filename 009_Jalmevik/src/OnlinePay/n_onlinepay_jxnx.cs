/*
 * Sets up the inherited n_onlinepay_xh flow: Init runs the base setup, copies this class's
 * credentials and subject into base fields, and fixes the tag and service URL.
 */
using g;


namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_jxnx : n_onlinepay_xh
    {

        internal string open_id { get; set; }
        internal string open_key { get; set; }

        /// <summary>
        /// Static, so one subject is shared by every instance.
        /// </summary>
        public static string Subject { get; set; }

        public n_onlinepay_jxnx()
        {
        }

        public override void Init(xdic ji)
        {
            base.Init(ji);

            __open_id = open_id;

            __open_key = open_key;

            __Subject = Subject;

            //银联固定标记
            __pmt_tag = "JXYL";
            //服务url
            __url = "https://api.jxnxs.com";

        }
    }
}
