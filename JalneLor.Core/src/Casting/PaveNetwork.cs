using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>
/// Builds a pavé.
///
/// The seats of one zone are laid in a hexagonal lattice in the unrolled
/// plane of the zone, then each seat is walked onto the real surface and its
/// normal taken from there.
/// </summary>
public static class PaveNetwork
{
    public static PaveLayout Layout(CastingProject p, SurfaceProbe probe)
        => Layout(p.Paves.ToList(), probe);

    public static PaveLayout Layout(IReadOnlyList<PaveZone> zones, SurfaceProbe probe)
    {
        var result = new PaveLayout();
        foreach (var group in Groups(zones, probe))
        {
            result.Groups.Add(group);
            LayoutGroup(group, probe, result);
        }
        return result;
    }

    /// <summary>
    /// Connected components of zones that overlap as laid on the surface.
    /// One component is laid as one seat set, so nothing ever starts
    /// overlapping the stone next to it.
    /// </summary>
    public static List<List<PaveZone>> Groups(
        IReadOnlyList<PaveZone> zones, SurfaceProbe probe)
    {
        // Union-find over overlap is quadratic in zones; intersection of two
        // discs on a surface is close to their centre distance in the plane of
        // either disc, so anchor first (cheap) and only walk for candidates.
        var parent = Enumerable.Range(0, zones.Count).ToArray();
        // Path halving: each step points x at its grandparent, so later finds on the same chain
        // are shorter.
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }

        var anchors = zones.Select(z => probe.Anchor(z.Frame)).ToArray();
        for (int i = 0; i < zones.Count; i++)
            for (int j = i + 1; j < zones.Count; j++)
            {
                // Checked both ways because either anchor may be missing and a walk from one side
                // can land where the other does not.
                if (!Touch(zones[i], anchors[i], zones[j], probe)
                    && !Touch(zones[j], anchors[j], zones[i], probe)) continue;
                int a = Find(i), b = Find(j);
                // The smaller root always wins, so each root is the lowest index in its set and
                // group[0] is the lowest-indexed zone of its group.
                if (a != b) parent[Math.Max(a, b)] = Math.Min(a, b);
            }

