using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>The cutting planes, applied one at a time. Each one splits the current bodies into
/// shells. Shells too thin to stand on their own are then dropped.</summary>
public static class PartSplitter
{
    public static List<List<Mesh>> Parts(IReadOnlyList<Mesh> bodies, IReadOnlyList<Plane> cuts,
                                         IReadOnlyList<Plane> applied)
    {
        // Work on clones of the input bodies, not the bodies themselves.
        var cur = bodies.Select(b => b.Clone()).ToList();
        foreach (var cut in cuts)
        {
            var next = new List<Mesh>();
            foreach (var b in cur)
            {
                // A body the plane misses is carried over whole, and no split is attempted.
                if (!Builder.PlaneCrossesBox(cut, b.GetBounds())) { next.Add(b); continue; }
                var (positive, negative) = PlaneCut.Split(b, cut, keepBoth: true);
                foreach (var half in new[] { positive, negative })
                {
                    // A plane that only grazes a body can leave one half empty, which adds
                    // nothing.
                    if (half.TriangleCount == 0) continue;
                    next.AddRange(Builder.GroupShells(MeshTools.SplitComponents(half)));
                }
            }
            cur = next;
        }

        // Drop slivers, keeping real features.
        double whole = cur.Sum(x => Math.Max(0, x.SignedVolume()));
        // The cutoff is 0.5% of the total but never below 0.05, so 40 gives 0.2 and 5 gives 0.05.
        // Inverted shells always fall under it.
        cur = cur.Where(x => x.SignedVolume() > Math.Max(0.05, whole * 0.005)).ToList();

        return Builder.GroupIntoParts(cur, cuts.Concat(applied).ToList()).Select(x => x.Bodies).ToList();
    }

    /// <summary>Parts for the project, using its enabled cuts and its applied planes.</summary>
    public static List<List<Mesh>> Parts(CastingProject p)
        => Parts(p.Bodies, p.Cuts.Where(c => c.Enabled).Select(c => c.Plane).ToList(), p.AppliedPlanes.ToList());

    /// <summary>What removing one part does to the design: the rest's bodies and cuts, the removed
    /// part's bodies and cuts, and which features sat on the removed part.</summary>
    public static PartRemoval Remove(IReadOnlyList<List<Mesh>> parts, int index,
        IReadOnlyList<(Vec3 P, Vec3 N)> cuts, IReadOnlyList<Vec3> features)
    {
        var kept = MeshTools.Merge(parts.Where((_, i) => i != index).SelectMany(x => x).Select(m => m.Clone()));
        var removed = MeshTools.Merge(parts[index].Select(m => m.Clone()));

        var onRemoved = new bool[features.Count];
        if (features.Count > 0)
        {
            // Whichever surface sits closer belongs to that part.
            var bvhKept = new Bvh(kept);
            var bvhRemoved = new Bvh(removed);
            // Searching past either part's diagonal plus 10 lets every feature find some surface.
            // A part with no hit counts as infinitely far.
            double far = Math.Max(kept.GetBounds().Size.Length, removed.GetBounds().Size.Length) + 10;
            for (int i = 0; i < features.Count; i++)
            {
                double dk = bvhKept.Closest(features[i], far)?.Distance ?? double.MaxValue;
                double dr = bvhRemoved.Closest(features[i], far)?.Distance ?? double.MaxValue;
                // On a tie the feature stays with the kept part.
                onRemoved[i] = dr < dk;
            }
        }

        return new PartRemoval
        {
            Kept = kept, Removed = removed,
            KeptCuts = Separating(kept, cuts), RemovedCuts = Separating(removed, cuts),
            OnRemoved = onRemoved,
        };
    }

    // A cutting plane stays with a part only if something is on both sides of it.
    private static List<(Vec3 P, Vec3 N)> Separating(Mesh m, IReadOnlyList<(Vec3 P, Vec3 N)> cuts)
    {
        var keep = new List<(Vec3 P, Vec3 N)>();
        foreach (var c in cuts)
        {
            var pl = Plane.FromPointNormal(c.P, c.N);
            if (keep.Any(o => Same(Plane.FromPointNormal(o.P, o.N), pl))) continue; // two coincident cuts carve once
            bool neg = false, pos = false;
            foreach (var v in m.Vertices)
            {
                double d = pl.Distance(v);
                // Vertices within 0.01 of the plane count as lying on it, not on either side.
                if (d < -0.01) neg = true; else if (d > 0.01) pos = true;
                if (neg && pos) break;
            }
            if (neg && pos) keep.Add(c);
        }
        return keep;
    }

    /// <summary>
    /// Opposite normals with negated offsets describe the same plane.
    /// </summary>
    private static bool Same(Plane a, Plane b)
        => Vec3.Dot(a.N, b.N) > 0.9999 && Math.Abs(a.D - b.D) < 1e-3
        || Vec3.Dot(a.N, b.N) < -0.9999 && Math.Abs(a.D + b.D) < 1e-3;
}
