/*
 * Each instance takes the static __config as sys_config when constructed, so credentials are read
 * from it.
 */
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_icbc4 : n_onlinepay_icbc
    {
        public n_onlinepay_icbc4()
        {
            sys_config = __config;
        }

        internal static g.xdic __config { get; set; }
    }
}
