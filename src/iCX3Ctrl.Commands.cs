/*
 * Wraps each device register in a method that builds a packed protocol object and then either
 * sends it with NormalWrite or fills it with NormalRead. Before trusting a reply, most readers
 * check its Length byte against the marshalled size minus one. Most public calls return false at
 * once while IsInitialized is off. UpdateFirmware chains the lower calls into a flashing sequence:
 * confirm IAP mode, enable writes, then for each 32 KB sector erase it, set and confirm its
 * address, reset the checksum and stream 32-byte blocks with a checksum check after each, and
 * finally enter AP mode. ReadInformation also rebinds four reader delegates through Patch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using EDispNetLib.Converters;
using Library.Interface;
using System.Timers;
using ManagedNvApi;


namespace Library.Hardware.RTX30
{
    public partial class iCX3Ctrl
    {
		/// <summary>
		/// Reads the 32-byte loop-back register into buffers. The list is cleared and refilled only
		/// when the read succeeds and the reply's Length byte equals the marshalled size minus one,
		/// that is 33 - 1 = 32. On any other outcome buffers keeps its previous contents.
		/// </summary>
		public bool ReadLoopBack(List<byte> buffers)
		{
			var ret = false;
			var cmd = Command.LoopBack;

			if (!IsInitialized) { return ret; }

			var protocol = new LoopBackProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(LoopBackProtocol)) - 1))
			{
				buffers.Clear();
				buffers.AddRange(protocol.Data);
				ret = true;
			}

			return ret;
		}

		/// <summary>
		/// Sends the list to the loop-back register through LoopBackProtocol. That class always
		/// sends 32 data bytes: shorter input is zero-padded, and input longer than 32 bytes is not
		/// copied at all, so 32 zeros go out.
		/// </summary>
		public bool WriteLoopBack(List<byte> buffers)
		{
			var ret = false;
			var cmd = Command.LoopBack;

			if (!IsInitialized) { return ret; }

			var protocol = new LoopBackProtocol(buffers.ToArray());
			ret = NormalWrite((byte)cmd, protocol);

			return ret;
		}

		/// <summary>
		/// Erases the application area. It writes the fixed four-byte key to the EraseAP register,
		/// waits 120 ms and reads the same register back. A full-length reply must then carry 0xFC
		/// as its first data byte.
		/// </summary>
		public bool EraseAP()
		{
			var ret = false;
			var cmd = Command.EraseAP;

			if (!IsInitialized) { return ret; }

			var protocol = new FourCommandProtocol(new byte[4] { 0x35, 0xEB, 0xEB, 0x55 });
			ret = NormalWrite((byte)cmd, protocol);

			// Wait ap erase complete
			if (ret)
			{
				// The single read-back below comes only after this fixed pause. It is made once,
				// with no further retry.
				System.Threading.Thread.Sleep(120);
				ret = NormalRead((byte)cmd, ref protocol);
				if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(FourCommandProtocol)) - 1))
				{
					ret = protocol.Data[0] == 0xFC;
				}
			}

			return ret;
		}

		/// <summary>
		/// Erases one application sector, numbered 1 to MAX_SECTOR_COUNT (6). Index 0 or 7 is
		/// rejected before any bus traffic. The index travels as the second key byte. After a 200
		/// ms wait the reply must start with 0xFC and echo the same index: EraseSector(3) expects
		/// Data[0] = 0xFC and Data[1] = 3. UpdateFirmware passes index + 1, so its zero-based loop
		/// maps onto these one-based numbers.
		/// </summary>
		public bool EraseSector(int index)
		{
			var ret = false;
			var cmd = Command.EraseSector;

			if (!IsInitialized || index < 1 || index > MAX_SECTOR_COUNT) { return ret; }

			var protocol = new FourCommandProtocol(new byte[4] { 0xBA, (byte)index, 0xEB, 0x55 });
			ret = NormalWrite((byte)cmd, protocol);

			// Wait sector erase complete
			if (ret)
			{
				System.Threading.Thread.Sleep(200);
				ret = NormalRead((byte)cmd, ref protocol);
				if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(FourCommandProtocol)) - 1))
				{
					ret = (protocol.Data[0] == 0xFC) && (protocol.Data[1] == index);
				}
			}

			return ret;
		}

		/// <summary>
		/// Reads the value that UpdateFirmware compares with its own byte sum, from the five-byte
		/// EraseChecksum register. Data[0] must be 0xFC, and Data[1..4] hold the uint in
		/// BitConverter's host byte order. Any other reply returns false and sets checksum to 0.
		/// </summary>
		public bool ReadChecksum(out uint checksum)
		{
			var ret = false;
			var cmd = Command.EraseChecksum;
			checksum = 0;

			if (!IsInitialized) { return ret; }

			var protocol = new FiveCommandProtocol();
			ret = NormalRead((byte)cmd, ref protocol);

			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(FiveCommandProtocol)) - 1) &&	protocol.Data[0] == 0xFC)
			{
				checksum = BitConverter.ToUInt32(protocol.Data, 1);
			}
			else
			{
				ret = false;
			}

			return ret;
		}
		/// <summary>
		/// Writes a new start value to the same checksum register: 0xBA followed by the four bytes
		/// of checksum in host byte order. UpdateFirmware calls it with 0 at the start of each
		/// sector, so the device value and the local sum restart together.
		/// </summary>
		public bool ResetChecksum(uint checksum)
		{
			var ret = false;
			var cmd = Command.EraseChecksum;

			if (!IsInitialized) { return ret; }

			var bytes = BitConverter.GetBytes(checksum);
			if(bytes.Length != 4) { return ret; }

			var protocol = new FiveCommandProtocol(new byte[5]
			{
				0xBA, bytes[0], bytes[1], bytes[2], bytes[3]
			});
			ret = NormalWrite((byte)cmd, protocol);

			return ret;
		}

		/// <summary>
		/// Reads back the current flash write address as four bytes in host byte order.
		/// UpdateFirmware compares it with the value it just set, to confirm that SetFlashAddress
		/// took effect before it writes a sector.
		/// </summary>
		public bool GetFlashAddress(out uint address)
		{
			var ret = false;
			var cmd = Command.FlashAddress;
			address = 0;

			if (!IsInitialized) { return ret; }

			var protocol = new FourCommandProtocol();
			ret = NormalRead((byte)cmd, ref protocol);

			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(FourCommandProtocol)) - 1))
			{
				address = BitConverter.ToUInt32(protocol.Data, 0);
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Writes the address as its four BitConverter bytes to the FlashAddress register.
		/// GetFlashAddress decodes with the same byte order, so a successful round trip compares
		/// equal.
		/// </summary>
		public bool SetFlashAddress(uint address)
		{
			var ret = false;
			var cmd = Command.FlashAddress;

			if (!IsInitialized) { return ret; }

			var bytes = BitConverter.GetBytes(address);
			if (bytes.Length == 4)
			{
				var protocol = new FourCommandProtocol(bytes);
				ret = NormalWrite((byte)cmd, protocol);
			}

			return ret;
		}

		/// <summary>
		/// Reads 32 bytes from the FlashData register and replaces the contents of buffers whenever
		/// the read succeeds. Unlike most readers here, it does not check the Length byte.
		/// </summary>
		public bool GetFlashData(List<byte> buffers)
		{
			var ret = false;
			var cmd = Command.FlashData;

			if (!IsInitialized) { return ret; }

			var protocol = new LoopBackProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret)
			{
				buffers.Clear();
				buffers.AddRange(protocol.Data);
			}

			return ret;
		}

		/// <summary>
		/// Writes one block of up to 32 bytes to FlashData, zero-padded by LoopBackProtocol. A byte
		/// sum over the padded block equals the sum over the real bytes, so UpdateFirmware sums
		/// only the real ones. The 5 ms pause after a successful write comes before the caller's
		/// checksum read.
		/// </summary>
		public bool SetFlashData(List<byte> buffers)
		{
			var ret = false;
			var cmd = Command.FlashData;

			if (!IsInitialized) { return ret; }

			var protocol = new LoopBackProtocol(buffers.ToArray());
			ret = NormalWrite((byte)cmd, protocol);

			if (ret)
			{
				System.Threading.Thread.Sleep(5);
			}

			return ret;
		}

		/// <summary>
		/// Writes the fixed key to the FlashAPComplete register and waits 500 ms when the write
		/// succeeds. UpdateFirmware calls it last, after every sector has passed its final checksum
		/// read.
		/// </summary>
		public bool EnterAPMode()
		{
			var ret = false;
			var cmd = Command.FlashAPComplete;

			if (!IsInitialized) { return ret; }

			var protocol = new FourCommandProtocol(new byte[4] { 0xAA, 0xEB, 0x55, 0x66 });
			ret = NormalWrite((byte)cmd, protocol);

			if(ret)
			{
				System.Threading.Thread.Sleep(500);
			}

			return ret;
		}

		/// <summary>
		/// Sends the same four-byte key as EnterAPMode, but to the FlashAPBreak register, then
		/// waits 500 ms before returning. UpdateFirmware reads the product ID again right after
		/// this call.
		/// </summary>
		public bool EnterIAPMode()
		{
			var ret = false;
			var cmd = Command.FlashAPBreak;

			if (!IsInitialized) { return ret; }

			var protocol = new FourCommandProtocol(new byte[4] { 0xAA, 0xEB, 0x55, 0x66 });
			ret = NormalWrite((byte)cmd, protocol);

			if (ret)
			{
				System.Threading.Thread.Sleep(500);
			}

			return ret;
		}

		/// <summary>
		/// Reads the IAP and AP size limits and the sector and page sizes. The out values are
		/// filled only when the reply has the full Length and its Reserved byte is 0xBA; otherwise
		/// they keep 0.
		/// </summary>
		public bool ReadConfiguration(out UInt16 iapSizeMax, out UInt16 apSizeMax, out UInt16 sectorSize, out UInt16 pageSize)
		{
			var ret = false;
			var cmd = Command.ReadConfiguration;
			iapSizeMax = 0;
			apSizeMax = 0;
			sectorSize = 0;
			pageSize = 0;

			if (!IsInitialized) { return ret; }

			var protocol = new ConfigurationProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(ConfigurationProtocol)) - 1) &&
				protocol.Reserved == 0xBA)
			{
				iapSizeMax = protocol.SizeIAP;
				apSizeMax = protocol.SizeAP;
				sectorSize = protocol.SizeSector;
				pageSize = protocol.SizePage;
			}

			return ret;
		}
		/// <summary>
		/// Writes the reset key to the ResetSystem register. After a successful write it waits 500
		/// ms before returning.
		/// </summary>
		public bool ResetSystem()
		{
			var ret = false;
			var cmd = Command.ResetSystem;
			if (!IsInitialized) { return ret; }

			var protocol = new FourCommandProtocol(new byte[4] { 0xBB, 0xEB, 0x55, 0x66 });
			ret = NormalWrite((byte)cmd, protocol);

			if (ret)
			{
				System.Threading.Thread.Sleep(500);
			}

			return ret;
		}

		/// <summary>
		/// Reads the slave address, product ID and firmware version. A reply counts only with the
		/// full Length and Reserved = 0xFC; then the outs are filled and Patch rebinds the reader
		/// delegates. The constructor uses this call to decide IsInitialized. UpdateFirmware calls
		/// it before and after the switch to IAP mode, so the delegates are rebound each time.
		/// </summary>
		public bool ReadInformation(out byte slaveAddress, out ProductID productID, out byte majorVersion, out byte minorVersion)
		{
			var ret = false;
			var cmd = Command.ReadInformation;
			slaveAddress = 0;
			productID = ProductID.Unknown;
			majorVersion = 0;
			minorVersion = 0;

			if (!IsInitialized) { return ret; }

			var protocol = new InformationProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(InformationProtocol)) - 1) && 
				protocol.Reserved == 0xFC)
			{
				slaveAddress = protocol.SlaveAddress;
				productID = protocol.ProductID;
				majorVersion = protocol.MajorVersion;
				minorVersion = protocol.MinorVersion;

				// Patch runs on every accepted reply, so the delegates follow the last product and
				// version read, including the IAP IDs seen during a firmware update.
				Patch(protocol);
			}

			return ret;
		}

		// Override functions
		private void Patch(InformationProtocol protocol)
		{
			// Start from the readers without a checksum byte; only a qualifying E223_KINGPIN
			// replaces them below. The constructor calls Patch with an empty InformationProtocol,
			// whose version 0.0 never passes the KINGPIN version check, so the originals are bound
			// there.
			GetFanControl = GetFanControlOriginal;
			GetAllThermistorOffsetTemperature = GetAllThermistorOffsetTemperatureOriginal;
			ReadOLEDTemp = ReadOLEDTempOriginal;
			ReadVoltages = ReadVoltagesOriginal;

			if(protocol.ProductID == ProductID.E223_KINGPIN)
			{
				PatchKINGPIN(protocol);
			}
		}
		/// <summary>
		/// Switches all four delegates to the checksum-verified readers when the firmware version
		/// is 1.26 or later. Version 1.25 stays on the originals, because 1 &gt; 1 and 25 &gt;= 26
		/// both fail; 1.26 and 2.0 switch. The four are rebound together, so every reader uses the
		/// same command family.
		/// </summary>
		private void PatchKINGPIN(InformationProtocol protocol)
		{
			if (protocol.MajorVersion > 1 || (protocol.MajorVersion == 1 && protocol.MinorVersion >= 26))
			{
				GetFanControl = GetFanControlChecksum;
				GetAllThermistorOffsetTemperature = GetAllThermistorOffsetTemperatureChecksum;
				ReadOLEDTemp = ReadOLEDTempChecksum;
				ReadVoltages = ReadVoltagesChecksum;
			}

		}

		/// <summary>
		/// Flashes a firmware file and reports the first failing step as a StatusCode. The steps
		/// run in a fixed order: the device must report an IAP or accepted ICX3 ID before anything
		/// is erased; write enable is requested again after the mode switch; and each sector is
		/// erased before its address is set and its checksum reset. FirmwareUpdating is raised with
		/// index * BLOCK_COUNT + block, so each full sector advances it by 1024.
		/// </summary>
		public StatusCode UpdateFirmware(string fullname)
		{
			var ret = false;

			if (!IsInitialized) { return StatusCode.STATUS_INITIALIZE_FAILED; }

			// Check IAP
			if (ReadInformation(out _, out ProductID productID, out _, out _))
			{
				// Only a device that does not already report an IAP ID is switched; one already in
				// IAP goes straight to the second check. EnableWrite is tried up to RETRY_COUNT
				// (10) times, and the first success ends the loop.
				if(productID != ProductID.IAP && productID != ProductID.IAP_KINGPIN)
				{
					for (int ii = 0; ii < RETRY_COUNT; ii++)
					{
						ret = EnableWrite();
						if (ret) { break; }
					}
					if (!ret) { return StatusCode.STATUS_ENABLE_WRITE_FAILED; }

					// Move IAP Mode
					ret = EnterIAPMode();
					if (!ret) { return StatusCode.STATUS_ENTER_IAP_MODE_FAILED; }
				}
			}
			else
			{
				return StatusCode.STATUS_READ_INFORMATION_FAILED;
			}

			// Re-read the ID after the switch. The two ICX3 IDs and the two IAP IDs are accepted,
			// E221_XC3 gets its own status, and any other ID is reported as invalid.
			ret = false;
			if (ReadInformation(out _, out ProductID currentProductID, out _, out _))
			{
				if (currentProductID == ProductID.E221_ICX3 || currentProductID == ProductID.IAP || 
					currentProductID == ProductID.E223_ICX3 || currentProductID == ProductID.IAP_KINGPIN)
				{
					ret = true;
				}
				else if (currentProductID == ProductID.E221_XC3)
				{
					return StatusCode.STATUS_ENTER_IAP_MODE_FAILED_STILL_IN_E221_XC3;
				}
				else
				{
					return StatusCode.STATUS_ENTER_IAP_MODE_FAILED_INVALID_ID;
				}
			}
			else
			{
				return StatusCode.STATUS_READ_INFORMATION_FAILED;
			}

			// File check
			if (!File.Exists(fullname)) { return StatusCode.STATUS_FILE_NOT_FOUND; }
			// The whole file is read into memory, and its length alone decides how many sectors
			// are written.
			var data = File.ReadAllBytes(fullname);
			// The sector count is rounded up. A 70000-byte file gives (70000 + 32767) / 32768 = 3,
			// and an empty file gives 0, which skips the sector loop and goes straight to
			// EnterAPMode. More than MAX_SECTOR_COUNT (6) sectors, that is more than 196608 bytes,
			// is rejected before anything is erased.
			var count = (data.Length + SECTOR_SIZE - 1) / SECTOR_SIZE;
			if (count > MAX_SECTOR_COUNT) { return StatusCode.STATUS_INVALID_FILE; }

			// Write enable is requested again here, after the mode switch, with the same ten
			// tries.
			for (int ii = 0; ii < RETRY_COUNT; ii++)
			{
				ret = EnableWrite();
				if (ret) { break; }
			}
			if (!ret) { return StatusCode.STATUS_ENABLE_WRITE_FAILED; }

			for (int index = 0; index < count; index++)
			{
				// EraseSector numbers sectors from 1, so loop index 0 erases sector 1.
				if (!EraseSector(index + 1))
				{
					return StatusCode.STATUS_ERASE_SECTOR_FAILED;
				}

				// Sector address is AP_BASE plus index * 32768; index 2 gives 32768 + 65536 =
				// 98304. The loop below sets the address and reads it back, up to RETRY_COUNT
				// times, until both agree.
				var address = (uint)((int)AP_BASE + (index * SECTOR_SIZE));
				var isAddressSet = false;
				for (int ii = 0; ii < RETRY_COUNT; ii++)
				{
					// Set the flash address
					if (SetFlashAddress(address))
					{
						// Check to be set to the flash address
						if (GetFlashAddress(out uint flashAddress))
						{
							if (address == flashAddress)
							{
								isAddressSet = true;
								break;
							}
						}
					}
				}

				if(!isAddressSet) { return StatusCode.STATUS_SET_FLASH_ADDRESS_FAILED; }

				// Reset checksum
				if (!ResetChecksum(0u)) { return StatusCode.STATUS_RESET_CHECKSUM_FAILED; }

				// Local sum of every byte sent in this sector. It restarts at 0 together with the
				// device's reset checksum, and a full sector reaches at most 32768 * 255, well
				// inside a uint.
				uint checksum = 0;
				var list = new List<byte>();
				for (int ii = 0; ii < BLOCK_COUNT; ii++)
				{
					list.Clear();
					// Offset of block ii inside the file. With 32-byte blocks, 1024 of them cover
					// exactly one 32768-byte sector.
					var offset = (index * SECTOR_SIZE) + (ii * BLOCK_SIZE);
					// The last block may be short, and a block past the end of the data gives zero
					// or less, which ends the sector. With a 70000-byte file, sector 2 starts at
					// 65536. Its block 139 starts at 69984 and carries 16 bytes; block 140 would
					// start at 70016 and stops the loop.
					var blockLength = Math.Min(BLOCK_SIZE, data.Length - offset);
					if (blockLength <= 0) { break; }

					for (int jj = 0; jj < blockLength; jj++)
					{
						list.Add(data[offset + jj]);
						checksum += data[offset + jj];
					}

					// Write 32byte
					var isSet = false;
					// Only a failed SetFlashData is retried, up to _tryCount (100) times. Once a
					// write succeeds, a failed checksum read or a mismatch ends the update at once
					// with its own status.
					for (int retry = 0; retry < _tryCount; retry++)
					{
						if (SetFlashData(list))
						{
							// Read checksum
							if (ReadChecksum(out uint chipChecksum))
							{
								// The device value must equal the running sum of all bytes sent in
								// this sector so far, not just this block.
								if (checksum == chipChecksum)
								{
									// Progress counts blocks across the whole file. Sector 1,
									// block 5 reports 1 * 1024 + 5 = 1029.
									FirmwareUpdating?.Invoke(this, (index * BLOCK_COUNT) + ii);
									isSet = true;
									break;
								}
								else
								{
									return StatusCode.STATUS_CHECKSUM_ERROR;
								}
							}
							else
							{
								return StatusCode.STATUS_READ_CHECKSUM_FAILED;
							}
						}
					}
					if(!isSet)
					{
						return StatusCode.STATUS_SET_FLASH_DATA_FAILED;
					}
				}

				// A final read after the sector's last block, repeating the check made after that
				// block before the next sector is erased.
				if (ReadChecksum(out uint sectorChecksum))
				{
					if (checksum != sectorChecksum)
					{
						return StatusCode.STATUS_CHECKSUM_ERROR;
					}
				}
				else
				{
					return StatusCode.STATUS_READ_CHECKSUM_FAILED;
				}
			}

			// ENTER AP Mode
			if (!EnterAPMode())
			{
				return StatusCode.STATUS_FLASH_AP_COMPLETE_FAILED;
			}

			return StatusCode.STATUS_SUCCESS;
		}

		/// <summary>
		/// Signature shared by the two thermistor readers. The public
		/// GetAllThermistorOffsetTemperature field holds whichever reader Patch chose.
		/// </summary>
		public delegate bool GetAllThermistorOffsetTemperatureFunc(out float[] temps);
		/// <summary>
		/// Reads nine raw thermistor words and divides each by ten, so a raw 253 becomes 25.3. The
		/// out array always has nine entries and stays all zero when the read or the length check
		/// fails.
		/// </summary>
		private bool GetAllThermistorOffsetTemperatureOriginal(out float[] thermistorTemperatures)
		{
			var ret = false;
			var cmd = Command.AllThermistorOffsetTemperature;
			thermistorTemperatures = new float[9];

			if (!IsInitialized) { return ret; }

			var protocol = new AllThermistorOffsetTemperatureProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(AllThermistorOffsetTemperatureProtocol)) - 1))
			{
				for(int ii = 0; ii < thermistorTemperatures.Length; ii++)
				{
					thermistorTemperatures[ii] = (float)(protocol.Data[ii] / 10.0);
				}
			}
			else
			{
				ret = false;
			}

			return ret;
		}
		/// <summary>
		/// Same as the original reader, but it uses the checksum command and also requires
		/// IsVerified. A payload whose bytes and checksum do not wrap to zero returns false, and
		/// the array stays all zero.
		/// </summary>
		private bool GetAllThermistorOffsetTemperatureChecksum(out float[] thermistorTemperatures)
		{
			var ret = false;
			var cmd = Command.AllThermistorOffsetTemperatureChecksum;
			thermistorTemperatures = new float[9];

			if (!IsInitialized) { return ret; }

			var protocol = new AllThermistorOffsetTemperatureChecksumProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(AllThermistorOffsetTemperatureChecksumProtocol)) - 1) && protocol.IsVerified)
			{
				for (int ii = 0; ii < thermistorTemperatures.Length; ii++)
				{
					thermistorTemperatures[ii] = (float)(protocol.Data[ii] / 10.0);
				}
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Erases 4 KB, 32 KB or 64 KB of the external SPI flash at address, which must be a
		/// multiple of that size. 0x3000 passes for Sector_4K but fails for Block_32K. After a
		/// successful write it sleeps 140 ms for 4 KB or 670 ms for the larger sizes. eraseSector
		/// then polls the status with waitBusy.
		/// </summary>
		public bool SpiEraseSector(SpiSize spiSize, uint address)
		{
			var ret = false;
			var cmd = Command.SpiEraseSector;
			uint alignSize = 0;

			switch (spiSize)
			{
				case SpiSize.Sector_4K: alignSize = 4096; break;
                case SpiSize.Block_32K: alignSize = 0x8000; break;
                case SpiSize.Block_64K: alignSize = 65536; break;
			}

			if (address % alignSize != 0)
			{
				return ret;
			}

			var protocol = new SpiEraseSectorProtocol(spiSize, address);
			ret = NormalWrite((byte)cmd, protocol);

			// Wait flash erase complete
			if (ret)
			{
				int waitMS = 0;
				switch (spiSize)
				{
					case SpiSize.Sector_4K: waitMS = 140; break;
					case SpiSize.Block_32K:
					case SpiSize.Block_64K: waitMS = 670; break;
				}

				System.Threading.Thread.Sleep(waitMS);
			}

			return ret;
		}

		/// <summary>
		/// Writes one 256-byte page and its address in a single command. Two rules are checked
		/// before sending: the address must be page-aligned, and the list must hold exactly
		/// WriteDataSize bytes, which is why WriteSector pads its last page. The 5 ms pause follows
		/// a successful write, and WriteSector then polls completion with waitBusy.
		/// </summary>
		public bool SpiSetFlashAddressData(uint address, List<byte> buffers)
		{
			var ret = false;
			var cmd = Command.SpiSetFlashAddressData;

			if (!IsInitialized) { return ret; }
			if (address % WriteDataSize != 0) { return ret; }
			if (buffers.Count != WriteDataSize) { return ret; }

			var protocol = new SpiSetFlashAddressDataProtocol(address, buffers.ToArray());
			ret = NormalWrite((byte)cmd, protocol);
			if(ret)
			{
				System.Threading.Thread.Sleep(5);
			}


			return ret;
		}

		/// <summary>
		/// Sets the read address for SpiGetFlashData. Like the page write, it requires a multiple
		/// of 256. verifyData calls it before reading a page back.
		/// </summary>
		public bool SpiSetFlashAddress(uint address)
		{
			var ret = false;
			var cmd = Command.SpiSetFlashAddress;

			if (!IsInitialized) { return ret; }
			if (address % WriteDataSize != 0) { return ret; }

			var protocol = new SpiSetFlashAddressProtocol(address);
			ret = NormalWrite((byte)cmd, protocol);
			if (ret)
			{
				System.Threading.Thread.Sleep(5);
			}

			return ret;
		}

		/// <summary>
		/// Reads one 256-byte page from the address set by SpiSetFlashAddress. The Length byte must
		/// be 255, and the byte sum of the 256 data bytes, wrapping at 256, must equal the Checksum
		/// byte. Only then is buffers cleared and refilled.
		/// </summary>
		public bool SpiGetFlashData(List<byte> buffers)
		{
			var ret = false;
			var cmd = Command.SpiGetFlashData;

			if (!IsInitialized) { return ret; }

			var protocol = new SpiGetFlashDataProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			// The marshalled size here is 258 bytes, so SizeOf - 1 would be 257, which a byte
			// cannot hold; the fixed value 255 is compared instead.
			if (ret && protocol.Length == 255)
			{
				byte checksum = 0;
				for(int ii = 0; ii < protocol.Data.Length; ii++)
				{
					// Byte addition wraps, so 200 + 100 gives 44, matching a device sum taken
					// modulo 256.
					checksum += protocol.Data[ii];
				}

				if (checksum == protocol.Checksum)
				{
					buffers.Clear();
					buffers.AddRange(protocol.Data);
				}
				else
				{
					ret = false;
				}
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Reads the external flash status that waitBusy polls. On failure it returns false and
		/// leaves spiStatus at CommandSuccess, so callers must test the return value before looking
		/// at the status.
		/// </summary>
		public bool SpiReadStatus(out SpiStatus spiStatus)
		{
			var ret = false;
			var cmd = Command.SpiReadStatus;
			spiStatus = SpiStatus.CommandSuccess;

			if (!IsInitialized) { return ret; }

			var protocol = new SpiReadStatusProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(SpiReadStatusProtocol)) - 1))
			{
				spiStatus = protocol.SpiStatus;
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Reads the one-byte value kept in the FirmwareUpdateProgress register. No Length check is
		/// made, and progress stays 0 when the read fails.
		/// </summary>
		public bool GetFirmwareUpdateProgress(out byte progress)
		{
			var ret = false;
			var cmd = Command.FirmwareUpdateProgress;
			progress = 0;

			if (!IsInitialized) { return ret; }
			var protocol = new OneCommandProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret)
			{
				progress = protocol.Data;
			}

			return ret;
		}
		/// <summary>
		/// Writes the progress byte to the same register and waits 5 ms after a successful write.
		/// </summary>
		public bool SetFirmwareUpdateProgress(byte progress)
		{
			var ret = false;
			var cmd = Command.FirmwareUpdateProgress;
			if (!IsInitialized) { return ret; }

			var protocol = new OneCommandProtocol(progress);
			ret = NormalWrite((byte)cmd, protocol);

			if (ret)
			{
				System.Threading.Thread.Sleep(5);
			}

			return ret;
		}

		/// <summary>
		/// Reading the version takes two steps: write 1 to SpiFlashCommand, wait 50 ms, then read
		/// the answer from SpiFlashData. The read is skipped when the command write fails.
		/// </summary>
		public bool GetExternalFlashVersion(out byte version)
		{
			version = 0;

			var ret = false;

			if (!IsInitialized) { return ret; }
			var protocol = new OneCommandProtocol(1);
			ret = NormalWrite((byte)Command.SpiFlashCommand, protocol);
			if (ret)
			{
				System.Threading.Thread.Sleep(50);
				protocol = new OneCommandProtocol();
				ret = NormalRead((byte)Command.SpiFlashData, ref protocol);
				if (ret)
				{
					version = protocol.Data;
				}
			}

			return ret;
		}
		/// <summary>
		/// Writing reverses the order: the version byte goes to SpiFlashData first, then command 0
		/// goes to SpiFlashCommand, followed by a 50 ms wait. The command write is skipped when the
		/// data write fails.
		/// </summary>
		public bool SetExternalFlashVersion(byte version)
		{
			var ret = false;

			if (!IsInitialized) { return ret; }
			var protocol = new OneCommandProtocol(version);
			ret = NormalWrite((byte)Command.SpiFlashData, protocol);
			if (ret)
			{
				protocol = new OneCommandProtocol(0);
				ret = NormalWrite((byte)Command.SpiFlashCommand, protocol);

				if (ret)
				{
					System.Threading.Thread.Sleep(50);
				}
			}

			return ret;
		}

		/// <summary>
		/// Reads one mode byte and accepts it only when it is a defined RgbOledMode value. An
		/// unknown byte returns false, with mode left at Animation.
		/// </summary>
		public bool GetRgbOledMode(out RgbOledMode mode)
		{
			mode = RgbOledMode.Animation;
			bool ret = false;
			var cmd = Command.RgbOledMode;

			if (!IsInitialized) { return ret; }

			OneCommandProtocol protocol = new OneCommandProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret)
			{
				var data = protocol.Data;
				if (Enum.IsDefined(typeof(RgbOledMode), data))
				{
					mode = (RgbOledMode)data;
				}
				else
				{
					ret = false;
				}
			}

			return ret;
		}
		/// <summary>
		/// Writes the mode's byte value with no range check.
		/// </summary>
		public bool SetRgbOledMode(RgbOledMode mode)
		{
			var ret = false;
			var cmd = Command.RgbOledMode;

			if (!IsInitialized) { return ret; }

			var protocol = new OneCommandProtocol((byte)mode);
			ret = NormalWrite((byte)cmd, protocol);

			return ret;
		}

		/// <summary>
		/// Only the byte value 1 counts as reversed; 0 or any other value reads as false.
		/// </summary>
		public bool GetDisplayReverse(out bool isReverse)
		{
			isReverse = false;
			bool ret = false;
			var cmd = Command.DisplayReverse;

			if (!IsInitialized) { return ret; }

			OneCommandProtocol protocol = new OneCommandProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret)
			{
				isReverse = protocol.Data == 1;
			}

			return ret;
		}
		public bool SetDisplayReverse(bool isReverse)
		{
			var ret = false;
			var cmd = Command.DisplayReverse;

			if (!IsInitialized) { return ret; }

			var protocol = new OneCommandProtocol(isReverse ? (byte)1 : (byte)0);
			ret = NormalWrite((byte)cmd, protocol);

			return ret;
		}

		/// <summary>
		/// Returns the MAX_ANIMATION (9) slots as stored on the device, NoAnimation entries
		/// included. An empty list is returned when the read or the length check fails.
		/// </summary>
		public bool GetAnimationModes(out List<AnimationMode> modes)
		{
			modes = new List<AnimationMode>();
			var ret = false;
			var cmd = Command.AnimationMode;

			if (!IsInitialized) { return ret; }

			AnimationModeProtocol protocol = new AnimationModeProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(AnimationModeProtocol)) - 1))
			{
				modes = new List<AnimationMode>(protocol.Modes);
			}
			else
			{
				ret = false;
			}

			return ret;
		}
		/// <summary>
		/// Always sends all nine slots: missing entries are filled with NoAnimation, and entries
		/// past nine are dropped. A list of three modes goes out as those three followed by six
		/// NoAnimation entries. isRestart becomes the Restart byte, 1 or 0.
		/// </summary>
		public bool SetAnimationModes(List<AnimationMode> modes, bool isRestart = true)
		{
			var ret = false;
			var cmd = Command.AnimationMode;

			if (!IsInitialized) { return ret; }

			var save = new AnimationMode[MAX_ANIMATION];
			for (int ii = 0; ii < MAX_ANIMATION; ii++)
			{
				if (modes.Count > ii)
				{
					save[ii] = modes[ii];
				}
				else
				{
					save[ii] = AnimationMode.NoAnimation;
				}
			}
			var restart = isRestart ? (byte)1 : (byte)0;
			var protocol = new AnimationModeProtocol(save, restart);
			ret = NormalWrite((byte)cmd, protocol);

			return ret;
		}

		/// <summary>
		/// Writes 0xFF to all three bytes as a refresh request, waits 10 ms, then reads three bytes
		/// back; each byte equal to 1 gives true. The read is made even when the refresh write
		/// fails, and only its outcome decides the result.
		/// </summary>
		public bool GetAnimationUsed(out List<bool> useds)
		{
			useds = new List<bool>();
			var ret = false;
			var cmd = Command.AnimationUsed;

			if (!IsInitialized) { return ret; }

			// Set refresh
			var protocol = new ThreeCommandProtocol(new byte[3] { 0xFF, 0xFF, 0xFF });
			ret = NormalWrite((byte)cmd, protocol);

			if (ret)
			{
				System.Threading.Thread.Sleep(10);
			}

			protocol = new ThreeCommandProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(ThreeCommandProtocol)) - 1))
			{
				foreach (var d in protocol.Data)
				{
					useds.Add(d == 1);
				}
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Returns the start address and per-item size from the shared address/size reply. The
		/// reply's TotalSize field is not returned by this call.
		/// </summary>
		public bool GetAnimationAdrSize(out uint startAddress, out uint oneSize)
		{
			startAddress = 0;
			oneSize = 0;
			var ret = false;
			var cmd = Command.AdrSizeAnimation;

			if (!IsInitialized) { return ret; }

			PictureAdrSizeProtocol protocol = new PictureAdrSizeProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(PictureAdrSizeProtocol)) - 1))
			{
				startAddress = protocol.StartAddress;
				oneSize = protocol.OneSize;
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Returns the MAX_PICTURE (16) slots as stored, or an empty list on failure.
		/// </summary>
		public bool GetPictureModes(out List<PictureMode> modes)
		{
			modes = new List<PictureMode>();
			var ret = false;
			var cmd = Command.PictureMode;

			if (!IsInitialized) { return ret; }

			PictureModeProtocol protocol = new PictureModeProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(PictureModeProtocol)) - 1))
			{
				modes = new List<PictureMode>(protocol.Modes);
			}
			else
			{
				ret = false;
			}

			return ret;
		}
		/// <summary>
		/// Pads to MAX_PICTURE (16) with NoPicture and drops extra entries, in the same way as
		/// SetAnimationModes does with nine.
		/// </summary>
		public bool SetPictureModes(List<PictureMode> modes, bool isRestart = true)
		{
			var ret = false;
			var cmd = Command.PictureMode;

			if (!IsInitialized) { return ret; }

			var save = new PictureMode[MAX_PICTURE];
			for (int ii = 0; ii < MAX_PICTURE; ii++)
			{
				if (modes.Count > ii)
				{
					save[ii] = modes[ii];
				}
				else
				{
					save[ii] = PictureMode.NoPicture;
				}
			}
			var restart = isRestart ? (byte)1 : (byte)0;
			var protocol = new PictureModeProtocol(save, restart);
			ret = NormalWrite((byte)cmd, protocol);

			return ret;
		}

		/// <summary>
		/// Same refresh-then-read exchange as GetAnimationUsed, here with eight bytes of 0xFF and
		/// an eight-byte reply.
		/// </summary>
		public bool GetPictureUsed(out List<bool> useds)
		{
			useds = new List<bool>();
			var ret = false;
			var cmd = Command.PictureUsed;

			if (!IsInitialized) { return ret; }

			// Set refresh
			var protocol = new EightCommandProtocol(new byte[8] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
			ret = NormalWrite((byte)cmd, protocol);

			if (ret)
			{
				System.Threading.Thread.Sleep(10);
			}

			protocol = new EightCommandProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(EightCommandProtocol)) - 1))
			{
				foreach (var d in protocol.Data)
				{
					useds.Add(d == 1);
				}
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Same reply layout as GetAnimationAdrSize, read from the AdrSizePicture register.
		/// </summary>
		public bool GetPictureAdrSize(out uint startAddress, out uint oneSize)
		{
			startAddress = 0;
			oneSize = 0;
			var ret = false;
			var cmd = Command.AdrSizePicture;

			if (!IsInitialized) { return ret; }

			PictureAdrSizeProtocol protocol = new PictureAdrSizeProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(PictureAdrSizeProtocol)) - 1))
			{
				startAddress = protocol.StartAddress;
				oneSize = protocol.OneSize;
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Returns the MAX_DISPLAY_ID (16) display ID bytes as stored, or an empty list on failure.
		/// </summary>
		public bool GetDisplayIDs(out List<byte> ids)
		{
			ids = new List<byte>();
			var ret = false;
			var cmd = Command.IDMode;

			if (!IsInitialized) { return ret; }

			var protocol = new DisplayIDsProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(DisplayIDsProtocol)) - 1))
			{
				ids = new List<byte>(protocol.IDs);
			}
			else
			{
				ret = false;
			}

			return ret;
		}
		/// <summary>
		/// Unused slots are filled with 0xFF, so two IDs go out as those two followed by fourteen
		/// 0xFF bytes; IDs past sixteen are dropped.
		/// </summary>
		public bool SetDisplayIDs(List<byte> ids, bool isRestart = true)
		{
			var ret = false;
			var cmd = Command.IDMode;

			if (!IsInitialized) { return ret; }

			var save = new byte[MAX_DISPLAY_ID];
			for (int ii = 0; ii < MAX_DISPLAY_ID; ii++)
			{
				if (ids.Count > ii)
				{
					save[ii] = ids[ii];
				}
				else
				{
					save[ii] = 0xFF;
				}
			}
			var restart = isRestart ? (byte)1 : (byte)0;
			var protocol = new DisplayIDsProtocol(save, restart);
			ret = NormalWrite((byte)cmd, protocol);

			return ret;
		}

		/// <summary>
		/// Sends an ID byte and a 16-bit value in one SetIDValueProtocol write; no reply is read.
		/// </summary>
		public bool SetIDValue(byte id, UInt16 value)
		{
			var ret = false;
			var cmd = Command.IDValue;

			if (!IsInitialized) { return ret; }

			var protocol = new SetIDValueProtocol(id, value);
			ret = NormalWrite((byte)cmd, protocol);

			return ret;
		}

		/// <summary>
		/// Signature shared by the two voltage readers. The ReadVoltages field holds whichever
		/// reader Patch chose.
		/// </summary>
		public delegate bool ReadVoltagesFunc(out List<UInt16> voltages);
		/// <summary>
		/// Reads the eleven voltage words, but at most once per 100 ms window. A successful bus
		/// read stores a copy in _voltages and starts _timerReadVoltages. While that timer runs,
		/// later calls return a copy of the cache without touching the bus. The timer's Elapsed
		/// handler stops it, which reopens the path to the device.
		/// </summary>
		private bool ReadVoltagesOriginal(out List<UInt16> voltages)
		{
			voltages = new List<ushort>();
			var ret = false;
			var cmd = Command.ReadVoltages;

			if (!IsInitialized) { return ret; }

			// The timer is created on the first call and shared with the checksum reader, so
			// switching delegates keeps a single cache and window.
			if(_timerReadVoltages == null)
			{
				_timerReadVoltages = new Timer(100);
				_timerReadVoltages.Elapsed += onTimeReadVoltages;
			}
			// A cache hit needs both a running timer and a stored list. A fresh copy is returned,
			// so callers cannot alter the cached values.
			if(_timerReadVoltages.Enabled && _voltages != null)
			{
				voltages = new List<ushort>(_voltages);
				return true;
			}

			var protocol = new ReadVoltagesProtocol();
			ret = NormalRead((byte)cmd, ref protocol);

			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(ReadVoltagesProtocol)) - 1))
			{
				voltages = new List<ushort>(protocol.Voltages);
                _voltages = new List<ushort>(voltages);
				_timerReadVoltages.Start();
			}
			else
			{
				ret = false;
			}

			return ret;
		}
		/// <summary>
		/// Last successful voltage reading, shared by both readers; null until the first success.
		/// </summary>
		private List<UInt16> _voltages;
		/// <summary>
		/// 100 ms window timer. Its Elapsed event is raised on a thread-pool thread.
		/// </summary>
		private Timer _timerReadVoltages;
		/// <summary>
		/// Same caching as ReadVoltagesOriginal, but it reads the checksum command and also
		/// requires IsVerified before it fills the cache.
		/// </summary>
		private bool ReadVoltagesChecksum(out List<UInt16> voltages)
		{
			voltages = new List<ushort>();
			var ret = false;
			var cmd = Command.ReadVoltagesChecksum;

			if (!IsInitialized) { return ret; }

			if (_timerReadVoltages == null)
			{
				_timerReadVoltages = new Timer(100);
				_timerReadVoltages.Elapsed += onTimeReadVoltages;
			}
            if (_timerReadVoltages.Enabled && _voltages != null)
            {
                voltages = new List<ushort>(_voltages);
                return true;
            }

            var protocol = new ReadVoltagesChecksumProtocol();
			ret = NormalRead((byte)cmd, ref protocol);

			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(ReadVoltagesChecksumProtocol)) - 1) && protocol.IsVerified)
			{
				voltages = new List<ushort>(protocol.Voltages);
                _voltages = new List<ushort>(voltages);
                _timerReadVoltages.Start();
			}
			else
			{
				ret = false;
			}

			return ret;
		}
		/// <summary>
		/// Stopping inside the handler makes the timer fire once per Start despite AutoReset.
		/// Enabled then reads false, and the next ReadVoltages call goes to the device.
		/// </summary>
		private void onTimeReadVoltages(object sender, EventArgs e)
		{
			_timerReadVoltages.Stop();
		}

		/// <summary>
		/// Signature shared by the two OLED temperature readers.
		/// </summary>
		public delegate bool ReadOLEDTempFunc(out int temp);
		/// <summary>
		/// Returns the raw 16-bit temperature word as an int, with no scaling.
		/// </summary>
		private bool ReadOLEDTempOriginal(out int temp)
		{
			temp = 0;
			var ret = false;
			var cmd = Command.ReadTemp;

			if (!IsInitialized) { return ret; }

			var protocol = new ReadTempProtocol();
			ret = NormalRead((byte)cmd, ref protocol);

			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(ReadTempProtocol)) - 1))
			{
				temp = protocol.Temp;
			}
			else
			{
				ret = false;
			}

			return ret;
		}
		/// <summary>
		/// Checksum variant; the value is used only when the temperature bytes and the checksum
		/// wrap to zero.
		/// </summary>
		private bool ReadOLEDTempChecksum(out int temp)
		{
			temp = 0;
			var ret = false;
			var cmd = Command.ReadTempChecksum;

			if (!IsInitialized) { return ret; }

			var protocol = new ReadTempChecksumProtocol();
			ret = NormalRead((byte)cmd, ref protocol);

			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(ReadTempChecksumProtocol)) - 1) && protocol.IsVerified)
			{
				temp = protocol.Temp;
			}
			else
			{
				ret = false;
			}

			return ret;
		}


		/// <summary>
		/// Writes 1 to the MessageUpdated register; no reply is read.
		/// </summary>
		public bool MessageUpdated()
		{
			var ret = false;
			var cmd = Command.MessageUpdated;

			if (!IsInitialized) { return ret; }

			var protocol = new OneCommandProtocol(0x01);
			ret = NormalWrite((byte)cmd, protocol);

			return ret;
		}

		/// <summary>
		/// Reads only StartAddress from the shared address/size reply.
		/// </summary>
		public bool GetMessageAdrSize(out uint startAddress)
		{
			startAddress = 0;
			var ret = false;
			var cmd = Command.AdrSizeMessage;

			if (!IsInitialized) { return ret; }

			PictureAdrSizeProtocol protocol = new PictureAdrSizeProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(PictureAdrSizeProtocol)) - 1))
			{
				startAddress = protocol.StartAddress;
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Uses DataAdrSizeProtocol, whose reply holds a start address and a total size but no
		/// per-item size.
		/// </summary>
		public bool GetDataAdrSize(out uint startAddress, out uint totalSize)
		{
			startAddress = 0;
			totalSize = 0;
			var ret = false;
			var cmd = Command.AdrSizeData;

			if (!IsInitialized) { return ret; }

			DataAdrSizeProtocol protocol = new DataAdrSizeProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(DataAdrSizeProtocol)) - 1))
			{
				startAddress = protocol.StartAddress;
				totalSize = protocol.TotalSize;
			}
			else
			{
				ret = false;
			}

			return ret;
		}


        /// <summary>
        /// Reads three shunt and three bus raw words from INA3221_1Step or INA3221_2Step, chosen by
        /// address 1 or 2. The refs are written only when the read succeeds. No length or checksum
        /// check is made, and IsInitialized is not tested.
        /// </summary>
        public bool GetReadAN3221Step(uint address, ref UInt16 ch1Short, ref UInt16 ch2Short, ref UInt16 ch3Short, ref UInt16 ch1Bus, ref UInt16 ch2Bus, ref UInt16 ch3Bus)
        {
			byte cmd = 0;
            if (address == 1)
            {
                cmd = (byte)Command.INA3221_1Step;
            }
            else if (address == 2)
            {
                cmd = (byte)Command.INA3221_2Step;
            }

            var protocol = new ReadINA3221Step();
            var ret = NormalRead(cmd, ref protocol);
			if (ret)
			{
                ch1Short = protocol.ChannelShout[0];
                ch2Short = protocol.ChannelShout[1];
                ch3Short = protocol.ChannelShout[2];

                ch1Bus = protocol.ChannelBus[0];
                ch2Bus = protocol.ChannelBus[1];
                ch3Bus = protocol.ChannelBus[2];
            }

            return ret;
        }
		/// <summary>
		/// Selects the checksum voltage register for address 1 or 2 and throws ArgumentException
		/// for any other address. Values are copied only when the read succeeds and IsVerified
		/// passes; otherwise the refs keep their incoming values and false is returned.
		/// </summary>
		public bool GetReadAN3221Voltage(uint address, ref UInt16 ch1Voltage, ref UInt16 ch2Voltage, ref UInt16 ch3Voltage, ref UInt16 ch1BusVoltage, ref UInt16 ch2BusVoltage, ref UInt16 ch3BusVoltage)
		{
			byte cmd = 0;
			if (address == 1)
			{
				cmd = (byte)Command.INA3221_1VoltageChecksum;
			}
			else if (address == 2)
			{
				cmd = (byte)Command.INA3221_2VoltageChecksum;
			}
			else
			{
				throw new ArgumentException("Invalid address");
			}

			var protocol = new ReadINA3221Voltage();
			var ret = NormalRead(cmd, ref protocol);
			if (ret && protocol.IsVerified)
			{
				ch1Voltage = protocol.ChannelShoutVoltage[0];
				ch2Voltage = protocol.ChannelShoutVoltage[1];
				ch3Voltage = protocol.ChannelShoutVoltage[2];

				ch1BusVoltage = protocol.ChannelBusVoltage[0];
				ch2BusVoltage = protocol.ChannelBusVoltage[1];
				ch3BusVoltage = protocol.ChannelBusVoltage[2];
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Same address rule and checksum check as the voltage reader. Each raw word is divided by
		/// ten, so 1234 becomes 123.4.
		/// </summary>
		public bool GetReadAN3221Watt(uint address, ref float ch1Watt, ref float ch2Watt, ref float ch3Watt)
		{
			byte cmd = 0;
			if (address == 1)
			{
				cmd = (byte)Command.INA3221_1WattChecksum;
			}
			else if (address == 2)
			{
				cmd = (byte)Command.INA3221_2WattChecksum;
			}
			else
			{
				throw new ArgumentException("Invalid address");
			}

			var protocol = new ReadINA3221Watt();
			var ret = NormalRead(cmd, ref protocol);
			if (ret && protocol.IsVerified)
			{
				ch1Watt = protocol.ch1Watt / 10f;
				ch2Watt = protocol.ch2Watt / 10f;
				ch3Watt = protocol.ch3Watt / 10f;
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Reads the five power words named by the ref parameters and divides each by ten, once the
		/// checksum verifies. IsInitialized is not tested here.
		/// </summary>
		public bool GetReadPowerWatt(ref float EXT8pin_1, ref float EXT8pin_2, ref float F12V_F, ref float EXT8pin_3, ref float TotalWatt)
		{
			var cmd = Command.PowerWattChecksum;

			var protocol = new ReadPowerWatt();
			var ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.IsVerified)
			{
				EXT8pin_1 = protocol.EXT8pin_1Watt / 10f;
				EXT8pin_2 = protocol.EXT8pin_2Watt / 10f;
				F12V_F = protocol.F12V_FWatt / 10f;
				EXT8pin_3 = protocol.EXT8pin_3Watt / 10f;
				TotalWatt = protocol.TotalWatt / 10f;
			}
			else
			{
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Thin wrapper over the ReadVoltages delegate, so it gets the 100 ms cache and whichever
		/// reader Patch selected. data is replaced with a new array only on success.
		/// </summary>
		public bool ReadVmonVoltageOffset(ref UInt16[] data)
		{
			var ret = ReadVoltages(out List<ushort> voltages);

			if(ret)
			{
				data = voltages.ToArray();
			}

			return ret;
		}

		/// <summary>
		/// Each flag becomes true when its byte differs from Get12VStatusGood (1), so true marks a
		/// rail that did not report good. The flags are written only when the read succeeds.
		/// </summary>
		public bool GetPowerStatus(ref bool pcie12V, ref bool pin6_12V, ref bool pin81_12V, ref bool pin82_12V)
		{
			var cmd = Command.Power12VStatus;

			var protocol = new Power12VStatus();
			var ret = NormalRead((byte)cmd, ref protocol);
			if (ret)
			{
				pcie12V = protocol.PCIE12V != (byte)Test12Led.Get12VStatusGood;
				pin6_12V = protocol.PIN6_12V != (byte)Test12Led.Get12VStatusGood;
				pin81_12V = protocol.PIN81_12V != (byte)Test12Led.Get12VStatusGood;
				pin82_12V = protocol.PIN82_12V != (byte)Test12Led.Get12VStatusGood;
			}

			return ret;
		}

		/// <summary>
		/// mode is true for EnterTestMode (1), and each LED flag is true for LEDON (1); any other
		/// byte reads as false.
		/// </summary>
		public bool GetTest12VAlertLED(ref bool mode, ref bool pcie, ref bool pin6, ref bool pin81, ref bool pin82)
		{
			var cmd = Command.TestPower12VAlertLED;

			var protocol = new Test12vAlertLed();
			var ret = NormalRead((byte)cmd, ref protocol);
			if(ret)
			{
				mode = protocol.TestModeFlag == (byte)Test12Led.EnterTestMode;
				pcie = protocol.PCIE12V == (byte)Test12Led.LEDON;
				pin6 = protocol.PIN6_12V == (byte)Test12Led.LEDON;
				pin81 = protocol.PIN81_12V == (byte)Test12Led.LEDON;
				pin82 = protocol.PIN82_12V == (byte)Test12Led.LEDON;
			}

			return ret;
		}
		/// <summary>
		/// Encodes the five flags as 0 or 1 bytes and writes them in one Test12vAlertLed command.
		/// </summary>
		public bool SetTest12VAlertLED(bool mode, bool pcie, bool pin6, bool pin81, bool pin82)
		{
			var cmd = Command.TestPower12VAlertLED;
			byte modeB = (mode) ? (byte)Test12Led.EnterTestMode : (byte)Test12Led.LeaveTestMode;
			byte pcieB = (pcie) ? (byte)Test12Led.LEDON : (byte)Test12Led.LEDOFF;
			byte pin6B = (pin6) ? (byte)Test12Led.LEDON : (byte)Test12Led.LEDOFF;
			byte pin81B = (pin81) ? (byte)Test12Led.LEDON : (byte)Test12Led.LEDOFF;
			byte pin82B = (pin82) ? (byte)Test12Led.LEDON : (byte)Test12Led.LEDOFF;

			var protocol = new Test12vAlertLed(modeB, pcieB, pin6B, pin81B, pin82B);
			return NormalWrite((byte)cmd, protocol);
		}

		/// <summary>
		/// Byte codes for the 12 V test and status fields. Several names share the values 0 and 1,
		/// so casting a byte back to this enum cannot tell them apart.
		/// </summary>
		enum Test12Led : byte
		{
			LeaveTestMode = 0,
			EnterTestMode = 1,
			LEDON = 1,
			LEDOFF = 0,
			Get12VStatusGood = 1,
			Get12VStatusFail = 0,
		}
	}
}
