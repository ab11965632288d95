using System;
using System.Runtime.InteropServices;

namespace EDispNetLib.Converters
{
	/// <summary>
	/// Turns a sequential, marshallable class into its bytes on the wire and back.
	/// </summary>
	public static class StructToByteArrayConverter
	{
		public static byte[] Serialize<T>(T data)
		{
			var size = Marshal.SizeOf(data.GetType());
			var bytes = new byte[size];
			var ptr = Marshal.AllocHGlobal(size);
			try
			{
				// Zeroed first, so that a ByValArray left null goes out as zeros.
				Marshal.Copy(bytes, 0, ptr, size);
				Marshal.StructureToPtr(data, ptr, false);
				Marshal.Copy(ptr, bytes, 0, size);
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}

			return bytes;
		}

		public static T Deserialize<T>(byte[] bytes)
		{
			T ret;
			var ptr = Marshal.AllocHGlobal(bytes.Length);
			try
			{
				Marshal.Copy(bytes, 0, ptr, bytes.Length);
				ret = (T)Marshal.PtrToStructure(ptr, typeof(T));
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}

			return ret;
		}
	}
}
