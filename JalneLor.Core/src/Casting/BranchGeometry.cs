using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>Geometry of a branch: the channel feeding metal from its start to a cavity-side anchor, its tube, its
/// flare and its routing.</summary>
public static class BranchGeometry
{
    /// <summary>The channel as a cubic Hermite curve through the branch's control points. The tangent at the
    /// cavity-side anchor is the inward normal, so the channel meets the cavity perpendicular to it. The last sample
    /// ends on the cavity-side anchor itself, so the curve's length is the real one. <paramref name="inside"/>
    /// (pass <see cref="Inside"/>) extends it into its cavity, to guarantee a through-hole rather than a
    /// recess.</summary>
    public static List<(Vec3 P, Vec3 T)> Curve(Branch b, double inside = 0)
    {
        var c = b.Controls();
        var n = b.Normal;
        var m = Tangents(c, n);

        var pts = new List<(Vec3 P, Vec3 T)>();
        for (int i = 0; i < c.Count - 1; i++)
        {
            var seg = c[i + 1] - c[i];
            // About one sample per 0.2 of chord, clamped to 8..48: a chord of 3 gets 15 steps, 0.5
            // gets 8, 20 gets 48.
            int steps = Math.Clamp((int)Math.Ceiling(seg.Length / 0.2), 8, 48);
            // Later segments start at j = 1 because their t = 0 point was already added as the
            // previous segment's t = 1.
            for (int j = i == 0 ? 0 : 1; j <= steps; j++)
            {
                var (p, t) = Eval(c, m, i, j / (double)steps);
                // The derivative can vanish where tangents cancel; the chord, then the inward
                // normal, stand in as the direction.
                var tan = t.LengthSquared > 1e-18 ? t.Normalized()
                        : seg.LengthSquared > 1e-18 ? seg.Normalized() : -n;
                if (pts.Count > 0 && (pts[^1].P - p).LengthSquared < 1e-8)
                    pts[^1] = (pts[^1].P, tan); // drop the duplicate at each segment join, keeping the outgoing tangent
                else
                    pts.Add((p, tan));
            }
        }
        // Fewer than two samples come only from fewer than two controls or coincident ones; a
        // straight run from start to anchor replaces them.
        if (pts.Count < 2)
            pts = new List<(Vec3 P, Vec3 T)>
            {
                (b.Start, (b.Position - b.Start).Normalized()),
                (b.Position, -n),
            };

        // End the final tube section exactly on the cavity-side point.
        pts[^1] = (pts[^1].P, -n);
        if (inside > 0)
            pts.Add((b.Position - n * inside, -n));
        return pts;
    }

    /// <summary>How far the tube is extended past the cavity-side anchor.</summary>
    public static double Inside(Branch b) => Math.Min(0.6, b.Diameter / 2);

    /// <summary>The channel proper: a tube swept along the curve, extended into its cavity.</summary>
    public static Mesh Tube(Branch b, int segments = 24) => Tube(Curve(b, Inside(b)), b.Diameter / 2, segments);

    /// <summary>Tube-sweep the curve with rings perpendicular to the tangent, closing both ends with a fan apex.
    /// The ring frame is parallel-transported along the curve rather than recomputed at each ring, so the rings
    /// do not twist.</summary>
    public static Mesh Tube(List<(Vec3 P, Vec3 T)> curve, double radius, int segments)
    {
        var mesh = new Mesh();
        int rings = curve.Count;
        var (_, t0) = curve[0];
        var u = t0.AnyPerpendicular();

        var ringStart = new int[rings];
        for (int i = 0; i < rings; i++)
        {
            var (p, t) = curve[i];
            if (i > 0)
            {
                // The previous ring's u is projected onto the plane of the new tangent. If u lies
                // along that tangent, the projection vanishes and a fresh perpendicular is taken,
                // so the rings can turn at that point.
                var transported = u - t * Vec3.Dot(u, t);
                u = transported.LengthSquared > 1e-18 ? transported.Normalized() : t.AnyPerpendicular();
            }
            var v = Vec3.Cross(t, u);
            ringStart[i] = mesh.VertexCount;
            for (int j = 0; j < segments; j++)
            {
                double a = 2 * Math.PI * j / segments;
                mesh.AddVertex(p + (u * Math.Cos(a) + v * Math.Sin(a)) * radius);
            }
        }

        for (int i = 0; i < rings - 1; i++)
            for (int j = 0; j < segments; j++)
            {
                int k = (j + 1) % segments;
                int a = ringStart[i] + j, b = ringStart[i] + k, c = ringStart[i + 1] + k, d = ringStart[i + 1] + j;
                mesh.AddTriangle(a, b, c);
                mesh.AddTriangle(a, c, d);
            }

        int first = mesh.AddVertex(curve[0].P);
        int last = mesh.AddVertex(curve[rings - 1].P);
        for (int j = 0; j < segments; j++)
        {
            int k = (j + 1) % segments;
            mesh.AddTriangle(first, ringStart[0] + k, ringStart[0] + j); // backwards: outward at the pour end
            // Wound opposite to the pour end, so this cap faces outward along the last tangent.
            mesh.AddTriangle(last, ringStart[rings - 1] + j, ringStart[rings - 1] + k);
        }
        return mesh;
    }

