/*
 * Drives a serial customer display by writing short escape-command byte sequences to a SerialPort
 * opened at the inherited baud rate, 8 data bits, no parity and one stop bit. Open validates a
 * "COMn" port, opens it, optionally shows a test pattern, then leaves 0.00 on screen. A double
 * amount is formatted, padded to two decimals, checked to at most 8 integer and 7 decimal digits,
 * and sent after a status byte that lights one indicator. Every write is skipped while IsOpen is
 * false and runs under a lock on the port object; Close resets both.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
	public class n_device_linedisplay_comm : n_device_linedisplay
	{
		private const byte cmd_ESC = 27;
		private const byte cmd_STX = 2;
		private const byte cmd_CLR = 12;
		private const byte byte_CR = 13;
		private const int test_interval = 500;

		#region constructor and destructor
		public n_device_linedisplay_comm()
		{
		}

		/// <summary>
		/// The finalizer closes the port if the object is collected without Close.
		/// </summary>
		~n_device_linedisplay_comm()
		{
			Close();
		}
		#endregion

		#region inherented functions
		public override bool Open()
		{
			string ls_numberport=string.Empty;

			// Rejects the unset port values. For example, "COM3" passes every check below, "COM"
			// fails the length check, and "COMX" fails base_function.IsNumber.
			if (DevicePort=="NUL" || DevicePort=="NULL" || DevicePort==string.Empty)
			{
				return false;
			}
			else
			{
				if (DevicePort.ToUpper().StartsWith("COM")==false) return false;
			    if (DevicePort.Length < 4) return false;
			    ls_numberport=DevicePort.Substring(3);
                if (base_function.IsNumber(ls_numberport) == false) return false;
			    return Open(DevicePort);
			}
		}

        public override bool Open(string port)
        {
            return Open(port, true);
        }

        public override bool Open(string port, bool test)
		{
			// Reopening replaces any open port, so calling Open twice does not leave the first
			// handle open.
			if (_COMx != null && _COMx.IsOpen)
			{
				Close();
			}

		    _COMx =
		        new System.IO.Ports.SerialPort(port, baud,
		                                              System.IO.Ports.Parity.None, 8,
		                                              System.IO.Ports.StopBits.One);
		    // SerialPort.Open throws if the port is missing or busy, so failure surfaces as an
		    // exception rather than a false return.
		    _COMx.Open();

			// Every write method checks this flag, not the port, before sending.
			IsOpen = _COMx.IsOpen;   //状态保护

			// In the test pattern, 8888.8888 already has a decimal point, so it passes the format
			// check unchanged, and all four indicators stay lit for test_interval milliseconds.
			if ((_COMx.IsOpen) && (test))
			{
				ClearScreen();
				ShowValue(8888.8888);
				SetDisplayStatus(true, true, true, true);

				System.Threading.Thread.Sleep(test_interval);
			}
			// Runs even without the test, leaving 0.00 with the None indicator.
			ShowWait();
			return _COMx.IsOpen;
		}

		public override void Close()
		{
			if (_COMx == null) return;
			if (_COMx.IsOpen)
			{
				_COMx.Close();
			}
            // Nulling the port makes a later Open create a fresh SerialPort.
            _COMx = null;
            IsOpen = false;
		}

		public override void ShowWait()
		{
			if (IsOpen == false) return;
			ShowValue(0, NumberType.None, true);
		}

		public override void Reset()
		{
			byte[] d = new byte[2] { cmd_ESC, 0x40 };
			if (IsOpen == false) return;
			// Writes are serialized on the port object so commands from different threads are not
			// interleaved.
			lock (_COMx)
			{
				_COMx.Write(d, 0, d.Length);
			}
		}

		public override void ClearScreen()
		{
			byte[] d = new byte[] { cmd_CLR };
			if (IsOpen == false) return;
			lock (_COMx)
			{
				_COMx.Write(d, 0, d.Length);
			}
		}

		public override int DisplayText(string as_status, string as_text)
		{
			double ld_value = 0;

			// Non-numeric text is ignored and returns 1; numeric text is parsed and shown like a
			// double.
			if (base_function.IsNumber(as_text)==false) return 1;
			
			ld_value=double.Parse(as_text);
			return DisplayText(as_status, ld_value);
		}

		/// <summary>
		/// Unknown status strings map to None, so the amount is still shown with no indicator; this
		/// overload always returns 0.
		/// </summary>
		public override int DisplayText(string as_status, double as_value)
		{
			NumberType lnt_type;

            switch (as_status)
            {
                case "单价":
                    lnt_type = NumberType.Danjia;
                    break;
                case "总计":
                    lnt_type = NumberType.Zongji;
                    break;
                case "付款":
                    lnt_type = NumberType.Shoukuan;
                    break;
                case "找钱":
                case "找零":
                    lnt_type = NumberType.Zhaoling;
                    break;
                default:
			        lnt_type = NumberType.None;
			        break;
            }
			ShowValue(as_value, lnt_type);
			return 0;
		}

		public override void ShowValue(double value)
		{
			ShowValue(value, NumberType.None);
		}

		public virtual void ShowValue(double value, NumberType type)
		{
			ShowValue(value, type, true);
		}

        public virtual void ShowValue(string value, NumberType type)
        {
            // Allows at most 8 integer and 7 decimal digits; a minus sign or an exponent throws,
            // and the check runs even when the port is closed.
            if (Regex.IsMatch(value, @"^\d{1,8}(\.\d{1,7})?$") == false)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (IsOpen == false) return;

            // Sends the indicator command first, so the status changes before the new number.
            ShowStatus(type);
            // 20 bytes is exactly enough: 3 header bytes, at most 16 value characters (8 digits, a
            // point and 7 digits) and the CR.
            byte[] data = new byte[20];
            int length = 0;
            data[length++] = cmd_ESC;
            data[length++] = (byte)'Q';
            data[length++] = (byte)'A';
            byte[] temp = System.Text.Encoding.ASCII.GetBytes(value);
            Array.Copy(temp, 0, data, length, temp.Length);
            length += temp.Length;
            data[length++] = byte_CR;
            lock (_COMx)
            {
                _COMx.Write(data, 0, length);
            }
        }

		public virtual void ShowValue(double value, NumberType type, bool default2)
		{
			// With default2 set, whole numbers get padding: 0 becomes "0.00", 1234567 becomes
			// "1234567.0", and 12345678 stays as is. Values that already hold a point are left
			// alone.
			string str = value.ToString();
            if (default2)
            {
                int p = str.IndexOf('.');
                if (p == -1)
                {
                    if (str.Length < 7)
                        str += ".00";
                    else if (str.Length < 8)
                        str += ".0";
                }
            }
			ShowValue(str, type);
		}

		public virtual void ShowStatus(NumberType t)
		{
			// Valid values are the ASCII digits '0' to '4' that NumberType defines; the enum value
			// itself is the byte sent.
			if (t < NumberType.Min || t > NumberType.Max)
			{
				throw new ArgumentOutOfRangeException();
			}

			if (IsOpen == false) return;

			byte[] d = new byte[] { cmd_ESC, (byte)'s', (byte)t };
			lock (_COMx)
			{
				_COMx.Write(d, 0, d.Length);
			}
		}

		public override int SetDisplayStatus(string as_status)
		{
			NumberType lnt_type;

			switch (as_status)
			{
				case "单价": lnt_type = NumberType.Danjia; break;
				case "总计": lnt_type = NumberType.Zongji; break;
				case "付款": lnt_type = NumberType.Shoukuan; break;
				case "找钱":
				case "找零": lnt_type = NumberType.Zhaoling; break;
				default: lnt_type = NumberType.None; break;
			}

			if (lnt_type < NumberType.Min || lnt_type > NumberType.Max)
			{
				throw new ArgumentOutOfRangeException();
			}

			// Returns 1 when the port is closed and 0 after the command is written.
			if (IsOpen == false) return 1;

			byte[] d = new byte[] { cmd_ESC, (byte)'s', (byte)lnt_type };
			lock (_COMx)
			{
				_COMx.Write(d, 0, d.Length);
			}
			return 0;
		}

		public override int SetDisplayStatus(bool danjia, bool zongji, bool shoukuan, bool zhaoling)
		{
			// STX and 'L', followed by one '1' or '0' per indicator in the order danjia, zongji,
			// shoukuan, zhaoling.
			byte[] d = new byte[] { 
				cmd_STX, 
				(byte)'L', 
				danjia ? (byte)'1' : (byte)'0', 
				zongji ? (byte)'1' : (byte)'0', 
				shoukuan ? (byte)'1' : (byte)'0', 
				zhaoling ? (byte)'1' : (byte)'0' 
			};
			if (IsOpen == false) return 1;
			lock (_COMx)
			{
				_COMx.Write(d, 0, d.Length);
			}
			return 0;
		}
		#endregion

		#region inherented types
		/// <summary>
		/// Min and Max alias the first and last values so range checks follow the enum; None and
		/// Min share '0'.
		/// </summary>
		public enum NumberType : byte { Min = (byte)'0', None = (byte)'0', Danjia = (byte)'1', Zongji = (byte)'2', Shoukuan = (byte)'3', Zhaoling = (byte)'4', Max = (byte)'4' };
		#endregion
	}
}
