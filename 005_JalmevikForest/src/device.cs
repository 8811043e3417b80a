/*
 * Wraps several card and barcode readers behind one base class that implements the Maxvip
 * VipDevice contract. A device is created in one of two ways: the static factory maps a device
 * name (read from an options file section, or given directly) to a subclass, or the constructor
 * reads its own settings from a section named by a type code. The inherited Read and Write route
 * into the virtual of_read and of_write, which each subclass overrides. The HCE subclass talks to
 * a native library and opens lazily: every read or write first runs CheckOpen, which calls
 * OpenPort, and OpenPort skips all work while the devopen flag is set. Two subclasses do not touch
 * hardware here and forward to VipDevice.Current instead.
 */
using System;
using ls.win32;
using System.Text;
using Maxvip;

namespace Jalmevik.Forest
{
    /// <summary>
    /// Base device whose virtual hooks report Success or 0 without doing anything, so a subclass
    /// overrides only the operations its hardware supports and inherits harmless defaults for the
    /// rest.
    /// </summary>
    public class n_device_make : VipDevice
    {
        public string DeviceType = string.Empty;
        public string DeviceName = string.Empty;
        public string DevicePort = "USB";
        /// <summary>
        /// Fallback options file used by Init when the path passed to it is empty or does not exist
        /// on disk.
        /// </summary>
        public string IniFile = "make.ini";

        /// <summary>
        /// Numeric port parsed from the Port text in the options file; it stays 0 when that text is
        /// not a number after the "com" prefix is removed.
        /// </summary>
        public int Port = 0;
        /// <summary>
        /// Shared by OpenPort and Close in the HCE subclass: it is set only after every open step
        /// succeeds and cleared by Close, and while it is true OpenPort returns at once.
        /// </summary>
        public bool devopen = false;

        public string Errmsg = string.Empty;

        public int baud = 9600;

        /// <summary>
        /// Only the exact, case-sensitive codes STR, NFC, BAR and IC lead to Init; any other value,
        /// including the empty default, leaves DeviceType empty and opens nothing.
        /// </summary>
        public n_device_make(string as_type = "")
        {
            string ls_Type = as_type;
            if (ls_Type != "STR" && ls_Type != "NFC" && ls_Type != "BAR" && ls_Type != "IC") return;
            this.DeviceType = as_type;
            // The bool from Init is discarded, so the object is built even when the port failed to
            // open.
            this.Init(as_type);
        }

        ~n_device_make()
        {
            this.devopen = false;
        }


        /// <summary>
        /// Returns null when the path is empty or the file is missing; otherwise reads DeviceName
        /// and Port from the section named as_type. Example: Port "COM3" becomes "com3", then "3",
        /// then 3; Port "USB" becomes "usb", is not numeric, and the port stays 0.
        /// </summary>
        public static object GetDevice(string as_type, string as_inifile = "make.ini")
        {
            string ls_devicename = string.Empty;
            int ll_port = 0;
            
            if ((as_inifile == string.Empty)) return null;
            if (!System.IO.File.Exists(as_inifile))return null;
            OptionCarry loc = new OptionCarry(as_inifile);
            ls_devicename = loc.GetString(as_type, "DeviceName");
            string devport = loc.GetString(as_type,"Port").ToLower().Replace("com","");
            if (base_function.IsNumber(devport)) ll_port = int.Parse(devport);
            // For BAR the name from the file is replaced, so a barcode section always maps to the
            // barcode subclass whatever DeviceName says.
            if (as_type == "BAR") ls_devicename = "BAR";
            return GetDevice(ls_devicename, ll_port);
        }

