// Stand-in for the controller chip on the board, part of the ManagedNvApi stand-in: it keeps a
// byte image per register. A write stores the bytes it got, a read copies the image out (zeros
// past its end), and the command registers answer as the chip does.
using System;
using System.Collections.Generic;

namespace ManagedNvApi
{
	public class SimulatedController
	{
		private const byte SpiEraseSector = 0x40;
		private const byte SpiSetFlashAddressData = 0x41;
		private const byte SpiSetFlashAddress = 0x42;
		private const byte SpiGetFlashData = 0x43;
		private const byte SpiReadStatus = 0x47;
		private const byte SpiCommandSuccess = 1;
		private const byte SpiCommandFail = 2;
		private const int SpiPageSize = 256;
		private const byte ReadInformation = 0xB1;
		private const byte EnableWrite = 0xB2;
		private const byte EraseAP = 0xB3;
		private const byte EraseSector = 0xB4;
		private const byte Checksum = 0xB5;
		private const byte FlashAddress = 0xB6;
		private const byte FlashData = 0xB7;
		private const byte ReadConfiguration = 0xBA;
		private const byte E221_ICX3 = 3;
		// The application flash: six sectors from AP_BASE, written in 32-byte blocks.
		private const int ApBase = 32768;
		private const int SectorSize = 32768;
		private const int SectorCount = 6;
		private const int BlockSize = 32;

		private readonly Dictionary<byte, byte[]> _images = new Dictionary<byte, byte[]>();
		private readonly byte[] _apFlash = Erased(SectorCount * SectorSize);
		private uint _checksum;
		// The external SPI flash, 1 MiB; its erase sizes by the size byte 1, 2 and 3.
		private readonly byte[] _externalFlash = Erased(0x100000);
		private static readonly int[] SpiEraseSizes = { 4096, 32768, 65536 };
		// The LED mode, colour-number and used-flag registers: a byte 0xFF in a write keeps the
		// byte stored before it, so a refresh request (all 0xFF) leaves the used flags.
		private static readonly byte[] MergedRegisters = { 0xC0, 0xE5, 0xE6, 0x37, 0x3C };
		// Registers whose readings end with a checksum byte.
		private static readonly byte[] ChecksummedRegisters = { 0x27, 0x28, 0x29, 0x2A, 0x2B, 0x54, 0x55, 0x56, 0x57, 0x66, 0x67, 0x87 };

		public SimulatedController()
		{
			// Information: 0xFC, its address, E221_ICX3 and firmware 1.10.
			Put(ReadInformation, 0xFC, 90, E221_ICX3, 1, 10);
			// Configuration: 0xBA, then the IAP, AP and sector sizes in KiB and the page in bytes.
			Put(ReadConfiguration, 0xBA, 32, 0, 192, 0, 32, 0, 32, 0);
		}

		/// <summary>
		/// Puts a reading into a register: the controller answers it with its length first and, on a
		/// checksummed register, last the checksum byte that makes the payload and it sum to 0.
		/// </summary>
		public void Put(byte reg, params byte[] payload)
		{
			var checksummed = Array.IndexOf(ChecksummedRegisters, reg) >= 0;
			var image = new byte[payload.Length + (checksummed ? 2 : 1)];
			image[0] = (byte)(image.Length - 1);
			payload.CopyTo(image, 1);
			if (checksummed)
			{
				image[image.Length - 1] = (byte)-Sum(payload, 0, payload.Length);
			}
			_images[reg] = image;
		}

		/// <summary>
		/// What a read of the register answers.
		/// </summary>
		public byte[] Image(byte reg)
		{
			byte[] image;
			if (reg == FlashData)
			{
				image = new byte[BlockSize + 1];
				image[0] = BlockSize;
				var offset = ApOffset();
				if (offset >= 0)
				{
					Array.Copy(_apFlash, offset, image, 1, BlockSize);
				}

				return image;
			}
			if (reg == SpiGetFlashData)
			{
				// 255 for the length, the plain byte sum of the page, and the page.
				image = new byte[SpiPageSize + 2];
				image[0] = 255;
				var address = SpiAddress(Image(SpiSetFlashAddress), 2, SpiPageSize);
				if (address >= 0)
				{
					Array.Copy(_externalFlash, address, image, 2, SpiPageSize);
				}
				image[1] = Sum(image, 2, SpiPageSize);

				return image;
			}

			return _images.TryGetValue(reg, out image) ? (byte[])image.Clone() : new byte[0];
		}

		internal void Read(byte reg, byte[] data)
		{
			var image = Image(reg);
			Array.Clear(data, 0, data.Length);
			Array.Copy(image, data, Math.Min(image.Length, data.Length));
		}