        return Enumerable.Range(0, zones.Count)
            .GroupBy(Find)
            .OrderBy(g => g.Key)
            .Select(g => g.Select(i => zones[i]).ToList())
            .ToList();
    }

    private static bool Touch(PaveZone a, SurfacePoint? anchor, PaveZone b, SurfaceProbe probe)
    {
        if (!anchor.HasValue) return false;
        double reach = a.StoneDiameter + a.Gap;
        double d = (b.Position - a.Position).Length;
        // Cheap reject before walking: radii 3 and 2 with reach 1.4 reject centres more than 5.7
        // apart.
        if (d > a.Radius + b.Radius + reach * 0.5) return false;
        // Two faces that point different ways through the stone are not one
        // laid surface, however close the rims come.
        if (Vec3.Dot(a.Normal, b.Normal) < -0.2) return false;
        var f = Frame.FromAxes(anchor.Value.Point, anchor.Value.Normal, anchor.Value.U);
        var l = f.ToLocal(b.Position);
        double plan = Math.Sqrt(l.x * l.x + l.y * l.y);
        // b's centre lies on the anchor normal, so there is no direction to walk in; it counts as
        // touching.
        if (plan < 1e-6) return true;
        // Stretches the plan offset so the walk covers the straight distance: d 5 over plan 4
        // gives k 1.25.
        double k = d / plan;
        var w = probe.Walk(anchor.Value, l.x * k, l.y * k, 32);
        return w.HasValue && (w.Value.Point - b.Position).Length < Math.Max(0.6, reach);
    }

    /// <summary>Seat (i,j) in plane coordinates. Rows step by one pitch and are
    /// offset by half of one, so every seat sits at exactly <paramref name="pitch"/>
    /// from its six neighbours.</summary>
    private static (double x, double y) At(int i, int j, double pitch)
        => ((i + j * 0.5) * pitch, j * pitch * Math.Sqrt(3) / 2.0);

    private static void LayoutGroup(List<PaveZone> group, SurfaceProbe probe, PaveLayout result)
    {
        // The lowest-indexed zone's diameter, gap, radius and grain size apply to every zone in
        // the group.
        var repr = group[0];
        double diameter = repr.StoneDiameter;
        double pitch = diameter + repr.Gap;

        // The group is unrolled into flat sheets, one lattice per sheet, so
        // pitch is measured along the surface.
        var members = Unrolling.Unroll(group, probe, pitch, z => z.Frame, z => z.Radius)
            .GroupBy(p => p.Sheet).Select(g => g.ToList()).ToList();

        var cand = new List<(int sheet, int i, int j, double x, double y, double r, Place<PaveZone>? owner, double score)>();
        foreach (var m in members)
        {
            double ext = m.Max(p => Math.Sqrt(p.X * p.X + p.Y * p.Y) + p.Item.Radius);
            // The disc test below drops lattice points beyond ext.
            int n = (int)Math.Ceiling(ext / pitch * 2.0 / Math.Sqrt(3)) + 2;
            for (int j = -n; j <= n; j++)
                for (int i = -n; i <= n; i++)
                {
                    var (x, y) = At(i, j, pitch);
                    double r = Math.Sqrt(x * x + y * y);
                    if (r > ext + 1e-9) continue;
                    // Inset of half a diameter: a seat is owned outright only when the whole stone
                    // lies inside a zone.
                    var who = OwnerOf(m, x, y, diameter / 2, out double score);
                    cand.Add((m[0].Sheet, i, j, x, y, r, who, score));
                }
        }
        if (group.Count == 1)
        {
            // A lone zone fills from its centre outward.
            cand.Sort((a, b) => a.r.CompareTo(b.r));
        }
        else
        {
            // Seats go down seat by seat, not piece by piece: every member
            // competes for every slot, so where two zones' grids overlap the
            // lower-indexed zone does not keep a seat its rival could serve
            // better and leave a hole inside one zone.
            cand = cand.OrderBy(c => c.score).ToList();
        }

        var placed = new Dictionary<(int sheet, int i, int j), PaveStone>();
        var near = new Dictionary<(long, long, long), List<Vec3>>();
        // Below the pitch, so flat lattice neighbours pass. Diameter 1.2 and gap 0.2 give a pitch
        // of 1.4 and minDist 1.3.
        double minDist = diameter + repr.Gap * 0.5;

        void RegisterStone(Vec3 p)
        {
            // Cells are minDist wide, so any query with dist up to minDist is fully covered by the
            // 27 cells TooClose reads.
            var key = (
                (long)Math.Floor(p.X / minDist),
                (long)Math.Floor(p.Y / minDist),
                (long)Math.Floor(p.Z / minDist));
            if (!near.TryGetValue(key, out var bucket)) near[key] = bucket = [];
            bucket.Add(p);
        }

        bool TooClose(Vec3 p, double dist)
        {
            var key = (
                (long)Math.Floor(p.X / minDist),
                (long)Math.Floor(p.Y / minDist),
                (long)Math.Floor(p.Z / minDist));
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    for (long dz = -1; dz <= 1; dz++)
                        if (near.TryGetValue((key.Item1 + dx, key.Item2 + dy, key.Item3 + dz), out var bucket))
                            foreach (var q in bucket)
                                if ((q - p).LengthSquared < dist * dist) return true;
            return false;
        }

        foreach (var (sheet, i, j, x, y, r, owner, _) in cand)
        {
            // A lone zone keeps every stone inside its own radius.
            if (group.Count == 1 && r + diameter / 2 > repr.Radius + 1e-9) continue;
            // Unowned candidates were kept only so they could be sorted with the rest.
            if (owner is null) continue;
            var (who, _, _, _, _) = owner.Value;
            var anchor = probe.Walk(owner.Value.Start,
                x - owner.Value.X, y - owner.Value.Y, 32);
            if (!anchor.HasValue) continue;
            var sp = anchor.Value;
            // The normal is averaged over half a diameter, so the stone tilts with the surface
            // rather than one facet.
            var up = probe.SmoothNormal(sp.Point, diameter * 0.5, sp.Normal);
            var f = Frame.FromAxes(sp.Point, up, sp.U);

            if (!StoneFits(probe, f, diameter, repr.Gap))
            {
                // Only failed fits count as skipped. Seats dropped by TooClose below are not
                // counted.
                result.Skipped[who] = result.SkippedOf(who) + 1;
                continue;
            }
            if (TooClose(sp.Point, minDist)) continue;   // neighbouring seat already holds here

            var st = new PaveStone(who, repr, f, i, j);
            placed[(sheet, i, j)] = st;
            result.Stones.Add(st);
            RegisterStone(sp.Point);
        }

        // Round stones leave a gap between every three neighbours. Each
        // lattice triangle with at least two stones placed gets a grain at
        // its centre, where the surface there takes one.
        var seen = new HashSet<(int sheet, int i, int j, bool tri)>();
        foreach (var ((sheet, i, j), _) in placed)
        {
            // Every triangle the seat is a corner of: three up, three down.
            seen.Add((sheet, i, j, true));
            // Up triangle (i,j) has corners (i,j), (i+1,j), (i,j+1). Down triangle (i,j) has
            // corners (i+1,j), (i+1,j+1), (i,j+1). The set merges triangles shared by several
            // seats.
            seen.Add((sheet, i - 1, j, true));
            seen.Add((sheet, i, j - 1, true));
            seen.Add((sheet, i - 1, j, false));
            seen.Add((sheet, i - 1, j - 1, false));
            seen.Add((sheet, i, j - 1, false));
        }
        double l = repr.GrainDiameter / 2;
        // Centroid-to-corner distance of a lattice triangle, less half a gap: pitch 1.4 and gap
        // 0.2 give 0.708.
        double hole = pitch / Math.Sqrt(3) - repr.Gap * 0.5;
        // Sorted so grains come out in the same order on every run.
        foreach (var (sheet, i, j, tri) in seen.OrderBy(t => t.sheet).ThenBy(t => t.j).ThenBy(t => t.i).ThenBy(t => t.tri))
        {
            var idx = tri ? new[] { (i, j), (i + 1, j), (i, j + 1) }
                          : new[] { (i + 1, j), (i + 1, j + 1), (i, j + 1) };
            var ring = idx.Where(c => placed.ContainsKey((sheet, c.Item1, c.Item2))).Select(c => placed[(sheet, c.Item1, c.Item2)]).ToList();
            if (ring.Count < 2) continue;
            double cx = 0, cy = 0;
            foreach (var (ci, cj) in idx) { var (x, y) = At(ci, cj, pitch); cx += x; cy += y; }
            cx /= 3; cy /= 3;
            // A negative inset lets the grain centre lie up to l outside a zone.
            var grain = OwnerOf(members[sheet], cx, cy, -l, out _);
            if (!grain.HasValue) continue;
            var w = probe.Walk(grain.Value.Start, cx - grain.Value.X, cy - grain.Value.Y, 32);
            if (!w.HasValue) continue;
            var sp = w.Value;
            // Only in a group are stones of different zones or sheets checked against the grain
            // centre.
            if (group.Count > 1 && TooClose(sp.Point, hole)) continue;
            var up = probe.SmoothNormal(sp.Point, Math.Max(0.2, repr.GrainDiameter), sp.Normal);
            var gFrame = new Frame(sp.Point, up, 0);
            if (!Fits(probe, gFrame, l, Math.Max(0.08, l * 0.6), Math.Max(0.15, l), 8)) continue;
            // The zone holding most of the ring gets the grain. Ties go to the first in corner
            // order, because OrderByDescending is stable.
            var pz = ring.GroupBy(s => s.Owner).OrderByDescending(g => g.Count()).First().Key;
            result.Grains.Add(new PaveGrain(pz, repr, gFrame));
        }
    }

    /// <summary>
    /// The zone that owns (x, y): among the zones the point lies at least
    /// <paramref name="inset"/> inside, the one whose centre it is relatively
    /// nearest. Failing that, where two or more zones cover the point, the
    /// nearest of those. The score is the distance over the zone's radius,
    /// or <see cref="double.MaxValue"/> where nobody owns the point.
    /// </summary>
    private static Place<PaveZone>? OwnerOf(List<Place<PaveZone>> members,
        double x, double y, double inset, out double score)
    {
        Place<PaveZone>? best = null, compete = null;
        double bestS = double.MaxValue, competeS = double.MaxValue;
        int inside = 0;
        foreach (var g in members)
        {
            double d = Math.Sqrt((x - g.X) * (x - g.X) + (y - g.Y) * (y - g.Y));
            // Relative distance: 2 into a radius-4 zone scores 0.5 and beats 1.5 into a radius-2
            // zone at 0.75.
            double s = d / g.Item.Radius;
            if (d <= g.Item.Radius + 1e-9)
            {
                inside++;
                if (s < competeS) { competeS = s; compete = g; }
            }
            if (d + inset <= g.Item.Radius + 1e-9 && s < bestS) { bestS = s; best = g; }
        }
        if (best is not null) { score = bestS; return best; }
        // A point near the rim of just one zone is left unowned.
        if (inside >= 2) { score = competeS; return compete; }
        score = double.MaxValue; return null;
    }

    public static bool StoneFits(SurfaceProbe probe, Frame f, double diameter, double gap)
    {
        // Diameter 1.2 and gap 0.2 give r 0.7, drop 0.18 and rise 0.36.
        double r = diameter / 2 + Math.Clamp(gap * 0.5, 0.05, 0.25);
        double drop = Math.Max(0.12, diameter * 0.15);
        double rise = Math.Max(0.30, diameter * 0.30);
        return Fits(probe, f, r, drop, rise);
    }

    private static bool Fits(SurfaceProbe probe, Frame f, double radius, double drop, double rise, int samples = 16)
    {
        // The probe reaches past the allowed rise, so a surface just beyond it still registers and
        // is rejected by the height test.
        double reach = Math.Max(0.5, rise + 0.2);
        for (int i = 0; i < samples; i++)
        {
            double a = 2 * Math.PI * i / samples;
            var w = f.ToWorld(radius * Math.Cos(a), radius * Math.Sin(a), 0);
            var h = probe.ProjectAlong(w, f.N, reach);
            if (!h.HasValue) return false;
            double h0 = Vec3.Dot(h.Value.Point - f.Origin, f.N);
            // Every rim sample must hit the surface within drop below and rise above the seat
            // plane.
            if (h0 < -drop || h0 > rise) return false;
        }
        return true;
    }
}

