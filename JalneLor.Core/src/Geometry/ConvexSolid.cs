using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneLor.Core.Geometry;

/// <summary>Intersection-of-half-spaces solid, faces stored as outward-wound polygons.</summary>
public sealed class ConvexSolid
{
    private const double Phase = 0.01234567;
    private static int _counter;

    /// <summary>
    /// Planes[i] belongs to Faces[i]. AddFace appends both or neither, and the boolean code pairs
    /// them by index.
    /// </summary>
    public List<Plane> Planes { get; } = new();
    public List<List<Vec3>> Faces { get; } = new();
    public Bounds Bounds { get; private set; } = Bounds.Empty;

    /// <summary>Accept a polygon whose winding is outward by construction.</summary>
    private void AddFace(List<Vec3> poly)
    {
        if (poly.Count < 3) return;
        // Newell normal
        Vec3 n = Vec3.Zero;
        Vec3 centroid = Vec3.Zero;
        for (int i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Count];
            // Newell's sum gives twice the area vector, and its direction follows the winding.
            // This makes the plane outward for outward-wound input and tolerates slightly warped
            // quads.
            n += new Vec3((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
            centroid += p;
        }
        // Near-zero area, as from a collapsed cap or repeated points, drops the face together with
        // its plane.
        if (n.Length < 1e-14) return; // sliver: gone
        centroid /= poly.Count;
        // The plane passes through the vertex average, so a slightly warped face is fitted at its
        // middle.
        Planes.Add(Plane.FromPointNormal(centroid, n));
        Faces.Add(poly);
        var b = Bounds;
        foreach (var p in poly) b.Include(p);
        Bounds = b;
    }

    public bool Contains(Vec3 p, double eps = 0)
    {
        // Points up to eps outside a plane still count as inside. A solid with no planes contains
        // every point.
        foreach (var pl in Planes) if (pl.Distance(p) > eps) return false;
        return true;
    }

    /// <summary>True when the two solids can be proved disjoint — the soundness test for the
    /// difference fast path. Conservative: gap is the minimum clearance required; a gap of zero
    /// or less degrades to plain overlap detection (touching counts as separated because the
    /// mesh difference would produce nothing but a micro-seam).</summary>
    public static bool Separated(ConvexSolid a, ConvexSolid b, double gap)
    {
        if (!a.Bounds.Inflate(gap).Intersects(b.Bounds)) return true;
        // Only face planes are tried, so some disjoint pairs report false. A true result is always
        // backed by a single plane.
        return FaceSeparates(a, b, gap) || FaceSeparates(b, a, gap);
    }

    /// <summary>A face of <paramref name="a"/> certifies separation: every vertex of
    /// <paramref name="b"/> lies outside its plane by at least the gap. Vertex support suffices —
    /// a convex solid's extreme points in any direction are vertices.</summary>
    private static bool FaceSeparates(ConvexSolid a, ConvexSolid b, double gap)
    {
        foreach (var plane in a.Planes)
        {
            bool clear = true;
            foreach (var face in b.Faces)
            {
                foreach (var v in face)
                {
                    if (plane.Distance(v) < gap) { clear = false; break; }
                }
                if (!clear) break;
            }
            if (clear) return true;
        }
        return false;
    }

    /// <summary>Signed distance = max over planes of (a-side distance). Negative inside.</summary>
    public double SignedDistance(Vec3 p)
    {
        // With no planes this stays double.MinValue.
        double d = double.MinValue;
        foreach (var pl in Planes) d = Math.Max(d, pl.Distance(p));
        return d;
    }

    /// <summary>General prism: convex plan polygon (UV coordinates, ≥3 vertices, CCW) × [z0,z1].</summary>
    public static ConvexSolid Prism(Frame f, IReadOnlyList<(double U, double V)> poly, double z0, double z1)
    {
        var s = new ConvexSolid();
        int n = poly.Count;
        var bottom = new List<Vec3>();
        var top = new List<Vec3>();
        for (int i = 0; i < n; i++)
        {
            top.Add(f.ToWorld(poly[i].U, poly[i].V, z1));
            // The bottom runs the plan in reverse so its normal points opposite the top.
            bottom.Add(f.ToWorld(poly[n - 1 - i].U, poly[n - 1 - i].V, z0));
        }
        s.AddFace(top);
        s.AddFace(bottom);
        for (int i = 0; i < n; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % n];
            // Corners run bottom a, bottom b, top b, top a, which faces outward for a CCW plan.
            s.AddFace([
                f.ToWorld(a.U, a.V, z0), f.ToWorld(b.U, b.V, z0), f.ToWorld(b.U, b.V, z1), f.ToWorld(a.U, a.V, z1),
            ]);
        }
        return s;
    }

