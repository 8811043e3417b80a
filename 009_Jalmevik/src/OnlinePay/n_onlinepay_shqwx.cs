/*
 * Declares a payment class that takes all of its behaviour from n_onlinepay_sz unchanged.
 */
using g;
using System.Web;
using Jalmevik.Forest;


namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_shqwx : n_onlinepay_sz
    {
        public n_onlinepay_shqwx()
        {
        }
    }
}
