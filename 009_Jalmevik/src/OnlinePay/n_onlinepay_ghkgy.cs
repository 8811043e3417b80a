/*
 * Configures the inherited n_onlinepay_zsy payment flow for one card interface: the constructor
 * sets the interface type label, provider name and gateway base address.
 */
using System.ServiceProcess;
using System.Web.Configuration;
using g;
using Jalmevik.ServerController.Clients;
using Jalmevik.ServerController;
using Jalmevik.HisRead.Service.Client;
using Jalmevik.Forest;
using Jalmevik.Forest.nw_json;
using System.Security.Cryptography;
using Jalmevik.Web.DW;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_ghkgy : n_onlinepay_zsy
    {
        public n_onlinepay_ghkgy()
        {
            InterFaceType = "工会卡";
            sProvider = "古彝公司";
            url = "https://api.open.xinleshan.cn";
        }
    }
}
