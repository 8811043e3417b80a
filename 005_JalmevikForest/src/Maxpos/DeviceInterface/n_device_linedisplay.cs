/*
 * Base customer display in which every operation is a virtual no-op that reports success;
 * subclasses override what their hardware supports. GetDevice maps a display name,
 * case-insensitively, to a subclass and stores the port on whatever it creates. An unknown name
 * gets this base class, so callers can drive it without checks. iw_parent and w_display are
 * assigned from outside and are not used here; the HTML display reads them.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_linedisplay
    {
        public w_winpos_main iw_parent = null;
        public string DevType = String.Empty;
        /// <summary>
        /// The default "NUL" is one of the values the serial subclass's Open rejects.
        /// </summary>
        public string DevicePort = "NUL";
        public int DeviceNumber = 1;
        public int baud = 9600;

        public SerialPort _COMx = null;
        public bool IsOpen = false;

        public w_linedisplay w_display = null;


        public virtual bool Open()
        {
            return true;
        }

        /// <summary>
        /// Forwards to the two-argument overload with the test pattern on, so an override of that
        /// overload also serves this one.
        /// </summary>
        public virtual bool Open(string port)
        {
            return Open(port, true);
        }
        
        public virtual bool Open(string port, bool test)
        {
            return true;
        }

        public virtual void Close()
        {
           
        }

        public virtual void Reset()
        {

        }

        public virtual void ClearScreen()
        {

        }

        public static n_device_linedisplay GetDevice(string devname,string as_port)
        {
            n_device_linedisplay nd = new n_device_linedisplay();

            switch (devname.ToUpper())
            {
                // LC112 maps to a subclass with no overrides, so it acts like this base.
                case "LC112": nd = new n_device_linedisplay_lc112(); break;
                case "LED8N": nd = new n_device_linedisplay_led8n(); break;
                case "PDVF8N": nd = new n_device_linedisplay_pdvf8n(); break;
                case "VC110": nd = new n_device_linedisplay_vc110(); break;
                case "WUSOFT_HTML": nd = new n_device_linedisplay_html(); break;
				case "HTML": nd = new n_device_linedisplay_html(); break;
				default: break;
            }

            // Set after construction, so the caller's port replaces the "NUL" default on every
            // device type.
            nd.DevicePort = as_port;
            return nd;
        }

        /// <summary>
        /// The base returns 1 from DisplayText but 0 from SetDisplayStatus.
        /// </summary>
        public virtual int DisplayText(string as_status, string as_text)
        {
            return 1;
        }

        public virtual int DisplayText(string as_status, double as_value)
        {
            return 1;
        }

        public virtual int SetDisplayStatus(string as_status)
        {
            return 0;
        }

		public virtual int SetDisplayStatus(bool danjia,bool zongji,bool shoukuan,bool zhaoling)
		{
			return 0;
		}
        
        public virtual void ShowValue(double value)
        {

        }

        public virtual void ShowWait()
        {

        }

    }
}