        /// <summary>
        /// Matches the name case-insensitively through ToUpper and returns null for unknown names.
        /// Only the HCE branch opens a port before returning; the other branches return unopened
        /// instances. The result is typed object, so callers must cast it.
        /// </summary>
        public static object GetDevice(string devname, int ai_port)
        {
            switch (devname.ToUpper())
            {
                case "HCE300":
                case "HCE302H":
                case "HCE302":
                    n_device_make_hce hce = new n_device_make_hce();
                            // The result of Init is ignored; on failure devopen stays false, so
                            // the next read or write retries the whole open sequence through
                            // CheckOpen.
                            hce.Init(ai_port);
                    return hce;                    
                case "RF-EYE-U010-CY":
                case "RF-U010":
                case "U010":
                    n_device_make_mw mw = new n_device_make_mw();
                    return mw;
                case "RF-EYE-U010":
                    n_device_make_u010_mem rfu010 = new n_device_make_u010_mem();
                    return rfu010;
                case "BAR":
                    n_device_make_bar bar = new n_device_make_bar();
                    return bar;
                default:
                    return null;
            }

        }

        /// <summary>
        /// Falls back to the IniFile field when aIniFile is empty or missing, and the fallback's
        /// existence is not checked. Settings come from the section named as_Type. The method
        /// returns true only when OpenPort reports Success.
        /// </summary>
        public virtual bool Init(string as_Type, string aIniFile = "")
        {
            if ((aIniFile==string.Empty ||!System.IO.File.Exists(aIniFile)))
            {
                aIniFile = IniFile;
            }            
            OptionCarry loc= new OptionCarry(aIniFile);
            this.DeviceName = loc.GetString(as_Type,this.DeviceName);
            this.DevicePort = loc.GetString(as_Type,"Port");
            // Lowercasing before Replace lets "COM5", "Com5" and "com5" all reduce to "5".
            string devport = this.DevicePort.ToLower().Replace("com","");
            if (base_function.IsNumber(devport)) this.Port = int.Parse(devport);
            if (this.OpenPort(this.Port) != VipDeviceStatus.Success) return false;
            return true;
        }

        /// <summary>
        /// Port is stored before opening, so a later CheckOpen reopens the same port.
        /// </summary>
        public virtual bool Init(int ai_port=0)
        {
            this.Port = ai_port;
            if (this.OpenPort(ai_port) != VipDeviceStatus.Success) return false;
            return true;            
        }

        /// <summary>
        /// Base hooks succeed without doing any work; subclasses without hardware rely on these
        /// defaults.
        /// </summary>
        public virtual VipDeviceStatus OpenPort(int li_port)
        {
            return VipDeviceStatus.Success;
        }

        public virtual VipDeviceStatus of_write(string as_data)
        {
            return VipDeviceStatus.Success;
        }

        public virtual VipDeviceStatus of_read(ref string as_data)
        {
            return VipDeviceStatus.Success;
        }

        public virtual VipDeviceStatus CheckOpen()
        {
            return VipDeviceStatus.Success;
        }

        /// <summary>
        /// Close, Break and Reset return integer codes rather than VipDeviceStatus; the base
        /// versions return 0.
        /// </summary>
        public virtual int Close()
        {
            return 0;
        }

        public virtual int Break()
        {
            return 0;
        }

        public virtual int Reset()
        {
            return 0;
        }

        #region v8
        /// <summary>
        /// card_id is cleared first, so the out value is defined even when an override of of_read
        /// leaves it unchanged.
        /// </summary>
        override public VipDeviceStatus Read(out string card_id)
        {
            card_id = string.Empty;
            return of_read(ref card_id);
        }

        override public VipDeviceStatus Write(string card_id)
        {
            return of_write(card_id);
        }

        /// <summary>
        /// Invoke always returns null here and Beep does nothing; no subclass in this file
        /// overrides either.
        /// </summary>
        override public object Invoke(string method, params object[] args)
        { return null; }

        override public void Beep(bool okay)
        { }

        #endregion
    }

    /// <summary>
    /// Barcode device: OpenPort reports Success whether or not devopen is set, and of_write only
    /// runs the open check before returning Success.
    /// </summary>
    public class n_device_make_bar : n_device_make
    {
        public override VipDeviceStatus OpenPort(int li_port)
        {
            if (this.devopen) return VipDeviceStatus.Success;
            return VipDeviceStatus.Success;
        }

        public override VipDeviceStatus CheckOpen()
        {
            return this.OpenPort(this.Port);
        }

