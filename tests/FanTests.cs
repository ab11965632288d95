/*
 * Fan tests: fans 2 and 3 go through the normal calls, and fans 0 and 1 only through the
 * factory-mode calls. Each fan uses register 0x50 plus its number, and Kingpin boards from
 * firmware 1.26 read a checksummed register instead.
 */
using Library.Interface;
using Xunit;

namespace Library.Hardware.RTX30.Tests
{
	public class FanTests : ControllerTests
	{
		/// <summary>
		/// Reporting E223_KINGPIN with the given firmware and reading the information again makes
		/// the controller pick up the new product and version.
		/// </summary>
		private void PutKingpin(byte major, byte minor)
		{
			Board.Put(0xB1, 0xFC, 90, (byte)ProductID.E223_KINGPIN, major, minor);
			Assert.True(Ctrl.ReadInformation(out _, out _, out _, out _));
		}

		[Fact]
		public void SetFanSpeedPutsRpmSettingAndTheDutyIntoTheFansRegister()
		{
			Assert.True(Ctrl.SetFanSpeed(2, 0x40));
			// The register image starts with the length 7; the mode follows, and the duty sits at
			// index 4.
			Assert.Equal(new byte[] { 7, (byte)FanModeFW.RpmSetting, 0, 0, 0x40, 0, 0, 0 }, Board.Image(0x52));

			Assert.True(Ctrl.SetAuto(3));
			Assert.Equal(new byte[] { 7, (byte)FanModeFW.GpuRpmOffset, 0, 0, 0, 0, 0, 0 }, Board.Image(0x53));
		}

		[Fact]
		public void FanGettersGiveTheReading()
		{
			// The tachometer is little-endian: bytes 0x34, 0x12 read as 0x1234.
			Board.Put(0x52, (byte)FanModeFW.GpuRpmOffset, 0, 0, 0, 55, 0x34, 0x12);
			var mode = FanModeFW.Default;
			byte speed = 0;
			ushort tachometer = 0;

			Assert.True(Ctrl.GetAuto(2, ref mode));
			Assert.True(Ctrl.GetFanSpeed(2, ref speed));
			Assert.True(Ctrl.GetFanTachometer(2, ref tachometer));
			Assert.Equal(FanModeFW.GpuRpmOffset, mode);
			Assert.Equal(55, speed);
			Assert.Equal(0x1234, tachometer);
		}

		[Fact]
		public void Fans0And1AreTakenOnlyInFactoryModeAndFan4IsRefused()
		{
			ushort tachometer = 0;
			Board.Put(0x51, new byte[7]);

			Assert.False(Ctrl.SetFanSpeed(0, 10));
			Assert.False(Ctrl.GetFanTachometer(1, ref tachometer));
			Assert.True(Ctrl.SetFanSpeedFactoryMode(0, 10));
			Assert.Equal(10, Board.Image(0x50)[4]);
			Assert.True(Ctrl.GetFanTachometerFactoryMode(1, ref tachometer));
			Assert.False(Ctrl.SetFanSpeedFactoryMode(4, 10));
			Assert.False(Ctrl.GetFanTachometerFactoryMode(4, ref tachometer));
		}

		/// <summary>
		/// Firmware 1.26 and 2.5 take the 200 from checksummed register 0x56, while 1.25 still
		/// takes the 100 from 0x52.
		/// </summary>
		[Theory]
		[InlineData(1, 26, 200)]
		[InlineData(2, 5, 200)]
		[InlineData(1, 25, 100)]
		public void KingpinFrom126ReadsTheChecksummedRegister(byte major, byte minor, int expected)
		{
			Board.Put(0x52, 0, 0, 0, 0, 0, 100, 0);
			Board.Put(0x56, 0, 0, 0, 0, 0, 200, 0);
			PutKingpin(major, minor);
			ushort tachometer = 0;

			Assert.True(Ctrl.GetFanTachometer(2, ref tachometer));
			Assert.Equal(expected, tachometer);
		}

		[Fact]
		public void ChecksummedReadingThatDoesNotAddUpLeavesTheDefaults()
		{
			PutKingpin(1, 26);
			// 0x56 is checksummed, and the simulated controller stores written bytes unchanged.
			// With Checksum 1 the bytes do not sum to zero, so GetFanControl must fail and leave
			// all outs at their defaults.
			var reading = new iCX3Ctrl.FanControlProtocolChecksum { Length = 8, FanMode = FanModeFW.RpmSetting, DutyStatus = 9, RpmStatus = 300, Checksum = 1 };
			Assert.True(Ctrl.NormalWrite(0x56, reading));

			Assert.False(Ctrl.GetFanControl(2, out FanModeFW mode, out byte duty, out ushort rpm));
			Assert.Equal(FanModeFW.Default, mode);
			Assert.Equal(0, duty);
			Assert.Equal(0, rpm);
		}

		[Fact]
		public void FanGettersOnAnUninitializedControllerReturnFalse()
		{
			// Index 1 is past the simulated GPU count, so every getter must return false.
			var ctrl = new iCX3Ctrl(1);
			var mode = FanModeFW.Default;
			byte speed = 0;
			ushort tachometer = 0;
			var voltages = new ushort[0];

			Assert.False(ctrl.GetAuto(2, ref mode));
			Assert.False(ctrl.GetFanSpeed(2, ref speed));
			Assert.False(ctrl.GetFanTachometer(2, ref tachometer));
			Assert.False(ctrl.GetFanControl(2, out _, out _, out _));
			Assert.False(ctrl.ReadVmonVoltageOffset(ref voltages));
		}
	}
}
