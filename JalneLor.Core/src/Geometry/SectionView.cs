/*
 * Splits a mesh with a plane into the surface on the negative side and a flat cap that fills the
 * cross-section. Clip classifies vertices by snapped signed distance, keeps the triangles below
 * the plane and cuts the crossing ones into fans, then builds the cap separately from the section
 * loops.
 */
using LibTessDotNet.Double;

namespace JalneLor.Core.Geometry;

/// <summary>Разрез сетки плоскостью: часть с отрицательной стороны и заливка сечения.</summary>
public static class SectionView
{
	public static (Mesh Side, Mesh Cut) Clip(Mesh m, Plane plane)
	{
		var side = new Mesh();
		int n = m.VertexCount;
		var dist = new double[n];
		for (int i = 0; i < n; i++)
			dist[i] = Tolerance.SnapDistance(plane.Distance(m.Vertices[i]));
		var map = new int[n];
		System.Array.Fill(map, -1);
		// Crossing points are keyed by the unordered vertex pair, so the two triangles that share
		// an edge reuse one new vertex and the clipped surface stays connected.
		var edge = new Dictionary<(int, int), int>();
		int V(int i)
		{
			if (map[i] < 0) map[i] = side.AddVertex(m.Vertices[i]);
			return map[i];
		}
		int E(int a, int b)
		{
			var key = a < b ? (a, b) : (b, a);
			if (!edge.TryGetValue(key, out int id))
			{
				id = side.AddVertex(Section.EdgePoint(m.Vertices[key.Item1], m.Vertices[key.Item2],
					dist[key.Item1], dist[key.Item2]));
				edge[key] = id;
			}
			return id;
		}
		var poly = new List<int>(4);
		for (int f = 0; f < m.TriangleCount; f++)
		{
			int i0 = m.Indices[3 * f], i1 = m.Indices[3 * f + 1], i2 = m.Indices[3 * f + 2];
			// A vertex whose snapped distance is exactly zero counts as outside, so a triangle
			// that only touches the plane is dropped.
			bool in0 = dist[i0] < 0, in1 = dist[i1] < 0, in2 = dist[i2] < 0;
			if (!in0 && !in1 && !in2) continue;
			if (in0 && in1 && in2)
			{
				side.AddTriangle(V(i0), V(i1), V(i2));
				continue;
			}
			// Остаток треугольника сохраняет обход и разбивается веером.
			poly.Clear();
			var tri = new[] { i0, i1, i2 };
			for (int k = 0; k < 3; k++)
			{
				int a = tri[k], b = tri[(k + 1) % 3];
				bool inA = dist[a] < 0, inB = dist[b] < 0;
				if (inA) poly.Add(V(a));
				if (inA != inB) poly.Add(E(a, b));
			}
			// One inside corner gives three points and one triangle. Two inside corners give four
			// points and two triangles.
			for (int k = 1; k + 1 < poly.Count; k++)
				side.AddTriangle(poly[0], poly[k], poly[k + 1]);
		}

		var cut = new Mesh();
		var loops = Section.Loops(m, Enumerable.Range(0, m.TriangleCount), plane);
		if (loops.Count > 0)
			foreach (var (a, b, c) in Section.Triangulate(loops, plane.N, WindingRule.Positive))
				cut.AddTriangle(a, b, c);
		return (side, cut);
	}
}
