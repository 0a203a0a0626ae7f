using System;
using System.Collections.Generic;

namespace JalneLor.Core.Geometry
{
	/// <summary>
	/// A software rasterizer in pure managed code: every pixel is evaluated on the CPU, a triangle at a time, into a supersampled color and depth buffer.
	/// <para>
	/// Opaque triangles are drawn at once, translucent ones are blended over them when the pixels are read. A ground shadow can be cast from a directional light onto the background.
	/// </para>
	/// </summary>
	public sealed class SoftRender
	{
		/// <summary>
		/// _s is the supersampling factor per axis; _sw and _sh are the buffer size in samples,
		/// e.g. 400x300 at _s = 2 gives 800x600.
		/// </summary>
		readonly int _w, _h, _s, _sw, _sh;
		readonly Vec3[] _color;
		/// <summary>
		/// Larger depth is nearer. Negative infinity marks a sample nothing was drawn on, which
		/// Repaint and GroundShadow rely on.
		/// </summary>
		readonly float[] _depth;

		/// <summary>Ambient light, scaled by each surface's diffuse color and added to its emission.</summary>
		public Vec3 Ambient { get; set; }

		readonly List<(Vec3 Direction, Vec3 Color)> _lights = new List<(Vec3 Direction, Vec3 Color)>();
		readonly List<(Vec3[] Positions, Vec3[]? Normals, int[] Indices, Shade Front, Shade? Back)> _transparent = new List<(Vec3[] Positions, Vec3[]? Normals, int[] Indices, Shade Front, Shade? Back)>();

		Vec3 _eye, _right, _up, _fwd;
		double _focal, _near;
		bool _ortho;

		/// <summary>
		/// The background is evaluated with normalized image coordinates in [0, 1] for every supersample.
		/// <paramref name="supersample"/> is clamped to 1..4 samples per pixel along each axis.
		/// </summary>
		public SoftRender(int width, int height, Func<double, double, Vec3> background, int supersample = 2)
		{
			_w = Math.Max(1, width); _h = Math.Max(1, height);
			_s = Math.Clamp(supersample, 1, 4); _sw = _w * _s; _sh = _h * _s;
			_color = new Vec3[_sw * _sh]; _depth = new float[_sw * _sh]; Array.Fill(_depth, float.NegativeInfinity);
			for (var y = 0; y < _sh; y++) for (var x = 0; x < _sw; x++) _color[y * _sw + x] = background((x + 0.5) / _sw, (y + 0.5) / _sh);
			Perspective(new Vec3(0, 0, 10), -Vec3.UnitZ, Vec3.UnitY, 45, 0.01);
		}

		/// <summary>Perspective projection from <paramref name="eye"/> along <paramref name="look"/>, with a horizontal field of view clamped to 1..170 degrees.</summary>
		public void Perspective(Vec3 eye, Vec3 look, Vec3 up, double fovDegrees, double near)
		{
			Axes(eye, look, up);
			_ortho = false;
			// Focal length in samples is half the buffer width over tan(fov/2), e.g. 400 /
			// tan(22.5°) ≈ 966 for _sw = 800 at 45°.
			_focal = _sw / 2.0 / Math.Tan(Math.Clamp(fovDegrees, 1, 170) * Math.PI / 360);
			_near = Math.Max(near, 1e-6);
		}

		/// <summary>Parallel projection. <paramref name="width"/> is the world width of the frame.</summary>
		public void Orthographic(Vec3 eye, Vec3 look, Vec3 up, double width)
		{
			Axes(eye, look, up);
			_ortho = true;
			// In parallel projection _focal is samples per world unit, e.g. 800 / 2 = 400.
			_focal = _sw / Math.Max(width, 1e-9);
			// Nothing is clipped against a near plane in parallel projection.
			_near = double.NegativeInfinity;
		}