        public override VipDeviceStatus of_write(string as_data)
        {
            VipDeviceStatus ret = this.CheckOpen();
            if (ret != VipDeviceStatus.Success) return ret;
            return VipDeviceStatus.Success;
        }
    }

    /// <summary>
    /// HCE reader bound to entry points in HCE300_API.DLL; every wrapper below treats a native
    /// return of 0 as success and any other value as an error.
    /// </summary>
    public class n_device_make_hce : n_device_make
    {
        [System.Runtime.InteropServices.DllImport("HCE300_API.DLL")]
        public static extern int HCE300_Open(int ComPort);

        [System.Runtime.InteropServices.DllImport("HCE300_API.DLL")]
        public static extern int HCE300_Close();

        [System.Runtime.InteropServices.DllImport("HCE300_API.DLL")]
        public static extern int HCE300_Read(int InTrackNo, byte[] InReadBuf);

        [System.Runtime.InteropServices.DllImport("HCE300_API.DLL")]
        public static extern int HCE300_Write(int InTrackNo, string InWriteData);

        [System.Runtime.InteropServices.DllImport("HCE300_API.DLL")]
        public static extern int HCE300_SetTrack2Density(int InBPI);

        [System.Runtime.InteropServices.DllImport("HCE300_API.DLL")]
        public static extern int HCE300_Break();

        [System.Runtime.InteropServices.DllImport("HCE300_API.DLL")]
        public static extern int HCE300_Reset(int ResetWay);

        [System.Runtime.InteropServices.DllImport("HCE300_API.DLL")]
        public static extern int HCE300_SetRecordFormat(int InFormat);

        /// <summary>
        /// Returns at once while devopen is set. Otherwise it closes any earlier native session,
        /// opens the given port, then sets track 2 density and record format to 0. The first
        /// nonzero result returns Failure with devopen still false, so the next CheckOpen repeats
        /// every step from the close.
        /// </summary>
        public override VipDeviceStatus OpenPort(int li_port)
        {
            if (this.devopen) return VipDeviceStatus.Success;
            int ret;
            HCE300_Close();
            ret = HCE300_Open(li_port);
            if (ret != 0) return VipDeviceStatus.Failure;
            ret = HCE300_SetTrack2Density(0);
            if (ret != 0) return VipDeviceStatus.Failure;
            ret = HCE300_SetRecordFormat(0);
            if (ret != 0) return VipDeviceStatus.Failure;
            this.devopen = true;
            return VipDeviceStatus.Success;
        }

        /// <summary>
        /// Reuses the Port field that Init stored, so Init must run before the first read or write.
        /// </summary>
        public override VipDeviceStatus CheckOpen()
        {
            return this.OpenPort(this.Port);
        }

        /// <summary>
        /// After the open check, reads track number 2 into a 256-byte buffer; a nonzero native
        /// result returns VipDeviceStatus.Falied and leaves as_data unchanged.
        /// </summary>
        public override VipDeviceStatus of_read(ref string as_data)
        {
            string ls_ret = string.Empty;
            VipDeviceStatus ret = this.CheckOpen();
            if (ret != VipDeviceStatus.Success) return ret;
            byte[] ReadBuf = new byte[256];
            int ret2;
            ret2 = HCE300_Read(2, ReadBuf);
            if (ret2 != 0) return VipDeviceStatus.Falied;
            int i = 0;
            // Stops at the first zero byte to find the text length. Example: bytes '1','2','3',0
            // give i = 3 and the text "123". If no zero byte is found, all 256 bytes are decoded.
            for (; i < ReadBuf.Length; i++)
            {
                if (((int)(ReadBuf[i])) == 0) break;
            }
            // Decodes with Encoding.Default, so the result depends on the runtime's default
            // encoding.
            as_data = System.Text.Encoding.Default.GetString(ReadBuf, 0, i);
            return VipDeviceStatus.Success;
        }

        public override VipDeviceStatus of_write(string as_data)
        {
            VipDeviceStatus ret = this.CheckOpen();
            if (ret != VipDeviceStatus.Success) return ret;
            int ret2;
            // Writes the whole string to track number 2 through default string marshaling; any
            // nonzero result is reported as Failure.
            ret2 = HCE300_Write(2, as_data);

            if (ret2 != 0)
            {
                return VipDeviceStatus.Failure;
            }
            return VipDeviceStatus.Success;
        }

