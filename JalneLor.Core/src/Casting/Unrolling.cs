using System;
using System.Collections.Generic;
using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>
/// Places surface features onto flat sheets by walking across the surface from feature to feature.
/// Features without a surface anchor are left out of the result. Each sheet starts at (0, 0) from
/// the first remaining feature and grows outward from the features already on it.
/// </summary>
internal static class Unrolling
{
    /// <summary>Lays the group out flat by growing sheets from a seed, each step placing the nearest pending feature
    /// that a placed neighbour can reach across the surface; what cannot be reached starts a new sheet.</summary>
    public static List<Place<T>> Unroll<T>(List<T> group, SurfaceProbe probe, double pitch, Func<T, Frame> frame, Func<T, double> radius)
        where T : PlacedFeature
    {
        var placed = new List<Place<T>>();
        var pending = new List<(T Item, SurfacePoint Anchor)>();
        foreach (var item in group)
            if (probe.Anchor(frame(item)) is SurfacePoint anchor)
                pending.Add((item, anchor));

        // Pairs that failed to locate are never tried again. Because each pass either places a
        // feature or refuses a pair, the inner loop ends.
        var refused = new HashSet<(T, T)>();
        var sheet = 0;
        while (pending.Count > 0)
        {
            placed.Add(new Place<T>(pending[0].Item, pending[0].Anchor, 0, 0, sheet));
            pending.RemoveAt(0);
            while (true)
            {
                Place<T> from = default;
                var best = -1;
                var bestDist = double.MaxValue;
                foreach (var r in placed)
                {
                    if (r.Sheet != sheet)
                        continue;
                    for (var k = 0; k < pending.Count; k++)
                    {
                        var (other, otherAnchor) = pending[k];
                        var dist = (otherAnchor.Point - r.Start.Point).Length;
                        // A pair qualifies only within the sum of the two radii plus half the
                        // pitch, for example 1 + 1.5 + 2·0.5 = 3.5, and only when their normals
                        // are not opposed (dot ≥ -0.2). The nearest qualifying pair over the whole
                        // sheet wins.
                        if (dist > radius(r.Item) + radius(other) + pitch * 0.5 || dist >= bestDist
                            || Vec3.Dot(r.Item.Normal, other.Normal) < -0.2 || refused.Contains((r.Item, other)))
                            continue;
                        bestDist = dist;
                        from = r;
                        best = k;
                    }
                }
                if (best < 0)
                    break;

                var (next, nextAnchor) = pending[best];
                var located = probe.Locate(from.Start, nextAnchor.Point);
                // The located surface normal replaces the anchor's normal when the two differ
                // noticeably, with a dot product below 0.9.
                var normal = located.HasValue && Vec3.Dot(nextAnchor.Normal, located.Value.Item3.Normal) < 0.9
                    ? located.Value.Item3.Normal
                    : nextAnchor.Normal;
                // The located U direction, projected onto the plane of the chosen normal, becomes
                // the tangent of the stored anchor.
                var tangent = located.HasValue
                    ? located.Value.Item3.U - normal * Vec3.Dot(located.Value.Item3.U, normal)
                    : Vec3.Zero;
                // The placement is refused when nothing is located, when Locate's fourth value
                // exceeds max(0.6, pitch), or when the tangent collapses.
                if (!located.HasValue || located.Value.Item4 > Math.Max(0.6, pitch) || tangent.Length < 1e-6)
                    refused.Add((from.Item, next));
                else
                {
                    // The flat position is the source feature's position offset by the first two
                    // values from Locate. The stored Start becomes the origin for later walks from
                    // this feature.
                    placed.Add(new Place<T>(next, new SurfacePoint(nextAnchor.Point, normal, tangent.Normalized()),
                        from.X + located.Value.Item1, from.Y + located.Value.Item2, sheet));
                    pending.RemoveAt(best);
                }
            }
            sheet++;
        }
        return placed;
    }
}