internal static class SurfaceSamples
{
    /// <summary>Centroid and unit normal of every stride-th triangle, about
    /// <paramref name="max"/> of them; degenerate triangles are skipped.</summary>
    public static List<(Vec3 p, Vec3 n)> Get(Mesh m, int max)
    {
        var outPts = new List<(Vec3, Vec3)>();
        // Integer division: 1000 triangles with max 300 give stride 3 and 334 samples, so the
        // result can exceed max. A max of zero throws.
        int stride = Math.Max(1, m.TriangleCount / max);
        for (int t = 0; t < m.TriangleCount; t += stride)
        {
            var (a, b, c) = m.Triangle(t);
            var n = Vec3.Cross(b - a, c - a);
            if (n.LengthSquared < 1e-18) continue;
            outPts.Add(((a + b + c) / 3.0, n.Normalized()));
        }
        return outPts;
    }

    public static bool FarFromFeatures(CastingProject p, Vec3 x, double margin)
    {
        foreach (var st in p.Stones)
        {
            var d = st.Position - x;
            // Stone clearance includes the prongs. All distances are to feature centres.
            if (d.Length < st.Diameter / 2 + st.ProngDiameter + margin) return false;
        }
        foreach (var z in p.Paves)
        {
            var d = z.Position - x;
            if (d.Length < z.Radius + margin) return false;
        }
        foreach (var v in p.Vents)
        {
            var d = v.Position - x;
            if (d.Length < v.Radius + margin) return false;
        }
        foreach (var s in p.Sprues)
        {
            var d = s.Position - x;
            // Sprues and branches are measured at their flared radius.
            if (d.Length < s.Diameter * s.Flare / 2 + margin) return false;
        }
        foreach (var b in p.Branches)
        {
            var d = b.Position - x;
            if (d.Length < b.Diameter * b.Flare / 2 + margin) return false;
        }
        foreach (var h in p.Holes)
        {
            var d = h.Position - x;
            if (d.Length < h.Diameter / 2 + margin) return false;
        }
        return true;
    }
}