    public static ConvexSolid Frustum(Frame f, IReadOnlyList<(double U, double V)> poly, double z0, double s0, double z1, double s1)
    {
        var s = new ConvexSolid();
        int n = poly.Count;
        var bottom = new List<Vec3>();
        var top = new List<Vec3>();
        for (int i = 0; i < n; i++)
        {
            // Scales act about UV (0,0). A scale of zero collapses that cap, AddFace drops it, and
            // that end becomes a point.
            top.Add(f.ToWorld(poly[i].U * s1, poly[i].V * s1, z1));
            bottom.Add(f.ToWorld(poly[n - 1 - i].U * s0, poly[n - 1 - i].V * s0, z0));
        }
        s.AddFace(top);
        s.AddFace(bottom);
        for (int i = 0; i < n; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % n];
            s.AddFace([
                f.ToWorld(a.U * s0, a.V * s0, z0), f.ToWorld(b.U * s0, b.V * s0, z0),
                f.ToWorld(b.U * s1, b.V * s1, z1), f.ToWorld(a.U * s1, a.V * s1, z1),
            ]);
        }
        return s;
    }

    /// <summary>Stacked frustum: the plan polygon is scaled and lifted through each profile station
    /// (scale, z). The top cap is added first, outward by Newell.</summary>
    public static ConvexSolid Stack(Frame f, IReadOnlyList<(double U, double V)> poly,
        IReadOnlyList<(double Scale, double Z)> profile)
    {
        Vec3 At(int q, int i) => f.ToWorld(poly[i].U * profile[q].Scale, poly[i].V * profile[q].Scale, profile[q].Z);
        var s = new ConvexSolid();
        int n = poly.Count, q0 = profile.Count;
        var top = new List<Vec3>();
        var bottom = new List<Vec3>();
        for (int i = 0; i < n; i++)
        {
            top.Add(At(q0 - 1, i));
            bottom.Add(At(0, n - 1 - i));
        }
        s.AddFace(top);
        s.AddFace(bottom);
        // One ring of side quads is built per consecutive pair of stations, so a single station
        // gives only the two caps.
        for (int q = 0; q + 1 < q0; q++)
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                s.AddFace([At(q, i), At(q, j), At(q + 1, j), At(q + 1, i)]);
            }
        return s;
    }

    /// <summary>Surface of revolution around local Z: one ring of <paramref name="segments"/> vertices
    /// per profile station, or a single apex where the radius vanishes.</summary>
    public static ConvexSolid Lathe(Frame f, IReadOnlyList<(double Radius, double Z)> profile, int segments)
    {
        var s = new ConvexSolid();
        int rings = profile.Count;
        // A different phase per lathe so touching or tangent neighbouring solids
        // do not share coplanar facets.
        double phase = Phase + (System.Threading.Interlocked.Increment(ref _counter) * 0.6180339887 % 1) * 2 * Math.PI / segments;
        var ring = new List<Vec3>[rings];
        for (int r = 0; r < rings; r++)
        {
            ring[r] = [];
            var (radius, z) = profile[r];
            // A vanishing radius becomes a single apex point on the axis.
            if (radius <= 1e-9) { ring[r].Add(f.ToWorld(0, 0, z)); continue; }
            for (int i = 0; i < segments; i++)
            {
                double a = 2 * Math.PI * i / segments + phase;
                ring[r].Add(f.ToWorld(radius * Math.Cos(a), radius * Math.Sin(a), z));
            }
        }
        // The bottom ring is reversed so its cap faces down; an apex ring has no cap.
        if (ring[0].Count > 1) { var cap = new List<Vec3>(ring[0]); cap.Reverse(); s.AddFace(cap); }
        if (ring[rings - 1].Count > 1) s.AddFace(new List<Vec3>(ring[rings - 1]));
        for (int r = 0; r < rings - 1; r++)
        {
            var lower = ring[r];
            var upper = ring[r + 1];
            for (int i = 0; i < segments; i++)
            {
                int j = (i + 1) % segments;
                var face = new List<Vec3>();
                // Next to an apex the side face is a triangle. Two apex rings in a row give two
                // points, which AddFace drops.
                if (lower.Count > 1) { face.Add(lower[i]); face.Add(lower[j]); }
                else face.Add(lower[0]);
                if (upper.Count > 1) { face.Add(upper[j]); face.Add(upper[i]); }
                else face.Add(upper[0]);
                s.AddFace(face);
            }
        }
        return s;
    }

    /// <summary>Smooth vertical cylinder shell; convex cuts through its facets remain convex.</summary>
    public static ConvexSolid Cylinder(Frame f, double radius, double z0, double z1, int segments = 32) =>
        Lathe(f, [(radius, z0), (radius, z1)], segments);

    /// <summary>Vertical rod capped by a dome of the rod's radius.</summary>
    public static ConvexSolid RoundedRod(Frame f, double radius, double z0, double z1, int segments = 24, int domeSteps = 5)
    {
        var profile = new List<(double, double)> { (radius, z0) };
        // This keeps at least 1e-3 of straight wall even when the rod is shorter than its radius.
        // For example, z0 = 0, z1 = 2 and radius 0.5 start the dome at 1.5.
        double vertical = Math.Max(z0 + 1e-3, z1 - radius);
        profile.Add((radius, vertical));
        for (int i = 1; i < domeSteps; i++)
        {
            double a = Math.PI / 2 * i / domeSteps;
            profile.Add((radius * Math.Cos(a), vertical + (z1 - vertical) * Math.Sin(a)));
        }
        // The dome ends in a small flat cap at 0.18 of the radius, just below z1, rather than at a
        // single apex.
        profile.Add((radius * 0.18, vertical + (z1 - vertical) * 0.995));
        return Lathe(f, profile, segments);
    }

    public static List<(double U, double V)> Hexagon(double circumRadius, double cx = 0, double cy = 0)
    {
        var list = new List<(double, double)>();
        for (int i = 0; i < 6; i++)
        {
            // The first vertex sits near 30°, and the rest follow counter-clockwise in 60° steps,
            // matching the CCW plan Prism expects.
            double a = Math.PI / 6 + i * Math.PI / 3 + 0.0045678979; // tiny phase off to avoid coplanar faces
            list.Add((cx + circumRadius * Math.Cos(a), cy + circumRadius * Math.Sin(a)));
        }
        return list;
    }

    // ---- irregularity --------------------------------------------------------------------

    /// <summary>Rigid sub-millimetre rotation and shift of the whole solid about its bounds centre,
    /// reproducible from the seed.</summary>
    public ConvexSolid Jittered(int seed)
    {
        // In the default unchecked context a large seed wraps around, and the same seed still
        // gives the same result.
        var rng = new Random(seed * 7919 + 17);
        var axis = new Vec3(rng.NextDouble() - 0.5, rng.NextDouble() - 0.5, rng.NextDouble() - 0.5).Normalized();
        double angle = (0.6 + rng.NextDouble()) * 0.001; // 0.6 to 1.6 milliradians
        // Each shift component lies in [-0.001, 0.001).
        var shift = new Vec3(rng.NextDouble() - 0.5, rng.NextDouble() - 0.5, rng.NextDouble() - 0.5) * 0.002;
        var c = Bounds.Center;
        double cs = Math.Cos(angle), sn = Math.Sin(angle);
        Vec3 Apply(Vec3 p)
        {
            var r = p - c;
            // This is Rodrigues' rotation about the bounds centre, so the solid turns in place
            // before it is shifted.
            var turned = r * cs + Vec3.Cross(axis, r) * sn + axis * (Vec3.Dot(axis, r) * (1 - cs));
            return c + turned + shift;
        }
        var j = new ConvexSolid();
        // Faces go back through AddFace so that planes and bounds are recomputed for the moved
        // points.
        foreach (var f in Faces) j.AddFace(f.Select(Apply).ToList());
        return j;
    }

    public Mesh ToMesh()
    {
        var m = new Mesh();
        foreach (var f in Faces)
        {
            int baseIdx = m.VertexCount;
            // Every face gets its own vertices and a fan, which is valid for convex faces. The
            // weld then merges the shared corners.
            foreach (var v in f) m.Vertices.Add(v);
            for (int i = 1; i < f.Count - 1; i++) m.AddTriangle(baseIdx, baseIdx + i, baseIdx + i + 1);
        }
        return MeshTools.Weld(m, 1e-7);
    }
}
