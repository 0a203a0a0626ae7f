using System;

namespace JalneLor.Core.Geometry
{
	/// <summary>
	/// Tolerances shared by the mesh code.
	/// <para>
	/// <see cref="Snap"/> is the distance below which a value counts as zero.
	/// </para>
	/// </summary>
	public static class Tolerance
	{
		/// <summary>
		/// Public mutable fields: a change applies to every caller from then on.
		/// </summary>
		public static double Snap = 1e-10, Weld = 1e-6, TJunction = 1e-5;

		/// <summary>Zeroes a value smaller in magnitude than <see cref="Snap"/> and passes the rest through.</summary>
		public static double SnapDistance(double d) => Math.Abs(d) < Snap ? 0 : d;
	}
}