    /// <summary>A flared cone at the cavity-side anchor, or null when the branch has no flare.</summary>
    public static ConvexSolid? Flare(Branch b)
    {
        // A flare of at most 1.01 would be within 1% of the tube radius, so no cone is made.
        if (b.Flare <= 1.01) return null;
        double r = b.Diameter / 2;
        // Base slightly below the anchor, so the tube's extension into the cavity stays inside the cone.
        return ConvexSolid.Lathe(
            new Frame(b.Position, b.Normal, 0),
            new (double, double)[]
            {
                (r * b.Flare,  -Inside(b)),
                (r * b.Flare,  -0.05),
                (r * 1.001,     r * 1.3),
            }, 32);
    }

    /// <summary>A cylinder round the flare at the cavity-side anchor, widened by the wall thickness.</summary>
    public static ConvexSolid Protection(Branch b, double wall) =>
        ConvexSolid.Cylinder(new Frame(b.Position, b.Normal, 0),
                             b.Diameter * b.Flare / 2 + wall, -(b.Diameter + wall), 1, 24);

    /// <summary>Two waypoints: a point lifted off the cavity-side anchor along its normal, and a point midway
    /// between the start and that lifted point, optionally pushed aside. Without a piece the shorter lift is used;
    /// otherwise lifts and pushes are tried in turn and the first route that does not cross the piece is taken,
    /// or failing that the first one tried.</summary>
    public static List<Vec3> DefaultWaypoints(Branch b, Bvh? piece = null)
    {
        var insideAnchor = b.Start;
        var outsideAnchor = b.Position;

        List<Vec3> Candidate(double lift, Vec3 push)
        {
            var lifted = outsideAnchor + b.Normal * lift;
            return new() { Vec3.Lerp(insideAnchor, lifted, 0.5) + push, lifted };
        }

        var span = (outsideAnchor - insideAnchor).Length;
        // Two lifts scaled by the start-to-anchor span: a span of 10 gives 1.5 and 3, a span of 2
        // clamps to 1 and 2, and a span of 40 to 4 and 8.
        var lifts = new[] { Math.Clamp(span * 0.15, 1, 4), Math.Clamp(span * 0.3, 2, 8) };

        var selected = new List<Vec3>();
        if (piece == null)
            return Candidate(lifts[0], Vec3.Zero);
        // Points from the piece's bounds centre through the straight midpoint, so sideways pushes
        // carry the middle waypoint away from the piece. The normal stands in when the midpoint
        // sits on the centre.
        var tangent = (Vec3.Lerp(insideAnchor, outsideAnchor, 0.5) - piece.Bounds.Center);
        var tangentDir = tangent.LengthSquared > 1e-12 ? tangent.Normalized() : b.Normal;
        // Candidates are tried on a copy, so b's own waypoints stay unchanged while probing.
        var probe = new Branch
        {
            Sprue = b.Sprue,
            Parent = b.Parent,
            Along = b.Along,
            Diameter = b.Diameter,
            Flare = b.Flare,
            Position = outsideAnchor,
            Normal = b.Normal,
        };

        // Up to ten candidates, lower lift first: no push, along the normal, outward by 0.25 and
        // 0.45 of the span, then diagonally.
        foreach (var lift in lifts)
            foreach (var push in new[] { Vec3.Zero, b.Normal * 0.25 * span,
                                         tangentDir * 0.25 * span, tangentDir * 0.45 * span,
                                         (tangentDir + b.Normal).Normalized() * 0.45 * span })
            {
                var candidate = Candidate(lift, push);
                probe.SetWaypoints(candidate);
                if (!CrossesPiece(probe, piece))
                    return candidate;
                if (selected.Count == 0)
                    selected = candidate;
            }
        return selected;
    }

