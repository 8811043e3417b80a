/*
 * Opens a cash drawer by building a short control string for the drawer model named in the parent
 * window's settings and sending it through a printer. GetDevice picks the object for a device
 * name. uf_opendrawer then reads the model, drawer type and printer type from iw_parent.SYS, so
 * iw_parent must be assigned before the call. The string is sent only when the drawer type is the
 * printer-driven one. Which printer call carries it depends on the printer type and on whether the
 * receipt printer has a real port.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_cashdrawer
    {
        public w_winpos_main iw_parent = null;
        public string DrawerName = String.Empty;

        /// <summary>
        /// Matching is case-insensitive: "ibm" in any case yields the IBM subclass, and every other
        /// name yields a plain n_device_cashdrawer.
        /// </summary>
        public static n_device_cashdrawer GetDevice(string devname)
        {
            n_device_cashdrawer nd = new n_device_cashdrawer();
            nd.DrawerName = devname;
            switch (devname.ToUpper())
            {
                case "IBM":
                    nd = new n_device_cashdrawer_ibm();
                    break;

            }

            return nd;
        }

        public void uf_opendrawer()
        {
            string ls_msg = string.Empty, ls_drawer = string.Empty, ls_char = string.Empty;

            switch (iw_parent.SYS.DrawerName.ToUpper())
            {
                case "海信": //海信TP130
                    break;
                case "POSIFLEX":
                    ls_msg += "\u0007" + "\u0000" + "\u003C" + "\u00BE";
                    break;
				case "STAR712":
				case "STAR542":
				ls_msg += "" +"";
				break;
                default:
                    // Any model not listed above, including an empty name, gets this sequence.
                    ls_msg += "\u001B" + "\u0070" + "\u0000" + "\u003C" + "\u00FF";
                    break;
            }

            byte[] ab1 = System.Text.Encoding.Default.GetBytes(ls_msg);

            // Only "打印机开钱箱" sends the string; "主板驱动" sends nothing, and any other value returns at
            // once.
            switch (iw_parent.SYS.DrawerType.ToUpper())
            {
                case "打印机开钱箱":
                    // "WINDOWS驱动" sends through the Windows driver named by PrinterName; every
                    // other printer type goes through uf_print_text.
                    switch (iw_parent.SYS.PrinterType)
                    {
                        case "WINDOWS驱动":
                            iw_parent.n_printer.WinPrint(iw_parent.SYS.PrinterName, ls_msg);
                            break;
                        default:
                            //如果凭证打印机不设置为NUL，就说明了凭证打印机与钱箱在同一个打印机驱动下，不是mini打印机
                            if (iw_parent.SYS.DrawerPrinter == "凭证打印机" && iw_parent.SYS.ReceiptPrinterPort != string.Empty && iw_parent.SYS.ReceiptPrinterPort != "NUL")
                                iw_parent.n_printer.uf_print_text(iw_parent.SYS.ReceiptPrinterType, iw_parent.SYS.ReceiptPrinterName, iw_parent.SYS.ReceiptPrinterPort, ls_msg);
                            else
                                iw_parent.n_printer.uf_print_text(ls_msg);
                            break;
                    }
                    break;
                case "主板驱动":

                    break;
                default: return;
            }
        }
    }
}
