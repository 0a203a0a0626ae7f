namespace JalneLor.Core.Geometry;

public static partial class EdgeSplit
{
    /// <summary>
    /// Splits every edge longer than <paramref name="maxEdge"/> (measured across <paramref name="axis"/>) at its
    /// midpoint, pass after pass, until none is left or the triangle limit is reached. A triangle with one, two
    /// or three split edges becomes two, three or four.
    /// </summary>
    private static Mesh Split(Mesh m, double maxEdge, Vec3? axis, int maxTriangles)
    {
        var ctx = new Ctx(axis ?? Vec3.Zero, maxEdge * maxEdge);
        var verts = new List<Vec3>(m.Vertices);
        var mids = new Dictionary<(int, int), int>();
        var current = new List<int>(m.Indices);
        while (current.Count / 3 < maxTriangles)
        {
            var next = new List<int>(current.Count * 2);
            var s = new St(verts, mids, next);
            bool any = false;
            for (int t = 0; t + 2 < current.Count; t += 3)
            {
                int a = current[t], b = current[t + 1], c = current[t + 2];
                int ab = Mid(a, b, ctx, s), bc = Mid(b, c, ctx, s), ca = Mid(c, a, ctx, s);
                int n = (ab >= 0 ? 1 : 0) + (bc >= 0 ? 1 : 0) + (ca >= 0 ? 1 : 0);
                if (n == 0) { Tri(a, b, c, s); continue; }
                any = true;
                if (n == 3)
                {
                    Tri(a, ab, ca, s); Tri(ab, b, bc, s); Tri(ca, bc, c, s); Tri(ab, bc, ca, s);
                    continue;
                }
                // Rotate so the first split edge starts the triangle: (a, b, c) with ab split.
                while (ab < 0 || (n == 2 && bc < 0))
                {
                    (a, b, c) = (b, c, a);
                    (ab, bc, ca) = (bc, ca, ab);
                }
                if (n == 1) { Tri(a, ab, c, s); Tri(ab, b, c, s); }
                else { Tri(a, ab, c, s); Tri(ab, b, bc, s); Tri(ab, bc, c, s); }
            }
            current = next;
            if (!any) break;
        }
        return new Mesh(verts, current);
    }
}
