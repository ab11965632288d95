/*
 * Tests connecting and raw register access against the simulated controller on GPU 0. They check
 * that a controller for a GPU index past the count refuses every call, and that generic reads wait
 * on a shared static lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Library.Interface;
using Xunit;

namespace Library.Hardware.RTX30.Tests
{
	public class ConnectionTests : ControllerTests
	{
		[Fact]
		public void ConnectingToGpu0GivesAnInitializedWriteEnabledController()
		{
			Assert.True(Ctrl.IsInitialized);
			Assert.True(Ctrl.IsWriteEnabled);
		}

		[Fact]
		public void InformationAndConfigurationReadBackAsPut()
		{
			Board.Put(0xB1, 0xFC, 90, (byte)ProductID.E223_ICX3, 2, 7);

			Assert.True(Ctrl.ReadInformation(out byte address, out ProductID product, out byte major, out byte minor));
			Assert.Equal(new object[] { (byte)90, ProductID.E223_ICX3, (byte)2, (byte)7 }, new object[] { address, product, major, minor });
			Assert.True(Ctrl.ReadConfiguration(out ushort iap, out ushort ap, out ushort sector, out ushort page));
			Assert.Equal(new ushort[] { 32, 192, 32, 32 }, new[] { iap, ap, sector, page });
		}

		[Fact]
		public void EnableWriteFalseMakesIsWriteEnabledFalse()
		{
			Assert.True(Ctrl.EnableWrite(false));
			Assert.False(Ctrl.IsWriteEnabled);
		}

		[Fact]
		public void GpuIndexPastTheCountGivesAnUninitializedController()
		{
			// The simulated NvApi reports a GpuCount of 1, so index 1 gets no bus access and every
			// call here must return false.
			var ctrl = new iCX3Ctrl(1);
			byte data = 0;

			Assert.False(ctrl.IsInitialized);
			Assert.False(ctrl.IsWriteEnabled);
			Assert.False(ctrl.EnableWrite());
			Assert.False(ctrl.ReadInformation(out _, out _, out _, out _));
			Assert.False(ctrl.NormalRead(0x10, ref data));
			Assert.False(ctrl.WriteLoopBack(new List<byte> { 1 }));
		}

		[Fact]
		public void LoopBackComesBackPaddedWithZeros()
		{
			var buffers = new List<byte>();

			Assert.True(Ctrl.WriteLoopBack(new List<byte> { 1, 2, 3 }));
			Assert.True(Ctrl.ReadLoopBack(buffers));
			// The test expects the read to fill 32 bytes: the three written ones, then zeros, as
			// the simulated controller clears the buffer before copying the stored bytes in.
			var expected = new byte[32];
			expected[0] = 1;
			expected[1] = 2;
			expected[2] = 3;
			Assert.Equal(expected, buffers);
		}

		[Fact]
		public void GenericNormalReadWaitsForTheBusLock()
		{
			// Takes the private static _locker by reflection and holds it, so the reader thread
			// must still be blocked after 500 ms. Once the lock is released, the thread must
			// finish within 10 s.
			var locker = typeof(iCX3Ctrl).GetField("_locker", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			var protocol = new iCX3Ctrl.LoopBackProtocol();
			var read = false;
			var reader = new Thread(() => read = Ctrl.NormalRead(0x10, ref protocol));

			lock (locker)
			{
				reader.Start();
				Assert.False(reader.Join(TimeSpan.FromMilliseconds(500)));
			}

			Assert.True(reader.Join(TimeSpan.FromSeconds(10)));
			Assert.True(read);
		}

		[Fact]
		public void ByteWrittenWithNormalWriteReadsBack()
		{
			byte data = 0;

			Assert.True(Ctrl.NormalWrite(0x10, 0x5A));
			Assert.True(Ctrl.NormalRead(0x10, ref data));
			Assert.Equal(0x5A, data);
		}
	}
}
