using System;
using Library.Hardware.RTX30;
using Library.Interface;

namespace Example
{
	/// <summary>
	/// Connects to the controller of GPU 0 (here the simulated one of the ManagedNvApi stand-in),
	/// prints its information, sets a Rainbow effect on all zones and reads it back from one zone.
	/// </summary>
	internal static class Program
	{
		private static int Main()
		{
			var ctrl = new iCX3Ctrl(0);
			Console.WriteLine("Initialized: {0}", ctrl.IsInitialized);
			if (!ctrl.ReadInformation(out _, out ProductID product, out byte major, out byte minor))
			{
				return 1;
			}
			Console.WriteLine("Product: {0}, firmware {1}.{2:D2}", product, major, minor);

			if (!ctrl.SetRainbow(LedZone.All, 80, 75)
				|| !ctrl.GetLedMode(LedZone.Zone1, out LEDLightEffectMode mode)
				|| !ctrl.GetRainbow(LedZone.Zone1, out byte brightness, out int speed))
			{
				return 1;
			}
			Console.WriteLine("Zone1: {0}, brightness {1}, speed {2}", mode, brightness, speed);

			return 0;
		}
	}
}
