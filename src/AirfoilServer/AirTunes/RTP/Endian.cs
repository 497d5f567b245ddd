using System;

namespace AirfoilServer.AirTunes.RTP {
	/// <summary>
	/// Turns network (big-endian) byte order into host order and back, in place; on a big-endian
	/// machine it leaves the bytes as they are.
	/// </summary>
	static class Endian {
		public static void LEArray(byte[] data) {
			LEArray(data, 0, data.Length);
		}

		public static void LEArray(byte[] data, int offset, int length) {
			if (BitConverter.IsLittleEndian) {
				Array.Reverse(data, offset, length);
			}
		}
	}
}