    /// <summary>Add a waypoint at the middle of the curve's longest control segment. Returns the index at which
    /// it was inserted.</summary>
    public static int InsertWaypoint(Branch b)
    {
        var c = b.Controls();
        var tangents = Tangents(c, b.Normal);
        int seg = 0;
        for (int i = 1; i < c.Count - 1; i++)
            if ((c[i + 1] - c[i]).LengthSquared > (c[seg + 1] - c[seg]).LengthSquared) seg = i;
        var waypoint = Eval(c, tangents, seg, 0.5).P;
        var list = b.Waypoints.ToList();
        // Waypoint k is control k + 1, as Weights also assumes. Inserting at seg therefore puts
        // the new point between controls seg and seg + 1, on the current curve.
        list.Insert(seg, waypoint);
        b.SetWaypoints(list);
        return seg;
    }

    /// <summary>How much of the control polygon lies before each waypoint, normalised to 0..1. Spread evenly when
    /// the polygon has no length.</summary>
    public static double[] Weights(Branch b)
    {
        var c = b.Controls();
        var cum = new double[c.Count];
        for (int i = 1; i < c.Count; i++) cum[i] = cum[i - 1] + (c[i] - c[i - 1]).Length;
        double total = cum[^1];
        var w = new double[b.Waypoints.Count];
        for (int k = 0; k < w.Length; k++)
            w[k] = total > 1e-9 ? cum[k + 1] / total : (k + 1.0) / (w.Length + 1);
        return w;
    }

    /// <summary>Whether the channel passes through the piece. Every other sample of the curve is tested, skipping
    /// those near the cavity-side anchor's flare and near the sprue.</summary>
    public static bool CrossesPiece(Branch b, Bvh piece)
    {
        var curve = Curve(b);
        // The same reach MaxAlong subtracts: diameter 2 and flare 1.5 give 1.5 + 2 = 3.5.
        double flareR = b.Diameter * b.Flare / 2 + b.Diameter;
        double sprueR = b.Sprue == null ? 0 : b.Sprue.Diameter * b.Sprue.Flare / 2 + 0.5;
        for (int i = 0; i < curve.Count; i += 2)
        {
            var p = curve[i].P;
            if ((p - b.Position).Length < flareR) continue;
            if (b.Sprue != null && (p - b.Sprue.Position).Length < sprueR) continue;
            if (Builder.IsInside(piece, p)) return true;
        }
        return false;
    }

    /// <summary>Arc-length of the channel proper, from its start to the cavity-side anchor.</summary>
    public static double Length(Branch b) => Length(Curve(b));
    private static double Length(List<(Vec3 P, Vec3 T)> c)
    {
        double l = 0;
        for (int i = 1; i < c.Count; i++) l += (c[i].P - c[i - 1].P).Length;
        return l;
    }

    /// <summary>How far along the channel a connection may be placed: its length, less the flare's reach at the
    /// cavity end.</summary>
    public static double MaxAlong(Branch b) => MaxAlong(b, Curve(b));
    /// <summary>
    /// Example: a channel 20 long with diameter 2 and flare 1.5 allows up to 16.5; one shorter than
    /// the reach allows only 0.
    /// </summary>
    private static double MaxAlong(Branch b, List<(Vec3 P, Vec3 T)> c)
        => Math.Max(0, Length(c) - (b.Diameter * b.Flare / 2 + b.Diameter));

    /// <summary>Position and tangent at the given arc-length along the feed, clamped to
    /// <c>[0, MaxAlong(b)]</c>.</summary>
    public static (Vec3 P, Vec3 T) PointOn(Branch b, double along)
    {
        var c = Curve(b);
        along = Math.Clamp(along, 0, MaxAlong(b, c));
        double walked = 0;
        for (int i = 1; i < c.Count; i++)
        {
            var d = c[i].P - c[i - 1].P;
            double l = d.Length;
            // The returned tangent is this step's chord direction, not the sampled tangent.
            if (l > 1e-12 && walked + l >= along)
                return (Vec3.Lerp(c[i - 1].P, c[i].P, (along - walked) / l), d / l);
            walked += l;
        }
        // Reached only when no step of nonzero length reaches along, as when all samples coincide.
        return (c[0].P, c.Count > 1 ? c[1].T : c[0].T);
    }

