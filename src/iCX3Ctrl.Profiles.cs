/*
 * Profile commands, each sending a ProfileFlashProtocol whose fourth data byte repeats the command
 * code. Each pauses after a successful write: 120 ms after saves and 10 ms after loads. The LED
 * and OLED default loaders pair a save-to-flash command with a LoadProfileFromFlash reload.
 * ReadAll4MUXState reads eight MUX state bytes in one reply.
 */
using EDispNetLib.Converters;
using Library.Interface;
using System.Timers;
using ManagedNvApi;

namespace Library.Hardware.RTX30
{
    public partial class iCX3Ctrl
    {
		public bool SaveNowProfile()
		{
			var ret = false;
			var cmd = Command.SaveNowProfile;

			if (!IsInitialized) { return ret; }

			var protocol = new ProfileFlashProtocol((byte)cmd);
			ret = NormalWrite((byte)cmd, protocol);

			if (ret)
			{
				System.Threading.Thread.Sleep(120);
			}

			return ret;
		}

		public bool LoadDefaultProfile()
		{
			var ret = false;
			var cmd = Command.LoadDefaultProfile;

			if (!IsInitialized) { return ret; }

			var protocol = new ProfileFlashProtocol((byte)cmd);
			ret = NormalWrite((byte)cmd, protocol);

			if (ret)
			{
				System.Threading.Thread.Sleep(10);
			}

			return ret;
		}

		public bool LoadLEDDefaultProfile()
		{
			return loadDefaultProfile(Command.SaveDefaultLEDProfileToFlash);
		}

		public bool LoadOLEDDefaultProfile()
		{
			return loadDefaultProfile(Command.SaveDefaultOLEDProfileToFlash);
		}

		/// <summary>
		/// The reload is sent only after the first write succeeds and the 120 ms wait ends; a
		/// failed first write skips it.
		/// </summary>
		private bool loadDefaultProfile(Command command)
		{
			var ret = false;

			if (!IsInitialized) { return ret; }

			// Save Command
			var protocol = new ProfileFlashProtocol((byte)command);
			ret = NormalWrite((byte)command, protocol);

			if (ret)
			{
				System.Threading.Thread.Sleep(120);

				// Reload Command
				var reloadCmd = Command.LoadProfileFromFlash;
				protocol = new ProfileFlashProtocol((byte)reloadCmd);
				ret = NormalWrite((byte)reloadCmd, protocol);

				if (ret)
				{
					System.Threading.Thread.Sleep(10);
				}
			}

			return ret;
		}

		public bool SaveDefaultProfiletoFlash()
		{
			var ret = false;
			var cmd = Command.SaveDefaultProfiletoFlash;

			if (!IsInitialized) { return ret; }

			var protocol = new ProfileFlashProtocol((byte)cmd);
			ret = NormalWrite((byte)cmd, protocol);

			if (ret)
			{
				System.Threading.Thread.Sleep(10);
			}

			return ret;
		}

		public bool ReadAll4MUXState(ref byte OV_NV1, ref byte OV_NV2, ref byte OV_MS1, ref byte OV_MS2, ref byte OV_FB1, ref byte OV_FB2,
			ref byte LL_NV, ref byte LL_MS)
		{
			var ret = false;
			var cmd = Command.All4MUXState;

			if (!IsInitialized) { return ret; }

			// The refs are copied even when the read fails, so check the return value before using
			// them.
			var protocol = new All4MUXState();
			ret = NormalRead((byte)cmd, ref protocol);
			LL_NV = protocol.LL_NV;
			LL_MS = protocol.LL_MS;
			OV_FB1 = protocol.OV_FB1;
			OV_FB2 = protocol.OV_FB2;
			OV_MS1 = protocol.OV_MS1;
			OV_MS2 = protocol.OV_MS2;
			OV_NV1 = protocol.OV_NV1;
			OV_NV2 = protocol.OV_NV2;

			return ret;
		}
	}
}
