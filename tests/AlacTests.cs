/*
 * Decodes fixture ALAC frames in order with one decoder and compares the joined PCM with the
 * matching WAV's data chunk; every shortened prefix of a frame, and a frame with a changed element
 * tag, must throw InvalidDataException.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests {
	public class AlacTests {
		[Theory]
		[InlineData("tone")]
		[InlineData("mixed")]
		public void DecodesFramesToTheSourcePcm(string name) {
			var decoded = new MemoryStream();
			using (var alac = new mAlac.Alac(16, 2, 352)) {
				foreach (byte[] frame in Fixtures.ReadFrames(name + ".frames")) {
					byte[] pcm = alac.DecodeFrame(frame);
					decoded.Write(pcm, 0, pcm.Length);
				}
			}
			Assert.Equal(Fixtures.ReadWavPcm(name + ".wav"), decoded.ToArray());
		}

		[Fact]
		public void TruncatedOrCorruptFrameThrowsInvalidData() {
			byte[] frame = Fixtures.ReadFrames("tone.frames")[0];
			var alac = new mAlac.Alac(16, 2, 352);
			// Every length from 0 up to one byte short of the whole frame is tried.
			for (int length = 0; length < frame.Length; length++) {
				Assert.Throws<InvalidDataException>(() => alac.DecodeFrame(frame.Take(length).ToArray()));
			}
			byte[] corrupt = (byte[])frame.Clone();
			corrupt[0] = (byte)(corrupt[0] & 0x1f | 5 << 5); // element tag 5 (PCE) where the CPE tag 1 was
			Assert.Throws<InvalidDataException>(() => alac.DecodeFrame(corrupt));
		}
	}
}
