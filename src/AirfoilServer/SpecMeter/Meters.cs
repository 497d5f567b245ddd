using System;
using Exocortex.DSP;

namespace AirfoilServer.SpecMeter {
	/// <summary>
	/// The spectrum of what plays: the audio player hands over every block of 16-bit stereo PCM it
	/// writes, and GetLogSpectrum gives the last kFFTSize frames' levels in bands spaced evenly on a
	/// log scale of frequency, 0 (-60 dB or less) to 1 (a full-scale sine).
	/// </summary>
	public class Meters {
		const int kFFTSize = 1024;
		const double kSampleRate = 44100;
		const double kLowestFrequency = 40;
		const double kHighestFrequency = 20000;
		const double kFloorDB = -60;

		float[] mSamples = new float[kFFTSize];
		int mNextSample = 0;

		public void ProcessAudio_16b2ch(byte[] data) {
			lock (mSamples) {
				for (int i = 0; i + 3 < data.Length; i += 4) {
					short left = (short)(data[i] | (data[i + 1] << 8));
					short right = (short)(data[i + 2] | (data[i + 3] << 8));
					mSamples[mNextSample] = (left + right) / 65536f;
					mNextSample = (mNextSample + 1) % kFFTSize;
				}
			}
		}

		public float[] GetLogSpectrum(int bands) {
			ComplexF[] data = new ComplexF[kFFTSize];
			lock (mSamples) {
				for (int i = 0; i < kFFTSize; i++) {
					// A Hann window keeps a tone's energy in its own few bins.
					double window = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / kFFTSize);
					data[i].Re = (float)(mSamples[(mNextSample + i) % kFFTSize] * window);
				}
			}
			Fourier.FFT(data, kFFTSize, FourierDirection.Forward);

			float[] spectrum = new float[bands];
			double binWidth = kSampleRate / kFFTSize;
			for (int band = 0; band < bands; band++) {
				double low = kLowestFrequency * Math.Pow(kHighestFrequency / kLowestFrequency, (double)band / bands);
				double high = kLowestFrequency * Math.Pow(kHighestFrequency / kLowestFrequency, (double)(band + 1) / bands);
				int firstBin = (int)Math.Round(low / binWidth);
				int lastBin = Math.Max(firstBin, (int)Math.Round(high / binWidth) - 1);
				double peak = 0;
				for (int bin = firstBin; bin <= lastBin; bin++) {
					peak = Math.Max(peak, Math.Sqrt(data[bin].Re * data[bin].Re + data[bin].Im * data[bin].Im));
				}
				// A full-scale sine through the Hann window peaks at kFFTSize / 4.
				double db = 20 * Math.Log10(peak / (kFFTSize / 4) + 1e-9);
				spectrum[band] = (float)Math.Max(0, Math.Min(1, 1 - db / kFloorDB));
			}
			return spectrum;
		}
	}
}
