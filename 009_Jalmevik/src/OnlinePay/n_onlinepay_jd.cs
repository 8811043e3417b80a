/*
 * Adds nothing of its own; all behaviour comes from n_onlinepay_dlb.
 */
using System.Web;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_jd : n_onlinepay_dlb
    {
        public n_onlinepay_jd()
        {
          
        }
    }
}
