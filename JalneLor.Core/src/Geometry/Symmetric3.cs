using System;
using System.Linq;

namespace JalneLor.Core.Geometry
{
	/// <summary>Jacobi rotations for a 3x3 symmetric matrix: all that is needed to align a model with its principal axes, with no library behind it.</summary>
	public static class Symmetric3
	{
		static double Det(double[,] l) => l[0, 0] * (l[1, 1] * l[2, 2] - l[1, 2] * l[2, 1]) - l[0, 1] * (l[1, 0] * l[2, 2] - l[1, 2] * l[2, 0]) + l[0, 2] * (l[1, 0] * l[2, 1] - l[1, 1] * l[2, 0]);

		/// <summary>Eigenvalues in descending order with their unit eigenvectors.</summary>
		public static (double[] Values, Vec3[] Vectors) Eigen(double[,] a)
		{
			// Works on a copy; the caller's matrix is not changed.
			var m = (double[,])a.Clone();
			var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
			for (var iter = 0; iter < 50; iter++)
			{
				// Stops when the off-diagonal sum falls below 1e-14 of the diagonal; 1e-300 keeps
				// a zero matrix from looping all 50 sweeps.
				if (Math.Abs(m[0, 1]) + Math.Abs(m[0, 2]) + Math.Abs(m[1, 2]) < 1e-14 * (Math.Abs(m[0, 0]) + Math.Abs(m[1, 1]) + Math.Abs(m[2, 2]) + 1e-300)) break;
				for (var p = 0; p < 2; p++) for (var q = p + 1; q < 3; q++)
				{
					// Below this, 2*m[p,q] could underflow to zero before the division.
					if (Math.Abs(m[p, q]) < 1e-300) continue;
					var th = (m[q, q] - m[p, p]) / (2 * m[p, q]);
					// The smaller root of t² + 2θt - 1 = 0 keeps the rotation within 45°; θ = 0
					// gives t = 1, exactly 45°.
					var t = th == 0 ? 1.0 : Math.Sign(th) / (Math.Abs(th) + Math.Sqrt(th * th + 1));
					var c = 1 / Math.Sqrt(t * t + 1); var s = t * c;
					for (var k = 0; k < 3; k++) { var x = m[k, p]; var y = m[k, q]; m[k, p] = c * x - s * y; m[k, q] = s * x + c * y; }
					// Columns then rows: the matrix becomes Jᵀ·m·J and stays symmetric.
					for (var k = 0; k < 3; k++) { var x = m[p, k]; var y = m[q, k]; m[p, k] = c * x - s * y; m[q, k] = s * x + c * y; }
					// Eigenvectors build up as the columns of v.
					for (var k = 0; k < 3; k++) { var x = v[k, p]; var y = v[k, q]; v[k, p] = c * x - s * y; v[k, q] = s * x + c * y; }
				}
			}
			// Sorted by the diagonal, now the eigenvalues; ties keep index order.
			var order = new[] { 0, 1, 2 }.OrderByDescending(i => m[i, i]).ToArray();
			return (order.Select(i => m[i, i]).ToArray(), order.Select(i => new Vec3(v[0, i], v[1, i], v[2, i]).Normalized()).ToArray());
		}

		/// <summary>Cramer's rule; null when the matrix is zero or its determinant is negligible against the cube of its largest entry.</summary>
		public static Vec3? Solve(double[,] a, Vec3 b)
		{
			var d = Det(a);
			var biggest = 0.0; foreach (var x in a) biggest = Math.Max(biggest, Math.Abs(x));
			// The threshold scales with the entries, e.g. largest 10 gives 1e-9.
			if (biggest == 0 || Math.Abs(d) < 1e-12 * biggest * biggest * biggest) return null;
			var result = new double[3];
			// Column k replaced by b gives the k-th unknown as Det(b2) / Det(a).
			for (var k = 0; k < 3; k++) { var b2 = (double[,])a.Clone(); for (var i = 0; i < 3; i++) b2[i, k] = b[i]; result[k] = Det(b2) / d; }
			return new Vec3(result[0], result[1], result[2]);
		}
	}
}
