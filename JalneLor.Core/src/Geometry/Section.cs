using LibTessDotNet.Double;

namespace JalneLor.Core.Geometry;

/// <summary>
/// Cross-sections of a mesh and their filling. Loops run counter-clockwise about the cutting
/// normal around the material; the tessellation keeps the regions a winding rule picks and returns
/// triangles counter-clockwise about the normal.
/// </summary>
public static class Section
{
    /// <summary>Where the edge a→b crosses zero, given the signed distances of its ends.</summary>
    public static Vec3 EdgePoint(Vec3 a, Vec3 b, double da, double db) => a + (b - a) * (da / (da - db));

    public static List<List<Vec3>> Loops(Mesh m, IEnumerable<int> tris, Plane plane) =>
        Loops(m, tris, p => Tolerance.SnapDistance(plane.Distance(p)));

    /// <summary>
    /// The closed curves where the surface crosses the zero set of <paramref name="distance"/>, with the
    /// material (the inside of an outward-wound mesh) on their left seen from the positive side. A vertex at
    /// zero counts as positive, as the clip does.
    /// </summary>
    public static List<List<Vec3>> Loops(Mesh m, IEnumerable<int> tris, Func<Vec3, double> distance)
    {
        var dist = new Dictionary<int, double>();
        double D(int v) { if (!dist.TryGetValue(v, out var d)) dist[v] = d = distance(m.Vertices[v]); return d; }
        Vec3 Cut(int a, int b) => a < b ? EdgePoint(m.Vertices[a], m.Vertices[b], D(a), D(b)) : EdgePoint(m.Vertices[b], m.Vertices[a], D(b), D(a));

        var next = new Dictionary<Vec3, List<Vec3>>();
        foreach (int t in tris)
        {
            int i0 = m.Indices[3 * t], i1 = m.Indices[3 * t + 1], i2 = m.Indices[3 * t + 2];
            var tri = new[] { i0, i1, i2 };
            int positives = tri.Count(v => D(v) >= 0);
            if (positives == 0 || positives == 3) continue;
            // The lone vertex on its side: the segment runs from its next edge to its previous edge when it
            // is positive, the other way when it is negative.
            bool lonePositive = positives == 1;
            int k = Array.FindIndex(tri, v => (D(v) >= 0) == lonePositive);
            int a = tri[k], b = tri[(k + 1) % 3], c = tri[(k + 2) % 3];
            var (s, e) = lonePositive ? (Cut(a, b), Cut(c, a)) : (Cut(c, a), Cut(a, b));
            if (s == e) continue;
            if (!next.TryGetValue(s, out var list)) next[s] = list = new List<Vec3>();
            list.Add(e);
        }

        var loops = new List<List<Vec3>>();
        foreach (var start in next.Keys.ToList())
        {
            while (next.TryGetValue(start, out var outs) && outs.Count > 0)
            {
                var loop = new List<Vec3> { start };
                var at = start;
                while (next.TryGetValue(at, out var o) && o.Count > 0)
                {
                    at = o[^1];
                    o.RemoveAt(o.Count - 1);
                    if (at == start) break;
                    loop.Add(at);
                }
                if (loop.Count >= 3) loops.Add(loop);
            }
        }
        return loops;
    }

    private static Tess Tessellator(IEnumerable<IReadOnlyList<Vec3>> rings, Frame f)
    {
        var tess = new Tess();
        foreach (var ring in rings)
            tess.AddContour(ring.Select(p => { var (x, y, z) = f.ToLocal(p); return new ContourVertex(x, y, z); }).ToList());
        return tess;
    }

    /// <summary>Outlines of the regions the rule keeps, each winding +1 about <paramref name="normal"/> (holes −1).</summary>
    public static IEnumerable<IReadOnlyList<Vec3>> Boundaries(IEnumerable<IReadOnlyList<Vec3>> loops, Vec3 normal, WindingRule rule)
    {
        var f = new Frame(Vec3.Zero, normal);
        return Tessellator(loops, f).Boundaries(rule)
            .Select(r => (IReadOnlyList<Vec3>)r.Select(v => f.ToWorld(v.X, v.Y, v.Z)).ToList()).ToList();
    }

    /// <summary>Triangles, counter-clockwise about <paramref name="normal"/>, covering the regions the rule keeps.</summary>
    public static IEnumerable<(Vec3, Vec3, Vec3)> Triangulate(IEnumerable<IReadOnlyList<Vec3>> rings, Vec3 normal, WindingRule rule)
    {
        var f = new Frame(Vec3.Zero, normal);
        return Tessellator(rings, f).Triangles(rule)
            .Select(t => (f.ToWorld(t.A.X, t.A.Y, t.A.Z), f.ToWorld(t.B.X, t.B.Y, t.B.Z), f.ToWorld(t.C.X, t.C.Y, t.C.Z))).ToList();
    }
}
