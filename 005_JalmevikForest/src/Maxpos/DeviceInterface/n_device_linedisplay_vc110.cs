/*
 * Display driven through functions exported by HSDisplay.dll instead of the inherited serial port.
 * Open reopens the DLL's connection on the port number taken from DevicePort and initializes the
 * display. DisplayText passes amount text for three statuses, and Close shuts the connection.
 * Because this Open never sets IsOpen, the inherited serial methods such as ShowValue and
 * ClearScreen write nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_linedisplay_vc110 : n_device_linedisplay_comm
    {
		#region constructor and destructor
		public n_device_linedisplay_vc110()
			: base()
		{
			// The DLL open call takes no baud rate; this value is read only by the inherited
			// serial Open.
			baud = 9600;
		}
		#endregion

		#region system functions
        [DllImport("HSDisplay.dll")]
        public static extern bool VC110_Init();

        [DllImport("HSDisplay.dll")]
        public static extern bool VC110_Cls();

        [DllImport("HSDisplay.dll")]
        public static extern bool VC110_Display(int nTransType, string pAmount, int nAmountLen);

        [DllImport("HSDisplay.dll")]
        public static extern bool HSOpenDComm(int nPort, int nParity);

        [DllImport("HSDisplay.dll")]
        public static extern bool HSCloseDComm();

		#endregion

		#region inherented functions
		public override bool Open()
		{
			// Closing first lets Open be called again without an earlier connection still held.
			// Return values of the DLL calls are ignored, and Open always returns true.
			HSCloseDComm();
			// The port is set as "COMn", as for the other displays; the DLL takes its number.
			HSOpenDComm(int.Parse(DevicePort.ToUpper().Replace("COM", "")),2);
			VC110_Init();
			return true;
		}

		/// <summary>
		/// Only "总计", "付款" and "找零" reach the DLL, with type codes 2, 3 and 4. Other statuses,
		/// including "单价" and "找钱", show nothing. The text is not checked to be numeric, and the
		/// method always returns 0.
		/// </summary>
		public override int DisplayText(string as_status, string as_text)
		{
			Int32 li_length = as_text.Length;

			switch (as_status)
			{
				case "总计":
					VC110_Display(2, as_text, li_length);
					break;
				case "找零":
					VC110_Display(4, as_text, li_length);
					break;
				case "付款":
					VC110_Display(3, as_text, li_length);
					break;
			}
			return 0;
		}

		/// <summary>
		/// Does not touch _COMx or IsOpen; the inherited finalizer also ends up here through the
		/// override.
		/// </summary>
		public override void Close()
		{
			HSCloseDComm();
		}
		#endregion

    }
}
