using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>Decides which vent lid groups get their own plate and massages the cut into something a mould can afford.</summary>
public static class LidCutter
{
    // How far the chamfer at either end of a tube climbs per unit of radius it narrows.
    private const double ChamferSlope = 1.0;

    /// <summary>
    /// One <see cref="LidCut"/> per vent group, when one is wanted. With no group asking we would rather cut no
    /// lid at all than ship <see cref="VentPatch.Lid"/> as a promise the build never keeps.
    /// </summary>
    public static List<LidCut> Layout(CastingProject p, SurfaceProbe probe, IReadOnlyList<VentCell> cells = null)
    {
        var list = new List<LidCut>();
        // With no vent asking for a lid, the cell layout is never computed.
        if (!p.Vents.Any(v => v.Lid)) return list;
        cells ??= VentNetwork.Layout(p, probe);
        // How far off the core the band may run. Every piece we cut is already sliced to the core, so this only has
        // to put the edge outside the shell wherever that shell goes, which the diagonal of the model does.
        var reach = p.Source.GetBounds().Size.Length + 1.0;
        foreach (var group in VentNetwork.Groups(p.Vents.ToList(), probe))
        {
            var owner = group.FirstOrDefault(v => v.Lid);
            if (owner == null) continue;
            var pieces = cells.Where(c => group.Contains(c.Owner)).ToList();
            var w = For(owner, group, pieces, probe,
                        p.Hollow.Enabled ? p.Hollow.WallThickness : 0, reach);
            if (w != null) list.Add(w);
        }
        return list;
    }

    static LidCut For(VentPatch owner, List<VentPatch> group, List<VentCell> cells, SurfaceProbe probe,
                      double hollowWall, double reach)
    {
        // The plate is placed from group[0], which need not be the owner that asked for the lid;
        // with no anchor there is no lid.
        var master = group[0];
        if (probe.Anchor(master.Frame) is not SurfacePoint where) return null;
        var n = where.Normal;
        var centre = cells.Count > 0 ? cells.Aggregate(Vec3.Zero, (s, c) => s + c.Frame.Origin) / cells.Count : where.Point;
        // CellSize 3 gives a step of about 1.73.
        var step = cells.Count > 0 ? master.CellSize / Math.Sqrt(3) : 0;
        // Half-width: the farthest cell from the centre across n, plus one cell step and a bar.
        // Without cells it is the master's radius, or the farthest other vent's distance plus its
        // radius.
        double up = cells.Count > 0 ? cells.Max(c => Flat(c.Frame.Origin - centre, n)) + step + master.BarWidth
                                    : group.Max(m => ReferenceEquals(m, master) ? m.Radius : Flat(m.Position - centre, n) + m.Radius);
        double inward = cells.Count > 0 ? cells.Max(c => Vec3.Dot(c.Frame.Origin, n)) : Vec3.Dot(centre, n);
        double outward = cells.Count > 0 ? cells.Min(c => Vec3.Dot(c.Frame.Origin, n)) : inward;

        var reaching = cells.Where(c => c.ReachesCavity).ToList();
        // The thickest wall among cells reaching the cavity, else the void depth at the anchor,
        // else the hollow wall, which is 0 with hollowing off.
        var wall = reaching.Count > 0 ? reaching.Max(c => c.Wall) : ToolFactory.VoidDepth(where.Point, n, probe) ?? hollowWall;
        // A ring-shaped lid wins; the flat plate is laid out only when Tube finds no ring.
        var piece = Tube(owner, group, cells, probe, wall, reach);
        if (piece != null) return piece;

        double rim = owner.LidRim;
        double? reachable = null;
        var skin = (cells.Count > 0 ? cells.Where(c => c.ReachesCavity) : Enumerable.Empty<VentCell>())
                       .Select(c => c.Frame.Origin).ToList();
        if (skin.Count == 0) skin.Add(where.Point);
        // Once there are 80 or more skin points, only about 40 are sampled; 200 points give every
        // 5th. Below 80, every point is probed.
        int every = Math.Max(1, skin.Count / 40);
        for (int i = 0; i < skin.Count; i += every)
        {
            var far = FarWall(skin[i], n, probe);
            if (far != null) reachable = Math.Max(reachable ?? double.NegativeInfinity, Vec3.Dot(skin[i], n) - far.Value);
        }
        // Too thin a casing would soften when the caster picks the hot shell off the cooled one, or leave the
        // seat wafer thin; better then to come down to the skull than to lie about the wall we have.
        bool thin = false;
        if (reachable is double deepest)
        {
            // The room under the plate down to the far wall, less 0.3 clearance. With outward 10,
            // deepest 4 and wall 2 it is 3.7, so a rim of 5 drops to 3.7 and the lid is marked
            // thin. The rim never goes below 0.1.
            double lift = outward - deepest - wall - 0.3;
            if (lift < rim) { rim = Math.Max(0.1, lift); thin = true; }
        }
        // The cut sits wall + rim below the lowest cell height along n.
        double cutAt = wall + rim, plateAt = outward - cutAt;
        // The width adds the wall, at most 2 of rim and 0.5. The depth also covers the cells'
        // spread along n.
        return new LidCut(owner, group, Frame.FromAxes(centre + n * (plateAt - Vec3.Dot(centre, n)), n, where.U),
                          up + wall + Math.Min(owner.LidRim, 2) + 0.5, cutAt + (inward - outward),
                          wall, rim, thin);
    }

