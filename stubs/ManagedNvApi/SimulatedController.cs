// Stand-in for the controller chip on the board, part of the ManagedNvApi stand-in: it keeps a
// byte image per register. A write stores the bytes it got, a read copies the image out (zeros
// past its end), and the command registers answer as the chip does.
using System;
using System.Collections.Generic;

namespace ManagedNvApi
{
	public class SimulatedController
	{
		private const byte ReadInformation = 0xB1;
		private const byte EnableWrite = 0xB2;
		private const byte ReadConfiguration = 0xBA;
		private const byte E221_ICX3 = 3;

		private readonly Dictionary<byte, byte[]> _images = new Dictionary<byte, byte[]>();

		public SimulatedController()
		{
			// Information: 0xFC, its address, E221_ICX3 and firmware 1.10.
			Put(ReadInformation, 0xFC, 90, E221_ICX3, 1, 10);
			// Configuration: 0xBA, then the IAP, AP and sector sizes in KiB and the page in bytes.
			Put(ReadConfiguration, 0xBA, 32, 0, 192, 0, 32, 0, 32, 0);
		}

		/// <summary>
		/// Puts a reading into a register: the controller answers it with its length first.
		/// </summary>
		public void Put(byte reg, params byte[] payload)
		{
			var image = new byte[payload.Length + 1];
			image[0] = (byte)payload.Length;
			payload.CopyTo(image, 1);
			_images[reg] = image;
		}

		/// <summary>
		/// What a read of the register answers.
		/// </summary>
		public byte[] Image(byte reg)
		{
			byte[] image;
			return _images.TryGetValue(reg, out image) ? (byte[])image.Clone() : new byte[0];
		}

		internal void Read(byte reg, byte[] data)
		{
			var image = Image(reg);
			Array.Clear(data, 0, data.Length);
			Array.Copy(image, data, Math.Min(image.Length, data.Length));
		}

		internal void Write(byte reg, byte[] data)
		{
			_images[reg] = (byte[])data.Clone();

			switch (reg)
			{
				case EnableWrite:
					if (IsKey(data, 0xC6, 0xEB, 0xEA, 0x15))
					{
						Put(reg, 0xFC, 0, 0, 0);
					}
					else if (IsKey(data, 0x90, 0xEB, 0xCB, 0x34))
					{
						Put(reg, 0xFE, 0, 0, 0);
					}
					break;
			}
		}

		private static bool IsKey(byte[] data, params byte[] key)
		{
			var ret = data.Length == key.Length + 1;
			for (int ii = 0; ret && ii < key.Length; ii++)
			{
				ret = data[ii + 1] == key[ii];
			}

			return ret;
		}
	}
}
