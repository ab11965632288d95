/*
 * Writes a binary file to the external SPI flash in 4096-byte sectors. UpdateFlashData reads the
 * file chunk by chunk and hands each chunk to WriteSector. WriteSector erases the sector, then
 * writes 256-byte pages, polling waitBusy after every erase and page, and can read each page back
 * through verifyData. Addresses advance by 4096 per chunk and by 256 per page, so the start
 * address must be 4096-aligned for the first erase to be accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
		/// Progress is raised once per written chunk, counting from 0. The loop stops at the first
		/// chunk that fails, and the method returns false.
		/// </summary>
		public bool UpdateFlashData(uint startAddress, string fullname)
		{
			var ret = true;
			using (var fs = new FileStream(fullname, FileMode.Open, FileAccess.Read))
			{
				using(var br = new BinaryReader(fs,Encoding.ASCII))
				{
					uint adrStart = startAddress;
					int blockCount = 0;

					// ReadBytes returns fewer bytes for the last chunk and an empty array at end
					// of file, which ends the loop.
					var block = br.ReadBytes(4096);

					while (block.Length != 0)
					{
						if (!WriteSector(adrStart,block, false))
						{
							ret = false;
							break;
						}
						else
						{
							FirmwareUpdating?.Invoke(this, blockCount++);
						}

						adrStart += 4096;

						block = br.ReadBytes(4096);
					}
				}
			}

			return ret;
		}
	
		/// <summary>
		/// A 1000-byte chunk is written as pages of 256, 256, 256 and 232 bytes. The last page is
		/// padded with 24 zeros because SpiSetFlashAddressData accepts only full pages.
		/// </summary>
		public bool WriteSector(uint adrStart, byte[] chunk, bool isVerify = false)
		{
			bool ret = false;

			// erase sector
			ret = eraseSector(adrStart);
			if (!ret)
			{
				return false;
			}

			uint address = adrStart;

			// loop write
			var iLeft = chunk.Length;
			int iBlock = 0;
			while (iLeft > 0)
			{
				byte[] buf = new byte[WriteDataSize];
				int iPer = (iLeft >= WriteDataSize) ? WriteDataSize : iLeft;

				Array.Copy(chunk, iBlock * WriteDataSize, buf, 0, iPer);
				List<byte> list = new List<byte>(buf);
				// A page is sent again, up to five times, only when the busy wait fails; a failed
				// send aborts at once.
				for (int ii = 0; ii < 5; ii++)
				{
					ret = SpiSetFlashAddressData(address, list);
					if (!ret)
					{
						return false;
					}

					//wait for data write busy
					ret = waitBusy();
					if (ret)
					{
						break;
					}
				}
				if(!ret)
				{
					return false;
				}

				// check data
				if (isVerify)
				{
					ret = verifyData(address, list);
					if (!ret)
					{
						return false;
					}
				}

				address += WriteDataSize;
				iBlock++;
				iLeft -= WriteDataSize;
			}

			return true;
		}

		/// <summary>
		/// Up to five erase attempts, repeated only when waitBusy reports failure; a rejected erase
		/// command returns false at once.
		/// </summary>
		private bool eraseSector(uint address)
		{
			bool ret = false;
			// set address and erase
			for (int ii = 0; ii < 5; ii++)
			{
				ret = SpiEraseSector(SpiSize.Sector_4K, address);
				if (!ret)
				{
					return false;
				}

				//wait for data write busy
				ret = waitBusy();
				if (ret)
				{
					break;
				}
			}
			return ret;
		}
		private bool waitBusy()
		{
			bool ret = false;

			var bWait = true;
			var failCount = 0;
			// Loops until the chip reports success or failure; a failing status read or an unknown
			// status is polled again after a pause, up to _tryCount times.
			while (bWait)
			{
				if (SpiReadStatus(out SpiStatus status))
				{
					switch (status)
					{
						// Busy replies sleep 20 ms and loop again without raising failCount.
						case SpiStatus.Busy:
							System.Threading.Thread.Sleep(20);
							continue;
						case SpiStatus.CommandSuccess:
							System.Threading.Thread.Sleep(5);
							bWait = false;
							ret = true;
							break;
						case SpiStatus.CommandFail:
							bWait = false;
							return ret;
					}
				}

				if (bWait)
				{
					System.Threading.Thread.Sleep(20);
					bWait = ++failCount < _tryCount;
				}
			}

			return ret;
		}
		/// <summary>
		/// Compares the page with a fresh read of the same address. SpiGetFlashData has already
		/// checked the read's own checksum.
		/// </summary>
		private bool verifyData(uint address, List<byte> buffer)
		{
			if (!SpiSetFlashAddress(address))
			{
				return false;
			}

			List<byte> bufferNow = new List<byte>();
			if (!SpiGetFlashData(bufferNow))
			{
				return false;
			}

			for (int ii = 0; ii < buffer.Count; ii++)
			{
				if (buffer[ii] != bufferNow[ii])
				{
					return false;
				}
			}

			return true;
		}
	}
}
