/*
 * Tests the external SPI flash through the simulated controller: writing a file in 4 KiB sectors,
 * writing with verify, alignment checks, the status wait and the version register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Library.Interface;
using Xunit;

namespace Library.Hardware.RTX30.Tests
{
	public class ExternalFlashTests : ControllerTests
	{
		/// <summary>
		/// Bytes ii * 13 + 1, wrapping at 256, so a page written with them differs from erased
		/// flash, which is all 0xFF.
		/// </summary>
		private static byte[] Data(int size)
		{
			return Enumerable.Range(0, size).Select(ii => (byte)(ii * 13 + 1)).ToArray();
		}

		private List<byte> ReadBack(uint address, int size)
		{
			var flash = new List<byte>();
			var page = new List<byte>();
			for (uint adr = address; adr < address + size; adr += 256)
			{
				Assert.True(Ctrl.SpiSetFlashAddress(adr));
				Assert.True(Ctrl.SpiGetFlashData(page));
				flash.AddRange(page);
			}

			return flash;
		}

		[Fact]
		public void UpdateFlashDataWritesTheFileIn4KSectors()
		{
			var path = Path.GetTempFileName();
			File.WriteAllBytes(path, Data(5000));
			var progress = new List<int>();
			Ctrl.FirmwareUpdating += (sender, block) => progress.Add(block);

			Assert.True(Ctrl.UpdateFlashData(0x10000, path));
			Assert.Equal(new[] { 0, 1 }, progress);
			// 5000 bytes take two 4 KiB sectors, so progress is 0 and 1. The 20 pages read back
			// (5120 bytes) hold the file, then 120 zero bytes.
			Assert.Equal(Data(5000).Concat(new byte[120]), ReadBack(0x10000, 5120));
		}

		[Fact]
		public void WriteSectorWithVerifySucceeds()
		{
			Assert.True(Ctrl.WriteSector(0x2000, Data(512), true));
			Assert.Equal(Data(512), ReadBack(0x2000, 512));
		}

		[Fact]
		public void WaitingOnAnUnknownSpiStatusGivesUp()
		{
			// 0x47 is the simulated controller's SPI status register, and 7 is none of Busy,
			// CommandSuccess or CommandFail. The waiter is a background thread, so a wait that
			// never ends cannot keep the test run alive.
			Board.Put(0x47, 7);
			var waitBusy = typeof(iCX3Ctrl).GetMethod("waitBusy", BindingFlags.NonPublic | BindingFlags.Instance);
			var ready = true;
			var waiter = new Thread(() => ready = (bool)waitBusy.Invoke(Ctrl, null)) { IsBackground = true };

			waiter.Start();
			Assert.True(waiter.Join(TimeSpan.FromSeconds(10)));
			Assert.False(ready);
		}

		[Fact]
		public void AddressesOffTheirAlignmentAreRefused()
		{
			// 0x10100 is not a multiple of 4 KiB, and 0x10001 is not a multiple of the 256-byte
			// page.
			Assert.False(Ctrl.SpiEraseSector(SpiSize.Sector_4K, 0x10100));
			Assert.False(Ctrl.SpiSetFlashAddressData(0x10001, new List<byte>(new byte[256])));
		}

		[Fact]
		public void ExternalFlashVersionReadsBackAsSet()
		{
			Assert.True(Ctrl.SetExternalFlashVersion(7));
			Assert.True(Ctrl.GetExternalFlashVersion(out byte version));
			Assert.Equal(7, version);
		}
	}
}
