using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace JalneLor.Core.Geometry
{
	/// <summary>STL is faceted: the same point is written once per triangle. <c>MeshTools.Weld</c> restores the connectivity this type will be used to.</summary>
	public static class StlIO
	{
		public static Mesh Load(string path, IProgress<double>? progress = null)
		{
			var bytes = File.ReadAllBytes(path);
			// Vertices within 1e-5 are merged, triangles with area under 1e-12 removed, then
			// shells oriented consistently.
			var mesh = MeshTools.Weld(IsBinary(bytes) ? ReadBinary(bytes, progress) : ReadAscii(bytes), 1e-5);
			MeshTools.RemoveDegenerate(mesh, 1e-12);
			return MeshTools.OrientShells(mesh);
		}

		// ASCII begins with "solid" and binary does not, but many binary exporters write "solid " into the 80-byte header anyway. The reliable test is the size: a binary file is exactly 84 + 50*N bytes.
		static bool IsBinary(byte[] b)
		{
			// Too short for the 80-byte header plus the 4-byte triangle count.
			if (b.Length < 84) return false;
			var count = BitConverter.ToUInt32(b, 80);
			// E.g. 2 triangles make exactly 84 + 100 = 184 bytes.
			if (84 + 50UL * count == (ulong)b.Length) return true;
			var head = Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 512)).TrimStart();
			// Otherwise binary is assumed when the text doesn't look like ASCII STL and the
			// declared triangles fit, allowing trailing bytes.
			return !(head.StartsWith("solid", StringComparison.OrdinalIgnoreCase) && head.Contains("facet", StringComparison.OrdinalIgnoreCase)) && 84 + 50UL * count <= (ulong)b.Length;
		}

		static Mesh ReadBinary(byte[] b, IProgress<double>? progress)
		{
			var count = (int)BitConverter.ToUInt32(b, 80);
			var pos = new List<Vec3>(count * 3);
			var idx = new List<int>(count * 3);
			var o = 84;
			for (var t = 0; t < count; t++)
			{
				o += 12; // the stored normal is skipped: orientation comes from OrientShells
				for (var k = 0; k < 3; k++)
				{
					pos.Add(new Vec3(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8)));
					idx.Add(pos.Count - 1);
					o += 12;
				}
				// Skips the 2-byte attribute count.
				o += 2;
				// Reports at triangle 0 and then every 65536 triangles.
				if ((t & 0xFFFF) == 0) progress?.Report((double)t / count);
			}
			return new Mesh(pos, idx);
		}

		static Mesh ReadAscii(byte[] b)
		{
			var pos = new List<Vec3>();
			var idx = new List<int>();
			using (var r = new StreamReader(new MemoryStream(b)))
			{
				string? line;
				while ((line = r.ReadLine()) != null)
				{
					var s = line.Trim();
					if (!s.StartsWith("vertex", StringComparison.OrdinalIgnoreCase)) continue;
					// A null separator splits on any whitespace.
					var f = s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
					if (f.Length < 4) continue;
					// Invariant culture reads '.' as the decimal point whatever the locale; a
					// malformed number throws.
					pos.Add(new Vec3(double.Parse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture), double.Parse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture), double.Parse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture)));
					idx.Add(pos.Count - 1);
				}
			}
			var keep = idx.Count / 3 * 3; // an incomplete last triangle is dropped
			if (keep != idx.Count) idx.RemoveRange(keep, idx.Count - keep);
			return new Mesh(pos, idx);
		}

		public static void SaveBinary(Mesh mesh, string path, string header = "SolbeZa")
		{
			using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
			using var w = new BinaryWriter(stream);
			// The header is zero-padded and cut at 80 bytes.
			var h = new byte[80];
			var hb = System.Text.Encoding.ASCII.GetBytes(header);
			Array.Copy(hb, h, Math.Min(80, hb.Length));
			w.Write(h);
			w.Write((uint)mesh.TriangleCount);
			for (var t = 0; t < mesh.TriangleCount; t++)
			{
				var (a, c, e) = mesh.Triangle(t);
				// The facet normal follows the winding OrientShells set on load.
				var n = Vec3.Cross(c - a, e - a).Normalized();
				w.Write((float)n.X); w.Write((float)n.Y); w.Write((float)n.Z);
				foreach (var v in new[] { a, c, e }) { w.Write((float)v.X); w.Write((float)v.Y); w.Write((float)v.Z); }
				w.Write((ushort)0);
			}
		}
	}
}
