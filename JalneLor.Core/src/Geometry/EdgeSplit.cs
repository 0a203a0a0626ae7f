using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace JalneLor.Core.Geometry;

/// <summary>
/// Longest-edge bisection of a triangle mesh. Midpoints are keyed by the sorted pair of
/// endpoint indices, so an edge shared by two triangles is split exactly once and the
/// result stays watertight. An optional view axis restricts the length test to the plane
/// perpendicular to it, a triangle limit bounds the refinement, and results are cached
/// per mesh, size level, quantized axis and triangle limit.
/// </summary>
public static partial class EdgeSplit
{
    /// <summary>
    /// One cache slot per mesh; ByKey is only read or written while this instance is locked.
    /// </summary>
    private sealed class Levels
    {
        public readonly Dictionary<(int level, int dx, int dy, int dz, int max), Lazy<Mesh>> ByKey =
            new();
    }

    private static readonly ConditionalWeakTable<Mesh, Levels> _cache = new();

    public static Mesh Refined(
        Mesh m,
        double maxEdge,
        Vec3? across = null,
        int maxTriangles = 400_000)
    {
        // A NaN or non-positive limit fails the comparison, and an empty mesh has nothing to
        // split; both return the input itself.
        if (!(maxEdge > 0) || m.TriangleCount == 0) return m;
        // The limit rounds down to a power of two: maxEdge 5 gives level 2, so only edges longer
        // than 4 are split.
        int level = (int)Math.Floor(Math.Log2(maxEdge));
        // An axis of almost zero length counts as no axis.
        Vec3? flat = across is { LengthSquared: > 1e-24 } a ? a.Normalized() : null;
        // Quantizes the projection direction to a milli-unit grid in the key, so
        // directions that differ only by a hair share one cached result; the split
        // itself runs against the quantized direction.
        var key = flat is { } f
            ? (level, (int)Math.Round(f.X * 1000), (int)Math.Round(f.Y * 1000),
                (int)Math.Round(f.Z * 1000), maxTriangles)
            : (level, 0, 0, 0, maxTriangles);
        // Entries are keyed by the mesh instance and are released along with it.
        var levels = _cache.GetValue(m, _ => new Levels());
        Lazy<Mesh> lazy;
        // The lock only covers lookup and insert; the Lazy runs Split once per key, outside the
        // lock, even with concurrent callers.
        lock (levels)
        {
            if (!levels.ByKey.TryGetValue(key, out lazy!))
            {
                // For example, axis (0, 0, 2) is stored as (0, 0, 1000) and normalized back to (0,
                // 0, 1).
                Vec3? quantized = flat.HasValue
                    ? new Vec3(key.Item2, key.Item3, key.Item4).Normalized()
                    : null;
                levels.ByKey[key] = lazy = new Lazy<Mesh>(
                    () => Split(m, Math.Pow(2, level), quantized, maxTriangles),
                    LazyThreadSafetyMode.ExecutionAndPublication);
            }
        }
        return lazy.Value;
    }

    private readonly struct Ctx
    {
        public readonly Vec3 flat;
        public readonly double max2;

        public Ctx(Vec3 f, double max2)
        {
            flat = f;
            this.max2 = max2;
        }
    }

    private readonly struct St
    {
        public readonly List<Vec3> verts;
        public readonly Dictionary<(int, int), int> mids;
        public readonly List<int> outIdx;

        public St(List<Vec3> v, Dictionary<(int, int), int> m, List<int> o)
        {
            verts = v;
            mids = m;
            outIdx = o;
        }
    }

    /// <summary>
    /// Returns the id of the edge's midpoint vertex, shared by every triangle using that
    /// edge, or -1 when the edge, with its component along the projection axis removed,
    /// is at or below the target length.
    /// </summary>
    private static int Mid(int a, int b, in Ctx c, in St s)
    {
        // Both triangles on an edge must build the same key to share one midpoint.
        var key = a < b ? (a, b) : (b, a);
        var e = s.verts[a] - s.verts[b];
        // Drops the part of the edge along the axis, so only its extent across the axis is
        // measured.
        e -= c.flat * Vec3.Dot(e, c.flat);
        // Comparing squared lengths avoids a square root.
        if (e.LengthSquared <= c.max2) return -1;
        if (!s.mids.TryGetValue(key, out int id))
        {
            // Appending at the end keeps every existing vertex id valid.
            id = s.verts.Count;
            s.verts.Add((s.verts[key.Item1] + s.verts[key.Item2]) * 0.5);
            s.mids[key] = id;
        }
        return id;
    }

    private static void Tri(int a, int b, int c, in St s)
    {
        s.outIdx.Add(a);
        s.outIdx.Add(b);
        s.outIdx.Add(c);
    }
}
