using System;

namespace JalneLor.Core.Geometry
{
	/// <summary>
	/// How a part is photographed: the backdrop, the shadow's light and its strength.
	/// <para>
	/// Everything here is about the image, never the part: the mesh is never touched.
	/// </para>
	/// </summary>
	public static class Studio
	{
		/// <summary>How much of the background's color a full ground shadow takes.</summary>
		public const double ShadowStrength = 0.6;
		public const double ShadowSoftness = .05; // shadow blur, as a fraction of the image height

		static Vec3 Rgb(int r, int g, int b) => new Vec3(r / 255.0, g / 255.0, b / 255.0);

		/// <summary>
		/// A dark radial gradient, lightest slightly above (<paramref name="u0"/>, <paramref name="v0"/>) as in a studio photograph, with a faint per-pixel dither against banding.
		/// <paramref name="aspect"/> keeps the gradient round in a non-square image.
		/// </summary>
		public static Func<double, double, Vec3> Backdrop(double u0, double v0, double aspect)
		{
			// Image v grows downward, so subtracting moves the brightest point up.
			v0 -= 0.04;
			// The gradient reaches its r = 1 stop at 0.70 of the width (times aspect) and 0.55 of
			// the height; dither adds at most ±1/255.
			return (u, v) => { var dx = (u - u0) * aspect / 0.70; var dy = (v - v0) / 0.55; var r = Math.Sqrt(dx * dx + dy * dy); var grad = At(r); var h = (Hash(u, v) - 0.5) * (2 / 255.0); return grad + new Vec3(h, h, h); };
		}

		/// <summary>A light from above, tilted against the horizontal part of the viewing direction, for the ground shadow.</summary>
		public static Vec3 ShadowLight(Vec3 up, Vec3 look) { up = up.Normalized(); var h = look - up * Vec3.Dot(look, up); h = h.LengthSquared < 1e-12 ? Vec3.Zero : h.Normalized(); return (-up - h * .35).Normalized(); }

		static Vec3 At(double t)
		{
			// Beyond the first and last stops the color is held constant.
			if (t <= Stops[0].T) return Stops[0].Color;
			for (var i = 1; i < Stops.Length; i++) if (t <= Stops[i].T)
				return Vec3.Lerp(Stops[i - 1].Color, Stops[i].Color, (t - Stops[i - 1].T) / (Stops[i].T - Stops[i - 1].T));
			return Stops[^1].Color;
		}

		static readonly (double T, Vec3 Color)[] Stops = { (0.0, Rgb(56, 59, 65)), (0.30, Rgb(45, 48, 53)), (0.55, Rgb(36, 38, 42)), (0.80, Rgb(28, 29, 31)), (1.0, Rgb(25, 25, 26)), (1.6, Rgb(19, 19, 20)) };

		/// <summary>Deterministic noise in [0, 1] for a position in the image.</summary>
		static double Hash(double u, double v)
		{
			// Same (u, v) always gives the same noise, so repeated renders match to the byte.
			var h = (uint)(u * 8192) * 73856093u ^ (uint)(v * 8192) * 19349663u;
			h = (h ^ (h >> 13)) * 1540483477u;
			// The low 16 bits over 65535 give [0, 1].
			return ((h ^ (h >> 15)) & 0xFFFF) / 65535.0;
		}
	}
}
