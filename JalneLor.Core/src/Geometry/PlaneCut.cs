using LibTessDotNet.Double;

namespace JalneLor.Core.Geometry;

/// <summary>Cuts a closed mesh by a plane into two closed halves, each capped by the section.</summary>
public static class PlaneCut
{
    /// <summary>
    /// The negative side first (<c>outside</c>), then the positive side, each closed by the section
    /// filled under the positive winding rule. A vertex on the plane belongs to both sides. When the plane
    /// does not cross the mesh, all of it goes to the first half, unless <paramref name="keepBoth"/> asks
    /// for each half to hold what lies on its own side.
    /// </summary>
    public static (Mesh outside, Mesh inside) Split(Mesh m, Plane plane, bool keepBoth = false)
    {
        var dist = new double[m.VertexCount];
        for (int i = 0; i < dist.Length; i++) dist[i] = Tolerance.SnapDistance(plane.Distance(m.Vertices[i]));
        if (!keepBoth && (dist.All(d => d <= 0) || dist.All(d => d >= 0))) return (m.Clone(), new Mesh());

        var neg = new Mesh();
        var pos = new Mesh();
        var cuts = new Dictionary<(int, int), Vec3>();
        Vec3 Cut(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            if (!cuts.TryGetValue(key, out var p))
                cuts[key] = p = Section.EdgePoint(m.Vertices[key.Item1], m.Vertices[key.Item2], dist[key.Item1], dist[key.Item2]);
            return p;
        }
        var polyN = new List<Vec3>(4);
        var polyP = new List<Vec3>(4);
        for (int t = 0; t < m.TriangleCount; t++)
        {
            var tri = new[] { m.Indices[3 * t], m.Indices[3 * t + 1], m.Indices[3 * t + 2] };
            bool anyN = tri.Any(v => dist[v] < 0), anyP = tri.Any(v => dist[v] > 0);
            var (a, b, c) = m.Triangle(t);
            if (!anyN && !anyP)
            {
                // A face lying in the plane bounds the side its normal turns away from.
                (Vec3.Dot(Vec3.Cross(b - a, c - a), plane.N) > 0 ? neg : pos).AddTriangle(a, b, c);
                continue;
            }
            if (!anyP) { neg.AddTriangle(a, b, c); continue; }
            if (!anyN) { pos.AddTriangle(a, b, c); continue; }
            polyN.Clear(); polyP.Clear();
            for (int k = 0; k < 3; k++)
            {
                int i = tri[k], j = tri[(k + 1) % 3];
                if (dist[i] <= 0) polyN.Add(m.Vertices[i]);
                if (dist[i] >= 0) polyP.Add(m.Vertices[i]);
                if (dist[i] < 0 && dist[j] > 0 || dist[i] > 0 && dist[j] < 0) { var x = Cut(i, j); polyN.Add(x); polyP.Add(x); }
            }
            for (int k = 1; k + 1 < polyN.Count; k++) neg.AddTriangle(polyN[0], polyN[k], polyN[k + 1]);
            for (int k = 1; k + 1 < polyP.Count; k++) pos.AddTriangle(polyP[0], polyP[k], polyP[k + 1]);
        }

        var loops = Section.Loops(m, Enumerable.Range(0, m.TriangleCount), plane);
        if (loops.Count > 0)
            foreach (var (p0, p1, p2) in Section.Triangulate(loops, plane.N, WindingRule.Positive))
            {
                neg.AddTriangle(p0, p1, p2);
                pos.AddTriangle(p0, p2, p1);
            }
        var outside = MeshTools.Weld(neg, Tolerance.Weld);
        var inside = MeshTools.Weld(pos, Tolerance.Weld);
        MeshTools.RemoveDegenerate(outside, 1e-14);
        MeshTools.RemoveDegenerate(inside, 1e-14);
        return (outside, inside);
    }
}
