using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>
/// A point ON the model's visible skin, together with its outward normal and the
/// direction we consider forward along it.
/// </summary>
public readonly record struct SurfacePoint(Vec3 Point, Vec3 Normal, Vec3 U);

/// <summary>
/// Geodesic queries over a mesh, expressed as 3-D operations.
///
/// Everything that is put on the model is placed by WALKING it. Step by step, along an
/// in-plane direction: land the point on the nearest exterior face, re-base the local
/// frame on the normal there, and carry on.
///
/// A glyph positioned at (x, y) from its anchor ends up in the same place on the model
/// it was laid out against, because both were carried by the same walk.
/// </summary>
public sealed class SurfaceProbe
{
    /// <summary>Build a probe over a model: its outer skin, plus (if any) its core,
    /// so that the core is found here as well and never answers as outer surface. The
    /// source is cloned before the core is appended, so the caller's model is left as it was.</summary>
    public SurfaceProbe(Mesh source, Mesh? innerShell = null)
    {
        Source = source;
        Inner = innerShell;
        if (innerShell == null || innerShell.TriangleCount == 0)
        {
            Mesh = source;
            OuterTriangleCount = source.TriangleCount;
        }
        else
        {
            // The core is appended after the skin, so its triangles take indices from
            // OuterTriangleCount upward. IsInner and IsExterior rely on this.
            Mesh = source.Clone();
            Mesh.Append(innerShell);
            OuterTriangleCount = source.TriangleCount;
        }
        Bvh = new Bvh(Mesh);
        // Classification covers only the source triangles, but it casts against the combined tree.
        var (cav, buried) = Classify(source, Bvh);
        _sourceCavity = cav; _buried = buried;
    }

    public Mesh Mesh { get; }
    public Bvh Bvh { get; }
    public int OuterTriangleCount { get; }
    /// <summary>The outer skin as given; the combined mesh also holds the core.</summary>
    public Mesh Source { get; }
    /// <summary>The core appended to the skin, if any.</summary>
    public Mesh? Inner { get; }

    private readonly bool[] _sourceCavity;

    /// <summary>Is a triangle interior? Part of the appended core, or a cavity pocket
    /// of the source.</summary>
    public bool IsInner(int triangle) => triangle >= OuterTriangleCount || _sourceCavity[triangle];

    /// <summary>An exterior skin triangle in the ordinary sense: outer shell, not pocket
    /// wall, not buried in another body, not core.</summary>
    public bool IsExterior(int triangle) =>
        triangle < OuterTriangleCount && !_sourceCavity[triangle] && !_buried[triangle];

    /// <summary>All hits along a ray from o in direction d, up to max.</summary>
    public List<Bvh.Hit> RayAll(Vec3 o, Vec3 d, double max = 200)
        => Bvh.RayAll(o, d, 0, max);

    private readonly bool[] _buried;

    private static (bool[] cavity, bool[] buried) Classify(Mesh m, Bvh bvh)
    {
        int v = m.VertexCount;
        int tc = m.TriangleCount;
        var cavity = new bool[tc];
        var buried = new bool[tc];
        if (tc == 0) return (cavity, buried);
        // Connected bodies by shared corners.
        var parent = new int[v]; for (int i = 0; i < v; i++) parent[i] = i;
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        for (int t = 0; t < tc; t++)
        {
            int a = Find(m.Indices[3 * t]), b = Find(m.Indices[3 * t + 1]), c = Find(m.Indices[3 * t + 2]);
            // Find(c) is taken again after re-rooting b, because c may have shared b's old root.
            parent[b] = a; parent[Find(c)] = a;
        }
        var comp = new int[tc]; var vol = new Dictionary<int, double>();
        var boxes = new Dictionary<int, Bounds>();
        for (int t = 0; t < tc; t++)
        {
            var (a, b, c) = m.Triangle(t);
            int c_ = comp[t] = Find(m.Indices[3 * t]);
            // This is the signed volume by tetrahedra from the origin. A closed body with
            // inward-facing triangles sums negative, which marks a pocket.
            vol[c_] = vol.GetValueOrDefault(c_) + Vec3.Dot(a, Vec3.Cross(b, c)) / 6.0;
            var bb = boxes.TryGetValue(c_, out var existing) ? existing : Bounds.Empty;
            bb.Include(a); bb.Include(b); bb.Include(c);
            boxes[c_] = bb;
        }
        // With a single connected body, even a negative total marks nothing as cavity.
        if (vol.Count < 2) return (cavity, buried);        // one body: nothing can be a pocket
        for (int t = 0; t < tc; t++) cavity[t] = vol[comp[t]] < 0;
        var bodies = vol.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToList();
        if (bodies.Count < 2) return (cavity, buried);
        var isBody = bodies.ToHashSet();
        // A fixed, skewed direction for the parity rays.
        var dir = new Vec3(0.3127, 0.1931, 0.9298).Normalized();
        // Each triangle is judged independently, so this runs in parallel.
        System.Threading.Tasks.Parallel.For(0, tc, () => new Dictionary<int, int>(), (t, _, winding) =>
        {
            // Pocket walls are never also marked buried.
            if (cavity[t]) return winding;
            var (a, b, c) = m.Triangle(t);
            var centroid = (a + b + c) / 3;
            // Only worth a ray when another body's box holds this centroid.
            bool inside = false;
            foreach (int other in bodies) if (other != comp[t] && boxes[other].Contains(centroid)) { inside = true; break; }
            if (!inside) return winding;
            // The dictionary is per worker and reused, so it is cleared for each triangle. Each
            // iteration writes only its own buried[t].
            winding.Clear();
            // Signed crossings of every other body along the ray: a positive winding means
            // the centroid lies inside that body.
            foreach (var h in bvh.RayAll(centroid, dir, 1e-9, double.MaxValue))
            {
                // The tree covers the combined mesh, so core triangles, indexed from tc upward,
                // are ignored here.
                if (h.Triangle >= tc) continue;
                int other = comp[h.Triangle];
                if (other != comp[t] && isBody.Contains(other))
                    winding[other] = winding.GetValueOrDefault(other) + (Vec3.Dot(h.Normal, dir) > 0 ? 1 : -1);
            }
            foreach (var (other, w) in winding)
                if (w > 0 && boxes[other].Contains(centroid)) { buried[t] = true; break; }
            return winding;
        }, _ => { });
        return (cavity, buried);
    }

