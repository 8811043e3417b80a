/*
 * Reads and writes a membership card number on an M1 S50 card through a USB reader driven by
 * MWRF32.DLL. Every card operation runs the same driver sequence (request, anticollision, select,
 * key authentication, read or write, halt) against the address of one block in sector 15. The
 * reader handle lives in innerdevid: dev_id opens it on demand and reopens it when a probe fails,
 * and resetDevice or the finalizer closes it. Read tries the default key first and then the schema
 * key, and Write moves the sector onto the schema keys before writing the encoded number.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Text;
using Jalmevik;

namespace Maxvip
{
	/// <summary>
	/// BabyU010设备类。
	/// </summary>
	public class DeviceBabyU010 : VipDevice
	{
		/// <summary>
		/// Values rf_request reports for the card in the field; readBlock and writeBlock accept
		/// only M1_S50.
		/// </summary>
		private enum CardType : short
		{
			UNKNOWN = 0x0000,
			/// <summary>
			/// M1型S50卡片。
			/// </summary>
			M1_S50 = 0x0004,
			/// <summary>
			/// M1型S70卡片。
			/// </summary>
			M1_S70 = 0x0002,
			/// <summary>
			/// 透明卡片
			/// </summary>
			ML = 0x0010
		}
		private enum RequestMode : byte
		{
			/// <summary>
			/// 天线范围内，未进入休眠状态的卡
			/// </summary>
			IDLE = 0x00,
			/// <summary>
			/// 天线范围内，全部卡
			/// </summary>
			ALL = 0x01,
			/// <summary>
			/// 找到未中断收发的卡
			/// </summary>
			SPECIFIED = 0x02,
		}
		/// <summary>
		/// The card number is kept in sector 15, block 0, and that sector's control block is block
		/// 3.
		/// </summary>
		private const int sec_num = 15;
		private const int block_num = 0;
		private byte[] defaultKey = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
		private byte[] schemaKeyA = MaxvipSchema.GetM1S5SchemaKeyA();
		private byte[] schemaKeyB = MaxvipSchema.GetM1S5SchemaKeyB();

		private const string DLLNAME = "MWRF32.DLL";

		[DllImport(DLLNAME, EntryPoint = "rf_init")]
		private static extern int rf_openusb();
		[DllImport(DLLNAME, EntryPoint = "rf_exit")]
		private static extern short rf_closeusb(int devid);
		[DllImport(DLLNAME, EntryPoint = "rf_get_status")]
		private static extern short rf_get_status(int devid, [Out] byte[] buffer);
		[DllImport(DLLNAME, EntryPoint = "rf_srd_snr")]
		private static extern short rf_srd_snr(int devid, int len, [Out] byte[] buffer);
		[DllImport(DLLNAME, EntryPoint = "rf_beep")]
		private static extern short rf_beep(int devid, int xsec);

		[DllImport(DLLNAME, EntryPoint = "rf_card")]
		private static extern short rf_card(int devid, RequestMode mode, out int sn);
		[DllImport(DLLNAME, EntryPoint = "rf_request")]
		private static extern short rf_request(int devid, RequestMode mode, out CardType type);
		[DllImport(DLLNAME, EntryPoint = "rf_anticoll")]
		private static extern short rf_anticoll(int devid, byte bc, out int sn);
		[DllImport(DLLNAME, EntryPoint = "rf_select")]
		private static extern short rf_select(int devid, int sn, out byte size);
		[DllImport(DLLNAME, EntryPoint = "rf_authentication_key")]
		private static extern short rf_authentication_key(int devid, RequestMode mode
		                                                  , byte addr, byte[] key);
		[DllImport(DLLNAME, EntryPoint = "rf_read")]
		private static extern short rf_read(int devid, byte addr, [Out] byte[] data);
		[DllImport(DLLNAME, EntryPoint = "rf_write")]
		private static extern short rf_write(int devid, byte addr, [In] byte[] data);
		[DllImport(DLLNAME, EntryPoint = "rf_halt")]
		private static extern short rf_halt(int devid);

		private int innerdevid = 0;
		/// <summary>
		/// Probes an open handle by reading 16 bytes with rf_srd_snr and reopens the reader when
		/// the probe returns non-zero. If reopening does not yield a positive id it throws VIP code
		/// 1, carrying the probe's error code, which is 0 when there was no handle yet.
		/// </summary>
		private int dev_id {
			get
			{
				int errcode = 0;
				if (innerdevid <= 0 || (errcode = rf_srd_snr(innerdevid, 16, new byte[16])) != 0)
				{
					innerdevid = rf_openusb();
					Debug.Print("rf_openusb: {0}", innerdevid);
					VipDeviceException.Check(innerdevid > 0, 1, errcode, "无法连接读写器。");
				}
				return innerdevid;
			}
		}

		/// <summary>
		/// Closes the reader handle when the object is collected.
		/// </summary>
		~DeviceBabyU010()
		{
			resetDevice();
		}

		/// <summary>
		/// Beeps once on success and twice, 100 ms apart, on failure.
		/// </summary>
		public override void Beep(bool okay)
		{
			CheckHashValue();

			int devid = dev_id;
			rf_beep(devid, 5);
			if (!okay)
			{   //出错时，发出两声。
				if (devid > 0)
				{
					Thread.Sleep(100);
					rf_beep(devid, 5);
				}
			}
		}

		/// <summary>
		/// A failure of code 5 (key authentication) with the default key is retried with
		/// schemaKeyA. Code 5 on the retry means CardNotSupport, and any other code is cast
		/// directly to VipDeviceStatus.
		/// </summary>
		public override VipDeviceStatus Read(out string card_id)
		{
			CheckHashValue();

			card_id = null;
			byte[] data = null;
			try
			{
				data = readBlock(sec_num, block_num, defaultKey);
			}
			catch (VipDeviceException ex)
			{
				if (ex.VipCode == 5)
				{
					try
					{
						data = readBlock(sec_num, block_num, schemaKeyA);
					}
					catch (VipDeviceException ex2)
					{
						return ex2.VipCode == 5 ? VipDeviceStatus.CardNotSupport : (VipDeviceStatus)ex2.VipCode;
					}
				}
				else
				{   //不支持或读卡失败
					return (VipDeviceStatus)ex.VipCode;
				}
			}

			card_id = MaxvipSchema.DecodeM1S5Block(data);
			// An empty decoded string means the block was readable but holds no membership number.
			return card_id == string.Empty ? VipDeviceStatus.CardNotMaxvip : VipDeviceStatus.OK;
		}

		public override VipDeviceStatus Write(string card_id)
		{
			CheckHashValue();

			// The new control block carries schemaKeyA in its first six bytes, so block 0 must
			// then be authenticated with schemaKeyA.
			writeBlock(sec_num, block_num + 3, defaultKey, getVipCtrlBlock());

			byte[] data = MaxvipSchema.EncodeM1S5Block(card_id);
			writeBlock(sec_num, block_num, schemaKeyA, data);
			return VipDeviceStatus.OK;
		}

		public override object Invoke(string method, params object[] args)
		{
			CheckHashValue();

			// Method names are matched case-insensitively; args are cast without checks, so wrong
			// types or counts throw here.
			switch (method.ToUpper())
			{
				case "GETDEVICEMODEL":
					return getDeviceModel();
				case "GETDEVICESTATUS":
					return getDeviceStatus();
				case "RESETDEVICE":
					resetDevice();
					return null;
				case "ERASESECTOR15":
					eraseSector15();
					return null;
				case "READBLOCK":
					return readBlock((int)args[0], (int)args[1], args[2] as byte[]);
				case "WRITEBLOCK":
					writeBlock((int)args[0], (int)args[1], args[2] as byte[], args[3] as byte[]);
					return null;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Reads one 16-byte block, authenticating with the given key. Each failed step throws
		/// VipDeviceException with its own code: 2 wrong card, 3 serial, 4 select, 5 key, 6 read.
		/// The halt result is only logged.
		/// </summary>
		private byte[] readBlock(int secnum, int blocknum, byte[] keya)
		{
			if (secnum < 0 || secnum > sec_num || blocknum < 0 || blocknum > 3) throw new ArgumentOutOfRangeException();
			int devid = dev_id;
			// Absolute block address: sector 15, block 0 gives 60; block 3 gives 63.
			byte addr = (byte)(secnum * 4 + blocknum);
			int errcode = 0;

			CardType type = CardType.UNKNOWN;
			errcode = rf_request(devid, RequestMode.ALL, out type);
			Debug.Print("rf_request: {0}, {1}", errcode, type);
			VipDeviceException.Check(errcode == 0 && type == CardType.M1_S50, 2, errcode, "无效卡片。");

			int sn = 0;
			errcode = rf_anticoll(devid, 0, out sn);
			Debug.Print("rf_anticoll: {0}, {1:x8}", errcode, sn);
			VipDeviceException.Check(errcode == 0, 3, errcode, "获取卡片序列号失败。");

			byte size = 0;
			errcode = rf_select(devid, sn, out size);
			Debug.Print("rf_select: {0}, {1}", errcode, size);
			VipDeviceException.Check(errcode == 0, 4, errcode, "选卡失败。");

			errcode = rf_authentication_key(devid, RequestMode.ALL, addr, keya);
			Debug.Print("rf_authentication_key: {0}", errcode);
			VipDeviceException.Check(errcode == 0, 5, errcode, "密码认证失败。");

			byte[] data = new byte[16];
			errcode = rf_read(devid, addr, data);
			Debug.Print("rf_read: {0}", errcode);
			VipDeviceException.Check(errcode == 0, 6, errcode, "读取数据失败。");

			errcode = rf_halt(devid);
			Debug.Print("rf_halt: {0}", errcode);

			return data;
		}

		/// <summary>
		/// Writes one block through the same sequence as readBlock, with code 7 for a failed write.
		/// </summary>
		private void writeBlock(int secnum, int blocknum, byte[] keya, byte[] data)
		{
			if (secnum < 0 || secnum > sec_num || blocknum < 0 || blocknum > 3) throw new ArgumentOutOfRangeException();
			if (data.Length > 16) throw new ArgumentOutOfRangeException();

			int devid = dev_id;
			byte addr = (byte)(secnum * 4 + blocknum);
			int errcode = 0;

			CardType type = CardType.UNKNOWN;
			errcode = rf_request(devid, RequestMode.ALL, out type);
			Debug.Print("rf_request: {0}, {1}", errcode, type);
			VipDeviceException.Check(errcode == 0 && type == CardType.M1_S50, 2, errcode, "无效卡片。");

			int sn = 0;
			errcode = rf_anticoll(devid, 0, out sn);
			Debug.Print("rf_anticoll: {0}, {1:x8}", errcode, sn);
			VipDeviceException.Check(errcode == 0, 3, errcode, "获取卡片序列号失败。");

			byte size = 0;
			errcode = rf_select(devid, sn, out size);
			Debug.Print("rf_select: {0}, {1}", errcode, size);
			VipDeviceException.Check(errcode == 0, 4, errcode, "选卡失败。");

			errcode = rf_authentication_key(devid, RequestMode.ALL, addr, keya);
			Debug.Print("rf_authentication_key: {0}", errcode);
			VipDeviceException.Check(errcode == 0, 5, errcode, "密码认证失败。");

			byte[] buffer = null;
			// Data shorter than 16 bytes is zero-padded, for example 10 bytes become 10 data bytes
			// plus 6 zeros.
			if (data.Length < 16)
			{
				buffer = new byte[16];
				data.CopyTo(buffer, 0);
			}
			else
			{
				buffer = data;
			}
			errcode = rf_write(devid, addr, buffer);
			Debug.Print("rf_write: {0}", errcode);
			VipDeviceException.Check(errcode == 0, 7, errcode, "写入数据失败。");

			errcode = rf_halt(devid);
			Debug.Print("rf_halt: {0}", errcode);
		}

		/// <summary>
		/// Builds a control block with defaultKey in bytes 0-5 and 10-15 around fixed bytes 6-9.
		/// </summary>
		private byte[] getDefaultCtrlBlock()
		{
			byte[] block = new byte[16];
			defaultKey.CopyTo(block, 0);
			block[6] = 0xFF; block[7] = 0x07; block[8] = 0x80; block[9] = 0x69;
			defaultKey.CopyTo(block, 10);
			return block;
		}

		/// <summary>
		/// Same layout as getDefaultCtrlBlock, but with schemaKeyA in bytes 0-5 and schemaKeyB in
		/// bytes 10-15.
		/// </summary>
		private byte[] getVipCtrlBlock()
		{
			byte[] block = new byte[16];
			schemaKeyA.CopyTo(block, 0);
			block[6] = 0xFF; block[7] = 0x07; block[8] = 0x80; block[9] = 0x69;
			schemaKeyB.CopyTo(block, 10);
			return block;
		}

		private object getDeviceModel()
		{
			byte[] devinfo = new byte[20];
			// The driver's return code is only logged; the 20 bytes are decoded as text either
			// way.
			int errcode = rf_get_status(dev_id, devinfo);
			Debug.Print("rf_get_status: {0}, {1}", errcode, BitConverter.ToString(devinfo));
			return Encoding.Default.GetString(devinfo);
		}

		/// <summary>
		/// Returns a text status instead of throwing: "\nDEV\n" plus the id when the reader cannot
		/// be opened, "+\n" plus the serial when a card answers, or "\nWAIT\n" plus the error code
		/// otherwise.
		/// </summary>
		private object getDeviceStatus()
		{
			// Unlike dev_id, this opens the handle without probing an existing one.
			if (innerdevid <= 0)
			{
				Debug.Print("rf_openusb<check>: ...");
				innerdevid = rf_openusb();
				Debug.Print("rf_openusb<check>: {0}", innerdevid);
				if (innerdevid <= 0) return "\nDEV\n" + innerdevid;
			}

			int sn = 0;
			int errcode = rf_card(innerdevid, RequestMode.ALL, out sn);
			if (errcode == 0)
				return "+\n" + sn + "\n";
			else
				return "\nWAIT\n" + errcode;
		}

		private void resetDevice()
		{
			if (innerdevid > 0)
			{
				rf_closeusb(innerdevid);
			}
			Debug.Print("rf_closeusb: {0}", innerdevid);
			innerdevid = 0;
		}

		/// <summary>
		/// Returns sector 15 to the default control block and zeroes blocks 0-2.
		/// </summary>
		private void eraseSector15()
		{
			int secnum = sec_num;
			byte[] data = new byte[16];

			try
			{
				writeBlock(secnum, block_num + 3, schemaKeyA, getDefaultCtrlBlock());
			}
			catch (VipDeviceException ex)
			{
				// A code 5 failure means the sector did not accept schemaKeyA, and the erase
				// continues with the default key.
				if (ex.VipCode != 5) throw;
			}

			for (int i = 0; i < 3; i++)
			{
				writeBlock(secnum, block_num + i, defaultKey, data);
			}
		}
	}
}
