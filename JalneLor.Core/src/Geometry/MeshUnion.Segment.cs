namespace JalneLor.Core.Geometry;

public static partial class MeshUnion
{
    /// <summary>The segment where triangle pqr crosses the plane; false when it lies on one side or in the plane.</summary>
    private static bool Segment(Vec3 p, Vec3 q, Vec3 r, Plane plane, out Vec3 s0, out Vec3 s1)
    {
        s0 = s1 = default;
        var v = new[] { p, q, r };
        var d = new[] { plane.Distance(p), plane.Distance(q), plane.Distance(r) };
        var pts = new List<Vec3>(3);
        for (int i = 0; i < 3; i++)
        {
            int j = (i + 1) % 3;
            if (Math.Abs(d[i]) <= Eps) pts.Add(v[i]);
            else if (d[i] > Eps && d[j] < -Eps || d[i] < -Eps && d[j] > Eps) pts.Add(Section.EdgePoint(v[i], v[j], d[i], d[j]));
        }
        if (pts.Count < 2) return false;
        // Two vertices on the plane with the third off it: the shared edge is the segment.
        s0 = pts[0];
        s1 = pts[1];
        return (s1 - s0).LengthSquared > 0 && pts.Count == 2;
    }
}
