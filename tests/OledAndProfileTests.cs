/*
 * Tests the OLED settings, the used flags and address-size readings of the OLED data areas, and
 * the profile commands. Each is checked through the simulated controller's register images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Library.Interface;
using ManagedNvApi;
using Xunit;

namespace Library.Hardware.RTX30.Tests
{
	public class OledAndProfileTests : ControllerTests
	{
		/// <summary>
		/// Turns each value into four little-endian bytes, as the address and size readings hold
		/// them.
		/// </summary>
		private static byte[] Words(params uint[] values)
		{
			return values.SelectMany(BitConverter.GetBytes).ToArray();
		}

		[Fact]
		public void OledModeReadsBackAndAnUnknownValueIsRefused()
		{
			Assert.True(Ctrl.SetRgbOledMode(RgbOledMode.Message));
			Assert.True(Ctrl.GetRgbOledMode(out RgbOledMode mode));
			Assert.Equal(RgbOledMode.Message, mode);

			// 9 is none of the four RgbOledMode values, so the read must be refused.
			Board.Put(0x31, 9);
			Assert.False(Ctrl.GetRgbOledMode(out _));
		}

		[Fact]
		public void DisplayReverseReadsBack()
		{
			Assert.True(Ctrl.SetDisplayReverse(true));
			Assert.True(Ctrl.GetDisplayReverse(out bool isReverse));
			Assert.True(isReverse);
		}

		[Fact]
		public void ShortListsAreFilledToTheirLength()
		{
			// Short lists come back filled to 8 animations with NoAnimation, 16 pictures with
			// NoPicture and 16 IDs with 0xFF.
			var animations = new List<AnimationMode> { (AnimationMode)1, (AnimationMode)4 };
			var pictures = new List<PictureMode> { (PictureMode)2 };

			Assert.True(Ctrl.SetAnimationModes(animations));
			Assert.True(Ctrl.GetAnimationModes(out List<AnimationMode> readAnimations));
			Assert.Equal(animations.Concat(Enumerable.Repeat(AnimationMode.NoAnimation, 7)), readAnimations);
			Assert.True(Ctrl.SetPictureModes(pictures));
			Assert.True(Ctrl.GetPictureModes(out List<PictureMode> readPictures));
			Assert.Equal(pictures.Concat(Enumerable.Repeat(PictureMode.NoPicture, 15)), readPictures);
			Assert.True(Ctrl.SetDisplayIDs(new List<byte> { 5, 6 }));
			Assert.True(Ctrl.GetDisplayIDs(out List<byte> ids));
			Assert.Equal(new byte[] { 5, 6 }.Concat(Enumerable.Repeat((byte)0xFF, 14)), ids);
		}

		[Fact]
		public void IdValueAndMessageUpdatedGoToTheirRegisters()
		{
			Assert.True(Ctrl.SetIDValue(3, 0x1234));
			// The image holds the length 3, the index 3, then 0x1234 little-endian.
			Assert.Equal(new byte[] { 3, 3, 0x34, 0x12 }, Board.Image(0x33));
			Assert.True(Ctrl.MessageUpdated());
			Assert.Equal(new byte[] { 1, 1 }, Board.Image(0x34));
		}

		[Fact]
		public void UsedFlagsAddressesAndSizesComeFromTheReadings()
		{
			// Put sets the images directly, bypassing the 0xFF merge. A flag byte of 1 reads as
			// true, and 0 as false.
			Board.Put(0x3C, 1, 0, 1);
			Board.Put(0x37, 0, 1, 1, 0, 0, 0, 0, 1);
			// Each reading has three words. The test checks only the first two, as start and size,
			// and only the first one for the message area.
			Board.Put(0x38, Words(0x1000, 0x400, 0x2400));
			Board.Put(0x39, Words(0x4000, 0x800, 0x8000));
			Board.Put(0x3D, Words(0xC000, 0, 0));
			Board.Put(0x3A, Words(0xD000, 0x3000));

			Assert.True(Ctrl.GetAnimationUsed(out List<bool> animations));
			Assert.Equal(new[] { true, false, true }, animations);
			Assert.True(Ctrl.GetPictureUsed(out List<bool> pictures));
			Assert.Equal(new[] { false, true, true, false, false, false, false, true }, pictures);
			Assert.True(Ctrl.GetAnimationAdrSize(out uint start, out uint size));
			Assert.Equal(new uint[] { 0x1000, 0x400 }, new[] { start, size });
			Assert.True(Ctrl.GetPictureAdrSize(out start, out size));
			Assert.Equal(new uint[] { 0x4000, 0x800 }, new[] { start, size });
			Assert.True(Ctrl.GetMessageAdrSize(out start));
			Assert.Equal(0xC000u, start);
			Assert.True(Ctrl.GetDataAdrSize(out start, out size));
			Assert.Equal(new uint[] { 0xD000, 0x3000 }, new[] { start, size });
		}

		[Fact]
		public void EachProfileCallPutsItsCommandIntoItsRegister()
		{
			Assert.True(Ctrl.SaveNowProfile());
			Assert.True(Ctrl.LoadDefaultProfile());
			Assert.True(Ctrl.SaveDefaultProfiletoFlash());
			Assert.True(Ctrl.LoadOLEDDefaultProfile());
			Assert.True(Ctrl.LoadLEDDefaultProfile());
			// After the five calls, each of these six registers must hold the length 4, 0x9E,
			// 0xEB, 0 and the register's own number.
			foreach (var reg in new byte[] { 0x90, 0x93, 0x91, 0x95, 0x94, 0x92 })
			{
				Assert.Equal(new byte[] { 4, 0x9E, 0xEB, 0, reg }, Board.Image(reg));
			}

			// The reset drops every image, so the command found in 0x90 afterwards can only come
			// from ApplyToFlash(true).
			NvApi.Instance.ResetController();
			Assert.True(Ctrl.ApplyToFlash(true));
			Assert.Equal(new byte[] { 4, 0x9E, 0xEB, 0, 0x90 }, Board.Image(0x90));
		}
	}
}
