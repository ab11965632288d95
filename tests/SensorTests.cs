/*
 * Sensor tests: each one puts a reading of little-endian words or bytes into a register and checks
 * how the controller scales it. Tenths of a degree or of a watt become floats. On a Kingpin board
 * from firmware 1.26, the thermistors come from a checksummed register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Library.Interface;
using Xunit;

namespace Library.Hardware.RTX30.Tests
{
	public class SensorTests : ControllerTests
	{
		/// <summary>
		/// Turns each value into two little-endian bytes.
		/// </summary>
		private static byte[] Words(params ushort[] values)
		{
			return values.SelectMany(BitConverter.GetBytes).ToArray();
		}

		[Fact]
		public void ThermistorTemperaturesInDegreesPlainAndChecksummed()
		{
			// Nine readings in tenths of a degree: 253 gives 25.3, and 1000 gives 100.
			var tenths = new ushort[] { 253, 300, 411, 0, 999, 1000, 12, 650, 275 };
			var degrees = new[] { 25.3f, 30f, 41.1f, 0f, 99.9f, 100f, 1.2f, 65f, 27.5f };
			Board.Put(0x65, Words(tenths));

			Assert.True(Ctrl.GetAllThermistorOffsetTemperature(out float[] temps));
			Assert.Equal(degrees, temps);

			// Once the board reports E223_KINGPIN 1.26, the reversed reading in checksummed
			// register 0x66 must be the one used.
			Board.Put(0x66, Words(tenths.Reverse().ToArray()));
			Board.Put(0xB1, 0xFC, 90, (byte)ProductID.E223_KINGPIN, 1, 26);
			Assert.True(Ctrl.ReadInformation(out _, out _, out _, out _));
			Assert.True(Ctrl.GetAllThermistorOffsetTemperature(out temps));
			Assert.Equal(degrees.Reverse(), temps);
		}

		[Fact]
		public void VoltagesAndVmonVoltageOffsetGiveTheReading()
		{
			// Eleven words at 0x82; ReadVoltages and ReadVmonVoltageOffset must both return them
			// unchanged.
			var voltages = new ushort[] { 1200, 3300, 5000, 12000, 850, 900, 1350, 1800, 2500, 750, 1100 };
			Board.Put(0x82, Words(voltages));
			var vmon = new ushort[0];

			Assert.True(Ctrl.ReadVoltages(out List<ushort> read));
			Assert.Equal(voltages, read);
			Assert.True(Ctrl.ReadVmonVoltageOffset(ref vmon));
			Assert.Equal(voltages, vmon);
		}

		[Fact]
		public void OledTemperatureGivesTheReading()
		{
			// The bytes 45, 0 form the little-endian word 45.
			Board.Put(0x61, 45, 0);

			Assert.True(Ctrl.ReadOLEDTemp(out int temp));
			Assert.Equal(45, temp);
		}

		[Fact]
		public void Ina3221StepsVoltagesAndWatts()
		{
			ushort s1 = 0, s2 = 0, s3 = 0, b1 = 0, b2 = 0, b3 = 0;
			float w1 = 0, w2 = 0, w3 = 0;
			// 0x20 holds the six steps and 0x27 the voltages for index 1. 0x2A holds the watts for
			// index 2 in tenths, so 1234 gives 123.4 and 7 gives 0.7.
			Board.Put(0x20, Words(1, 2, 3, 4, 5, 6));
			Board.Put(0x27, Words(10, 20, 30, 12000, 12100, 12200));
			Board.Put(0x2A, Words(1234, 50, 7));

			Assert.True(Ctrl.GetReadAN3221Step(1, ref s1, ref s2, ref s3, ref b1, ref b2, ref b3));
			Assert.Equal(new ushort[] { 1, 2, 3, 4, 5, 6 }, new[] { s1, s2, s3, b1, b2, b3 });
			Assert.True(Ctrl.GetReadAN3221Voltage(1, ref s1, ref s2, ref s3, ref b1, ref b2, ref b3));
			Assert.Equal(new ushort[] { 10, 20, 30, 12000, 12100, 12200 }, new[] { s1, s2, s3, b1, b2, b3 });
			Assert.True(Ctrl.GetReadAN3221Watt(2, ref w1, ref w2, ref w3));
			Assert.Equal(new[] { 123.4f, 5f, 0.7f }, new[] { w1, w2, w3 });

			// An index of 3 is refused with an ArgumentException rather than a false result.
			Assert.Throws<ArgumentException>(() => Ctrl.GetReadAN3221Voltage(3, ref s1, ref s2, ref s3, ref b1, ref b2, ref b3));
			Assert.Throws<ArgumentException>(() => Ctrl.GetReadAN3221Watt(3, ref w1, ref w2, ref w3));
		}

		[Fact]
		public void PowerWattsGiveTheReading()
		{
			float pin1 = 0, pin2 = 0, f12v = 0, pin3 = 0, total = 0;
			// Tenths of a watt: 1500 gives 150, and 3500 gives the total of 350.
			Board.Put(0x2B, Words(1500, 1400, 600, 0, 3500));

			Assert.True(Ctrl.GetReadPowerWatt(ref pin1, ref pin2, ref f12v, ref pin3, ref total));
			Assert.Equal(new[] { 150f, 140f, 60f, 0f, 350f }, new[] { pin1, pin2, f12v, pin3, total });
		}

		[Fact]
		public void PowerStatusIsTrueForARailThatIsNotGood()
		{
			bool pcie = true, pin6 = false, pin81 = true, pin82 = true;
			// A rail byte of 1 reads as false and 0 as true, so the status is true only for a rail
			// that is not good.
			Board.Put(0x60, 1, 0, 1, 1);

			Assert.True(Ctrl.GetPowerStatus(ref pcie, ref pin6, ref pin81, ref pin82));
			Assert.Equal(new[] { false, true, false, false }, new[] { pcie, pin6, pin81, pin82 });
		}

		[Fact]
		public void Test12VAlertLedReadsBackAsSet()
		{
			bool mode = false, pcie = false, pin6 = true, pin81 = false, pin82 = true;

			// All five flags set here must read back in the same order.
			Assert.True(Ctrl.SetTest12VAlertLED(true, true, false, true, false));
			Assert.True(Ctrl.GetTest12VAlertLED(ref mode, ref pcie, ref pin6, ref pin81, ref pin82));
			Assert.Equal(new[] { true, true, false, true, false }, new[] { mode, pcie, pin6, pin81, pin82 });
		}

		[Fact]
		public void MuxStateGivesTheReading()
		{
			byte nv1 = 0, nv2 = 0, ms1 = 0, ms2 = 0, fb1 = 0, fb2 = 0, llNv = 0, llMs = 0;
			// The eight bytes map to the outs in argument order.
			Board.Put(0x86, 1, 2, 3, 4, 5, 6, 7, 8);

			Assert.True(Ctrl.ReadAll4MUXState(ref nv1, ref nv2, ref ms1, ref ms2, ref fb1, ref fb2, ref llNv, ref llMs));
			Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, new[] { nv1, nv2, ms1, ms2, fb1, fb2, llNv, llMs });
		}
	}
}
