// Stand-in for the rest of the Exocortex DSP library (the vendored ComplexMath uses Complex and
// ComplexF; the spectrum meter calls Fourier.FFT): the FFT itself is handed to the FftSharp package.

namespace Exocortex.DSP {
	public struct Complex {
		public double Re;
		public double Im;
	}

	public struct ComplexF {
		public float Re;
		public float Im;
	}

	public enum FourierDirection {
		Forward = 1,
		Backward = -1,
	}

	public static class Fourier {
		/// <summary>
		/// In-place complex FFT of data[0 .. length-1], length a power of two. Forward is
		/// unscaled; Backward is FftSharp's inverse, which divides by length.
		/// </summary>
		public static void FFT(ComplexF[] data, int length, FourierDirection direction) {
			System.Numerics.Complex[] buffer = new System.Numerics.Complex[length];
			for (int i = 0; i < length; i++) {
				buffer[i] = new System.Numerics.Complex(data[i].Re, data[i].Im);
			}
			if (direction == FourierDirection.Forward) {
				FftSharp.FFT.Forward(buffer);
			} else {
				FftSharp.FFT.Inverse(buffer);
			}
			for (int i = 0; i < length; i++) {
				data[i].Re = (float)buffer[i].Real;
				data[i].Im = (float)buffer[i].Imaginary;
			}
		}
	}
}