    /// <summary>Arc-length of the feed point closest to <paramref name="p"/> — where a new layout joins this one.</summary>
    public static double ClosestAlong(Branch b, Vec3 p)
    {
        var c = Curve(b); // walk the same shape as PointOn / Length / MaxAlong
        var max = MaxAlong(b, c);
        double walked = 0, best = 0, bestD = double.MaxValue;
        // Steps starting past max are not searched, and the result is clamped, so a join never
        // lands within the flare's reach.
        for (int i = 1; i < c.Count && walked <= max; i++)
        {
            var d = c[i].P - c[i - 1].P;
            double l = d.Length;
            if (l < 1e-12) continue;
            double t = Math.Clamp(Vec3.Dot(p - c[i - 1].P, d) / (l * l), 0, 1);
            double dd = (c[i - 1].P + d * t - p).LengthSquared;
            if (dd < bestD) { bestD = dd; best = walked + t * l; }
            walked += l;
        }
        return Math.Min(best, max);
    }

    /// <summary>Every branch that feeds into <paramref name="b"/>, directly or through intermediates. This is the
    /// set that must follow a move.</summary>
    public static List<Branch> Descendants(Branch b, IEnumerable<Branch> all)
    {
        var list = all.ToList();
        var found = new List<Branch>();
        // Seeding seen with b keeps b out of the result, and seen.Add admits each branch once, so
        // a cycle through parents still ends. A chain of depth d needs at most d + 1 passes.
        var seen = new HashSet<Branch> { b };
        // Iterative rather than recursive, so a long chain doesn't overflow; fixed-point so a branch given before
        // its parent is still caught.
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var x in list)
                if (x.Parent is { } p && seen.Contains(p) && seen.Add(x))
                {
                    found.Add(x);
                    grew = true;
                }
        }
        return found;
    }

    /// <summary>Apply <paramref name="change"/>, then move the waypoints of each attached branch whose start moved:
    /// each waypoint shifts by the start's move, weighted by how near the start it lies.</summary>
    public static void Follow(List<Branch> attached, Action change)
    {
        // Starts and weights are taken before the change, since the change can move the controls
        // the weights come from. It must not alter how many waypoints an attached branch has,
        // because w is indexed per waypoint.
        var before = attached.Select(b => (b, at: b.Start, w: Weights(b))).ToList();
        change();
        foreach (var (b, at, w) in before)
        {
            // Example: a start moved by 2 shifts a waypoint of weight 0.25 by 1.5 and one of
            // weight 0.8 by 0.4.
            var by = b.Start - at;
            if (by.LengthSquared <= 1e-12) continue;
            // Waypoints near the start follow it closely; those near the cavity end barely move.
            b.SetWaypoints(b.Waypoints.Select((p, i) => p + by * (1 - w[i])));
        }
    }

    /// <summary>Hermite tangents at every control: the first segment's chord at the start, the inward normal scaled
    /// by the last segment's length at the end, and Catmull-Rom tangents in between.</summary>
    private static Vec3[] Tangents(IReadOnlyList<Vec3> c, Vec3 n)
    {
        // Needs at least two controls, since c[1] and c[n_ - 2] are read.
        int n_ = c.Count;
        var m = new Vec3[n_];
        for (int i = 0; i < n_; i++)
        {
            if (i == 0)              m[i] = c[1] - c[0];
            else if (i == n_ - 1)    m[i] = -n * (c[n_ - 1] - c[n_ - 2]).Length;
            else                     m[i] = (c[i + 1] - c[i - 1]) * 0.5;
        }
        return m;
    }

    /// <summary>Cubic Hermite segment <paramref name="i"/> at <paramref name="t"/>, with its tangent.</summary>
    private static (Vec3 P, Vec3 T) Eval(IReadOnlyList<Vec3> c, Vec3[] m, int i, double t)
    {
        double t2 = t * t, t3 = t2 * t;
        var p = c[i]     * (2 * t3 - 3 * t2 + 1) + m[i]     * (t3 - 2 * t2 + t)
              + c[i + 1] * (-2 * t3 + 3 * t2)   + m[i + 1] * (t3 - t2);
        // This is the derivative in t, not unit length; Curve normalises it.
        var d = c[i]     * (6 * t2 - 6 * t)     + m[i]     * (3 * t2 - 4 * t + 1)
              + c[i + 1] * (-6 * t2 + 6 * t)    + m[i + 1] * (3 * t2 - 2 * t);
        return (p, d);
    }
}
