using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>
/// Wraps a flat patch around the body: a fan of rays from the patch centre, each stepping across the
/// target surface at matched arc length until the surface turns away or is lost, then running
/// straight on in its last tangent plane. <see cref="Map" /> carries points from the flat design
/// plane onto the wrapped surface.
/// </summary>
public sealed class Drape
{
    /// <summary>
    /// Rays fan out at equal angles, and Map interpolates between the two neighbouring rays.
    /// </summary>
    private const int Rays = 64;
    /// <summary>
    /// This is the cosine between successive normals below which the surface counts as turned away;
    /// 0.82 is a turn of about 35 degrees.
    /// </summary>
    private const double TurnCos = 0.82;

    private readonly Vec3 _anchor;
    private readonly Vec3 _normal;
    private readonly Vec3 _t1, _t2;
    private readonly double _step;
    private readonly int _steps;
    // points[j * (_steps + 1) + i], normals likewise.
    private readonly Vec3[] _points;
    private readonly Vec3[] _normals;
    private readonly Vec3[] _ends;   // direction each ray ends in, continued past the trace

    /// <summary>Rays that stopped following the surface.</summary>
    public int Stopped { get; }

    private Drape(Vec3 anchor, Vec3 normal, double radius, Bvh tree)
    {
        _anchor = anchor;
        _normal = normal.Normalized();
        _t1 = _normal.AnyPerpendicular().Normalized();
        _t2 = Vec3.Cross(_normal, _t1);
        // Guards a zero or negative radius, which would leave the trace empty.
        radius = Math.Max(radius, 1e-3);
        // This gives about 32 steps across the radius. For example, radius 4 gives step 0.125 and
        // 33 steps, while radius 40 is clamped to step 0.5 and 81 steps.
        _step = Math.Clamp(radius / 32.0, 0.005, 0.5);
        // The +1 lets the trace run at least one step past the radius.
        _steps = (int)Math.Ceiling(radius / _step) + 1;
        // Each ray stores _steps + 1 samples, and sample 0 is the anchor.
        int stride = _steps + 1;
        _points = new Vec3[Rays * stride];
        _normals = new Vec3[Rays * stride];
        _ends = new Vec3[Rays];
        double smooth = Math.Max(_step * 1.5, 0.05);
        int stopped = 0;

        // Each ray writes only its own slice of the arrays, and the shared stop count uses
        // Interlocked.
        Parallel.For(0, Rays, j =>
        {
            double a = 2.0 * Math.PI * j / Rays;
            Vec3 dir = _t1 * Math.Cos(a) + _t2 * Math.Sin(a);
            Vec3 p = _anchor, n = _normal;
            bool wrapped = false;
            int k = j * stride;
            _points[k] = p;
            _normals[k] = n;
            for (int i = 1; i <= _steps; i++)
            {
                if (!wrapped)
                {
                    // Follow the target's surface: step ahead, snap to the nearest surface point
                    // and turn the direction into that point's tangent plane.
                    var q = p + dir * _step;
                    // A surface farther than one and a half steps from the probe counts as lost.
                    var hit = tree.Nearest(q, _step * 1.5);
                    if (hit is { } h0)
                    {
                        var hn = Magnet.SurfaceNormal(tree, h0.Item1, h0.Item2, smooth);
                        var to = h0.Item1 - p;
                        // Rim: the surface turns sharply away, or the snap makes too little headway.
                        if (Vec3.Dot(hn, n) < TurnCos
                            || Vec3.Dot(to, dir) < _step * 0.3)
                        {
                            wrapped = true;
                        }
                        else
                        {
                            // The snap is projected into the tangent plane so the next step
                            // follows the surface instead of cutting across it.
                            var t = to - hn * Vec3.Dot(to, hn);
                            // A snap lying straight along the normal leaves no tangent direction
                            // to follow.
                            if (t.LengthSquared < 1e-24) wrapped = true;
                            else
                            {
                                p = h0.Item1;
                                n = hn;
                                dir = t.Normalized();
                            }
                        }
                    }
                    else
                    {
                        wrapped = true;       // lost the target
                    }
                    if (wrapped)
                    {
                        // Each ray is counted once, since wrapped is never reset.
                        Interlocked.Increment(ref stopped);
                        // From here the ray runs straight on in the last tangent plane.
                        dir -= n * Vec3.Dot(dir, n);
                        // A direction parallel to the normal falls back to _t1.
                        dir = dir.LengthSquared > 1e-24 ? dir.Normalized() : _t1;
                        p += dir * _step;
                    }
                }
                else
                {
                    p += dir * _step;
                }
                _points[k + i] = p;
                _normals[k + i] = n;
            }
            // Kept so Along can extend the ray beyond its traced length.
            _ends[j] = dir;
        });
        Stopped = stopped;
    }

