/*
 * Adds nothing to n_onlinepay_icbc; it behaves exactly like that class.
 */
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_icbcv2 : n_onlinepay_icbc
    {
        public n_onlinepay_icbcv2()
        {

        }
    }
}
