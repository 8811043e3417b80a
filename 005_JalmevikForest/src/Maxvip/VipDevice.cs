using System;

namespace Maxvip
{
	/// <summary>
	/// What a card reader answers. The codes 1-7 of VipDeviceException map onto the values
	/// from Disconnected on (DeviceBabyU010 casts them).
	/// </summary>
	public enum VipDeviceStatus
	{
		Success = 0,
		Disconnected = 1,
		InvalidDevice = 2,
		NoCard = 3,
		CardNotSupport = 4,
		CardNotMaxvip = 5,
		Failure = 6,
		Fail = 7,
		OK = Success,
		Falied = Failure,
	}

	/// <summary>A reader error: VipCode is the step that failed (1-7), ErrorCode the driver's.</summary>
	public class VipDeviceException : Exception
	{
		public int VipCode { get; }
		public int ErrorCode { get; }

		public VipDeviceException(int vipCode, int errorCode, string message) : base(message)
		{
			VipCode = vipCode;
			ErrorCode = errorCode;
		}

		public static void Check(bool condition, int vipCode, int errorCode, string message)
		{
			if (!condition) throw new VipDeviceException(vipCode, errorCode, message);
		}
	}

	/// <summary>
	/// A member-card reader. Value is the licence code of the reader software, set by the
	/// program; DeviceType names the reader class (e.g. "Maxvip.DeviceBabyU010") and Current
	/// is its one instance. A reader checks the licence (CheckHashValue) before it works.
	/// </summary>
	public abstract class VipDevice
	{
		private static VipDevice _current;
		private static readonly object Lock = new object();

		public static string Value { get; set; } = string.Empty;
		public static string DeviceType { get; set; } = string.Empty;

		public static VipDevice Current
		{
			get
			{
				lock (Lock)
				{
					if (_current == null || _current.GetType().FullName != DeviceType)
					{
						Type type = Type.GetType(DeviceType) ?? typeof(VipDevice).Assembly.GetType(DeviceType);
						if (type == null) throw new VipDeviceException(2, 0, "无效的读卡设备:" + DeviceType);
						_current = (VipDevice)Activator.CreateInstance(type);
					}
					return _current;
				}
			}
		}

		public abstract VipDeviceStatus Read(out string card_id);
		public abstract VipDeviceStatus Write(string card_id);
		public abstract object Invoke(string name, params object[] args);
		public abstract void Beep(bool okay);

		/// <summary>
		/// The licence check: the code in Value is verified by the vendor's scheme, which the
		/// suite does not hold, so no code passes it.
		/// </summary>
		protected void CheckHashValue()
		{
			throw new VipDeviceException(2, 0, "读卡设备未授权:" + Value);
		}
	}
}
