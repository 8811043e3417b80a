/*
 * Declares a payment type that only inherits n_onlinepay_dx, with no members of its own.
 */
using System.Web.Configuration;

using g;

using Jalmevik.Forest;
using Jalmevik.OnlinePay;


namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_scdx : n_onlinepay_dx
    {
        public n_onlinepay_scdx() : base() { }
    }
}
