/*
 * Drives the LED zones and their lighting effects. A LedZone value is a bit mask in which bit n
 * selects zone n, and zone n's parameters live at an effect's base register plus n. Setters write
 * the effect parameters to every selected zone, then call SetLedMode to switch those zones to the
 * effect. Getters read only the lowest selected zone. Speed is exposed as 0 to 100 and mapped to
 * and from the device's cycle time by getSpeed and getCycleTime, with 50 pinned to each effect's
 * default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;
using EDispNetLib.Converters;
using Library.Interface;
using ManagedNvApi;

namespace Library.Hardware.RTX30
{
    public partial class iCX3Ctrl : II2cDevice2
    {
		#region Speed
		/// <summary>
		/// Has no body, so the ranges come only from the field initializers below.
		/// </summary>
		private void initialSpeedRange()
		{
		}

		/// <summary>
		/// Cycle-time limits per effect: Min is reached at speed 100, Max at speed 0 and Def at
		/// speed 50.
		/// </summary>
		private int BreathingMin = 1000;
		private int BreathingMax = 20000;
		private int BreathingDef = 5000;

		private int RainbowMin = 1000;
		private int RainbowMax = 20000;
		private int RainbowDef = 5000;

		private int PulseMin = 1000;
		private int PulseMax = 20000;
		private int PulseDef = 5000;

		private int RainbowWaveMin = 504;
		private int RainbowWaveMax = 10000;
		private int RainbowWaveDef = 3000;

		private int WaveMin = 10;
		private int WaveMax = 500;
		private int WaveDef = 40;

		private int StarMin = 500;
		private int StarMax = 10000;
		private int StarDef = 2000;

		private int ColorStackMin = 10;
		private int ColorStackMax = 500;
		private int ColorStackDef = 40;

		/// <summary>
		/// Returns the cycle-time range for an effect command. Commands without a range give 0, 0,
		/// 0 and still return true.
		/// </summary>
		public bool GetSpeedRange(byte cmd, out int min, out int max, out int def)
		{
			min = max = def = 0;

			switch ((Command)cmd)
			{
				case Command.Breathing: min = BreathingMin; max = BreathingMax; def = BreathingDef; break;
				case Command.Rainbow: min = RainbowMin; max = RainbowMax; def = RainbowDef; break;
				case Command.Pulse: min = PulseMin; max = PulseMax; def = PulseDef; break;
				case Command.RainbowWave: min = RainbowWaveMin; max = RainbowWaveMax; def = RainbowWaveDef; break;
				case Command.Wave: min = WaveMin; max = WaveMax; def = WaveDef; break;
				case Command.Star: min = StarMin; max = StarMax; def = StarDef; break;
				case Command.ColorStack: min = ColorStackMin; max = ColorStackMax; def = ColorStackDef; break;
			}

			return true;
		}

		/// <summary>
		/// Inverse of getCycleTime, linear on each side of def. With the Breathing range (1000,
		/// 20000, 5000), 12500 gives (20000 - 12500) * 50 / 15000 = 25. A cycle of 3000 gives (3000
		/// - 10000 + 1000) * 50 / (1000 - 5000) = 75. Integer division truncates, and the result is
		/// clamped to 0–100.
		/// </summary>
		private int getSpeed(int cycle, int min, int max, int def)
		{
			int ret = 0;

			if (cycle == def)
			{
				ret = 50;
			}
			else if (cycle < def)
			{
				ret = (cycle - 2 * def + min) * 50 / (min - def);
			}
			else
			{
				ret = (max - cycle) * 50 / (max - def);
			}

			ret = (ret < 0) ? 0 : ret; // minimum speed = 0
			ret = (ret > 100) ? 100 : ret; // maximum speed = 100
			return ret;
		}
		/// <summary>
		/// Speed 0 gives max, 50 gives def and 100 gives min, linearly in between. With the
		/// Breathing range, speed 25 gives 20000 - 15000 * 25 / 50 = 12500. Speed 75 gives -4000 *
		/// 75 / 50 + 10000 - 1000 = 3000. Speeds outside 0–100 are not clamped and extrapolate; 150
		/// gives -3000.
		/// </summary>
		private int getCycleTime(int speed, int min, int max, int def)
		{
			int ret = 0;
			if (speed == 50)
			{
				ret = def;
			}
			else if (speed < 50)
			{
				ret = (int)(max - ((float)max - (float)def) * speed / 50f);
			}
			else
			{
				ret = (int)(((float)min - (float)def) * speed / 50f + 2 * (float)def - (float)min);
			}

			return ret;
		}
		#endregion

		#region LED light effect
		/// <summary>
		/// Reads all four zone modes in one reply and returns the mode of the lowest zone bit set
		/// in zone. If no bit below MAX_LED_ZONE is set, a successful read returns true with mode
		/// NOP.
		/// </summary>
		public bool GetLedMode(LedZone zone, out LEDLightEffectMode mode)
		{
			bool ret = false;
			var cmd = Command.LEDLightEffectMode;

			mode = LEDLightEffectMode.NOP;

			if (!IsInitialized) { return ret; }

			var protocol = new LedLightEffectModeProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(LedLightEffectModeProtocol)) - 1))
			{
				for (int ii = 0; ii < MAX_LED_ZONE; ii++)
				{
					LedZone led = (LedZone)(1 << ii);
					if ((zone & led) == led)
					{
						mode = protocol.Modes[ii];
						ret = true;
						break;
					}
				}
			}

			return ret;
		}
		/// <summary>
		/// Builds one command covering all zones: selected zones get mode, the others NOP, and
		/// every length byte is 0xFF. Sync is sent when asked for or when zones equals LedZone.All.
		/// Every effect setter finishes with this call.
		/// </summary>
		public bool SetLedMode(LedZone zones, LEDLightEffectMode mode, bool sync = false)
		{
			var ret = false;
			var cmd = Command.LEDLightEffectMode;

			if (!IsInitialized) { return ret; }

			var modes = new LEDLightEffectMode[MAX_LED_ZONE];
			var modeLengths = new byte[MAX_LED_ZONE];
			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zones & led) == led)
				{
					modes[ii] = mode;
				}
				else
				{
					modes[ii] = LEDLightEffectMode.NOP;
				}

				modeLengths[ii] = 0xFF;
			}
			bool sendSync = (zones == LedZone.All) || sync;
			var protocol = new LedLightEffectModeProtocol(modes, modeLengths, sendSync);
			ret = NormalWrite((byte)cmd, protocol);
			if (ret)
			{ 
				WaitCommand();
			}

			return ret;
		}

		/// <summary>
		/// Reads the same reply as GetLedMode but returns the ModeLengths entry of the lowest
		/// selected zone.
		/// </summary>
		public bool GetLedLength(LedZone zone, out byte length)
		{
			bool ret = false;
			var cmd = Command.LEDLightEffectMode;

			length = 0;

			if (!IsInitialized) { return ret; }

			var protocol = new LedLightEffectModeProtocol();
			ret = NormalRead((byte)cmd, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(LedLightEffectModeProtocol)) - 1))
			{
				for (int ii = 0; ii < MAX_LED_ZONE; ii++)
				{
					LedZone led = (LedZone)(1 << ii);
					if ((zone & led) == led)
					{
						length = protocol.ModeLengths[ii];
						ret = true;
						break;
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Mirror of SetLedMode for lengths. Every mode is NOP, selected zones get length and the
		/// rest 0xFF, so this LEDLightEffectMode write carries only length changes.
		/// </summary>
		public bool SetLedLength(LedZone zone, byte length, bool sync = false)
		{
			var ret = false;
			var cmd = Command.LEDLightEffectMode;

			if (!IsInitialized) { return ret; }

			var modes = new LEDLightEffectMode[MAX_LED_ZONE];
			var modeLengths = new byte[MAX_LED_ZONE];

			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				modes[ii] = LEDLightEffectMode.NOP;

				LedZone led = (LedZone)(1 << ii);
				if ((zone & led) == led)
				{
					modeLengths[ii] = length;
				}
				else
				{
					modeLengths[ii] = 0xFF;
				}
			}
			var protocol = new LedLightEffectModeProtocol(modes, modeLengths, sync);
			ret = NormalWrite((byte)cmd, protocol);
			if (ret)
			{ 
				WaitCommand();
			}

			return ret;
		}

		/// <summary>
		/// Turning zones off is only a mode change; no effect parameters are written.
		/// </summary>
		public bool SetStaticOff(LedZone zones, bool sync = false)
		{
			var ret = false;

			if (!IsInitialized) { return ret; }
			
			ret = SetLedMode(zones, LEDLightEffectMode.StaticOff, sync);

			return ret;
		}

		/// <summary>
		/// Reads zone n's colour from register StaticOn + n, so zone bit 2 reads 0xC3. The reply
		/// must have Length 4.
		/// </summary>
		public bool GetStaticOn(LedZone zone, out byte brightness, out System.Windows.Media.Color color)
		{
			bool ret = false;
			var cmd = Command.StaticOn;

			brightness = 0;
			color = System.Windows.Media.Colors.Black;

			if (!IsInitialized) { return ret; }

			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zone & led) == led)
				{
					var protocol = new StaticOnProtocol();
					ret = NormalRead((byte)((byte)cmd + ii), ref protocol);
					if (ret && protocol.Length == 4)
					{
						brightness = protocol.Color.Brightness;
						color = System.Windows.Media.Color.FromRgb(protocol.Color.Red, protocol.Color.Green, protocol.Color.Blue);
						ret = true;
						break;
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Writes the colour to each selected zone, stopping at the first failed write, and
		/// switches the zones to StaticOn only when every write succeeded. With no zone bit set,
		/// nothing is written and false is returned. The colour's A, R, G and B are passed to ARGB
		/// in that order.
		/// </summary>
		public bool SetStaticOn(LedZone zones, System.Windows.Media.Color color, bool sync = false)
		{
			var ret = false;
			var cmd = Command.StaticOn;

			if (!IsInitialized) { return ret; }

			var protocol = new StaticOnProtocol(color);
			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zones & led) == led)
				{
					ret = NormalWrite((byte)((byte)cmd + ii), protocol);
					if (!ret)
					{
						break;
					}
					WaitCommand();
				}
			}

			if (ret)
			{
				ret = SetLedMode(zones, LEDLightEffectMode.StaticOn, sync);
			}

			return ret;
		}

		/// <summary>
		/// The reply must have Length 9. The two colours come from GroupColor, and the cycle time
		/// is turned into a 0–100 speed with the Breathing range.
		/// </summary>
		public bool GetBreathing(LedZone zone, out byte brightness, out System.Windows.Media.Color color1, out System.Windows.Media.Color color2, out int speed)
		{
			bool ret = false;
			var cmd = Command.Breathing;

			brightness = 0;
			color1 = color2 = System.Windows.Media.Colors.Black;
			speed = 0;

			if (!IsInitialized) { return ret; }

			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zone & led) == led)
				{
					var protocol = new BreathingProtocol();
					ret = NormalRead((byte)((byte)cmd + ii), ref protocol);
					if (ret && protocol.Length == 9)
					{
						brightness = protocol.Brightness;
						color1 = System.Windows.Media.Color.FromRgb(protocol.GroupColor[0].Red, protocol.GroupColor[0].Green, protocol.GroupColor[0].Blue);
						color2 = System.Windows.Media.Color.FromRgb(protocol.GroupColor[1].Red, protocol.GroupColor[1].Green, protocol.GroupColor[1].Blue);
						speed = getSpeed(protocol.CycleTime, BreathingMin, BreathingMax, BreathingDef);
						ret = true;
						break;
					}
				}
			}

			return ret;
		}

		public bool SetBreathing(LedZone zones, byte brightness, System.Windows.Media.Color color1, System.Windows.Media.Color color2, int speed, bool sync = false)
		{
			var ret = false;
			var cmd = Command.Breathing;

			if (!IsInitialized) { return ret; }

			// speed is mapped to a cycle time, then narrowed to short. For speeds 0–100 the value
			// stays between 1000 and 20000.
			var cycleTime = getCycleTime(speed, BreathingMin, BreathingMax, BreathingDef);
			var groupColor = new System.Windows.Media.Color[2] { color1, color2 };
			var protocol = new BreathingProtocol(brightness, groupColor, (short)cycleTime);
			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zones & led) == led)
				{
					ret = NormalWrite((byte)((byte)cmd + ii), protocol);
					if (!ret)
					{
						break;
					}
					WaitCommand();
				}
			}

			if (ret)
			{
				ret = SetLedMode(zones, LEDLightEffectMode.Breathing, sync);
			}

			return ret;
		}
		/// <summary>
		/// Rainbow, RainbowWave and Star share the RainbowProtocol reply of Length 3: brightness
		/// and cycle time.
		/// </summary>
		public bool GetRainbow(LedZone zone, out byte brightness, out int speed)
		{
			bool ret = false;
			var cmd = Command.Rainbow;

			brightness = 0;
			speed = 0;

			if (!IsInitialized) { return ret; }

			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zone & led) == led)
				{
					var protocol = new RainbowProtocol();
					ret = NormalRead((byte)((byte)cmd + ii), ref protocol);
					if (ret && protocol.Length == 3)
					{
						brightness = protocol.Brightness;
						speed = getSpeed(protocol.CycleTime, RainbowMin, RainbowMax, RainbowDef);
						ret = true;
						break;
					}
				}
			}

			return ret;
		}

		public bool SetRainbow(LedZone zones, byte brightness, int speed, bool sync = false)
		{
			var ret = false;
			var cmd = Command.Rainbow;

			if (!IsInitialized) { return ret; }
			
			var cycleTime = getCycleTime(speed, RainbowMin, RainbowMax, RainbowDef);
			var protocol = new RainbowProtocol(brightness, (short)cycleTime);
			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zones & led) == led)
				{
					ret = NormalWrite((byte)((byte)cmd + ii), protocol);
					if (!ret)
					{
						break;
					}
					WaitCommand();
				}
			}

			if (ret)
			{
				ret = SetLedMode(zones, LEDLightEffectMode.Rainbow, sync);
			}

			return ret;
		}

		/// <summary>
		/// Pulse replies carry PulseColorMax (7) ARGB colours and a cycle time in Length 30.
		/// Brightness is taken from the first colour.
		/// </summary>
		public bool GetPulse(LedZone zone, out byte brightness, out List<System.Windows.Media.Color> colors, out int speed)
		{
			bool ret = false;
			var cmd = Command.Pulse;

			brightness = 0;
			colors = new List<System.Windows.Media.Color>();
			speed = 0;

			if (!IsInitialized) { return ret; }

			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zone & led) == led)
				{
					var protocol = new PulseProtocol();
					ret = NormalRead((byte)((byte)cmd + ii), ref protocol);
					if (ret && protocol.Length == 30)
					{
						brightness = protocol.GroupColor[0].Brightness;
						for(int jj = 0; jj < protocol.GroupColor.Length; jj++)
						{
							colors.Add(System.Windows.Media.Color.FromRgb(protocol.GroupColor[jj].Red, protocol.GroupColor[jj].Green, protocol.GroupColor[jj].Blue));
						}
						speed = getSpeed(protocol.CycleTime, PulseMin, PulseMax, PulseDef);
						ret = true;
						break;
					}
				}
			}

			return ret;
		}

		public bool SetPulse(LedZone zones, byte brightness, List<System.Windows.Media.Color> colors, int speed, bool sync = false)
		{
			var ret = false;
			var cmd = Command.Pulse;

			if (!IsInitialized) { return ret; }
			// Fewer than PulseColorMax (7) colours are rejected here. PulseProtocol copies the
			// colours only when exactly seven are given.
			if (colors.Count < PulseColorMax) { return ret; }
			
			var cycleTime = getCycleTime(speed, PulseMin, PulseMax, PulseDef);
			var protocol = new PulseProtocol(brightness, colors.ToArray(), (short)cycleTime);
			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zones & led) == led)
				{
					ret = NormalWrite((byte)((byte)cmd + ii), protocol);
					if (!ret)
					{
						break;
					}
					WaitCommand();
				}
			}

			if (ret)
			{
				ret = SetLedMode(zones, LEDLightEffectMode.Pulse, sync);
			}


			return ret;
		}

		/// <summary>
		/// Same layout as GetRainbow, read from the RainbowWave registers and scaled with the
		/// RainbowWave range (504 to 10000, default 3000).
		/// </summary>
		public bool GetRainbowWave(LedZone zone, out byte brightness, out int speed)
		{
			bool ret = false;
			var cmd = Command.RainbowWave;

			brightness = 0;
			speed = 0;

			if (!IsInitialized) { return ret; }

			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zone & led) == led)
				{
					var protocol = new RainbowProtocol();
					ret = NormalRead((byte)((byte)cmd + ii), ref protocol);
					if (ret && protocol.Length == 3)
					{
						brightness = protocol.Brightness;
						speed = getSpeed(protocol.CycleTime, RainbowWaveMin, RainbowWaveMax, RainbowWaveDef);
						ret = true;
						break;
					}
				}
			}

			return ret;
		}

		public bool SetRainbowWave(LedZone zones, byte brightness, int speed, bool sync = false)
		{
			var ret = false;
			var cmd = Command.RainbowWave;

			if (!IsInitialized) { return ret; }

			var cycleTime = getCycleTime(speed, RainbowWaveMin, RainbowWaveMax, RainbowWaveDef);
			var protocol = new RainbowProtocol(brightness, (short)cycleTime);
			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zones & led) == led)
				{
					ret = NormalWrite((byte)((byte)cmd + ii), protocol);
					if (!ret)
					{
						break;
					}
					WaitCommand();
				}
			}

			if (ret)
			{
				ret = SetLedMode(zones, LEDLightEffectMode.RainbowWave, sync);
			}


			return ret;
		}

		/// <summary>
		/// Wave reply: one ARGB colour plus cycle time, Length 6.
		/// </summary>
		public bool GetWave(LedZone zone, out byte brightness, out System.Windows.Media.Color color, out int speed)
		{
			bool ret = false;
			var cmd = Command.Wave;

			brightness = 0;
			color = System.Windows.Media.Colors.Black;
			speed = 0;

			if (!IsInitialized) { return ret; }

			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zone & led) == led)
				{
					var protocol = new WaveProtocol();
					ret = NormalRead((byte)((byte)cmd + ii), ref protocol);
					if (ret && protocol.Length == 6)
					{
						brightness = protocol.Color.Brightness;
						color = System.Windows.Media.Color.FromRgb(protocol.Color.Red, protocol.Color.Green, protocol.Color.Blue);
						speed = getSpeed(protocol.CycleTime, WaveMin, WaveMax, WaveDef);
						ret = true;
						break;
					}
				}
			}

			return ret;
		}

		public bool SetWave(LedZone zones, byte brightness, System.Windows.Media.Color color, int speed, bool sync = false)
		{
			var ret = false;
			var cmd = Command.Wave;

			if (!IsInitialized) { return ret; }

			// color is a copy of the caller's value, so setting its alpha changes only what
			// WaveProtocol packs. The brightness lands in the field that GetWave reads back as
			// Brightness.
			color.A = brightness;
			var cycleTime = getCycleTime(speed, WaveMin, WaveMax, WaveDef);
			var protocol = new WaveProtocol(color, (short)cycleTime);
			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zones & led) == led)
				{
					ret = NormalWrite((byte)((byte)cmd + ii), protocol);
					if (!ret)
					{
						break;
					}
					WaitCommand();
				}
			}
			if (ret)
			{
				ret = SetLedMode(zones, LEDLightEffectMode.Wave, sync);
			}

			return ret;
		}

		/// <summary>
		/// Star reuses RainbowProtocol with its own registers and the Star range.
		/// </summary>
		public bool GetStar(LedZone zone, out byte brightness, out int speed)
		{
			bool ret = false;
			var cmd = Command.Star;

			brightness = 0;
			speed = 0;

			if (!IsInitialized) { return ret; }

			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zone & led) == led)
				{
					var protocol = new RainbowProtocol();
					ret = NormalRead((byte)((byte)cmd + ii), ref protocol);
					if (ret && protocol.Length == 3)
					{
						brightness = protocol.Brightness;
						speed = getSpeed(protocol.CycleTime, StarMin, StarMax, StarDef);
						ret = true;
						break;
					}
				}
			}

			return ret;
		}

		public bool SetStar(LedZone zones, byte brightness, int speed, bool sync = false)
		{
			var ret = false;
			var cmd = Command.Star;

			if (!IsInitialized) { return ret; }

			var cycleTime = getCycleTime(speed, StarMin, StarMax, StarDef);
			var protocol = new RainbowProtocol(brightness, (short)cycleTime);
			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zones & led) == led)
				{
					ret = NormalWrite((byte)((byte)cmd + ii), protocol);
					if (!ret)
					{
						break;
					}
					WaitCommand();
				}
			}
			if (ret)
			{
				ret = SetLedMode(zones, LEDLightEffectMode.Star, sync);
			}

			return ret;
		}

		/// <summary>
		/// ColorStack reuses the Pulse layout, its own registers and the ColorStack range.
		/// </summary>
		public bool GetColorStack(LedZone zone, out byte brightness, out List<System.Windows.Media.Color> colors, out int speed)
		{
			bool ret = false;
			var cmd = Command.ColorStack;

			brightness = 0;
			colors = new List<System.Windows.Media.Color>();
			speed = 0;

			if (!IsInitialized) { return ret; }

			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zone & led) == led)
				{
					var protocol = new PulseProtocol();
					ret = NormalRead((byte)((byte)cmd + ii), ref protocol);
					if (ret && protocol.Length == 30)
					{
						brightness = protocol.GroupColor[0].Brightness;
						for (int jj = 0; jj < protocol.GroupColor.Length; jj++)
						{
							colors.Add(System.Windows.Media.Color.FromRgb(protocol.GroupColor[jj].Red, protocol.GroupColor[jj].Green, protocol.GroupColor[jj].Blue));
						}
						speed = getSpeed(protocol.CycleTime, ColorStackMin, ColorStackMax, ColorStackDef);
						ret = true;
						break;
					}
				}
			}

			return ret;
		}

		public bool SetColorStack(LedZone zones, byte brightness, List<System.Windows.Media.Color> colors, int speed, bool sync = false)
		{
			var ret = false;
			var cmd = Command.ColorStack;

			if (!IsInitialized) { return ret; }
			// ColorStackColorMax is also 7, so the same exact-count rule of PulseProtocol applies.
			if (colors.Count < ColorStackColorMax) { return ret; }

			var cycleTime = getCycleTime(speed, ColorStackMin, ColorStackMax, ColorStackDef);
			var protocol = new PulseProtocol(brightness, colors.ToArray(), (short)cycleTime);
			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zones & led) == led)
				{
					ret = NormalWrite((byte)((byte)cmd + ii), protocol);
					if (!ret)
					{
						break;
					}
					WaitCommand();
				}
			}
			if (ret)
			{
				ret = SetLedMode(zones, LEDLightEffectMode.ColorStack, sync);
			}

			return ret;
		}

		/// <summary>
		/// Colour counts for Pulse and ColorStack are held in one register per effect, with one
		/// byte per zone, rather than in per-zone registers.
		/// </summary>
		public bool GetPulseColorNumber(LedZone zone, out byte length)
		{
			var cmd = Command.PulseColorNumber;
			return GetColorNumber(cmd, zone, out length);
		}

		public bool SetPulseColorNumber(LedZone zone, byte length)
		{
			var cmd = Command.PulseColorNumber;
			return SetColorNumber(cmd, zone, length);
		}

		public bool GetStackColorNumber(LedZone zone, out byte length)
		{
			var cmd = Command.StackColorNumber;
			return GetColorNumber(cmd, zone, out length);
		}

		public bool SetStackColorNumber(LedZone zone, byte length)
		{
			var cmd = Command.StackColorNumber;
			return SetColorNumber(cmd, zone, length);
		}
		/// <summary>
		/// Only the two colour-number commands are allowed. The reply holds one count per zone, and
		/// the count of the lowest selected zone is returned.
		/// </summary>
		private bool GetColorNumber(Command command, LedZone zone, out byte length)
		{
			bool ret = false;

			length = 0;

			if (!IsInitialized) { return ret; }
			if (command != Command.PulseColorNumber && command != Command.StackColorNumber) { return ret; }

			var protocol = new ColorsLengthProtocol();
			ret = NormalRead((byte)command, ref protocol);
			if (ret && protocol.Length == (byte)(Marshal.SizeOf(typeof(ColorsLengthProtocol)) - 1))
			{
				for (int ii = 0; ii < MAX_LED_ZONE; ii++)
				{
					LedZone led = (LedZone)(1 << ii);
					if ((zone & led) == led)
					{
						length = protocol.ColorsLength[ii];
						ret = true;
						break;
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Selected zones get length and the rest 0xFF, as in SetLedLength.
		/// </summary>
		private bool SetColorNumber(Command command, LedZone zone, byte length)
		{
			bool ret = false;

			if (!IsInitialized) { return ret; }

			var colorsLength = new byte[MAX_LED_ZONE];
			for (int ii = 0; ii < MAX_LED_ZONE; ii++)
			{
				LedZone led = (LedZone)(1 << ii);
				if ((zone & led) == led)
				{
					colorsLength[ii] = length;
				}
				else
				{
					colorsLength[ii] = 0xFF;
				}
			}

			var protocol = new ColorsLengthProtocol(colorsLength);
			ret = NormalWrite((byte)command, protocol);
			if (ret)
			{ 
				WaitCommand();
			}

			return ret;
		}
		#endregion
	}
}
