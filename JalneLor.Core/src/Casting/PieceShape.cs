using System.Runtime.CompilerServices;
using JalneLor.Core.Geometry;
namespace JalneLor.Core.Casting;
/// <summary>
/// What a piece looks like from the outside: its coplanar regions grouped into faces with a normal
/// and an area (flat inserts win their socket by face contact and draw from their own silhouette,
/// not its samples), plus surface samples for profile comparison. Cached per hull.
/// </summary>
public sealed class PieceShape
{
    /// <summary>
    /// Support is filled in only after the faces are ranked; FindFaces first builds every face with
    /// false.
    /// </summary>
    public sealed record Face(Vec3 Normal, Vec3 Center, double Area, double Radius, bool Support);

    public IReadOnlyList<Face> Faces { get; }
    public IReadOnlyList<Vec3> Samples { get; }
    public Bounds Bounds { get; }
    public double Diagonal => Bounds.Size.Length;

    private static readonly ConditionalWeakTable<Mesh, PieceShape> _cache = [];

    public static PieceShape Of(Mesh local) =>
        _cache.GetValue(local, static m => new PieceShape(m));

    private PieceShape(Mesh m)
    {
        Bounds = m.GetBounds();
        Faces = FindFaces(m);
        Samples = Sample(m, 360);
    }

    private static List<Face> FindFaces(Mesh m)
    {
        int triCount = m.TriangleCount;
        var normals = new Vec3[triCount];
        var areas = new double[triCount];
        double totalArea = 0;
        for (int t = 0; t < triCount; t++)
        {
            var (p, q, r) = m.Triangle(t);
            var cross = Vec3.Cross(q - p, r - p);
            double len = cross.Length;
            areas[t] = len / 2;
            // Degenerate triangles get a zero normal instead of dividing by a near-zero length,
            // and their area still counts toward the total.
            normals[t] = len > 1e-20 ? cross / len : Vec3.Zero;
            totalArea += len / 2;
        }
        // An empty or fully degenerate mesh has no faces.
        if (totalArea <= 0) return [];

        // Adjacency across shared edges.
        var neighbours = new int[triCount * 3];
        // Slot 3*t+e holds the triangle across edge e of t (corner e to corner e+1), or -1 on a
        // boundary edge.
        Array.Fill(neighbours, -1);
        var open = new Dictionary<(int, int), int>(triCount * 2);
        for (int t = 0; t < triCount; t++)
            for (int e = 0; e < 3; e++)
            {
                int near = m.Indices[3 * t + e];
                int far = m.Indices[3 * t + (e + 1) % 3];
                // The key ignores direction, so both windings of a shared edge meet.
                var key = near < far ? (near, far) : (far, near);
                // The first two triangles on an edge are paired; a third one reopens the edge and
                // waits for a fourth.
                if (open.Remove(key, out int other))
                {
                    neighbours[3 * t + e] = other;
                    // Write the back link into whichever edge of the other triangle is this same
                    // edge.
                    for (int o = 0; o < 3; o++)
                    {
                        int share = m.Indices[3 * other + o];
                        int after = m.Indices[3 * other + (o + 1) % 3];
                        if ((share == near && after == far) || (share == far && after == near))
                        { neighbours[3 * other + o] = t; break; }
                    }
                }
                else open[key] = t;
            }

        var seen = new bool[triCount];
        var faces = new List<Face>();
        var stack = new Stack<int>();
        for (int start = 0; start < triCount; start++)
        {
            // Zero-area triangles never start or join a face.
            if (seen[start] || areas[start] <= 0) continue;
            var anchor = normals[start];
            double area = 0;
            Vec3 sum = Vec3.Zero;
            Vec3 weighted = Vec3.Zero;
            seen[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int cur = stack.Pop();
                var (p, q, r) = m.Triangle(cur);
                area += areas[cur];
                sum += normals[cur] * areas[cur];
                weighted += ((p + q + r) / 3) * areas[cur];
                for (int e = 0; e < 3; e++)
                {
                    int next = neighbours[3 * cur + e];
                    if (next < 0 || seen[next] || areas[next] <= 0) continue;
                    // The test is against the seed triangle's normal, not the current one's, so a
                    // gentle curve cannot creep into one face.
                    if (Vec3.Dot(normals[next], anchor) < 0.99939) continue;   // within 2 degrees
                    seen[next] = true;
                    stack.Push(next);
                }
            }
            // With a total area of 500, regions under 10 are dropped; their triangles stay marked
            // as seen.
            if (area < totalArea * 0.02) continue;   // ignore slivers
            var normal = sum.Normalized();
            var center = weighted / area;
            // Radius is that of a disc of equal area: an area of 314.16 gives 10.
            faces.Add(new Face(normal, center, area, Math.Sqrt(area / Math.PI), Support: false));
        }

        // Support: the face is a real mating surface on the hull — it reaches to (about) the
        // outermost point along its own normal. That is exactly the case where framing by facets
        // would misplace the piece: its outline is just its own footprint, and the facets have to
        // stay as what they are. Decoration on a surface (a button, a bump) doesn't reach there.
        double tol = m.GetBounds().Size.Length * 0.005;
        // Only the 24 largest faces are kept; with a diagonal of 100, a face within 0.5 of the
        // outermost point along its normal is a support.
        return faces.OrderByDescending(f => f.Area).Take(24)
            .Select(f => f with { Support = Extent(m, f.Normal) - Vec3.Dot(f.Center, f.Normal) <= tol })
            .ToList();
    }

