/*
 * Drives a scale through native functions exported by SensorDll.dll. Open connects at the
 * inherited baud rate and records the result in IsConnected. GetWeight reads one comma-separated
 * reply and parses its net weight. While parsing, it waits on the shared IsWorking flag so that
 * readings take turns. is1info1 builds the same five-field text from callback arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace Jalmevik.Forest.Maxpos.DeviceInterface {
    public class n_device_scale_vtop : n_device_scale {
        
        /// <summary>
        /// Callback signature that the native __SetCallBackFunc and __Config functions accept.
        /// </summary>
        public delegate void SensorInfo(double NetWeight, double Tare, double Grossweight, int Mode, int DecimalDigit, int UnitChar, int OldAd, int FilterAd, int ZeroAd, int WeightAd, int flag);

        public delegate void is1info(string status,string sign,string weight,string unit,int flag);
        
        [DllImportAttribute("SensorDll.dll", EntryPoint="__Close")]
        public static extern bool __Close();
        
        [DllImportAttribute("SensorDll.dll", EntryPoint="__GetWeight")]
        public static extern string __GetWeight();
        
        [DllImportAttribute("SensorDll.dll", EntryPoint="__Zero")]
        public static extern bool __Zero(string Id);
        
        [DllImportAttribute("SensorDll.dll", EntryPoint="__Tare")]
        public static extern bool __Tare(string Id);
        
        [DllImportAttribute("SensorDll.dll", EntryPoint="__Open")]
        public static extern bool __Open(string CommName, int BaudRate);
        
        [DllImportAttribute("SensorDll.dll", EntryPoint="__SetCallBackFunc")]
        public static extern void __SetCallBackFunc(string funcId, SensorInfo funcInfo);
        
        [DllImportAttribute("SensorDll.dll", EntryPoint="__Config")]
        public static extern void __Config(int Retrycnt, int TimeOut, bool Debug, SensorInfo ErrorInfo, SensorInfo RecInfo, SensorInfo opboxInfo, SensorInfo leadinfo, is1info IS1Info, SensorInfo PotInfo);
        
        public n_device_scale_vtop() {
        }
        
        public override bool Open(string port) {
            // brate defaults to 9600 in the base class. Set it before Open to use another rate.
            bool lb_ret = __Open(port, this.brate);
            this.IsConnected = lb_ret;
            return  lb_ret;
        }
        
        public override bool Config() {

            return true;
        }

        public override double GetWeight(){
            
			string weightInfo = __GetWeight();
			// A valid reply has exactly five comma-separated fields: field 0 is the status and
			// field 2 is the weight.
			string[] weightArray = weightInfo.Split(',');
			
				
			this.status = "";
			try{
				// Busy-waits in 50 ms steps until no other reading holds the flag, then takes it.
				// The finally block always releases it.
				while(this.IsWorking){
					System.Threading.Thread.Sleep(50);
				}
				this.IsWorking = true;
				this.WeigthInfo = weightInfo;
				
				if(weightArray.Length != 5){
					return -1;
				}
				// A status field of "S" is replaced by a fixed text. Any other status is kept as
				// it was received.
				this.status = weightArray[0] == "S" ? "正常":weightArray[0];
				weightInfo = weightArray[2];
				// Drops one leading zero. For example, the reply "S,+,00.500,kg,0" gives the field
				// "00.500", which becomes "0.500" and parses to 0.5.
				if(weightInfo.StartsWith("00."))
					weightInfo = weightInfo.Substring(1);
				
				if(base_function.IsNumber(weightInfo)){
					this.NetWeight = double.Parse(weightInfo);
					return this.NetWeight;
				}else{
					return -1;
				}
			}catch{
			}finally{
				System.Threading.Thread.Sleep(50);
				this.IsWorking = false;
			}
			// Only reached after an exception is swallowed. It then returns the last stored
			// NetWeight, or -1.
			if(this.status == "S"){
                
				return this.NetWeight;
			}else{
				return -1;
			}
		}
        
        private void is1info1(string status, string sign, string weight, string unit, int flag) {
            // Joins the values in the same five-field order that GetWeight splits.
            this.WeigthInfo = status + "," + sign + "," + weight + "," + unit + "," + flag;
        }
    }
}