    /// <summary>How much of the model lies around this point: the fraction of a set of
    /// rays from it that hit the mesh within reach.</summary>
    public double Surrounded(Vec3 p)
    {
        // Reach is set once from the combined mesh diagonal with 10% margin, and never below 1.
        if (_reach < 0) _reach = Math.Max(1, Mesh.GetBounds().Size.Length * 1.1);
        int hits = 0;
        for (int i = 0; i < Directions; i++)
        {
            // z steps evenly through (-1, 1) while the angle advances by a fixed step, spreading
            // directions over the sphere. For i = 0, z is about 0.979.
            double z = 1 - 2.0 * (i + 0.5) / Directions;
            double ring = Math.Sqrt(1 - z * z);
            double ang = i * 2.399963229728653;
            var dir = new Vec3(ring * Math.Cos(ang), ring * Math.Sin(ang), z);
            if (Bvh.RayFirst(p, dir, 1e-4, _reach).HasValue) hits++;
        }
        return (double)hits / Directions;
    }

    /// <summary>How much of the model lies around this point ON ITS SURFACE: the fraction
    /// of rays over the half space on the normal's side that hit the mesh within reach.</summary>
    public double Enclosure(Vec3 p, Vec3 n)
    {
        if (_reach < 0) _reach = Math.Max(1, Mesh.GetBounds().Size.Length * 1.1);
        var f = new Frame(p, n);
        // The origin is lifted off the face so rays do not hit the face they start from.
        var origin = p + f.N * 0.02;
        int hits = 0;
        for (int i = 0; i < EnclosureDirs; i++)
        {
            // z runs from about 0.984 down to about 0.016, covering only the normal's side.
            double z = 1 - (i + 0.5) / EnclosureDirs;
            double ring = Math.Sqrt(1 - z * z);
            double ang = i * 2.399963229728653;
            var dir = f.U * (ring * Math.Cos(ang)) + f.V * (ring * Math.Sin(ang)) + f.N * z;
            if (Bvh.RayFirst(origin, dir, 1e-4, _reach).HasValue) hits++;
        }
        return (double)hits / EnclosureDirs;
    }

    /// <summary>A normal averaged over the exterior skin inside a sphere around p, area
    /// weighted and facing the given way. Cavity walls are excluded. A probe nothing
    /// reaches keeps the fallback.</summary>
    public Vec3 SmoothNormal(Vec3 p, double radius, Vec3 fallback)
    {
        var n = Vec3.Zero;
        foreach (int t in Bvh.Query(new Bounds(p, p).Inflate(radius)))
        {
            if (!IsExterior(t)) continue;
            var (a, b, c) = Mesh.Triangle(t);
            if ((Bvh.ClosestOnTriangle(p, a, b, c) - p).Length > radius) continue;
            var tn = Vec3.Cross(b - a, c - a);                 // magnitude = 2*area
            // A zero fallback accepts every face, whatever its facing.
            if (Vec3.Dot(tn, fallback) >= 0 || fallback.LengthSquared <= 0) n += tn;
        }
        return n.LengthSquared > 1e-20 ? n.Normalized() : fallback.Normalized();
    }

