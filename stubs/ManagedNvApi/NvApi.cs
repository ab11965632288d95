// Stand-in for NVIDIA's driver API (ManagedNvApi), which is not on these machines, and the board
// behind it: one GPU whose subsystem vendor is 0x3842, and on its I2C bus (port 1) one simulated
// controller at address 90 (SimulatedController.cs). Only the members that the library calls.
namespace ManagedNvApi
{
	public class NvApi
	{
		private const int BusPort = 1;
		private const byte ControllerAddress = 90;

		public static NvApi Instance { get; } = new NvApi();

		public bool IsInitialized
		{
			get { return true; }
		}

		public uint GpuCount
		{
			get { return 1; }
		}

		/// <summary>
		/// The controller on the bus; a test or the example puts readings into it.
		/// </summary>
		public SimulatedController Controller { get; private set; } = new SimulatedController();

		/// <summary>
		/// Starts over with a fresh controller.
		/// </summary>
		public void ResetController()
		{
			Controller = new SimulatedController();
		}

		public bool getPCIIdentifiers(uint gpuIndex, ref uint deviceId, ref uint subSystemId, ref uint revisionId, ref uint extDeviceId)
		{
			var ret = false;

			if (gpuIndex >= GpuCount) { return ret; }

			deviceId = 0x220410DE;
			subSystemId = 0x38813842;
			revisionId = 0xA1;
			extDeviceId = 0x2204;
			ret = true;

			return ret;
		}

		public bool getNormalRead(uint gpuIndex, byte slaveAddr, byte reg, byte[] data, int portId)
		{
			var ret = IsController(gpuIndex, slaveAddr, portId);

			if (ret)
			{
				Controller.Read(reg, data);
			}

			return ret;
		}

		public bool setNormalWrite(uint gpuIndex, byte slaveAddr, byte reg, byte[] data, int portId)
		{
			var ret = IsController(gpuIndex, slaveAddr, portId);

			if (ret)
			{
				Controller.Write(reg, data);
			}

			return ret;
		}

		private bool IsController(uint gpuIndex, byte slaveAddr, int portId)
		{
			return gpuIndex < GpuCount && portId == BusPort && slaveAddr == ControllerAddress;
		}
	}
}
