/*
 * Wire layouts for every register the controller exchanges with the device. Each class is
 * marshalled with sequential layout and 1-byte packing, so fields follow one another with no
 * padding. The first field, Length, holds the count of bytes after itself; most constructors set
 * it to Marshal.SizeOf minus one, the same value the readers compare. Parameterless constructors
 * give empty objects for NormalRead to fill. IsVerified checks that all payload bytes plus the
 * Checksum byte wrap to zero modulo 256, and the Command enum supplies each register address.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using EDispNetLib.Converters;
using Library.Interface;
using System.Timers;
using ManagedNvApi;


namespace Library.Hardware.RTX30
{
    public partial class iCX3Ctrl : II2cDevice2
    {
        /// <summary>
        /// 33 bytes marshalled: Length plus 32 data bytes, so Length is 32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class LoopBackProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Data;

            public LoopBackProtocol() { }

            /// <summary>
            /// Data is always 32 bytes. Shorter input is zero-padded; input longer than 32 bytes is
            /// not copied at all, so 32 zeros are sent.
            /// </summary>
            public LoopBackProtocol(byte[] data)
            {
                Length = (byte)Marshal.SizeOf(typeof(LoopBackProtocol));
                Length -= 1;
                Data = new byte[Length];

                if (data.Length <= Data.Length)
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        Data[i] = data[i];
                    }
                }
            }
        }

        /// <summary>
        /// Two bytes on the wire, with Length 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class OneCommandProtocol
        {
            public byte Length;
            public byte Data;
            public OneCommandProtocol() { }

            public OneCommandProtocol(byte data)
            {
                Length = (byte)(Marshal.SizeOf(typeof(OneCommandProtocol)) - 1);
                Data = data;
            }
        }

        /// <summary>
        /// Three-byte payload, Length 3; the array constructor copies the caller's bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ThreeCommandProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] 
            public byte[] Data;

            public ThreeCommandProtocol() { }

            public ThreeCommandProtocol(byte[] data)
            {
                Length = (byte)(Marshal.SizeOf(typeof(ThreeCommandProtocol)) - 1);
                Data = (byte[])data.Clone();
            }
        }

        /// <summary>
        /// Four-byte payload, Length 4; it serves most key writes and the flash address.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class FourCommandProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] Data;

            public FourCommandProtocol() { }

            public FourCommandProtocol(byte[] data)
            {
                Length = (byte)(Marshal.SizeOf(typeof(FourCommandProtocol)) - 1);
                Data = (byte[])data.Clone();
            }
        }

        /// <summary>
        /// Five-byte payload, Length 5; it serves the checksum register.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class FiveCommandProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public byte[] Data;

            public FiveCommandProtocol() { }

            public FiveCommandProtocol(byte[] data)
            {
                Length = (byte)(Marshal.SizeOf(typeof(FiveCommandProtocol)) - 1);
                Data = (byte[])data.Clone();
            }
        }

        /// <summary>
        /// Eight-byte payload, Length 8; it serves GetPictureUsed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class EightCommandProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] Data;

            public EightCommandProtocol() { }

            public EightCommandProtocol(byte[] data)
            {
                Length = (byte)(Marshal.SizeOf(typeof(EightCommandProtocol)) - 1);
                Data = (byte[])data.Clone();
            }
        }

        /// <summary>
        /// Ten bytes: Length, a marker byte that ReadConfiguration requires to be 0xBA, and four
        /// 16-bit sizes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ConfigurationProtocol
        {
            public byte Length;
            public byte Reserved;
            public ushort SizeIAP;
            public ushort SizeAP;
            public ushort SizeSector;
            public ushort SizePage;

            public ConfigurationProtocol() { }
        }

        /// <summary>
        /// ReadInformation requires Reserved to be 0xFC. The ProductID field's width follows its
        /// enum's underlying type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class InformationProtocol
        {
            public byte Length;
            public byte Reserved;
            public byte SlaveAddress;
            public ProductID ProductID;
            public byte MajorVersion;
            public byte MinorVersion;

            public InformationProtocol() { }
        }

        /// <summary>
        /// Nine raw 16-bit words, read without verification; the reader divides each by ten.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class AllThermistorOffsetTemperatureProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public UInt16[] Data;

            public AllThermistorOffsetTemperatureProtocol() { }
        }

        /// <summary>
        /// The same nine words plus a checksum byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class AllThermistorOffsetTemperatureChecksumProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public ushort[] Data;
            public byte Checksum;

            public AllThermistorOffsetTemperatureChecksumProtocol() { }

            /// <summary>
            /// Adds the high and low byte of each of the nine words, then Checksum, into a byte
            /// that wraps. A valid reply totals 0.
            /// </summary>
            public bool IsVerified
            {
                get
                {
                    byte total = 0;
                    for (int ii = 0; ii < Data.Length; ii++)
                    {
                        total += (byte)(Data[ii] / 256);
                        total += (byte)(Data[ii] % 256);
                    }

                    total += Checksum;

                    return total == 0;
                }
            }
        }

        /// <summary>
        /// Used both to read and to write a fan register. Writes fill mode, RPM offset and duty,
        /// and the reply fills DutyStatus and RpmStatus.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class FanControlProtocol
        {
            public byte Length;
            public FanModeFW FanMode;
            public ushort RpmOffset;
            public byte Duty;
            public byte DutyStatus;
            public ushort RpmStatus;

            public FanControlProtocol() { }

            public FanControlProtocol(FanModeFW fanMode, UInt16 rpmOffset, byte duty)
            {
                Length = 7;
                FanMode = fanMode;
                RpmOffset = rpmOffset;
                Duty = duty;
            }
        }

        /// <summary>
        /// Checksum read variant, one byte longer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class FanControlProtocolChecksum
        {
            public byte Length;
            public FanModeFW FanMode;
            public ushort RpmOffset;
            public byte Duty;
            public byte DutyStatus;
            public ushort RpmStatus;
            public byte Checksum;

            public FanControlProtocolChecksum() { }

            /// <summary>
            /// Sums FanMode, both bytes of each 16-bit field, Duty, DutyStatus and the checksum;
            /// the byte total must wrap to 0. FanMode is cast to byte, so only its low byte counts.
            /// </summary>
            public bool IsVerified
            {
                get
                {
                    byte total = 0;
                    total += (byte)FanMode;
                    total += (byte)(RpmOffset / 256);
                    total += (byte)(RpmOffset % 256);
                    total += Duty;
                    total += DutyStatus;
                    total += (byte)(RpmStatus / 256);
                    total += (byte)(RpmStatus % 256);
                    total += Checksum;

                    return total == 0;
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ProfileFlashProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] Data;
            public ProfileFlashProtocol() { }

            /// <summary>
            /// Serialize the data when sent
            /// 0:Length
            /// 1:Reserved
            /// 2:Absolute
            /// 3:Command  *Increment
            /// </summary>
            /// <param name="command"></param>
            public ProfileFlashProtocol(byte command)
            {
                // Length is 4 for every profile command. For a command not listed below, Data
                // stays null.
                Length = 4;

                switch ((Command)command)
                {
                    case Command.SaveNowProfile:
                    case Command.LoadProfileFromFlash:
                    case Command.LoadDefaultProfile:
                    case Command.SaveDefaultLEDProfileToFlash:
                    case Command.SaveDefaultOLEDProfileToFlash:
                    case Command.SaveDefaultProfiletoFlash:
                        Data = new byte[4] { 0x9E, 0xEB, 0x00, (byte)command };
                        break;
                }
            }
        }

        /// <summary>
        /// Four key bytes turn writing on or off. A read of this register is checked by
        /// IsWriteEnabled, which requires 0xFC as the first byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class EnableWriteProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] Data;
            public EnableWriteProtocol() { }

            public EnableWriteProtocol(bool enable)
            {
                Length = 4;
                if (enable)
                {
                    Data = new byte[4] { 0xC6, 0xEB, 0xEA, 0x15 };
                }
                else
                {
                    Data = new byte[4] { 0x90, 0xEB, 0xCB, 0x34 };
                }
            }
        }

        /// <summary>
        /// One mode and one length byte per zone, then a sync byte. Sync is private but still
        /// marshalled, because sequential layout includes private fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class LedLightEffectModeProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_LED_ZONE)]
            public LEDLightEffectMode[] Modes;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_LED_ZONE)]
            public byte[] ModeLengths;

            private byte Sync;

            public LedLightEffectModeProtocol() { }

            public LedLightEffectModeProtocol(LEDLightEffectMode[] modes, byte[] modeLengths, bool sync = false)
            {
                // Length is the marshalled size minus one, the same expression the readers use to
                // accept a reply.
                Length = (byte)Marshal.SizeOf(typeof(LedLightEffectModeProtocol));
                Length -= 1;
                Modes = (LEDLightEffectMode[])modes.Clone();
                ModeLengths = (byte[])modeLengths.Clone();
                Sync = (byte)(sync ? 1 : 0);
            }
        }

        /// <summary>
        /// Length 4. The constructor passes the colour's A, R, G and B to ARGB in that order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class StaticOnProtocol
        {
            public byte Length;
            public ARGB Color;

            public StaticOnProtocol() { }

            public StaticOnProtocol(System.Windows.Media.Color color)
            {
                Length = 4;
                Color = new ARGB(color.A, color.R, color.G, color.B);
            }
        }

        /// <summary>
        /// Brightness, two RGB colours and a 16-bit cycle time; Length is fixed at 9.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class BreathingProtocol
        {
            public byte Length;
            public byte Brightness;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public RGB[] GroupColor;
            public short CycleTime;

            public BreathingProtocol() { }

            public BreathingProtocol(byte brightness, System.Windows.Media.Color[] groupColor, short cycleTime)
            {
                Length = 9;
                Brightness = brightness;
                GroupColor = new RGB[2];
                // Colours are copied only when exactly two are given; otherwise both stay zero.
                if(GroupColor.Length == groupColor.Length)
                {
                    for(int ii = 0; ii < GroupColor.Length; ii++)
                    {
                        GroupColor[ii].Red = groupColor[ii].R;
                        GroupColor[ii].Green = groupColor[ii].G;
                        GroupColor[ii].Blue = groupColor[ii].B;
                    }
                }
                CycleTime = cycleTime;
            }
        }

        /// <summary>
        /// Shared by Rainbow, RainbowWave and Star: brightness and a 16-bit cycle time, with Length
        /// 3.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class RainbowProtocol
        {
            public byte Length;
            public byte Brightness;
            public short CycleTime;

            public RainbowProtocol() { }

            public RainbowProtocol(byte brightness, short cycleTime)
            {
                Length = 3;
                Brightness = brightness;
                CycleTime = cycleTime;
            }
        }

        /// <summary>
        /// PulseColorMax (7) ARGB colours and a cycle time, with Length 30; shared by Pulse and
        /// ColorStack.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class PulseProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = PulseColorMax)]
            public ARGB[] GroupColor;
            public short CycleTime;

            public PulseProtocol() { }

            public PulseProtocol(byte brightness, System.Windows.Media.Color[] groupColor, short cycleTime)
            {
                Length = 30;
                GroupColor = new ARGB[PulseColorMax];
                // Colours are copied only when exactly PulseColorMax are given, and brightness
                // goes into every colour's Brightness field. With any other count, every slot
                // stays zero.
                if(GroupColor.Length == groupColor.Length)
                {
                    for(int ii = 0; ii < GroupColor.Length; ii++)
                    {
                        GroupColor[ii].Brightness = brightness;
                        GroupColor[ii].Red = groupColor[ii].R;
                        GroupColor[ii].Green = groupColor[ii].G;
                        GroupColor[ii].Blue = groupColor[ii].B;
                    }
                }
                CycleTime = cycleTime;
            }
        }

        /// <summary>
        /// One ARGB colour and a cycle time, Length 6; the colour's alpha fills the ARGB's first
        /// component.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class WaveProtocol
        {
            public byte Length;
            public ARGB Color;
            public short CycleTime;

            public WaveProtocol() { }

            public WaveProtocol(System.Windows.Media.Color color, short cycleTime)
            {
                Length = 6;
                Color = new ARGB(color.A, color.R, color.G, color.B);
                CycleTime = cycleTime;
            }
        }

        /// <summary>
        /// One colour count per zone, with Length MAX_LED_ZONE (4).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ColorsLengthProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_LED_ZONE)]
            public byte[] ColorsLength;

            public ColorsLengthProtocol() { }

            public ColorsLengthProtocol(byte[] colorsLength)
            {
                Length = (byte)(Marshal.SizeOf(typeof(ColorsLengthProtocol)) - 1);
                ColorsLength = (byte[])colorsLength.Clone();
            }
        }

        /// <summary>
        /// Size code, 32-bit address and a checksum chosen so that the size byte, the four address
        /// bytes and Checksum add to 0 modulo 256.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SpiEraseSectorProtocol
        {
            public byte Length;
            public SpiSize SpiSize;
            public UInt32 Address;
            public byte Checksum;

            public SpiEraseSectorProtocol() { }

            public SpiEraseSectorProtocol(SpiSize spiSize, UInt32 address)
            {
                Length = (byte)(Marshal.SizeOf(typeof(SpiEraseSectorProtocol)) - 1);

                SpiSize = spiSize;
                Address = address;

                var total = (byte)SpiSize;
                var list = BitConverter.GetBytes(address);
                foreach(var data in list) { total += data; }

                // Negating makes the total wrap to zero. With a size byte s and address 0x1000,
                // whose bytes are 00 10 00 00 on a little-endian host, Checksum is the low byte of
                // -(s + 0x10).
                Checksum = (byte)(-total);
            }
        }

        /// <summary>
        /// Header plus one full 256-byte page, 263 bytes marshalled; Length is fixed at 255.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SpiSetFlashAddressDataProtocol
        {
            public byte Length;
            public byte AddressChecksum;
            public UInt32 Address;
            public byte Checksum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = WriteDataSize)]
            public byte[] Data;
            public SpiSetFlashAddressDataProtocol() { }

            public SpiSetFlashAddressDataProtocol(UInt32 address, byte[] data)
            {
                Length = 255;
                Address = address;
                Data = new byte[WriteDataSize];
                Checksum = 0;

                // Checksum is the plain wrapping sum of the data bytes, not negated, unlike
                // AddressChecksum. SpiSetFlashAddressData passes exactly 256 bytes.
                for (int ii = 0; ii < data.Length; ii++)
                {
                    Data[ii] = data[ii];
                    Checksum += data[ii];
                }

                var total = (byte)0;
                var list = BitConverter.GetBytes(address);
                foreach (var d in list) { total += d; }

                // This check byte makes the four address bytes plus itself total 0. Address 0x1000
                // sums to 0x10, giving 0xF0.
                AddressChecksum = (byte)(-total);
            }
        }

        /// <summary>
        /// Six bytes marshalled, so Length is 5; the Reserved byte stays 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SpiSetFlashAddressProtocol
        {
            public byte Length;
            public byte Reserved;
            public UInt32 Address;

            public SpiSetFlashAddressProtocol() { }

            public SpiSetFlashAddressProtocol(UInt32 address)
            {
                Length = (byte)(Marshal.SizeOf(typeof(SpiSetFlashAddressProtocol)) - 1);
                Address = address;
            }
        }

        /// <summary>
        /// Reply for one page: Length, the wrapping sum of the data, then 256 data bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SpiGetFlashDataProtocol
        {
            public byte Length;
            public byte Checksum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = WriteDataSize)]
            public byte[] Data;

            public SpiGetFlashDataProtocol() { }
        }

        /// <summary>
        /// Two bytes: Length and the status that waitBusy switches on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SpiReadStatusProtocol
        {
            public byte Length;
            public SpiStatus SpiStatus;

            public SpiReadStatusProtocol() { }
        }

        /// <summary>
        /// MAX_ANIMATION (9) mode entries and a Restart byte set from isRestart.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class AnimationModeProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_ANIMATION)]
            public AnimationMode[] Modes;
            public byte Restart;

            public AnimationModeProtocol() { }

            public AnimationModeProtocol(AnimationMode[] modes, byte restart)
            {
                Length = (byte)(Marshal.SizeOf(typeof(AnimationModeProtocol)) - 1);
                // The array is not copied or resized; it must have exactly MAX_ANIMATION entries,
                // as SetAnimationModes builds.
                Modes = modes;
                Restart = restart;
            }
        }

        /// <summary>
        /// Like AnimationModeProtocol, with MAX_PICTURE (16) entries. The array is stored as given,
        /// so it must hold 16 entries, as SetPictureModes builds it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class PictureModeProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PICTURE)]
            public PictureMode[] Modes;
            public byte Restart;

            public PictureModeProtocol() { }

            public PictureModeProtocol(PictureMode[] modes, byte restart)
            {
                Length = (byte)(Marshal.SizeOf(typeof(PictureModeProtocol)) - 1);
                Modes = modes;
                Restart = restart;
            }
        }

        /// <summary>
        /// Sixteen ID bytes and a Restart byte. The array is stored as given; SetDisplayIDs builds
        /// it with 16 entries, padded with 0xFF.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class DisplayIDsProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_DISPLAY_ID)]
            public byte[] IDs;
            public byte Restart;

            public DisplayIDsProtocol() { }

            public DisplayIDsProtocol(byte[] ids, byte restart)
            {
                Length = (byte)(Marshal.SizeOf(typeof(DisplayIDsProtocol)) - 1);
                IDs = ids;
                Restart = restart;
            }
        }

        /// <summary>
        /// Four bytes, Length 3: an ID and a 16-bit value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class SetIDValueProtocol
        {
            public byte Length;
            public byte ID;
            public UInt16 Value;

            public SetIDValueProtocol() { }

            public SetIDValueProtocol(byte id, UInt16 value)
            {
                Length = (byte)(Marshal.SizeOf(typeof(SetIDValueProtocol)) - 1);
                ID = id;
                Value = value;
            }
        }

        /// <summary>
        /// Eleven 16-bit voltages, read without verification.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadVoltagesProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
            public UInt16[] Voltages;
            public ReadVoltagesProtocol() { }
        }

        /// <summary>
        /// Eleven voltages plus a checksum byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadVoltagesChecksumProtocol
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
            public UInt16[] Voltages;
            public byte Checksum;

            public ReadVoltagesChecksumProtocol() { }

            /// <summary>
            /// Same high-byte plus low-byte rule over all eleven words and the checksum.
            /// </summary>
            public bool IsVerified
            {
                get
                {
                    byte total = 0;
                    for (int ii = 0; ii < Voltages.Length; ii++)
                    {
                        total += (byte)(Voltages[ii] / 256);
                        total += (byte)(Voltages[ii] % 256);
                    }
                    total += Checksum;

                    return total == 0;
                }
            }

        }

        /// <summary>
        /// A 16-bit temperature word, read without verification.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadTempProtocol
        {
            public byte Length;
            public UInt16 Temp;

            public ReadTempProtocol() { }
        }

        /// <summary>
        /// The temperature word plus a checksum byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadTempChecksumProtocol
        {
            public byte Length;
            public UInt16 Temp;
            public byte Checksum;

            public ReadTempChecksumProtocol() { }

            /// <summary>
            /// Temp 0x012C adds 0x01 + 0x2C = 0x2D, so a valid Checksum is 0xD3 and the total wraps
            /// to 0.
            /// </summary>
            public bool IsVerified
            {
                get
                {
                    byte total = 0;
                    total += (byte)(Temp / 256);
                    total += (byte)(Temp % 256);
                    total += Checksum;

                    return total == 0;
                }
            }

        }

        /// <summary>
        /// Shared reply for the animation, picture and message address queries: start address,
        /// per-item size and total size, 13 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class PictureAdrSizeProtocol
        {
            public byte Length;
            public UInt32 StartAddress;
            public UInt32 OneSize;
            public UInt32 TotalSize;

            public PictureAdrSizeProtocol() { }
        }

        /// <summary>
        /// Nine bytes: start address and total size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class DataAdrSizeProtocol
        {
            public byte Length;
            public UInt32 StartAddress;
            public UInt32 TotalSize; 

            public DataAdrSizeProtocol() { }
        }

        /// <summary>
        /// Three shunt and three bus raw words, with no checksum.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadINA3221Step
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public UInt16[] ChannelShout;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public UInt16[] ChannelBus;
            public ReadINA3221Step() { }
        }

        /// <summary>
        /// The same six words followed by a checksum byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadINA3221Voltage
        {
            public byte Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public UInt16[] ChannelShoutVoltage;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public UInt16[] ChannelBusVoltage;
            public byte Checksum;
            public ReadINA3221Voltage() { }

            /// <summary>
            /// All six words contribute their high and low bytes before the checksum is added.
            /// </summary>
            public bool IsVerified
            {
                get
                {
                    byte total = 0;
                    for (int ii = 0; ii < ChannelShoutVoltage.Length; ii++)
                    {
                        total += (byte)(ChannelShoutVoltage[ii] / 256);
                        total += (byte)(ChannelShoutVoltage[ii] % 256);
                    }
                    for (int ii = 0; ii < ChannelBusVoltage.Length; ii++)
                    {
                        total += (byte)(ChannelBusVoltage[ii] / 256);
                        total += (byte)(ChannelBusVoltage[ii] % 256);
                    }
                    total += Checksum;

                    return total == 0;
                }
            }
        }

        /// <summary>
        /// Three 16-bit power values, which the reader divides by ten, plus a checksum byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadINA3221Watt
        {
            public byte Length;
            public ushort ch1Watt;
            public ushort ch2Watt;
            public ushort ch3Watt;
            public byte Checksum;
            public ReadINA3221Watt() { }

            public bool IsVerified
            {
                get
                {
                    byte total = 0;
                    total += (byte)(ch1Watt / 256);
                    total += (byte)(ch1Watt % 256);
                    total += (byte)(ch2Watt / 256);
                    total += (byte)(ch2Watt % 256);
                    total += (byte)(ch3Watt / 256);
                    total += (byte)(ch3Watt % 256);
                    total += Checksum;

                    return total == 0;
                }
            }
        }

        /// <summary>
        /// Five 16-bit power values and a checksum; the reader divides each value by ten.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class ReadPowerWatt
        {
            public byte Length;
            public ushort EXT8pin_1Watt;
            public ushort EXT8pin_2Watt;
            public ushort F12V_FWatt;
            public ushort EXT8pin_3Watt;
            public ushort TotalWatt;
            public byte Checksum;

            public ReadPowerWatt() { }

            public bool IsVerified
            {
                get
                {
                    byte total = 0;
                    total += (byte)(EXT8pin_1Watt / 256);
                    total += (byte)(EXT8pin_1Watt % 256);
                    total += (byte)(EXT8pin_2Watt / 256);
                    total += (byte)(EXT8pin_2Watt % 256);
                    total += (byte)(F12V_FWatt / 256);
                    total += (byte)(F12V_FWatt % 256);
                    total += (byte)(EXT8pin_3Watt / 256);
                    total += (byte)(EXT8pin_3Watt % 256);
                    total += (byte)(TotalWatt / 256);
                    total += (byte)(TotalWatt % 256);
                    total += Checksum;

                    return total == 0;
                }
            }
        }

        /// <summary>
        /// Four status bytes, each compared with Test12Led.Get12VStatusGood.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class Power12VStatus
        {
            public byte Length;
            public byte PCIE12V;
            public byte PIN6_12V;
            public byte PIN81_12V;
            public byte PIN82_12V;

            public Power12VStatus() { }
        }

        /// <summary>
        /// Test-mode flag and four LED bytes, Length 5.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class Test12vAlertLed
        {
            public byte Length;
            public byte TestModeFlag;
            public byte PCIE12V;
            public byte PIN6_12V;
            public byte PIN81_12V;
            public byte PIN82_12V;

            public Test12vAlertLed() { }

            public Test12vAlertLed(byte testMode, byte pcie12V, byte pin6_12V, byte pin81_12V, byte pin82_12V)
            {
                Length = 5;
                TestModeFlag = testMode;
                PCIE12V = pcie12V;
                PIN6_12V = pin6_12V;
                PIN81_12V = pin81_12V;
                PIN82_12V = pin82_12V;
            }
        }

        /// <summary>
        /// Eight state bytes, copied out by ReadAll4MUXState.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class All4MUXState
        {
            public byte Length;
            public byte OV_NV1;
            public byte OV_NV2;
            public byte OV_MS1;
            public byte OV_MS2;
            public byte OV_FB1;
            public byte OV_FB2;
            public byte LL_NV;
            public byte LL_MS;
            public All4MUXState() { }
        }

        /// <summary>
        /// Register addresses sent as the command byte of each NormalRead or NormalWrite. Some
        /// addresses serve both a read and a write, such as FlashAddress and EraseChecksum.
        /// </summary>
        private enum Command : byte
        {
            //AM/PM STARTADDRESS 0x30~0x3F
            RgbOledMode = 0x31,
            IDMode = 0x32,
            IDValue = 0x33,
            MessageUpdated = 0x34,
            PictureMode = 0x35,
            AnimationMode = 0x36,
            PictureUsed = 0x37,
            AdrSizeAnimation = 0x38,
            AdrSizePicture = 0x39,
            AdrSizeData = 0x3A,
            AnimationUsed = 0x3C,
            AdrSizeMessage = 0x3D,
            DisplayReverse = 0x3E,
            ReadTemp = 0x61,
            ReadTempChecksum = 0x67,
            ReadVoltages = 0x82,
            ReadVoltagesChecksum = 0x87,

            // SPI STARTADDRESS 0x40~0x4F
            SpiEraseSector = 0x40,
            SpiSetFlashAddressData = 0x41,
            SpiSetFlashAddress = 0x42,
            SpiGetFlashData = 0x43,
            SpiReadStatus = 0x47,
            INA3221_1Step = 0x20,	// Page1 (INA3221) Step(Demo board K2: Page 12V input+4.3V EVC board)
            INA3221_2Step = 0x21,	// Page2 (INA3221) Step(Future P/L 3 pins 12V: for multi input 12V)
            
            /// <summary>
            /// Checksum-protected voltage and power registers for the two INA3221 pages and for the
            /// board power total.
            /// </summary>
            INA3221_1VoltageChecksum = 0x27,
            INA3221_2VoltageChecksum = 0x28,
            INA3221_1WattChecksum = 0x29,
            INA3221_2WattChecksum = 0x2A,
            PowerWattChecksum = 0x2B,

            // FAN MODE 0x50~0x5F
            FanControl = 0x50,
            /// <summary>
            /// Checksum fan reads use 0x54 to 0x56, because fan 3 is folded onto 0x56.
            /// </summary>
            FanControlChecksumGet = 0x54,

            // THERMISTOR TEMPERATURE 0x61~0x66
            AllThermistorOffsetTemperature = 0x65,
            AllThermistorOffsetTemperatureChecksum = 0x66,

            // 12VHPWR Status 0x60
            Power12VStatus = 0x60, // only get

            // 12VHPWR Test Mode 0x68
            TestPower12VAlertLED = 0x68,

            //MUX 0x86
            All4MUXState = 0x86,

			/// <summary>
			/// Profile commands; each code is also copied into the fourth data byte of its
			/// ProfileFlashProtocol.
			/// </summary>
			SaveNowProfile			   = 0x90,
            SaveDefaultProfiletoFlash  = 0x91,
            LoadDefaultProfile         = 0x93,
            LoadProfileFromFlash       = 0x92,
            SaveDefaultLEDProfileToFlash = 0x94,
            SaveDefaultOLEDProfileToFlash = 0x95,

            /// <summary>
            /// Registers used by UpdateFirmware and the IAP and AP mode switches.
            /// </summary>
            LoopBack = 0xB0,
            ReadInformation = 0xB1,
            EnableWrite = 0xB2,
            EraseAP = 0xB3,
            EraseSector = 0xB4,
            EraseChecksum = 0xB5,
            FlashAddress = 0xB6,
            FlashData = 0xB7,
            FlashAPComplete = 0xB9,
            ReadConfiguration = 0xBA,
            ResetSystem = 0xBB,
            FirmwareUpdateProgress = 0xBC,
            FlashAPBreak = 0xA9,

            /// <summary>
            /// Effect bases step by four, so base + zone index (0 to 3) names each zone's register.
            /// LEDLightEffectMode covers all zones in one register.
            /// </summary>
            LEDLightEffectMode = 0xC0,
            StaticOn = 0xC1,
            Breathing = 0xC5,
            Rainbow = 0xC9,
            Pulse = 0xCD,
            RainbowWave = 0xD1,
            Wave = 0xD5,
            Star = 0xD9,
            ColorStack = 0xDD,
            PulseColorNumber = 0xE5,
            StackColorNumber = 0xE6,
            /// <summary>
            /// Command and data pair for the external flash version exchange.
            /// </summary>
            SpiFlashCommand = 0x2E,
            SpiFlashData    = 0x2D,
        }
    }
}