    /// <summary>Find where a point that has wandered off the surface lands on it:
    /// lift it along dir, cast back, and take the first exterior face that faces dir.</summary>
    public (Vec3 Point, Vec3 Normal)? ProjectAlong(Vec3 p, Vec3 dir, double lift = 6)
    {
        var origin = p + dir * lift;
        // The ray runs 3 x lift, reaching 2 x lift beyond p on the far side.
        foreach (var h in RayAll(origin, -dir, lift * 3.0))
            if (IsExterior(h.Triangle) && Vec3.Dot(h.Normal, dir) > 0) return (h.Point, h.Normal);
        return null;
    }

    /// <summary>The nearest exterior face to a point within a radius. Exterior only: a
    /// core under the shell can be nearer than the skin, and that is never the right answer.</summary>
    public (Vec3 Point, Vec3 Normal)? ClosestOuter(Vec3 p, double radius)
    {
        var hit = Bvh.Nearest(p, radius, _acceptOuter);
        return hit is { } n ? (n.Point, n.Normal) : null;
    }

    /// <summary>Is a skin triangle a usable normal source? Exterior and not a degenerate
    /// sliver without a cross product.</summary>
    private bool _acceptOuter(int t)
    {
        if (!IsExterior(t)) return false;
        var (a, b, c) = Mesh.Triangle(t);
        // The test is on the squared cross product, so it rejects faces whose doubled area is
        // below 1e-12.
        return Vec3.Cross(b - a, c - a).LengthSquared >= 1e-24;
    }

    /// <summary>Take a surface point and an outward normal from a probe frame, or null if
    /// nothing of the skin is within reach. The frame's own normal is kept when it agrees
    /// well enough with the face's; otherwise the face's normal is used.</summary>
    public SurfacePoint? Anchor(Frame f)
    {
        var hit = ClosestOuter(f.Origin, 2.0);
        if (hit == null) return null;
        // A dot of 0.3 means the normals are within about 72.5 degrees of each other.
        var n = Vec3.Dot(f.N, hit.Value.Normal) > 0.3 ? f.N : hit.Value.Normal;
        var frame = Frame.FromAxes(hit.Value.Point, n, f.U);
        return new SurfacePoint(hit.Value.Point, frame.N, frame.U);
    }

    /// <summary>Walk a local offset (x along U, y along V; mm) from a start point, carrying
    /// the frame. The (x,y) is interpreted as a geodesic TO FOLLOW, not a displacement to
    /// leave. Each segment of at most 0.2 mm re-lands on the surface and projects the
    /// direction and frame onto the new tangent plane.
    ///
    /// The direction of travel is fixed at the START, by the frame the caller meant. The
    /// turn of the normal per step is capped: a step that turns further ends the walk.</summary>
    public SurfacePoint? Walk(SurfacePoint start, double x, double y, double maxTurnDeg = 32)
        => WalkOrExtend(start, x, y, 0, maxTurnDeg) is { } w ? w.P : null;

    /// <summary>Walk an offset and keep going if the surface ends early:
    ///
    /// when the walk stops short of the ask, the remainder continues straight along the
    /// tangent plane from the last point reached on the skin. The returned shortfall is
    /// that remainder; the result is null when it exceeds maxExtend.</summary>
    public (SurfacePoint P, double Shortfall)? WalkOrExtend(
        SurfacePoint start, double x, double y, double maxExtend, double maxTurnDeg = 32)
    {
        double length = Math.Sqrt(x * x + y * y);
        if (length < 1e-9) return (start, 0);
        var pos = start.Point;
        var n = start.Normal;
        var u = start.U;
        // V is N x U. This assumes U is unit and in the tangent plane, so dividing by length gives
        // a unit direction.
        var dir = (u * x + Vec3.Cross(n, u) * y) / length;
        // Steps are at most 0.2 mm. For example, a length of 0.5 gives 3 steps of about 0.167 mm.
        int steps = Math.Max(1, (int)Math.Ceiling(length / 0.2));
        double ds = length / steps;
        // With the default 32 degrees this is about 0.848.
        double minCos = Math.Cos(maxTurnDeg * Math.PI / 180.0);
        for (int i = 0; i < steps; i++)
        {
            // The search radius for ds 0.2 is 0.47 mm, enough to catch skin that curves away from
            // the straight hop.
            var hop = ClosestOuter(pos + dir * ds, ds * 1.6 + 0.15);
            // The hop must land on skin that turned little enough and actually moved forward.
            bool on = hop != null && Vec3.Dot(hop.Value.Normal, n) >= minCos;
            // A landing that moved less than 0.35 of a step (0.07 mm at ds 0.2) counts as stuck,
            // not as progress.
            if (on && (hop!.Value.Point - pos).Length < ds * 0.35) on = false;
            if (on)
            {
                var m = hop!.Value.Normal;
                var d = dir - m * Vec3.Dot(dir, m);
                var uu = u - m * Vec3.Dot(u, m);
                // The direction or the frame lies almost along the new normal, so neither can be
                // carried onto the new plane and the walk stops.
                if (d.Length < 1e-6 || uu.Length < 1e-6) on = false;
                if (on)
                {
                    dir = d.Normalized();
                    u = uu.Normalized();
                    pos = hop!.Value.Point;
                    n = hop.Value.Normal;
                    continue;
                }
            }

            // Here i steps have fully landed, so this is the distance not yet walked. It is at
            // least ds, so with maxExtend 0 (as Walk passes) any early stop yields null.
            var leftover = length - i * ds;
            if (leftover > maxExtend) return null;
            // The extended point lies off the skin, straight along the last tangent direction, and
            // keeps the last landed normal.
            return (new SurfacePoint(pos + dir * leftover, n, u), leftover);
        }
        return (new SurfacePoint(pos, n, u), 0.0);
    }