		internal void Write(byte reg, byte[] data)
		{
			var stored = (byte[])data.Clone();
			if (Array.IndexOf(MergedRegisters, reg) >= 0)
			{
				var image = Image(reg);
				for (int ii = 0; ii < stored.Length; ii++)
				{
					if (stored[ii] == 0xFF)
					{
						stored[ii] = ii < image.Length ? image[ii] : (byte)0;
					}
				}
			}
			_images[reg] = stored;

			switch (reg)
			{
				case EnableWrite:
					if (IsKey(data, 0xC6, 0xEB, 0xEA, 0x15))
					{
						Put(reg, 0xFC, 0, 0, 0);
					}
					else if (IsKey(data, 0x90, 0xEB, 0xCB, 0x34))
					{
						Put(reg, 0xFE, 0, 0, 0);
					}
					break;
				case SpiEraseSector:
					// Size byte, address bytes and checksum sum to 0 mod 256.
					var size = data.Length == 7 && Sum(data, 1, 6) == 0 && data[1] >= 1 && data[1] <= 3 ? SpiEraseSizes[data[1] - 1] : 0;
					var start = size > 0 ? SpiAddress(data, 2, size) : -1;
					if (start >= 0)
					{
						Erase(_externalFlash, start, size);
					}
					Put(SpiReadStatus, start >= 0 ? SpiCommandSuccess : SpiCommandFail);
					break;
				case SpiSetFlashAddressData:
					// The address bytes and their checksum sum to 0; the data checksum is the plain sum.
					var page = data.Length == SpiPageSize + 7 && Sum(data, 1, 5) == 0 &&
						Sum(data, 7, SpiPageSize) == data[6] ? SpiAddress(data, 2, SpiPageSize) : -1;
					if (page >= 0)
					{
						Array.Copy(data, 7, _externalFlash, page, SpiPageSize);
					}
					Put(SpiReadStatus, page >= 0 ? SpiCommandSuccess : SpiCommandFail);
					break;
				case EraseAP:
					if (IsKey(data, 0x35, 0xEB, 0xEB, 0x55))
					{
						Erase(_apFlash, 0, _apFlash.Length);
						Put(reg, 0xFC, 0, 0, 0);
					}
					break;
				case EraseSector:
					if (data.Length == 5 && IsKey(data, 0xBA, data[2], 0xEB, 0x55) && data[2] >= 1 && data[2] <= SectorCount)
					{
						Erase(_apFlash, (data[2] - 1) * SectorSize, SectorSize);
						Put(reg, 0xFC, data[2], 0, 0);
					}
					break;
				case Checksum:
					if (data.Length == 6 && data[1] == 0xBA)
					{
						_checksum = BitConverter.ToUInt32(data, 2);
					}
					PutChecksum();
					break;
				case FlashData:
					var offset = ApOffset();
					if (data.Length == BlockSize + 1 && offset >= 0)
					{
						Array.Copy(data, 1, _apFlash, offset, BlockSize);
						for (int ii = 1; ii < data.Length; ii++)
						{
							_checksum += data[ii];
						}
						PutChecksum();
						Put(FlashAddress, BitConverter.GetBytes((uint)(offset + ApBase + BlockSize)));
					}
					break;
			}
		}

		private void PutChecksum()
		{
			var checksum = BitConverter.GetBytes(_checksum);
			Put(Checksum, 0xFC, checksum[0], checksum[1], checksum[2], checksum[3]);
		}

		/// <summary>
		/// Where the flash address register points in the application flash, when a block from
		/// there lies in it, else -1.
		/// </summary>
		private int ApOffset()
		{
			var image = Image(FlashAddress);
			var offset = image.Length == 5 ? BitConverter.ToUInt32(image, 1) - (long)ApBase : -1;
			return offset >= 0 && offset + BlockSize <= _apFlash.Length ? (int)offset : -1;
		}

		/// <summary>
		/// The address at data[index] when count bytes from it lie in the external flash, else -1.
		/// </summary>
		private int SpiAddress(byte[] data, int index, int count)
		{
			var address = data.Length >= index + 4 ? BitConverter.ToUInt32(data, index) : uint.MaxValue;
			return address + (long)count <= _externalFlash.Length ? (int)address : -1;
		}

		private static byte Sum(byte[] data, int start, int count)
		{
			byte total = 0;
			for (int ii = start; ii < start + count; ii++)
			{
				total += data[ii];
			}

			return total;
		}

		private static byte[] Erased(int size)
		{
			var flash = new byte[size];
			Erase(flash, 0, size);
			return flash;
		}

		private static void Erase(byte[] flash, int start, int count)
		{
			for (int ii = start; ii < start + count; ii++)
			{
				flash[ii] = 0xFF;
			}
		}

		private static bool IsKey(byte[] data, params byte[] key)
		{
			var ret = data.Length == key.Length + 1;
			for (int ii = 0; ret && ii < key.Length; ii++)
			{
				ret = data[ii + 1] == key[ii];
			}

			return ret;
		}
	}
}