    private static List<Vec3> Sample(Mesh m, int count)
    {
        var samples = new List<Vec3>(count + 26);
        if (m.TriangleCount == 0) return samples;

        // The extreme in each direction of the 26 axes and diagonals: where the silhouette has its corners.
        for (int sx = -1; sx <= 1; sx++)
            for (int sy = -1; sy <= 1; sy++)
                for (int sz = -1; sz <= 1; sz++)
                {
                    if (sx == 0 && sy == 0 && sz == 0) continue;
                    var dir = new Vec3(sx, sy, sz);
                    double best = double.MinValue;
                    var at = default(Vec3);
                    foreach (var v in m.Vertices)
                    {
                        double d = Vec3.Dot(v, dir);
                        // Diagonal directions are not normalised; that scales every dot product
                        // alike, so the chosen vertex is the same. Ties keep the first vertex.
                        if (d > best) { best = d; at = v; }
                    }
                    samples.Add(at);
                }

        var cum = new double[m.TriangleCount];
        double total = 0;
        for (int t = 0; t < m.TriangleCount; t++)
        {
            var (p, q, r) = m.Triangle(t);
            // This is twice each area; only the ratios matter for the pick.
            total += Vec3.Cross(q - p, r - p).Length;
            cum[t] = total;
        }
        if (total <= 0) return samples;

        var rng = new Random(20241013); // fixed seed: the same piece always gets the same samples
        for (int i = 0; i < count; i++)
        {
            double pick = rng.NextDouble() * total;
            int t = Array.BinarySearch(cum, pick);
            // A miss returns the complement of the first larger entry, which is the triangle that
            // pick falls in.
            if (t < 0) t = ~t;
            t = Math.Min(t, m.TriangleCount - 1);
            var (p, q, r) = m.Triangle(t);
            double u = rng.NextDouble(), v = rng.NextDouble();
            // Folding the pair back into the triangle keeps the points uniform over its area.
            if (u + v > 1) { u = 1 - u; v = 1 - v; }
            samples.Add(p + (q - p) * u + (r - p) * v);
        }
        return samples;
    }

    public static double Extent(Mesh m, Vec3 dir)
    {
        double best = double.MinValue;
        foreach (var v in m.Vertices)
        {
            double d = Vec3.Dot(v, dir);
            if (d > best) best = d;
        }
        // A mesh with no vertices reports 0.
        return best == double.MinValue ? 0 : best;
    }
}