        /// <summary>
        /// The code from HCE300_Break is overwritten, so only HCE300_Close's code is returned.
        /// devopen is cleared even if closing fails, so the next CheckOpen runs the full open
        /// sequence again.
        /// </summary>
        public override int Close()
        {
            int liCom = 0;
            liCom = HCE300_Break();
            liCom = HCE300_Close();
            this.devopen = false;
            return liCom;
        }

        /// <summary>
        /// Unlike Close, this leaves devopen set, so later calls do not reopen the port.
        /// </summary>
        public override int Break()
        {
            int liCom = 0;
            liCom = HCE300_Break();
            return liCom;
        }

        /// <summary>
        /// Passes reset mode 0 and returns the native code unchanged; devopen is not touched.
        /// </summary>
        public override int Reset()
        {
            int ret;
            ret = HCE300_Reset(0);
            return ret;
        }
    }

    /// <summary>
    /// Performs no port handling of its own: the base OpenPort and CheckOpen still report Success,
    /// and reads and writes go to whatever device VipDevice.Current holds.
    /// </summary>
    public class n_device_make_mw : n_device_make
    {
        public override VipDeviceStatus of_write(string as_data)
        {
            // Returns the status from VipDevice.Current unchanged.
            return Maxvip.VipDevice.Current.Write(as_data);
        }

        public override VipDeviceStatus of_read(ref string as_data)
        {
            return Maxvip.VipDevice.Current.Read(out as_data);
        }
    }

    /// <summary>
    /// Declares entry points in mwhrf_bj.dll, while its read and write forward to VipDevice.Current
    /// in the same way as the mw subclass.
    /// </summary>
    public class n_device_make_u010_mem : n_device_make
    {
        #region

        /// <summary>
        /// These imports use StdCall and set SetLastError, so Marshal.GetLastWin32Error is valid
        /// right after a call. Byte arrays are passed as pointers to buffers the caller allocates,
        /// so the caller must size them for what the native side writes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int rf_usbopen();
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_usbclose(int icdev);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_beep(int icdev, int msec);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_get_status(int icdev, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] state);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_load_key(int icdev, int mode, int secnr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] keybuff);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_load_key_hex(int icdev, int mode, int secnr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] keybuff);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short a_hex([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] asc, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] hex, int len);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short hex_a([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] hex, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] asc, int len);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_reset(int icdev, int msec);
        /// <summary>
        /// tagtype, snr and size are out parameters filled by the native call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_request(int icdev, int mode, out ushort tagtype);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_anticoll(int icdev, int bcnt, out uint snr);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_select(int icdev, uint snr, out byte size);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_card(int icdev, int mode, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] snr);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_authentication(int icdev, int mode, int secnr);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_authentication_2(int icdev, int mode, int keynr, int blocknr);

        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_read(int icdev, int blocknr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] databuff);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_read_hex(int icdev, int blocknr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] databuff);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_write_hex(int icdev, int blocknr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] databuff);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_write(int icdev, int blocknr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] databuff);
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_halt(int icdev);
        /// <summary>
        /// Both key arrays and the five integer arguments go straight to the native call unchecked.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("mwhrf_bj.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern short rf_changeb3(int icdev, int sector, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] keya, int B0, int B1, int B2, int B3, int Bk, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] keyb);

        #endregion

        /// <summary>
        /// Returns the write status from VipDevice.Current unchanged; no port is opened here.
        /// </summary>
        public override VipDeviceStatus of_write(string as_data)
        {
            return Maxvip.VipDevice.Current.Write(as_data);
        }

        /// <summary>
        /// as_data is taken from VipDevice.Current.Read's out value, which replaces any value
        /// passed in.
        /// </summary>
        public override VipDeviceStatus of_read(ref string as_data)
        {
            return Maxvip.VipDevice.Current.Read(out as_data);
        }
    }
}
