namespace Exocortex.DSP
{
	using System;

	/// <summary>
	/// Mathematical operations on complex numbers.
	/// </summary>
	public class ComplexMath 
	{
		#region Construction

		/// <summary>
		/// Private so the class is never instantiated; it only holds static methods.
		/// </summary>
		private ComplexMath()
		{
		}

		#endregion

		#region Math

		public static void Swap(ref Complex a, ref Complex b) 
		{
			Complex tmp = a; a = b; b = tmp;
		}

		public static void Swap(ref ComplexF a, ref ComplexF b) 
		{
			ComplexF tmp = a; a = b; b = tmp;
		}

		/// <summary>
		/// Calculates the complex square root.
		/// </summary>
		/// <param name="c">A complex number.</param>
		/// <returns>The complex square root of the complex number.</returns>
		/// <remarks>
		/// Only one of the two possible roots is returned. The sign of
		/// its imaginary part follows the sign of the imaginary part of
		/// the argument, as per the
		/// <a href="http://mathworld.wolfram.com/SquareRoot.html">Wolfram equations</a>.
		/// </remarks>
		public static ComplexF Sqrt(ComplexF c)
		{
			double a = c.Re;
			double b = c.Im;

			// tmp is the modulus |c|, at least |a|, so tmp + a and tmp - a are non-negative.
			// Example: 3+4i gives tmp 5 and root 2+i.
			double tmp = System.Math.Sqrt(a * a + b * b);

			// A zero imaginary part counts as positive, so -4 yields 2i.
			int iMinus = b < 0.0 ? -1 : +1;

			c.Re = (float)(_halfOfRoot2 * System.Math.Sqrt(tmp + a));
			c.Im = (float)(_halfOfRoot2 * iMinus * System.Math.Sqrt(tmp - a));
			return c;
		}

		/// <summary>
		/// Calculates the complex square root.
		/// </summary> 
		/// <param name="c">A complex number.</param>
		/// <returns>The complex square root of the complex number.</returns>
		/// <remarks>
		/// Only one of the two possible roots is returned. The sign of
		/// its imaginary part follows the sign of the imaginary part of
		/// the argument, as per the
		/// <a href="http://mathworld.wolfram.com/SquareRoot.html">Wolfram equations</a>.
		/// </remarks>
		public static Complex Sqrt(Complex c)
		{
			double a = c.Re;
			double b = c.Im;

			double tmp = System.Math.Sqrt(a * a + b * b);

			int iMinus = b < 0.0 ? -1 : +1;

			c.Re = (double)(_halfOfRoot2 * System.Math.Sqrt(tmp + a));
			c.Im = (double)(_halfOfRoot2 * iMinus * System.Math.Sqrt(tmp - a));
			return c;
		}

		/// <summary>
		/// Calculates a complex number raised to a real power.
		/// </summary>
		public static ComplexF Pow(ComplexF c, double exponent) 
		{
			double re = c.Re;
			double im = c.Im;
            // Polar form: the modulus raised to exponent equals (re² + im²) to exponent/2, saving
            // a square root.
            double r = System.Math.Pow(re * re + im * im, 0.5 * exponent);
            // Atan2 gives the principal argument in (-π, π], so fractional exponents take the
            // principal branch.
            double t = System.Math.Atan2(im, re) * exponent;
            c.Re = (float)(r * System.Math.Cos(t));
            c.Im = (float)(r * System.Math.Sin(t));
			return c;
		}

		/// <summary>
		/// Calculates a complex number raised to a real power.
		/// </summary>
		public static Complex Pow(Complex c, double exponent) 
		{
			double re = c.Re;
			double im = c.Im;
			double r = System.Math.Pow(re * re + im * im, 0.5 * exponent);
			double t = System.Math.Atan2(im, re) * exponent;
			c.Re = (double)(r * System.Math.Cos(t));
			c.Im = (double)(r * System.Math.Sin(t));
			return c;
		}
		#endregion

		#region Data

		/// <summary>
		/// sqrt(x/2) equals this factor (about 0.7071) times sqrt(x).
		/// </summary>
		private static double _halfOfRoot2 = 0.5 * System.Math.Sqrt(2.0);
		#endregion
	}
}
