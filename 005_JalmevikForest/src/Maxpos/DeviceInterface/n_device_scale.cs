/*
 * Defines the scale device base class and a factory that picks a concrete driver by name. Callers
 * get a device from GetDevice, then call Open, GetWeight and Close through the virtual methods.
 * The base methods only return fixed values: true, or -1 as the "no reading" result of GetWeight.
 */
using System;
namespace Jalmevik.Forest.Maxpos.DeviceInterface {
	public class n_device_scale {
		public n_device_scale() {
		}
		
		public static n_device_scale GetDevice(string devname,string as_port){
			n_device_scale lstr_device = null;
			// The match ignores case, so "vtop" also selects the driver. A null devname throws
			// here. Any name other than VTOP yields null.
			switch(devname.ToUpper()){
				case "VTOP":
					lstr_device = new n_device_scale_vtop();
					break;
				default:
					lstr_device = null;
					break;
			}
			// The port is set only on a real device, because an unknown name returns null.
			if(lstr_device != null)
				lstr_device.DevicePort = as_port;
			
			return lstr_device;
		}
		
		public string DeviceType = string.Empty;
		
		public string DevicePort = "NUL";
		public int brate = 9600;
		public bool IsConnected = false;
		
		public bool IsWorking = false;
		public string status = string.Empty;
		public string unit = string.Empty;
		
		public double NetWeight = 0;
		public double Tare = 0;
		public double Grossweight = 0;
		
		public string WeigthInfo = string.Empty;
		
		public virtual bool Config(){
			return true;
		}
		
		public virtual bool Open(){
			// Uses the port that GetDevice stored, or "NUL" if none was set.
			return Open(this.DevicePort);
		}
		
		public virtual bool Open(string port){
			return true;
		}

        public virtual double GetWeight(){
			return -1;
		}
		
		public virtual bool Close(){
			return true;
		}
	}
}
