/*
 * Holds the controller's limits, state and constructor. The constructor sets IsInitialized only
 * when the NvApi library is initialized, the GPU index is in range, the low 16 bits of the board's
 * subsystem ID match the expected value, and a first ReadInformation succeeds. That read also
 * rebinds the reader delegates, after which write enable is requested.
 */
using System;
using Library.Interface;
using ManagedNvApi;

namespace Library.Hardware.RTX30
{
    public partial class iCX3Ctrl : II2cDevice2, II2cDevice
    {
		private const int MAX_LED_ZONE = 4;
		private const int MAX_FAN = 4;
		private const int MAX_ANIMATION = 9;
		private const int MAX_PICTURE = 16;
		private const int MAX_DISPLAY_ID = 16;
		private const int LIGHTBAR_LED_MAX = 60;
		/// <summary>
		/// SECTOR_SIZE equals BLOCK_SIZE * BLOCK_COUNT (32 * 1024 = 32768), so each firmware sector
		/// is written as exactly 1024 blocks.
		/// </summary>
		private const int SECTOR_SIZE = 32768;
		private const int BLOCK_SIZE = 32;
		public const int BLOCK_COUNT = 1024;
		private const int MAX_SECTOR_COUNT = 6;
		/// <summary>
		/// Equals MAX_SECTOR_COUNT * SECTOR_SIZE (6 * 32768), the largest file UpdateFirmware
		/// accepts.
		/// </summary>
		private const int MAX_APCODE_SIZE = 196608;
		private const int RETRY_COUNT = 10;
		/// <summary>
		/// Firmware sector n, counted from zero, is addressed at AP_BASE + n * SECTOR_SIZE.
		/// </summary>
		private const uint AP_BASE = 32768u;
		private const int _tryCount = 100;
		private const int _tryCountRead = 5;
		private const int PulseColorMax = 7;
		private const int ColorStackColorMax = 7;
		/// <summary>
		/// Payload size of one external SPI page.
		/// </summary>
		public const int WriteDataSize = 256;

		private uint _gpuCount;
		private int _portId;
		private NvApi _nvapi;

		/// <summary>
		/// These four delegates are bound to the original readers by the constructor, and Patch
		/// rebinds them after a successful ReadInformation.
		/// </summary>
		public GetAllThermistorOffsetTemperatureFunc GetAllThermistorOffsetTemperature;
		public GetFanControlFunc GetFanControl;
		public ReadVoltagesFunc ReadVoltages;
		public ReadOLEDTempFunc ReadOLEDTemp;

		/// <summary>
		/// Progress index: the global block number during UpdateFirmware, or the chunk number
		/// during UpdateFlashData.
		/// </summary>
		public event EventHandler<int> FirmwareUpdating;

		public int LightbarLedMax
		{
			get { return LIGHTBAR_LED_MAX; }
		}

		public uint GpuIndex
		{
			get;
			private set;
		}

		public bool IsInitialized
		{
			get;
			private set;
		}

		/// <summary>
		/// Reads the EnableWrite register each time it is queried. It is true only for a Length 4
		/// reply whose first data byte is 0xFC.
		/// </summary>
		public bool IsWriteEnabled
		{
			get
			{
				var ret = false;
				var cmd = Command.EnableWrite;

				if (!IsInitialized) { return ret; }

				var protocol = new EnableWriteProtocol();
				ret = NormalRead((byte)cmd, ref protocol);
				if (ret && protocol.Length == 4)
				{
					ret = protocol.Data[0] == 0xFC;
				}

				return ret;
			}
		}

		public iCX3Ctrl(uint gpuIndex, byte slaveAddr = 90, int portId = 1)
		{
			_nvapi = NvApi.Instance;
			_gpuCount = _nvapi.GpuCount;
			_portId = portId;
			GpuIndex = gpuIndex;
			// Binds the four delegates to the original readers before any device access. The empty
			// protocol's version 0.0 never selects the checksum readers.
			Patch(new InformationProtocol());

			if (_nvapi.IsInitialized && gpuIndex < _gpuCount)
			{
				uint deviceId = 0, subSystemId = 0, revisionId = 0, extDeviceId = 0;
				_nvapi.getPCIIdentifiers(gpuIndex, ref deviceId, ref subSystemId, ref revisionId, ref extDeviceId);

				// Check the subsystem vendor of the board
				IsInitialized = (subSystemId & 0xFFFF) == 0x3842;
			}

			SlaveAddr = slaveAddr;

			if (IsInitialized)
			{
				// A failed ReadInformation clears IsInitialized, so every later call guarded by it
				// returns false.
				IsInitialized = ReadInformation(out _, out _, out _, out _);
				if (IsInitialized)
				{
					EnableWrite(true);
				}
			}

			if (IsInitialized)
			{
				initialSpeedRange();
			}
		}
    }
}
