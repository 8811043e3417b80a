/*
 * Mirrors the sales screen in a separate window instead of on hardware. Open takes
 * Program.w_display if none was assigned and shares five of iw_parent's DataWindows with it, so
 * the window shows the same rows as the main screen; iw_parent must be set first. Open returns
 * true even when no window exists, and all other calls are the base no-ops.
 */
using System.IO.Ports;
using Sybase.DataWindow;
using Jalmevik.Business.Lib;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_linedisplay_html : n_device_linedisplay
    {
        public override bool Open()
        {
            if (w_display==null)
                w_display = Program.w_display;

            if (w_display != null)
            {
                w_display.dw_total.ShareData(iw_parent.dw_total);
                w_display.dw_payinfo.ShareData(iw_parent.dw_payinfo);
                w_display.dw_cardid_info.ShareData(iw_parent.dw_cardid_info);
                w_display.dw_disinfo.ShareData(iw_parent.dw_disinfo);
                w_display.dw_curitem_info.ShareData(iw_parent.dw_curitem_info);
            }
            return true;
        }
    }
}
