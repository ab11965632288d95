/*
 * Reads and sets the four fan channels, each at its own register: the base command plus the fan
 * index. Reads go through the GetFanControl delegate, which Patch points at either the plain
 * reader or the checksum reader. Writes always use the plain FanControl layout. The public helpers
 * limit normal use to fans 2 and 3, while the factory-mode calls accept 0 to 3.
 */
using System;
using System.Runtime.InteropServices;
using EDispNetLib.Converters;
using Library.Interface;
using ManagedNvApi;

namespace Library.Hardware.RTX30
{
    public partial class iCX3Ctrl : II2cDevice2
    {
		#region FanControl
		public delegate bool GetFanControlFunc(int fanIndex, out FanModeFW fanMode, out byte dutyStatus, out UInt16 rpmStatus);

		/// <summary>
		/// Reads fan fanIndex from register 0x50 + fanIndex, so fan 2 is read from 0x52. Indexes of
		/// MAX_FAN (4) or more return false.
		/// </summary>
		private bool GetFanControlOriginal(int fanIndex, out FanModeFW fanMode, out byte dutyStatus, out UInt16 rpmStatus)
		{
			var ret = false;
			var cmd = Command.FanControl;
			fanMode = FanModeFW.Default;
			dutyStatus = 0;
			rpmStatus = 0;

			if (!IsInitialized) { return ret; }

			if (fanIndex >= MAX_FAN)
			{
				return ret;
			}

			var protocol = new FanControlProtocol();
			ret = NormalRead((byte)((byte)cmd + fanIndex), ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(FanControlProtocol)) - 1))
			{
				fanMode = protocol.FanMode;
				dutyStatus = protocol.DutyStatus;
				rpmStatus = protocol.RpmStatus;
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		private bool GetFanControlChecksum(int fanIndex, out FanModeFW fanMode, out byte dutyStatus, out UInt16 rpmStatus)
		{
			var ret = false;
			var cmd = Command.FanControlChecksumGet;
			fanMode = FanModeFW.Default;
			dutyStatus = 0;
			rpmStatus = 0;

			if (!IsInitialized) { return ret; }

			if (fanIndex >= MAX_FAN)
			{
				return ret;
			}

			// Fan 3 is folded onto index 2, so fans 2 and 3 both read the checksum register 0x54 +
			// 2 = 0x56.
			if (fanIndex == 3)
			{
				fanIndex -= 1;
			}

			var protocol = new FanControlProtocolChecksum();
			ret = NormalRead((byte)((byte)cmd + fanIndex), ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(FanControlProtocolChecksum)) - 1) && protocol.IsVerified)
			{
				fanMode = protocol.FanMode;
				dutyStatus = protocol.DutyStatus;
				rpmStatus = protocol.RpmStatus;
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Writes mode, RPM offset and duty to 0x50 + fanIndex. The protocol's status fields are
		/// left at zero.
		/// </summary>
		public bool SetFanControl(int fanIndex, FanModeFW fanMode, byte duty = 0, UInt16 rpmOffset = 0)
		{
			var ret = false;
			var cmd = Command.FanControl;

			if (!IsInitialized) { return ret; }

			if (fanIndex >= MAX_FAN)
			{
				return ret;
			}

			var protocol = new FanControlProtocol(fanMode, rpmOffset, duty);
			ret = NormalWrite((byte)((byte)cmd + fanIndex), protocol);

			return ret;
		}

		/// <summary>
		/// This helper and the others below act only on fans 2 and 3, and return false for any
		/// other index without touching the device.
		/// </summary>
		public bool GetAuto(int fanIndex, ref FanModeFW fanMode)
		{
			bool ret = false;

			if (fanIndex == 2 || fanIndex == 3)
			{
				ret = GetFanControl(fanIndex, out fanMode, out _, out _); 
			}

			return ret;
		}

		public bool SetAuto(int fanIndex)
		{
			bool ret = false;

			if (fanIndex == 2 || fanIndex == 3)
			{
				// Automatic here means GpuRpmOffset mode, with the offset and duty left at 0.
				ret = SetFanControl(fanIndex, FanModeFW.GpuRpmOffset);
			}

			return ret;
		}

		public bool GetFanSpeed(int fanIndex, ref byte fanSpeed)
		{
			bool ret = false;

			if (fanIndex == 2 || fanIndex == 3)
			{
				ret = GetFanControl(fanIndex, out _, out fanSpeed, out _);
			}

			return ret;
		}

		public bool SetFanSpeed(int fanIndex, byte duty)
		{
			bool ret = false;

			if (fanIndex == 2 || fanIndex == 3)
			{
				ret = SetFanControl(fanIndex, FanModeFW.RpmSetting, duty);
			}

			return ret;
		}

		/// <summary>
		/// Factory variant that accepts fans 0 to 3.
		/// </summary>
		public bool SetFanSpeedFactoryMode(int fanIndex, byte duty)
		{
			bool ret = false;

			if (fanIndex >= 0 && fanIndex <= 3)
			{
				ret = SetFanControl(fanIndex, FanModeFW.RpmSetting, duty);
			}

			return ret;
		}

		public bool GetFanTachometer(int fanIndex, ref UInt16 tachometer)
		{
			bool ret = false;

			if (fanIndex == 2 || fanIndex == 3)
			{
				ret = GetFanControl(fanIndex, out _, out _, out tachometer);
			}

			return ret;
		}

		public bool GetFanTachometerFactoryMode(int fanIndex, ref UInt16 tachometer)
		{
			bool ret = false;

			if (fanIndex >= 0 && fanIndex <= 3)
			{
				ret = GetFanControl(fanIndex, out _, out _, out tachometer);
			}

			return ret;
		}
		#endregion
	}
}
