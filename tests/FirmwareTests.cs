/*
 * Tests the application firmware update: blocks written from AP_BASE with progress reported per
 * block, and the status codes for a missing file, an oversized file, a wrong product and an
 * uninitialized controller.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Library.Interface;
using Xunit;

namespace Library.Hardware.RTX30.Tests
{
	public class FirmwareTests : ControllerTests
	{
		/// <summary>
		/// Matches the simulated controller's ApBase, where its application flash starts.
		/// </summary>
		private const uint AP_BASE = 32768;

		private static string WriteFile(int size)
		{
			var path = Path.GetTempFileName();
			File.WriteAllBytes(path, Enumerable.Range(0, size).Select(ii => (byte)(ii * 7 + 3)).ToArray());
			return path;
		}

		[Fact]
		public void UpdateFirmwareWritesEveryBlockAtApBase()
		{
			var path = WriteFile(300);
			var progress = new List<int>();
			Ctrl.FirmwareUpdating += (sender, block) => progress.Add(block);

			Assert.Equal(StatusCode.STATUS_SUCCESS, Ctrl.UpdateFirmware(path));
			// 300 bytes make ten 32-byte blocks (the last one part-filled), so progress runs from
			// 0 to 9.
			Assert.Equal(Enumerable.Range(0, 10), progress);

			var flash = new List<byte>();
			var block = new List<byte>();
			// Reads the ten blocks back, 320 bytes, and compares only the first 300 with the file.
			for (uint address = AP_BASE; address < AP_BASE + 320; address += 32)
			{
				Assert.True(Ctrl.SetFlashAddress(address));
				Assert.True(Ctrl.GetFlashData(block));
				flash.AddRange(block);
			}
			Assert.Equal(File.ReadAllBytes(path), flash.Take(300));
		}

		[Fact]
		public void UpdateFirmwareRefusesAMissingOrOversizedFile()
		{
			Assert.Equal(StatusCode.STATUS_FILE_NOT_FOUND, Ctrl.UpdateFirmware(Path.Combine(Path.GetTempPath(), "missing.bin")));
			// Six 32 KiB sectors plus one byte is one byte more than the application flash holds.
			Assert.Equal(StatusCode.STATUS_INVALID_FILE, Ctrl.UpdateFirmware(WriteFile(6 * 32768 + 1)));
		}

		[Fact]
		public void UpdateFirmwareStopsOnABoardStillInE221XC3()
		{
			Board.Put(0xB1, 0xFC, 90, (byte)ProductID.E221_XC3, 1, 10);

			Assert.Equal(StatusCode.STATUS_ENTER_IAP_MODE_FAILED_STILL_IN_E221_XC3, Ctrl.UpdateFirmware(WriteFile(32)));
		}

		[Fact]
		public void UpdateFirmwareOnAnUninitializedControllerFails()
		{
			Assert.Equal(StatusCode.STATUS_INITIALIZE_FAILED, new iCX3Ctrl(1).UpdateFirmware(WriteFile(32)));
		}

		[Fact]
		public void FirmwareUpdateProgressReadsBackAsSet()
		{
			Assert.True(Ctrl.SetFirmwareUpdateProgress(42));
			Assert.True(Ctrl.GetFirmwareUpdateProgress(out byte progress));
			Assert.Equal(42, progress);
		}
	}
}