    /// <summary>
    /// A plate bent round an axis, for a group whose cells run round a roughly circular section of the model.
    /// None where the cells do not make such a ring.
    /// </summary>
    static LidCut Tube(VentPatch owner, List<VentPatch> group, List<VentCell> cells, SurfaceProbe probe,
                       double plate, double reach)
    {
        if (cells.Count < 6) return null;
        // The normals of a ring spread across its axis and hardly along it.
        var spread = new double[3, 3];
        foreach (var c in cells)
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    spread[i, j] += c.Frame.N[i] * c.Frame.N[j];
        var (values, vectors) = Symmetric3.Eigen(spread);
        double trace = values.Sum();
        // The last eigen pair is taken as the axis. The normals may spread no more than 6% of
        // their total along it and must spread at least 8% along the middle one, or there is no
        // ring.
        if (trace <= 0 || values[1] / trace < 0.08 || values[2] / trace > 0.06)
            return null;
        var axis = vectors[2];
        var m = new double[3, 3];
        var rhs = new double[3];
        var clusterMean = Vec3.Zero;
        foreach (var c in cells)
        {
            var r = Across(c.Frame.N);
            // A normal with less than 0.5 of its length across the axis cannot belong to a ring.
            if (r.Length < 0.5) return null;
            r = r.Normalized();
            var o = c.Frame.Origin;
            clusterMean += o;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    // Each cell adds the projector onto the direction across both the axis and its
                    // own normal, so the least-squares centre lies on every cell's normal line as
                    // seen down the axis.
                    double w = (i == j ? 1 : 0) - axis[i] * axis[j] - r[i] * r[j];
                    m[i, j] += w; rhs[i] += w * o[j];
                }
        }
        clusterMean /= cells.Count;
        double along = Vec3.Dot(axis, clusterMean);
        // That system cannot fix the centre along the axis, so this pins it to the mean cell
        // height there; without it Solve has no single answer.
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++) m[i, j] += axis[i] * axis[j];
            rhs[i] += axis[i] * along;
        }
        Vec3 center;
        if (Symmetric3.Solve(m, new Vec3(rhs[0], rhs[1], rhs[2])) is Vec3 point) center = point;
        else return null;
        // At least 90% of the cells must face away from the axis.
        if (cells.Count(c => Leans(c)) < cells.Count * 0.9) return null;
        var radii = cells.Select(c => Flat(c.Frame.Origin - center, axis)).ToList();
        double mean = radii.Average();
        // Radii must be at least 0.5 and spread no more than 35% of their mean; with mean 10 they
        // must lie within 3.5 of each other.
        if (radii.Min() < 0.5 || radii.Max() - radii.Min() > 0.35 * mean) return null;
        var frame = new Frame(center, axis, 0);
        // The widest gap between the cells' angles round the axis is where the ring stays open.
        var angles = cells.Select(c => Angle(c.Frame.Origin)).OrderBy(t => t).ToList();
        // The wrap-around gap from the last angle back to the first is the first candidate; the
        // tube begins at the first angle after the widest gap.
        double widest = 2 * Math.PI - (angles[^1] - angles[0]);
        double from = angles[0];
        for (int i = 1; i < angles.Count; i++)
            if (angles[i] - angles[i - 1] > widest) { widest = angles[i] - angles[i - 1]; from = angles[i]; }
        var master = group[0];
        // The margin past the last cell as an angle. With CellSize 3, BarWidth 1, plate 2 and mean
        // radius 10 it is (1.73 + 1 + 2 + 0.5) / 10, about 0.52 rad.
        double edge = (master.CellSize / Math.Sqrt(3) + master.BarWidth + plate + 0.5) / mean;
        double span = 2 * Math.PI - widest + 2 * edge;
        // A ring covering half a turn or more is taken all the way round.
        bool allAround = span >= Math.PI;
        double tubeFrom = allAround ? 0 : from - edge, tubeSpan = allAround ? 2 * Math.PI : span;
        double inner = radii.Max() + plate;

        double rim = owner.LidRim;
        // The nearest wall behind the cells, measured from the axis, bounds how far the plate may grow outwards.
        double reachInside = double.PositiveInfinity;
        var reaching = cells.Where(c => c.ReachesCavity).ToList();
        // With no cell reaching the cavity, all cells are probed instead.
        if (reaching.Count == 0) reaching = cells;
        int every = Math.Max(1, reaching.Count / 60);
        for (int i = 0; i < reaching.Count; i += every)
        {
            var f = reaching[i].Frame;
            if (FarWall(f.Origin, f.N, probe) is double down)
                reachInside = Math.Min(reachInside, Flat(f.Origin - f.N * down - center, axis));
        }
        bool thin = false;
        if (reachInside != double.PositiveInfinity)
        {
            double lift = reachInside - inner - 0.3;
            if (lift < rim) { rim = Math.Max(0.1, lift); thin = true; }
        }
        double cutAt = inner + rim;
        var tube = Chamfer(new LidTube(frame, cutAt, reach, tubeFrom, tubeSpan),
                           probe, Math.Max(0.1, owner.LidRim), double.IsInfinity(reachInside) ? double.PositiveInfinity : reachInside - 0.3);
        return new LidCut(owner, group, frame, tube.Radius,
                          plate + rim, plate, rim, thin) { Tube = tube };

        Vec3 Across(Vec3 v) => v - axis * Vec3.Dot(v, axis);

        // Whether a cell faces away from the axis, as the outside of a ring does.
        bool Leans(VentCell c) => Vec3.Dot(Across(center - c.Frame.Origin), c.Frame.N) > 0;

        double Angle(Vec3 p)
        {
            var (x, y, _) = frame.ToLocal(p);
            return Math.Atan2(y, x);
        }
    }

    /// <summary>
    /// Fits the ends of a tube to the body: each end stops where the body no longer surrounds the axis, widened by
    /// the flank band and closed off by a chamfer, the radius never growing past <paramref name="maxRadius"/>
    /// unless the tube was already wider.
    /// </summary>
    static LidTube Chamfer(LidTube tube, SurfaceProbe probe, double band, double maxRadius)
    {
        var frame = tube.Axis;
        double rc = tube.Radius, reach = tube.HalfLength;
        // Sixteen directions: evenly spaced round a full turn, else at the middles of sixteen
        // equal slices of the arc.
        var angles = Enumerable.Range(0, 16)
                               .Select(i => tube.FullTurn ? 2 * Math.PI * i / 16 : tube.From + tube.Span * (i + 0.5) / 16)
                               .ToList();
        var top = End(1);
        var bottom = End(-1);
        if (top == null && bottom == null) return tube;
        double radius = Math.Max(rc, Math.Max(top?.r ?? 0, bottom?.r ?? 0));
        // The radius is held to maxRadius but never shrinks below the tube's own.
        if (radius > maxRadius) radius = Math.Max(rc, maxRadius);

        var profile = new List<(double r, double z)>();
        if (bottom.HasValue)
        {
            var (bz, br) = bottom.Value;
            double low = Math.Min(br, radius);
            // The chamfer drops at most one unit and never inward past radius 0.05; with low 3 the
            // foot sits at radius 2, one unit below bz.
            double drop = Math.Min(1, (low - 0.05) / ChamferSlope);
            profile.Add((low - drop * ChamferSlope, bz - drop));
            profile.Add((low, bz));
            profile.Add((radius, bz + (radius - low) / ChamferSlope));
        }
        else profile.Add((radius, -reach));
        int join = profile.Count;
        if (top.HasValue)
        {
            var (tz, tr) = top.Value;
            double high = Math.Min(tr, radius);
            double rise = Math.Min(1, (high - 0.05) / ChamferSlope);
            profile.Add((radius, tz - (radius - high) / ChamferSlope));
            profile.Add((high, tz));
            profile.Add((high - rise * ChamferSlope, tz + rise));
        }
        else profile.Add((radius, reach));
        // Where the two chamfers cross they meet in a single corner instead.
        if (profile[join].z < profile[join - 1].z)
        {
            var (r0, z0) = profile[join - 2];
            var (r1, z1) = profile[join + 1];
            // The height where the two ramps meet: the bottom rises as r0 + (z - z0) * slope and
            // the top falls as r1 + (z1 - z) * slope.
            double z = (r1 - r0 + ChamferSlope * (z0 + z1)) / (2 * ChamferSlope);
            // The bottom's peak moves to the meeting corner and the top's first point goes.
            profile[join - 1] = (r0 + (z - z0) * ChamferSlope, z);
            profile.RemoveAt(join);
        }
        return tube with
        {
            Radius = profile.Max(q => q.r),
            HalfLength = Math.Max(Math.Abs(profile[0].z), Math.Abs(profile[^1].z)),
            Profile = profile,
            FlankBand = band
        };

        // How far along the axis, on one side, the body still surrounds it, and the widest radius found there.
        (double z, double r)? End(int sign)
        {
            var heights = new List<double>();
            var widths = new List<double>();
            foreach (var a in angles)
            {
                var u = frame.U * Math.Cos(a) + frame.V * Math.Sin(a);
                if (Surface(0, u) == null) continue;
                double lo = 0, hi = reach;
                // 26 halvings narrow the body's edge to within reach / 2^26.
                for (int i = 0; i < 26; i++)
                {
                    double mid = (lo + hi) / 2;
                    if (Surface(sign * mid, u) != null) lo = mid; else hi = mid;
                }
                if (Surface(sign * lo, u) is not double depth) continue;
                // Each end is probed one flank band beyond the inner surface.
                double r = depth + band;
                double? found = null;
                foreach (var hit in probe.RayAll(frame.ToWorld(0, 0, sign * reach) + u * r, -frame.N * sign, reach * 2))
                    if (Vec3.Dot(hit.Normal, -frame.N * sign) < 0) { found = sign * (reach - hit.T); break; }
                // A landing more than 2 nearer the middle than the bisected edge is rejected.
                if (found is double h && !(h * sign < lo - 2)) { heights.Add(h); widths.Add(r); }
            }
            // At least four of the sixteen directions have to find an end.
            if (heights.Count < Math.Min(4, angles.Count)) return null;
            double median = heights.OrderBy(x => x).ElementAt(heights.Count / 2);
            // Heights more than 1 off the median are dropped. The top end takes the highest kept
            // height, the bottom the lowest, both with the widest kept radius.
            var kept = Enumerable.Range(0, heights.Count).Where(i => Math.Abs(heights[i] - median) <= 1).ToList();
            return (sign > 0 ? kept.Max(i => heights[i]) : kept.Min(i => heights[i]), kept.Max(i => widths[i]));
        }

        // Distance from the axis at height z to the body's inner surface in direction u, if within reach.
        double? Surface(double z, Vec3 u)
        {
            foreach (var hit in probe.RayAll(frame.ToWorld(0, 0, z), u, rc + 1))
                if (Vec3.Dot(hit.Normal, u) < 0) return hit.T;
            return null;
        }
    }

    /// <summary>
    /// How far behind the skin at <paramref name="p"/>, against <paramref name="n"/>, the next wall of the body
    /// begins once the ray has left the shell it started in; none when no such wall lies within reach.
    /// </summary>
    static double? FarWall(Vec3 p, Vec3 n, SurfaceProbe probe)
    {
        // The ray starts one unit outside the skin so the skin itself is counted on the way in.
        int skin = 0; bool reachesInside = false;
        double prev = double.NegativeInfinity; bool prevEnter = false;
        // 81 covers 80 behind the skin plus the one-unit start offset.
        foreach (var hit in probe.RayAll(p + n, -n, 81))
        {
            bool enter = Vec3.Dot(hit.Normal, -n) < 0;
            // Coincident hits facing the same way, as where a ray crosses a shared edge, are
            // counted once so the shell count stays right.
            if (hit.T - prev < 1e-7 && enter == prevEnter) continue;
            prev = hit.T; prevEnter = enter;
            if (enter)
            {
                // Only the first entry after the starting shell has been left counts; taking off 1
                // undoes the start offset.
                if (reachesInside && skin == 0) return hit.T - 1;
                skin++;
            }
            else if (skin > 0 && --skin == 0) reachesInside = true;
        }
        return null;
    }

    static double Flat(Vec3 d, Vec3 n) => (d - n * Vec3.Dot(d, n)).Length;

    /// <summary>
    /// The planes of a tool that actually run through a body. A face standing off to one side asks for no cut and
    /// would only leave a shell with nothing on it, which is what each of the two pieces does on its own.
    /// </summary>
    static List<Plane> Crossing(Mesh m, ConvexSolid tool)
    {
        var list = new List<Plane>();
        foreach (var q in tool.Planes)
        {
            double deepest = double.NegativeInfinity;
            foreach (var v in m.Vertices) { double d = q.Distance(v); if (d > deepest) deepest = d; }
            if (deepest > 1e-9) list.Add(q);
        }
        return list;
    }

    /// <summary>
    /// A plane through a body. Where the split leaves more open edges than the body had, both sides are repaired,
    /// and if that is still not enough the plane is nudged a little and the split with the fewest open edges kept.
    /// </summary>
    static (Mesh outside, Mesh inside) Cut(Mesh m, Plane q)
    {
        int open = MeshTools.CountOpenEdges(m);
        var a = PlaneCut.Split(m, q);
        int leftOver = MeshTools.CountOpenEdges(a.outside) + MeshTools.CountOpenEdges(a.inside);
        // The split itself does not mend a joint a poke left open, so a cut the poke sat in needs it done first and
        // the verdict taken again.
        if (leftOver > open)
        {
            a = (Again(a.outside), Again(a.inside));
            leftOver = MeshTools.CountOpenEdges(a.outside) + MeshTools.CountOpenEdges(a.inside);
        }
        for (int i = 1; i <= 3 && leftOver > open; i++)
        {
            // Nudges of 0.0003, 0.0006 and 0.0009. The current split stays unless a nudge leaves
            // fewer open edges.
            var b = PlaneCut.Split(m, new Plane(q.N, q.D + 0.0003 * i));
            int fewer = MeshTools.CountOpenEdges(b.outside) + MeshTools.CountOpenEdges(b.inside);
            if (fewer < leftOver) { a = b; leftOver = fewer; }
        }
        return a;
    }

    /// <summary>Take over a side a cut poke left open, or return it untouched where there was none.</summary>
    static Mesh Again(Mesh side)
    {
        if (MeshTools.CountOpenEdges(side) == 0) return side;
        var m = MeshTools.Weld(side, Tolerance.Weld);
        MeshTools.RemoveDegenerate(m, 1e-10);
        MeshTools.RepairTJunctions(m, Tolerance.TJunction);
        // A thin short sliver the repair joins across and closes off at once.
        MeshTools.RepairSmallDefects(m);
        return m;
    }

    /// <summary>
    /// A body cut by a whole convex tool: the part inside the tool and the body with the tool subtracted. Where
    /// the tool does not touch the body the first is empty and the second the body itself.
    /// </summary>
    static (Mesh outside, Mesh inside) Clip(Mesh b, ConvexSolid tool)
    {
        int open = MeshTools.CountOpenEdges(b);
        (Mesh outside, Mesh inside) best = default;
        int fewest = int.MaxValue;
        // Several versions of the tool, each slightly jittered off the last, so a corner of the body that lands
        // exactly on one of its faces cannot decide the answer; the one leaving the fewest open edges wins.
        for (int pass = 0; pass <= 3; pass++)
        {
            var modified = pass == 0 ? tool : tool.Jittered(pass);
            var kept = ConvexBoolean.Intersect(b, modified);
            // With no overlap, the body comes back whole as the inside part.
            if (kept.TriangleCount == 0) return (kept, b);
            var cut = Builder.SubtractAll(b, new[] { modified });
            int n = MeshTools.CountOpenEdges(kept) + MeshTools.CountOpenEdges(cut);
            // Repair happens only past twice the body's open edges, so a closed body must come out
            // closed to stop early.
            if (n > 2 * open) { kept = Again(kept); cut = Again(cut); n = MeshTools.CountOpenEdges(kept) + MeshTools.CountOpenEdges(cut); }
            if (n < fewest) { best = (kept, cut); fewest = n; }
            if (fewest <= 2 * open) break;
        }
        return best;
    }

    public static (List<Mesh> bodies, List<Mesh> lids) Split(List<Mesh> bodies, LidCut lid, bool keepLid)
    {
        // The tool has to stand in the model and reach clear out of it on every other side, so it is made as deep
        // as the lid plus the diagonal of everything being cut.
        var whole = Bounds.Empty;
        foreach (var b in bodies) whole.Include(b.GetBounds());
        var tool = lid.Tool(lid.Depth + whole.Size.Length + 1);
        var kept = new List<Mesh>();
        var lids = new List<Mesh>();
        foreach (var b in bodies)
        {
            if (!tool.Bounds.Intersects(b.GetBounds())) { kept.Add(b); continue; }
            var hits = Crossing(b, tool);
            (Mesh outside, Mesh inside) cut;
            // No plane runs through the body, so all of it goes to the lid side and none stays
            // kept.
            if (hits.Count == 0) { cut = (b, new Mesh()); }
            else if (hits.Count == 1) { cut = Cut(b, hits[0]); }
            else
            {
                cut = Clip(b, tool);
                if (cut.outside.TriangleCount == 0) { kept.Add(b); continue; }
            }
            // No lid part, so the body stays as it was.
            if (cut.outside.TriangleCount == 0) { kept.Add(b); continue; }
            if (cut.inside.TriangleCount > 0) kept.AddRange(Builder.GroupShells(MeshTools.SplitComponents(cut.inside)));
            // Without keepLid, the lid pieces are dropped.
            if (keepLid) lids.AddRange(Builder.GroupShells(MeshTools.SplitComponents(cut.outside)));
        }
        return (kept, lids);
    }
}
