/*
 * Shared enums and packed structs that the controller API and its callers exchange: product and
 * fan-mode codes, LED effects and zones, SPI erase sizes and status, OLED modes, update status
 * codes and colour layouts. Several carry byte values that go straight into or come out of
 * controller registers, so their numbers must not be reordered.
 */
using System;
using System.Runtime.InteropServices;

namespace Library.Interface
{
	public interface II2cDevice
	{
	}

	public interface II2cDevice2
	{
	}

	public enum ProductID : byte
	{
		Unknown,
		IAP,
		IAP_KINGPIN,
		E221_ICX3,
		E221_XC3,
		E223_ICX3,
		E223_KINGPIN,
	}

	public enum FanModeFW : byte
	{
		Default,
		GpuRpmOffset,
		RpmSetting,
	}

	/// <summary>
	/// The effect modes follow the order of their registers (StaticOn 0xC1 .. ColorStack 0xDD);
	/// NOP marks a zone's mode as unchanged, as 0xFF does for a length.
	/// </summary>
	public enum LEDLightEffectMode : byte
	{
		NOP = 0xFF,
		StaticOff = 0,
		StaticOn,
		Breathing,
		Rainbow,
		Pulse,
		RainbowWave,
		Wave,
		Star,
		ColorStack,
	}

	/// <summary>
	/// Starts at 1 because the simulated controller takes size byte 1, 2 and 3 as erases of 4096,
	/// 32768 and 65536 bytes and refuses any other.
	/// </summary>
	public enum SpiSize : byte
	{
		Sector_4K = 1,
		Block_32K,
		Block_64K,
	}

	public enum SpiStatus : byte
	{
		Busy,
		CommandSuccess,
		CommandFail,
	}

	public enum RgbOledMode : byte
	{
		Animation,
		Picture,
		ID,
		Message,
	}

	public enum AnimationMode : byte
	{
		NoAnimation = 0xFF,
	}

	public enum PictureMode : byte
	{
		NoPicture = 0xFF,
	}

	public enum StatusCode
	{
		STATUS_SUCCESS,
		STATUS_INITIALIZE_FAILED,
		STATUS_READ_INFORMATION_FAILED,
		STATUS_ENABLE_WRITE_FAILED,
		STATUS_ENTER_IAP_MODE_FAILED,
		STATUS_ENTER_IAP_MODE_FAILED_STILL_IN_E221_XC3,
		STATUS_ENTER_IAP_MODE_FAILED_INVALID_ID,
		STATUS_FILE_NOT_FOUND,
		STATUS_INVALID_FILE,
		STATUS_ERASE_SECTOR_FAILED,
		STATUS_SET_FLASH_ADDRESS_FAILED,
		STATUS_RESET_CHECKSUM_FAILED,
		STATUS_SET_FLASH_DATA_FAILED,
		STATUS_READ_CHECKSUM_FAILED,
		STATUS_CHECKSUM_ERROR,
		STATUS_FLASH_AP_COMPLETE_FAILED,
	}

	/// <summary>
	/// One bit per zone, so zones combine with | and All is 0xF.
	/// </summary>
	[Flags]
	public enum LedZone
	{
		Zone0 = 0x1,
		Zone1 = 0x2,
		Zone2 = 0x4,
		Zone3 = 0x8,
		All = Zone0 | Zone1 | Zone2 | Zone3,
	}

	/// <summary>
	/// Pack = 1 keeps the struct at four bytes in field order with no padding when it is
	/// marshalled.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct ARGB
	{
		public byte Brightness;
		public byte Red;
		public byte Green;
		public byte Blue;

		public ARGB(byte a, byte r, byte g, byte b)
		{
			Brightness = a;
			Red = r;
			Green = g;
			Blue = b;
		}
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RGB
	{
		public byte Red;
		public byte Green;
		public byte Blue;
	}
}
