using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Tests {
	/// <summary>
	/// Reads the files under Fixtures/ (copied next to the test assembly; see Fixtures/make_fixtures.sh).
	/// </summary>
	public static class Fixtures {
		public static string PathOf(string name) {
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fixtures", name);
		}

		/// <summary>
		/// The ALAC frames of a .frames file, stored in order as a 2-byte big-endian length and the frame's bytes.
		/// </summary>
		public static List<byte[]> ReadFrames(string name) {
			byte[] data = File.ReadAllBytes(PathOf(name));
			var frames = new List<byte[]>();
			for (int pos = 0; pos < data.Length; ) {
				byte[] frame = new byte[data[pos] << 8 | data[pos + 1]];
				Array.Copy(data, pos + 2, frame, 0, frame.Length);
				frames.Add(frame);
				pos += 2 + frame.Length;
			}
			return frames;
		}

		/// <summary>
		/// The sample bytes (the data chunk) of a PCM .wav file.
		/// </summary>
		public static byte[] ReadWavPcm(string name) {
			using (var reader = new BinaryReader(File.OpenRead(PathOf(name)))) {
				reader.ReadBytes(12); // "RIFF", size, "WAVE"
				while (true) {
					string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
					int size = reader.ReadInt32();
					if (id == "data") return reader.ReadBytes(size);
					reader.ReadBytes(size + (size & 1));
				}
			}
		}
	}
}