    public static Drape Build(Bvh tree, Vec3 anchor, Vec3 normal, double radius) =>
        new(anchor, normal, radius, tree);

    /// <summary>Point and normal along ray j at arc length s (in steps; beyond the end of the trace
    /// the ray continues along its end direction).</summary>
    private (Vec3 Point, Vec3 Normal) Along(int j, double s)
    {
        int k = j * (_steps + 1);
        // Past the trace, the point moves along the end direction and keeps the last normal.
        if (s >= _steps) return (_points[k + _steps] + _ends[j] * ((s - _steps) * _step), _normals[k + _steps]);
        // Here s < _steps, so i + 1 stays inside the ray's slice.
        int i = (int)s; double f = s - i;
        return (_points[k + i] + (_points[k + i + 1] - _points[k + i]) * f,
            _normals[k + i] + (_normals[k + i + 1] - _normals[k + i]) * f);
    }

    /// <summary>Maps a point on the shape (flat design plane) onto the wrapped target.</summary>
    public Vec3 Map(Vec3 w)
    {
        var d = w - _anchor;
        double u = Vec3.Dot(d, _t1), v = Vec3.Dot(d, _t2), ht = Vec3.Dot(d, _normal);
        double r = Math.Sqrt(u * u + v * v);
        // The angle is undefined at the anchor, so the point moves straight along the normal.
        if (r < 1e-12) return _anchor + _normal * ht;

        double ang = Math.Atan2(v, u);
        if (ang < 0) ang += 2 * Math.PI;
        // For example, an angle of π gives pos 32, between rays 32 and 33.
        double pos = ang * Rays / (2 * Math.PI);
        int j0 = (int)pos;
        double f = pos - j0;
        // ang can round to exactly 2π and give j0 = Rays, so it wraps, and the last ray pairs with
        // ray 0.
        j0 %= Rays;
        int j1 = (j0 + 1) % Rays;

        // The in-plane distance becomes arc length along the surface, so distances from the centre
        // are kept.
        double idx = r / _step;
        var (p0, n0) = Along(j0, idx);
        var (p1, n1) = Along(j1, idx);

        var p = p0 + (p1 - p0) * f;
        var nm = n0 + (n1 - n0) * f;
        nm = nm.LengthSquared > 1e-24 ? nm.Normalized() : _normal;
        // The height above the design plane is reapplied along the interpolated surface normal.
        return p + nm * ht;
    }

    /// <summary>The inserted piece's mesh wrapped onto the target: refined so its edges can bend with
    /// the surface, then every vertex mapped through a drape wide enough to cover the piece.</summary>
    public static Mesh Shape(InsertedPiece piece, Bvh tree)
    {
        var pose = piece.Pose;
        var axis = piece.AnchorNormal.Normalized();
        // The widest in-plane distance of any vertex from the anchor sets the drape radius.
        double reach2 = 0;
        foreach (var v in piece.Local.Vertices)
        {
            var d = pose.Apply(v) - piece.Anchor;
            d -= axis * Vec3.Dot(d, axis);
            reach2 = Math.Max(reach2, d.LengthSquared);
        }
        double reach = Math.Sqrt(reach2);
        // For example, reach 4.8 gives edge 0.2.
        double edge = Math.Clamp(reach / 24, 0.04, 0.4);
        var refined = EdgeSplit.Refined(piece.Local, edge / pose.Scale, pose.InverseDirection(axis), 400000);
        // The radius is padded past the reach so the outermost vertices fall inside the traced
        // part of each ray.
        var drape = Build(tree, piece.Anchor, axis, reach * 1.02 + edge);
        var src = refined.Vertices;
        var verts = new Vec3[src.Count];
        // Each task maps a block of 4096 vertices and writes only its own range of verts.
        Parallel.For(0, (src.Count + 4095) / 4096, b =>
        {
            int end = Math.Min(src.Count, (b + 1) * 4096);
            for (int i = b * 4096; i < end; i++)
                verts[i] = drape.Map(pose.Apply(src[i]));
        });
        return new Mesh(new List<Vec3>(verts), new List<int>(refined.Indices));
    }
}
