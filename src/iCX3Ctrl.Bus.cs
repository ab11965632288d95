/*
 * Reads and writes controller registers over the GPU's I2C bus through `_nvapi`, at `SlaveAddr` on
 * `_portId`. Single bytes and marshalled classes are sent, the classes turned to bytes by
 * `StructToByteArrayConverter`. A failed bus call is retried after a pause. Each bus call runs
 * under the static lock, and every method returns `false` before touching the bus when
 * `IsInitialized` is `false`.
 */
using EDispNetLib.Converters;
using Library.Interface;
using System.Timers;
using ManagedNvApi;


namespace Library.Hardware.RTX30
{
    public partial class iCX3Ctrl
	{
		/// <summary>
		/// Static, so every instance on every GPU shares the bus lock.
		/// </summary>
		private static readonly object _locker = new object();

		public byte SlaveAddr
		{
			get;
			set;
		}

		/// <summary>
		/// The enable argument is ignored; this always saves the current profile.
		/// </summary>
		public bool ApplyToFlash(bool enable)
		{
			return SaveNowProfile();
		}

		#region Base write and read function
		public bool EnableWrite(bool enable = true)
		{
			var ret = false;
			var cmd = Command.EnableWrite;

			if (!IsInitialized) { return ret; }

			var protocol = new EnableWriteProtocol(enable);
			// The acknowledgement is fetched by reading back the same command register that was
			// just written.
			ret = NormalWrite((byte)cmd, protocol);
			if (ret)
			{
				ret = NormalRead((byte)cmd, ref protocol);
				if (ret && protocol.Length == 4)
				{
					// The first data byte must be 0xFC after enabling or 0xFE after disabling; a
					// reading of any other length keeps the read's success as the result.
					ret = protocol.Data[0] == (enable ? 0xFC : 0xFE);
				}
			}

			return ret;
		}
		public bool EnableWriteNV(bool enable)
		{
			return false;
		}
		public bool NormalRead(byte reg, ref byte data)
		{
			var ret = false;

			if (!IsInitialized) { return ret; }

			for (int tryCount = 0; tryCount < _tryCount; tryCount++)
			{
				var dataBytes = new byte[1];
				// Only the bus call is locked, so the pauses between attempts don't hold up other
				// instances.
				lock (_locker)
				{
					ret = _nvapi.getNormalRead(GpuIndex, SlaveAddr, reg, dataBytes, _portId);
				}

				if (ret)
				{
					// On failure `data` keeps its previous value.
					data = dataBytes[0];
					break;
				}
				System.Threading.Thread.Sleep(50);
			}

			return ret;
		}
		public bool NormalWrite(byte reg, byte data, bool bRetry = true)
		{
			var ret = false;

			if (!IsInitialized) { return ret; }

			// With `bRetry` `false` there is one attempt and no retry.
			int retry = bRetry ? _tryCount : 1;
			for (int tryCount = 0; tryCount < retry; tryCount++)
			{
				var dataBytes = new byte[1] { data };
				lock (_locker)
				{
					ret = _nvapi.setNormalWrite(GpuIndex, SlaveAddr, reg, dataBytes, _portId);
				}

				if (ret)
				{
					break;
				}

				System.Threading.Thread.Sleep(50);
			}

			return ret;
		}

		public bool NormalRead<T>(byte reg, ref T data)
		{
			var ret = false;

			if (!IsInitialized) { return ret; }

			// The current value of data fixes the buffer size, so it must be a fully sized
			// instance with its arrays allocated.
			var dataBytes = StructToByteArrayConverter.Serialize(data);
			// Reads use their own attempt count and a shorter 5 ms pause.
			for (int tryCount = 0; tryCount < _tryCountRead; tryCount++)
			{
				lock (_locker)
				{
					ret = _nvapi.getNormalRead(GpuIndex, SlaveAddr, reg, dataBytes, _portId);
				}

				if (ret)
				{
					// Deserialized only on success, so `data` is left unchanged when every attempt
					// fails.
					data = StructToByteArrayConverter.Deserialize<T>(dataBytes);
					break;
				}

				System.Threading.Thread.Sleep(5);
			}

			return ret;
		}

		public bool NormalWrite<T>(byte reg, T data, bool bRetry = true)
		{
			var ret = false;

			if (!IsInitialized) { return ret; }

			int retry = bRetry ? _tryCount : 1;
			for (int tryCount = 0; tryCount < retry; tryCount++)
			{
				// Serialized again on each retry, which gives the same bytes each time.
				var dataBytes = StructToByteArrayConverter.Serialize(data);

				lock (_locker)
				{
					ret = _nvapi.setNormalWrite(GpuIndex, SlaveAddr, reg, dataBytes, _portId);
				}

				if (ret)
				{
					break;
				}
				System.Threading.Thread.Sleep(50);
			}

			return ret;
		}

		#endregion											   																		 
	}
}