		void Axes(Vec3 eye, Vec3 look, Vec3 up)
		{
			_eye = eye;
			_fwd = look.Normalized();
			var right = Vec3.Cross(_fwd, up);
			// When look is parallel to up the cross product vanishes, so any perpendicular serves
			// as the right axis.
			if (right.LengthSquared < 1e-18) right = _fwd.AnyPerpendicular();
			_right = right.Normalized();
			// Right and forward are perpendicular unit vectors, so this is unit length without
			// normalizing.
			_up = Vec3.Cross(_right, _fwd);
		}

		/// <summary>Where a world point lands, in the same normalized coordinates the background uses; null behind the camera.</summary>
		public (double U, double V)? ToImage(Vec3 p) => Screen(p, out var x, out var y) ? (x / _sw, y / _sh) : null;

		bool Screen(Vec3 p, out double x, out double y)
		{
			var d = p - _eye; var z = Vec3.Dot(d, _fwd);
			x = y = 0; if (!_ortho && z <= _near) return false;
			var start = _ortho ? _focal : _focal / z; x = _sw / 2.0 + Vec3.Dot(d, _right) * start; y = _sh / 2.0 - Vec3.Dot(d, _up) * start; return true;
		}

		/// <summary>Puts the background back where nothing was drawn.</summary>
		public void Repaint(Func<double, double, Vec3> background)
		{
			for (var y = 0; y < _sh; y++) for (var x = 0; x < _sw; x++) if (float.IsNegativeInfinity(_depth[y * _sw + x])) _color[y * _sw + x] = background((x + 0.5) / _sw, (y + 0.5) / _sh);
		}

		/// <summary>
		/// Darkens the background with the shadow the meshes cast from the directional <paramref name="light"/> onto the plane through <paramref name="ground"/> with normal <paramref name="up"/>.
		/// <paramref name="softness"/> is the blur as a fraction of the image height, <paramref name="strength"/> how much of the color a full shadow takes.
		/// <para>
		/// Must be called after the part has been drawn: drawn pixels are left untouched.
		/// </para>
		/// </summary>
		public void GroundShadow(IReadOnlyList<(Vec3[] Positions, int[] Indices)> meshes, Vec3 ground, Vec3 up, Vec3 light, double softness, double strength)
		{
			up = up.Normalized();
			// Negative when the light travels downward against up.
			var against = Vec3.Dot(light, up);
			if (against > -1e-6 || strength <= 0) return;  // the light does not shine down onto the ground
			// The camera sees the ground from below: there is nothing to shade.
			if (_ortho ? Vec3.Dot(_fwd, up) >= 0 : Vec3.Dot(_eye - ground, up) <= 0) return;
			var cover = new float[_w * _h];
			foreach (var (positions, indices) in meshes)
			{
				var n = positions.Length;
				var sx = new float[n]; var sy = new float[n]; var on = new bool[n];
				for (var i = 0; i < n; i++)
				{
					var p = positions[i];
					// Slides the vertex along the light onto the ground plane: t = dot(ground - p,
					// up) / dot(light, up), then projects the result.
					on[i] = Screen(p + light * (Vec3.Dot(ground - p, up) / against), out var x, out var y);
					// Divided by _s because coverage is kept at output resolution.
					sx[i] = (float)(x / _s); sy[i] = (float)(y / _s);
				}
				for (var t = 0; t + 2 < indices.Length; t += 3)
				{
					var a = indices[t]; var b = indices[t + 1]; var c = indices[t + 2];
					if ((uint)a >= (uint)n || (uint)b >= (uint)n || (uint)c >= (uint)n || !on[a] || !on[b] || !on[c]) continue;
					Cover(cover, sx[a], sy[a], sx[b], sy[b], sx[c], sy[c]);
				}
			}
			// Three box passes approximate a gaussian penumbra.
			var radius = Math.Max(1, (int)Math.Round(softness * _h * 0.5));
			var blur = new float[cover.Length];
			for (var pass = 0; pass < 3; pass++)
			{
				BoxBlur(cover, blur, _w, _h, radius, 1, _w);                                            // rows
				// Each row and column pair leaves the result back in cover, ready for the next
				// pass.
				BoxBlur(blur, cover, _h, _w, radius, _w, 1);                                            // columns
			}
			for (var y = 0; y < _sh; y++)
			{
				// Each supersample reads the coverage of the output pixel it belongs to.
				var row = Math.Min(_h - 1, y / _s) * _w;
				for (var x = 0; x < _sw; x++)
				{
					var i = y * _sw + x;
					if (!float.IsNegativeInfinity(_depth[i])) continue;
					var c = cover[row + Math.Min(_w - 1, x / _s)];
					// Coverage is capped at 1, so with strength 0.6 a full shadow keeps 40% of the
					// color.
					if (c > 0) _color[i] *= 1 - strength * Math.Min(c, 1);
				}
			}
		}

