/*
 * LED tests: effects set on all zones are read back from one zone, and per-zone settings of mode,
 * length and colour number must leave the other zones as they were. Wherever a write to the mode
 * or colour-number register carries 0xFF, the simulated controller keeps the stored byte, which is
 * what lets one zone change alone.
 */
using Library.Interface;
using Xunit;

namespace Library.Hardware.RTX30.Tests
{
	public class LedTests : ControllerTests
	{
		private void AssertMode(LedZone zone, LEDLightEffectMode expected)
		{
			Assert.True(Ctrl.GetLedMode(zone, out LEDLightEffectMode mode));
			Assert.Equal(expected, mode);
		}

		[Fact]
		public void EffectsOnAllZonesReadBackFromOneZone()
		{
			byte brightness;
			int speed;

			// The brightness 80 and speed 75 set for all zones must read back unchanged from Zone2
			// alone.
			Assert.True(Ctrl.SetRainbow(LedZone.All, 80, 75));
			Assert.True(Ctrl.GetRainbow(LedZone.Zone2, out brightness, out speed));
			Assert.Equal(new[] { 80, 75 }, new[] { brightness, speed });
			AssertMode(LedZone.Zone2, LEDLightEffectMode.Rainbow);

			Assert.True(Ctrl.SetRainbowWave(LedZone.All, 60, 25));
			Assert.True(Ctrl.GetRainbowWave(LedZone.Zone3, out brightness, out speed));
			Assert.Equal(new[] { 60, 25 }, new[] { brightness, speed });
			AssertMode(LedZone.Zone3, LEDLightEffectMode.RainbowWave);

			Assert.True(Ctrl.SetStar(LedZone.All, 40, 100));
			Assert.True(Ctrl.GetStar(LedZone.Zone0, out brightness, out speed));
			Assert.Equal(new[] { 40, 100 }, new[] { brightness, speed });
			AssertMode(LedZone.Zone0, LEDLightEffectMode.Star);
		}

		[Fact]
		public void LengthOrModeSetOnOneZoneLeavesTheOthers()
		{
			// All four zones go to Rainbow first, so after the per-zone calls Zones 0, 1 and 3
			// must still be Rainbow and only Zone2 Star.
			Assert.True(Ctrl.SetLedMode(LedZone.All, LEDLightEffectMode.Rainbow));
			Assert.True(Ctrl.SetLedLength(LedZone.Zone0, 20));
			Assert.True(Ctrl.SetLedLength(LedZone.Zone1, 30));
			Assert.True(Ctrl.SetLedMode(LedZone.Zone2, LEDLightEffectMode.Star));

			Assert.True(Ctrl.GetLedLength(LedZone.Zone0, out byte length));
			Assert.Equal(20, length);
			Assert.True(Ctrl.GetLedLength(LedZone.Zone1, out length));
			Assert.Equal(30, length);
			AssertMode(LedZone.Zone0, LEDLightEffectMode.Rainbow);
			AssertMode(LedZone.Zone1, LEDLightEffectMode.Rainbow);
			AssertMode(LedZone.Zone2, LEDLightEffectMode.Star);
			AssertMode(LedZone.Zone3, LEDLightEffectMode.Rainbow);
		}

		[Fact]
		public void SetStaticOffTurnsTheZonesOff()
		{
			Assert.True(Ctrl.SetLedMode(LedZone.All, LEDLightEffectMode.Rainbow));
			// Zones 1 and 3, combined with |, turn off together while Zone0 keeps Rainbow.
			Assert.True(Ctrl.SetStaticOff(LedZone.Zone1 | LedZone.Zone3));

			AssertMode(LedZone.Zone1, LEDLightEffectMode.StaticOff);
			AssertMode(LedZone.Zone3, LEDLightEffectMode.StaticOff);
			AssertMode(LedZone.Zone0, LEDLightEffectMode.Rainbow);
		}

		[Fact]
		public void ColorNumberSetOnOneZoneLeavesTheOthers()
		{
			// After 3 on all zones and 5 on Zone1, Zone0 must still read 3, and Zone1's stack
			// colour number 6 must not disturb its pulse number.
			Assert.True(Ctrl.SetPulseColorNumber(LedZone.All, 3));
			Assert.True(Ctrl.SetPulseColorNumber(LedZone.Zone1, 5));
			Assert.True(Ctrl.SetStackColorNumber(LedZone.Zone1, 6));

			Assert.True(Ctrl.GetPulseColorNumber(LedZone.Zone1, out byte number));
			Assert.Equal(5, number);
			Assert.True(Ctrl.GetPulseColorNumber(LedZone.Zone0, out number));
			Assert.Equal(3, number);
			Assert.True(Ctrl.GetStackColorNumber(LedZone.Zone1, out number));
			Assert.Equal(6, number);
		}

		[Fact]
		public void GetSpeedRangeGivesTheRangeOfTheEffect()
		{
			// For effect register 0xC5, the test expects a speed range of 1000 to 20000 with 5000
			// as default.
			Assert.True(Ctrl.GetSpeedRange(0xC5, out int min, out int max, out int def));
			Assert.Equal(new[] { 1000, 20000, 5000 }, new[] { min, max, def });
		}
	}
}