    /// <summary>Where, from <paramref name="from"/>, is a world point?
    ///
    /// The walk offset is seeded from the local frame, scaled to the straight distance,
    /// then refined by a few Newton steps with a finite-difference Jacobian of the walk.
    /// Returns the best offset found, where it landed and the remaining distance.</summary>
    public (double X, double Y, SurfacePoint At, double Residual)?
    Locate(SurfacePoint from, Vec3 target)
    {
        var fr = Frame.FromAxes(from.Point, from.Normal, from.U);
        var (x, y, _) = fr.ToLocal(target);
        double d0 = Math.Sqrt(x * x + y * y);
        double dist = (target - from.Point).Length;
        // The target lies along the normal or on the start, so there is no in-plane direction to
        // walk. The start is returned with the straight distance as residual.
        if (d0 < 1e-6) return (0, 0, from, dist);
        // The in-plane projection shortens for targets off the tangent plane, so the seed is
        // stretched to the chord length. For example, local (3, 0, 4) gives d0 = 3 and dist = 5,
        // so the seed is (5, 0).
        x *= dist / d0;
        y *= dist / d0;
        (double X, double Y, SurfacePoint At, double Residual)? best = null;
        for (int it = 0; it < 6; it++)
        {
            var got = Walk(from, x, y);
            // A failed walk ends the search with the best offset so far. This is null if the very
            // first walk failed.
            if (got == null) break;
            var err = target - got.Value.Point;
            double e = err.Length;
            if (best == null || e < best.Value.Residual) best = (x, y, got.Value, e);
            if (e < 0.01) break;
            var t1 = got.Value.U;
            var t2 = Vec3.Cross(got.Value.Normal, t1);
            double du = Vec3.Dot(err, t1), dv = Vec3.Dot(err, t2);
            var pu = Walk(from, x + 0.05, y);
            var pv = Walk(from, x, y + 0.05);
            double jxu = du, jyv = dv;
            if (pu != null && pv != null)
            {
                var a = pu.Value.Point - got.Value.Point;
                var b = pv.Value.Point - got.Value.Point;
                double a_x = Vec3.Dot(a, t1) / 0.05, b_x = Vec3.Dot(b, t1) / 0.05;
                double a_y = Vec3.Dot(a, t2) / 0.05, b_y = Vec3.Dot(b, t2) / 0.05;
                double det = a_x * b_y - b_x * a_y;
                // Only a clearly positive determinant is trusted. A flipped or near-singular
                // Jacobian keeps the plain step (du, dv), which treats the walk as if it had unit
                // response.
                if (det > 0.1)
                {
                    // Cramer's rule on the 2x2 finite-difference Jacobian whose columns are (a_x,
                    // a_y) and (b_x, b_y). It gives the offset change that should cancel the
                    // tangent error (du, dv).
                    jxu = (b_y * du - b_x * dv) / det;
                    jyv = (a_x * dv - a_y * du) / det;
                }
            }
            double l = Math.Sqrt(jxu * jxu + jyv * jyv);
            // The step is capped at twice the current error, so a wild Jacobian cannot throw the
            // offset far from the target.
            double cap = 2.0 * e;
            if (l > cap) { jxu *= cap / l; jyv *= cap / l; }
            x += jxu; y += jyv;
        }
        return best;
    }

    /// <summary>Directions sampled over the full sphere.</summary>
    private const int Directions = 48;
    private double _reach = -1;

    /// <summary>Directions sampled over the half space for enclosure.</summary>
    private const int EnclosureDirs = 32;
}