		/// <summary>Marks the pixels whose centers lie inside the triangle, at output resolution.</summary>
		void Cover(float[] cover, float ax, float ay, float bx, float by, float cx, float cy)
		{
			var det = (double)(bx - ax) * (cy - ay) - (double)(by - ay) * (cx - ax);
			// Dividing by det makes the weights independent of winding, so both orientations of a
			// triangle cover.
			if (det == 0) return; // a degenerate triangle covers nothing
			var x0 = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
			var x1 = Math.Min(_w - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
			var y0 = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
			var y1 = Math.Min(_h - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
			var inv = 1 / det;
			for (var y = y0; y <= y1; y++)
			{
				var py = y + 0.5;
				for (var x = x0; x <= x1; x++)
				{
					// Covered when the barycentric coordinates of the pixel's center are all >= 0.
					var px = x + 0.5;
					var w1 = ((bx - px) * (cy - py) - (by - py) * (cx - px)) * inv;
					var w2 = ((cx - px) * (ay - py) - (cy - py) * (ax - px)) * inv;
					// Coverage is set, not added: overlapping triangles do not darken further.
					if (w1 >= 0 && w2 >= 0 && w1 + w2 <= 1) cover[y * _w + x] = 1;
				}
			}
		}

		/// <summary>A running mean over a window of 2r+1 samples slid along each line, edges clamped. <paramref name="step"/> moves along a line, <paramref name="stride"/> to the next line.</summary>
		static void BoxBlur(float[] src, float[] dst, int length, int lines, int r, int step, int stride)
		{
			var inv = 1f / (2 * r + 1);
			for (var line = 0; line < lines; line++)
			{
				var o = line * stride;
				var sum = 0f;
				// The window for the first sample repeats the first value r times past the edge.
				for (var k = -r; k <= r; k++) sum += src[o + Math.Clamp(k, 0, length - 1) * step];
				for (var i = 0; i < length; i++)
				{
					dst[o + i * step] = sum * inv;
					// Slides the window one step: adds the entering sample and drops the leaving
					// one, both clamped to the line.
					sum += src[o + Math.Min(i + r + 1, length - 1) * step] - src[o + Math.Max(i - r, 0) * step];
				}
			}
		}

		/// <summary>Directional light, stored as the direction from the light toward the scene.</summary>
		public void AddLight(Vec3 direction, Vec3 color) => _lights.Add((direction.Normalized(), color));

		/// <summary>
		/// Draws a triangle mesh. <paramref name="front"/> shades triangles wound clockwise on screen, <paramref name="back"/> the others; without it they are culled.
		/// </summary>
		/// <remarks>
		/// Per-vertex normals are interpolated when given, otherwise each triangle is shaded flat. Translucent meshes are kept until <see cref="Pixels"/> and blended over the opaque image in the order they were drawn.
		/// </remarks>
		public void Draw(Vec3[] positions, Vec3[] normals, int[] indices, Shade front, Shade? back = null)
		{
			// Normals that don't match the positions one for one are dropped, and the mesh is
			// shaded flat.
			if (normals is not null && normals.Length != positions.Length) normals = null;
			if (!front.Visible && back is not { Visible: true }) return;
			// An opacity of .999 or more counts as opaque.
			if (front.Opacity < .999 || back is { Opacity: < .999 }) { _transparent.Add((positions, normals, indices, front, back)); return; }
			Raster(positions, normals, indices, front, back, false);
		}

		/// <summary>Blends the pending translucent meshes, then returns the image as RGB bytes, row by row, averaged over the supersamples.</summary>
		public byte[] Pixels()
		{
			// Translucent meshes come after all opaque ones and never write depth. They are hidden
			// only by opaque surfaces, not by each other.
			foreach (var (positions, normals, indices, front, back) in _transparent) Raster(positions, normals, indices, front, back, true);
			_transparent.Clear();
			var p = new byte[_w * _h * 3];
			// E.g. _s = 2 averages four samples, each weighted 1/4.
			var inv = 1.0 / (_s * _s);  // box filter over the supersamples
			for (var y = 0; y < _h; y++)
			{
				for (var x = 0; x < _w; x++)
				{
					var sum = Vec3.Zero;
					for (var j = 0; j < _s; j++) for (var k = 0; k < _s; k++) sum += _color[(y * _s + j) * _sw + x * _s + k];
					sum *= inv;
					var i = (y * _w + x) * 3; p[i] = Byte(sum.X); p[i + 1] = Byte(sum.Y); p[i + 2] = Byte(sum.Z);
				}
			}
			return p;
		}

		/// <summary>The image encoded as PNG.</summary>
		public byte[] Png() => global::JalneLor.Core.Geometry.Png.Encode(_w, _h, Pixels());

		public int Width => _w;

		public int Height => _h;

		/// <summary>A unit color channel to a byte, rounded and clamped.</summary>
		static byte Byte(double v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);

		/// <summary>Emission, ambient, and per light a diffuse term plus a Blinn-Phong highlight; each channel capped at 1.</summary>
		Vec3 Light(Vec3 p, Vec3 n, in Shade s)
		{
			var sum = s.Emissive + new Vec3(Ambient.X * s.Diffuse.X, Ambient.Y * s.Diffuse.Y, Ambient.Z * s.Diffuse.Z);
			var view = _ortho ? -_fwd : (_eye - p).Normalized();
			foreach (var (direction, color) in _lights)
			{
				// Light directions point toward the scene, so a lit surface has a negative dot
				// product.
				var lambert = -Vec3.Dot(n, direction);
				if (lambert <= 0) continue;
				sum += new Vec3(color.X * s.Diffuse.X, color.Y * s.Diffuse.Y, color.Z * s.Diffuse.Z) * lambert;
				if (s.Power > 0 && s.Specular.LengthSquared > 0)
				{
					// Halfway between the view and the direction toward the light.
					var half = (view - direction).Normalized();
					var spec = Vec3.Dot(n, half);
					if (spec > 0) sum += new Vec3(color.X * s.Specular.X, color.Y * s.Specular.Y, color.Z * s.Specular.Z) * Math.Pow(spec, s.Power * 2);
				}
			}
			return new Vec3(Math.Min(sum.X, 1), Math.Min(sum.Y, 1), Math.Min(sum.Z, 1));
		}

		void Raster(Vec3[] positions, Vec3[]? normals, int[] indices, Shade front, Shade? back, bool blend)
		{
			var n = positions.Length;
			var sx = new float[n]; var sy = new float[n]; var sz = new float[n]; var on = new bool[n];
			double halfW = _sw / 2.0, halfH = _sh / 2.0;
			for (var i = 0; i < n; i++)
			{
				var d = positions[i] - _eye;
				var z = Vec3.Dot(d, _fwd); var x = Vec3.Dot(d, _right); var y = Vec3.Dot(d, _up);
				if (_ortho)
				{
					// Depth is -z so that, as in perspective, larger means nearer.
					sx[i] = (float)(halfW + x * _focal); sy[i] = (float)(halfH - y * _focal); sz[i] = (float)-z; on[i] = true;
				}
				else
				{
					// Perspective vertices at or before the near plane are not projected, and any
					// triangle using one is skipped.
					on[i] = z > _near;  // depth is stored as 1/z, which interpolates linearly on screen
					if (on[i]) { sx[i] = (float)(halfW + x / z * _focal); sy[i] = (float)(halfH - y / z * _focal); sz[i] = (float)(1 / z); }
				}
			}
			Vec3[]? lit = null;
			// Vertex lighting is cached only for the front shade; back faces are lit per triangle
			// with flipped normals.
			if (normals is not null && front.Visible)
			{
				lit = new Vec3[n];
				for (var i = 0; i < n; i++) lit[i] = Light(positions[i], normals[i].Normalized(), front);
			}
			var triangles = indices.Length / 3;
			for (var t = 0; t < triangles; t++)
			{
				var a = indices[3 * t]; var b = indices[3 * t + 1]; var c = indices[3 * t + 2];
				if ((uint)a >= (uint)n || (uint)b >= (uint)n || (uint)c >= (uint)n || !on[a] || !on[b] || !on[c]) continue;
				var area = (double)(sx[b] - sx[a]) * (sy[c] - sy[a]) - (double)(sy[b] - sy[a]) * (sx[c] - sx[a]);
				if (area == 0) continue;
				// A negative screen area is the winding taken as front-facing.
				var facing = area < 0;
				Shade shade;
				if (facing)
				{
					if (!front.Visible) continue;
					shade = front;
				}
				else
				{
					if (back is not { } backShade || !backShade.Visible) continue;
					shade = backShade;
				}
				Vec3 ca, cb, cc;
				if (facing && lit is not null) { ca = lit[a]; cb = lit[b]; cc = lit[c]; }
				else if (normals is not null)
				{
					var sign = facing ? 1.0 : -1.0;
					ca = Light(positions[a], normals[a].Normalized() * sign, shade);
					cb = Light(positions[b], normals[b].Normalized() * sign, shade);
					cc = Light(positions[c], normals[c].Normalized() * sign, shade);
				}
				else
				{
					// The flat normal comes from the world-space winding and is flipped for back
					// faces.
					var normal = Vec3.Cross(positions[b] - positions[a], positions[c] - positions[a]).Normalized();
					if (!facing) normal = -normal;
					ca = cb = cc = Light((positions[a] + positions[b] + positions[c]) / 3, normal, shade);
				}
				// Only the translucent pass blends; opaque triangles draw at full alpha.
				Fill(sx[a], sy[a], sz[a], ca, sx[b], sy[b], sz[b], cb, sx[c], sy[c], sz[c], cc, area, blend ? shade.Opacity : 1);
			}
		}

		void Fill(float ax, float ay, float az, Vec3 ca, float bx, float by, float bz, Vec3 cb, float cx, float cy, float cz, Vec3 cc, double area, double alpha)
		{
			var x0 = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
			var x1 = Math.Min(_sw - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
			var y0 = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
			var y1 = Math.Min(_sh - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
			// The triangle lies entirely outside the buffer.
			if (x0 > x1 || y0 > y1) return;
			var inv = 1 / area;
			for (var y = y0; y <= y1; y++)
			{
				var py = y + 0.5;
				for (var x = x0; x <= x1; x++)
				{
					var px = x + 0.5;
					var w1 = ((bx - px) * (cy - py) - (by - py) * (cx - px)) * inv;
					var w2 = ((cx - px) * (ay - py) - (cy - py) * (ax - px)) * inv;
					var w3 = 1 - w1 - w2;
					if (w1 < 0 || w2 < 0 || w3 < 0) continue;
					var depth = (float)(w1 * az + w2 * bz + w3 * cz);
					var i = y * _sw + x;
					// An equal depth does not overwrite, so on ties the first triangle drawn
					// stays.
					if (depth <= _depth[i]) continue;
					var color = ca * w1 + cb * w2 + cc * w3;
					// Blended samples keep the opaque depth, so later opaque draws can still cover
					// them.
					if (alpha >= 1) { _depth[i] = depth; _color[i] = color; }
					else _color[i] = color * alpha + _color[i] * (1 - alpha);
				}
			}
		}
	}
}
