using JalneLor.Core.Geometry;
using JalneLor.Core.Voxels;

namespace JalneLor.Core.Casting;

/// The cast metal body on a voxel grid, with the voxels the feeders add marked as
/// sprue or branch. Arrays run in the grid's index order.
public sealed class VoxelModel
{
    public const byte SprueVoxel = 1;
    public const byte BranchVoxel = 2;

    /// Wall left around a hollow channel inside a feeder.
    public const double ChannelWall = 0.01;

    /// Mean surrounded share an enclosed hollow's sampled cells must reach before
    /// the hollow is opened in the envelope (see WithOpenHollows).
    public const double OpenHollowSurrounded = 0.72;

    public required VoxelGrid Grid { get; init; }
    public required bool[] Metal { get; init; }
    public required bool[] Envelope { get; init; }
    /// Per voxel added by the feeders: 1 sprue, 2 branch; 0 everything else.
    public byte[]? Feeders { get; init; }
    /// Interior channel voxels: taken out of the metal and kept inside the envelope.
    public bool[]? Channels { get; init; }
    /// Channels that run on into a void below their feeder.
    public int ChannelOpenings { get; init; }

    /// The part as actually cast: the source body less its hollow, with vents, stone
    /// seats, pavé tools, drill holes, cut planes and lids carved and the feeders added.
    public static VoxelModel Build(CastingProject p, double? voxel = null,
        bool includeSprues = true, bool includeCuts = true, Bounds? extend = null, bool hollowFeeders = false)
    {
        // The grid covers the part, grown to take in `extend` where that reaches past it.
        var part = p.Source.GetBounds();
        bool needsReach = extend is { IsEmpty: false } r
                          && (r.Min.X < part.Min.X || r.Min.Y < part.Min.Y || r.Min.Z < part.Min.Z
                                || r.Max.X > part.Max.X || r.Max.Y > part.Max.Y || r.Max.Z > part.Max.Z);
        VoxelGrid grid;
        bool[] solid, metal;
        bool[]? inner = null;
        // A hollowed part brings its own grid and masks; they are reused unless a
        // voxel size or a wider reach is asked for.
        if (p.Hollow.Enabled && p.HollowData != null && voxel == null && !needsReach)
        {
            grid = p.HollowData.Grid;
            // Solid, metal and HollowData.Solid are one array here; every later write to solid
            // goes to a clone first, so the hollow data stays unchanged.
            solid = metal = p.HollowData.Solid;
            inner = p.HollowData.Cavity;
        }
        else
        {
            var bounds = part;
            double size = voxel ?? (p.Hollow.Enabled && p.HollowData != null
                ? p.HollowData.Grid.Size
                : VoxelGrid.SuggestSize(bounds, 170));
            // The reach is added after the size is chosen, so the voxel size follows the part
            // alone.
            if (needsReach) bounds.Include(extend!.Value);
            grid = VoxelGrid.Around(bounds, size, Math.Max(size * 3, 1), needsReach ? 30_000_000 : 20_000_000);
            solid = metal = grid.Voxelize(p.Source);
            // Voxelization fills the union of a composite mesh's components, closing
            // its inward-facing shells. Fill only the positive components.
            var comps = MeshTools.SplitComponents(p.Source);
            if (comps.Count > 1 && comps.Any(s => s.SignedVolume() < 0))
                solid = grid.Voxelize(MeshTools.Merge(comps.Where(s => s.SignedVolume() > 0)));
            // The inner shell is flipped before voxelizing so its fill gives the cavity.
            if (p.Hollow.Enabled && p.HollowData != null) inner = grid.Voxelize(FlippedInner(p.HollowData.InnerShell));
        }

        // The metal is the part less the hollow's inner cavity.
        var cavity = new bool[grid.Count];
        // A fresh array, so later carving never touches the source masks.
        for (long v = 0; v < cavity.Length; v++) cavity[v] = metal[v] && !(inner != null && inner[v]);

        // Enclosed hollows surrounded well enough are opened in the envelope; the
        // vents are cut from the metal.
        var probe = Builder.Probe(p);
        // The hollows are judged before vents, seats and cuts are carved.
        solid = WithOpenHollows(grid, cavity, solid, probe.Surrounded);
        var vents = VentNetwork.Layout(p, probe);
        foreach (var v in vents) Paint(grid, cavity, v.Tool(), false);

        foreach (var s in p.Stones)
        {
            var tools = ToolFactory.Stone(s, probe);
            Paint(grid, cavity, tools.Seat, false);
            // The hole before the prongs, so a prong passing across the girdle is
            // blocked by the hole's own plane rather than poking into it.
            if (tools.Hole != null) Paint(grid, cavity, tools.Hole, false);
            foreach (var prong in tools.Prongs) Paint(grid, cavity, prong, true);
        }
        // Pavé seats are cut like the stones; the girdle tools put metal back.
        var (gems, girdle, _) = PaveNetwork.Layout(p, probe).Tools();
        foreach (var t in gems)
        {
            Paint(grid, cavity, t.Seat, false);
            if (t.Hole != null) Paint(grid, cavity, t.Hole, false);
        }
        // Girdle tools follow every pavé seat and hole so that no later cut removes the metal they
        // restore.
        foreach (var g in girdle) Paint(grid, cavity, g, true);
        foreach (var d in p.Holes) Paint(grid, cavity, ToolFactory.Drill(d, probe), false);
        if (includeCuts)
        {
            foreach (var c in p.Cuts.Where(c => c.Enabled).Select(c => c.Plane).Concat(p.AppliedPlanes))
                for (int z = 0; z < grid.NZ; z++)
                    for (int y = 0; y < grid.NY; y++)
                        for (int x = 0; x < grid.NX; x++)
                            if (Math.Abs(c.Distance(grid.Center(x, y, z))) < grid.Size * 0.55) cavity[grid.Index(x, y, z)] = false;
        }

        if (includeCuts)
            foreach (var lid in LidCutter.Layout(p, probe, vents))
            {
                if (lid.Elsewhere) solid = (bool[])solid.Clone();
                // Height is the part's diagonal plus the lid depth plus one, so the tool reaches
                // clear through the part.
                CarveLid(grid, cavity, lid.Elsewhere ? solid : null, lid, part.Size.Length + lid.Depth + 1.0);
            }

        byte[]? feeders = null;
        if (includeSprues && (p.Sprues.Count > 0 || p.Branches.Count > 0))
        {
            // Liquid is the metal before feeders and filled is the metal after sprues; their
            // difference with the final mask sorts feeder voxels.
            var liquid = (bool[])cavity.Clone();
            foreach (var s in p.Sprues)
            {
                var (pour, tube) = ToolFactory.SprueTools(s);
                Paint(grid, cavity, pour, true);
                if (tube != null) Paint(grid, cavity, tube, true);
            }
            var filled = (bool[])cavity.Clone();
            foreach (var b in p.LiveBranches())
            {
                var pts = BranchGeometry.Curve(b, BranchGeometry.Inside(b));
                for (int i = 1; i < pts.Count; i++) PaintCapsule(grid, cavity, pts[i - 1].P, pts[i].P, b.Diameter / 2, true);
                if (BranchGeometry.Flare(b) is { } mouth) Paint(grid, cavity, mouth, true);
            }
            feeders = new byte[grid.Count];
            for (long q = 0; q < feeders.Length; q++)
                if (cavity[q] && !liquid[q]) feeders[q] = filled[q] ? SprueVoxel : BranchVoxel;
        }

        // Interior channels are taken out of the metal and kept inside the envelope.
        bool[]? channels = null;
        int openings = 0;
        // Branches get channels only when there is at least one sprue.
        if (includeSprues && hollowFeeders && p.Sprues.Count > 0)
        {
            (channels, openings) = CarveChannels(p, grid, probe);
            solid = (bool[])solid.Clone();
            for (long q = 0; q < channels.Length; q++)
                if (channels[q]) { cavity[q] = false; solid[q] = true; }
        }

        return new VoxelModel
        {
            Grid = grid,
            Metal = cavity,
            Envelope = solid,
            Feeders = feeders,
            Channels = channels,
            ChannelOpenings = openings
        };
    }

    /// Bounds of all sprues and live branches, each grown by its flared radius plus `margin`.
    public static Bounds FeederBounds(CastingProject p, double margin)
    {
        var edge = Bounds.Empty;
        foreach (var s in p.Sprues)
        {
            // A flare below 1 counts as 1; diameter 4, flare 1.5 and margin 0.5 give r = 3.5.
            double r = s.Diameter / 2 * Math.Max(1, s.Flare) + margin;
            // A sprue is bounded by its position and tip only.
            edge.Include(new Bounds(s.Position, s.Position).Inflate(r));
            edge.Include(new Bounds(s.Tip, s.Tip).Inflate(r));
        }
        foreach (var b in p.LiveBranches())
        {
            double r = b.Diameter / 2 * Math.Max(1, b.Flare) + margin;
            foreach (var (P, _) in BranchGeometry.Curve(b, 0))
                edge.Include(new Bounds(P, P).Inflate(r));
        }
        return edge;
    }

    static void CarveLid(VoxelGrid g, bool[] metal, bool[]? envelope, LidCut lid, double height)
    {
        if (lid.Tube != null)
        {
            CarveTube(g, metal, envelope, lid.Tube);
            return;
        }
        var frame = lid.Frame;
        double r = lid.Radius;
        double tol = g.Size * 0.55;
        // Only the tool's box is examined.
        var box = lid.Tool(height).Bounds.Inflate(g.Size);
        var (i0, j0, k0) = g.Cell(box.Min);
        var (i1, j1, k1) = g.Cell(box.Max);
        for (int k = Math.Max(0, k0); k <= Math.Min(g.NZ - 1, k1); k++)
            for (int j = Math.Max(0, j0); j <= Math.Min(g.NY - 1, j1); j++)
                for (int i = Math.Max(0, i0); i <= Math.Min(g.NX - 1, i1); i++)
                {
                    var (s, rr, axial) = frame.ToLocal(g.Center(i, j, k));
                    double radial = Math.Sqrt(s * s + rr * rr);
                    int idx = g.Index(i, j, k);
                    if (envelope != null)
                    {
                        // With an envelope the whole lid volume leaves both masks.
                        if (axial > -tol && radial < r + tol && axial < height) { metal[idx] = false; envelope[idx] = false; }
                    }
                    else if ((Math.Abs(axial) < tol && radial < r) || (Math.Abs(radial - r) < tol && axial > 0 && axial < height)) metal[idx] = false;
                }
    }

    static void CarveTube(VoxelGrid g, bool[] metal, bool[]? envelope, LidTube tube)
    {
        // A wider tolerance than the lid's; without an envelope the removed shell is about 1.8
        // voxels thick.
        double tol = g.Size * 0.9;
        var box = tube.Tool().Bounds.Inflate(g.Size);
        var (i0, j0, k0) = g.Cell(box.Min);
        var (i1, j1, k1) = g.Cell(box.Max);
        for (int k = Math.Max(0, k0); k <= Math.Min(g.NZ - 1, k1); k++)
            for (int j = Math.Max(0, j0); j <= Math.Min(g.NY - 1, j1); j++)
                for (int i = Math.Max(0, i0); i <= Math.Min(g.NX - 1, i1); i++)
                {
                    double d = tube.SignedDistance(g.Center(i, j, k));
                    int idx = g.Index(i, j, k);
                    if (envelope != null) { if (d < tol) { metal[idx] = false; envelope[idx] = false; } }
                    else if (Math.Abs(d) < tol) metal[idx] = false;
                }
    }

    /// The interior channels of the sprues and live branches, a wall's thickness in
    /// from their surface. Where a void lies below a feeder's foot the channel runs
    /// on into it and counts as an opening; otherwise it stops short of the foot.
    static (bool[] Mask, int Openings) CarveChannels(CastingProject p, VoxelGrid g, SurfaceProbe probe)
    {
        var mask = new bool[g.Count];
        int openings = 0;
        // The wall is never thinner than one voxel.
        double wall = Math.Max(ChannelWall, g.Size);

        foreach (var s in p.Sprues)
        {
            double r = s.Diameter / 2 - wall;
            // Channels under half a voxel in radius are skipped and not counted as openings.
            if (r < g.Size * 0.5) continue;
            var depth = ToolFactory.VoidDepth(s.Position, s.Normal, probe);
            if (depth != null) openings++;
            // With a void the cylinder starts two voxels past the void depth below the foot;
            // otherwise it starts a wall's thickness in.
            Paint(g, mask, ConvexSolid.Cylinder(s.Frame, r, depth != null ? -(depth.Value + 2 * g.Size) : wall, s.Length + 2 * g.Size), true);
        }

        foreach (var b in p.LiveBranches())
        {
            double r = b.Diameter / 2 - wall;
            if (r < g.Size * 0.5) continue;
            var depth = ToolFactory.VoidDepth(b.Position, b.Normal, probe);
            if (depth != null) openings++;
            var stops = BranchGeometry.Curve(b, 0).Select(c => c.P).ToList();
            // The channel ends two voxels beyond the void depth below the foot.
            if (depth != null) stops.Add(b.Position - b.Normal * (depth.Value + 2 * g.Size));
            else
            {
                double stop = r + wall;
                // Curve points within r plus wall of the foot are dropped, so the channel stops a
                // wall short of it.
                stops = stops.Where(q => (q - b.Position).Length > stop).ToList();
                stops.Add(b.Position + b.Normal * stop);
            }
            for (int i = 1; i < stops.Count; i++)
                PaintCapsule(g, mask, stops[i - 1], stops[i], r, true);
        }

        return (mask, openings);
    }

    /// Marks the air cells that meet metal along at least five of the six axis
    /// directions, groups them into regions, and opens in the envelope every region
    /// of at least one unit of volume whose sampled cells are surrounded enough.
    static bool[] WithOpenHollows(VoxelGrid g, bool[] metal, bool[] envelope, Func<Vec3, double> surrounded)
    {
        int nx = g.NX, ny = g.NY, nz = g.NZ;
        var blocked = new byte[g.Count];
        // Each pass runs its lines in parallel over one axis, so a thread only touches its own
        // slice; the passes run one after another, and the byte counts never race or exceed six.
        Parallel.For(0, nz, k =>
        {
            for (int j = 0; j < ny; j++)
            {
                bool m = false;
                for (int i = 0; i < nx; i++)
                {
                    var q = g.Index(i, j, k);
                    // A cell counts for a direction when metal lies anywhere before it along that
                    // line, not only next to it.
                    if (metal[q]) m = true; else if (m) blocked[q]++;
                }
                m = false;
                for (int i = nx - 1; i >= 0; i--)
                {
                    var q = g.Index(i, j, k);
                    if (metal[q]) m = true; else if (m) blocked[q]++;
                }
            }
        });
        Parallel.For(0, nz, k =>
        {
            for (int i = 0; i < nx; i++)
            {
                bool m = false;
                for (int j = 0; j < ny; j++)
                {
                    var q = g.Index(i, j, k);
                    if (metal[q]) m = true; else if (m) blocked[q]++;
                }
                m = false;
                for (int j = ny - 1; j >= 0; j--)
                {
                    var q = g.Index(i, j, k);
                    if (metal[q]) m = true; else if (m) blocked[q]++;
                }
            }
        });
        Parallel.For(0, ny, j =>
        {
            for (int i = 0; i < nx; i++)
            {
                bool m = false;
                for (int k = 0; k < nz; k++)
                {
                    var q = g.Index(i, j, k);
                    if (metal[q]) m = true; else if (m) blocked[q]++;
                }
                m = false;
                for (int k = nz - 1; k >= 0; k--)
                {
                    var q = g.Index(i, j, k);
                    if (metal[q]) m = true; else if (m) blocked[q]++;
                }
            }
        });
        var enclosed = new bool[g.Count];
        bool any = false;
        for (long q = 0; q < enclosed.Length; q++)
            if (!envelope[q] && blocked[q] >= 5) { enclosed[q] = true; any = true; }
        // With no candidates the caller's array itself comes back; otherwise a copy is returned.
        if (!any) return envelope;

        var (candidateLabels, regionCount) = g.Label(enclosed);
        var regionSize = new long[regionCount + 1];
        foreach (var c in candidateLabels)
            regionSize[c]++;
        // One unit of volume in cells; for example, voxel size 0.5 gives a volume of 0.125, so 8
        // cells.
        long minimumSprue = (long)Math.Ceiling(1.0 / g.VoxelVolume);
        var opened = (bool[])envelope.Clone();
        // One pass over the cells, grouped by region.
        var members = new List<int>?[regionCount + 1];
        for (int q = 0; q < candidateLabels.Length; q++)
            if (candidateLabels[q] > 0 && regionSize[candidateLabels[q]] >= minimumSprue)
                (members[candidateLabels[q]] ??= new()).Add(q);

        for (int cavity = 1; cavity <= regionCount; cavity++)
        {
            var cells = members[cavity];
            if (cells is null) continue;
            // At most 24 cells are sampled, evenly strided; 100 cells give step 4 and samples at
            // 0, 4, …, 92.
            int samples = Math.Min(24, cells.Count);
            int step = Math.Max(1, cells.Count / samples);
            double sum = 0; int n = 0;
            for (int j = 0; j < cells.Count && n < samples; j += step, n++)
            {
                var (i, jCell, k) = g.Coords(cells[j]);
                sum += surrounded(g.Center(i, jCell, k));
            }
            if ((n > 0 ? sum / n : 0) >= OpenHollowSurrounded)
                foreach (int q in cells) opened[q] = true;
        }
        return opened;
    }

    static Mesh FlippedInner(Mesh inner) { var m = inner.Clone(); m.FlipAll(); return m; }

    public static void PaintCapsule(VoxelGrid g, bool[] mask, Vec3 a, Vec3 b, double r, bool value)
    {
        var box = Bounds.Empty;
        box.Include(a); box.Include(b);
        box = box.Inflate(r);
        var (i0, j0, k0) = g.Cell(box.Min);
        var (i1, j1, k1) = g.Cell(box.Max);
        var ab = b - a;
        // The floor keeps a zero-length segment from dividing by zero; it then paints a sphere at
        // a.
        double l2 = Math.Max(ab.LengthSquared, 1e-18);
        double r2 = r * r;
        for (int k = Math.Max(0, k0); k <= Math.Min(g.NZ - 1, k1); k++)
            for (int j = Math.Max(0, j0); j <= Math.Min(g.NY - 1, j1); j++)
                for (int i = Math.Max(0, i0); i <= Math.Min(g.NX - 1, i1); i++)
                {
                    var p = g.Center(i, j, k);
                    // Clamping t to the segment gives the nearest point on it, so the ends are
                    // rounded.
                    double t = Math.Clamp(Vec3.Dot(p - a, ab) / l2, 0, 1);
                    if ((a + ab * t - p).LengthSquared <= r2) mask[g.Index(i, j, k)] = value;
                }
    }

    public static void Paint(VoxelGrid g, bool[] mask, ConvexSolid tool, bool value)
    {
        var b = tool.Bounds;
        var (i0, j0, k0) = g.Cell(b.Min);
        var (i1, j1, k1) = g.Cell(b.Max);
        for (int k = Math.Max(0, k0); k <= Math.Min(g.NZ - 1, k1); k++)
            for (int j = Math.Max(0, j0); j <= Math.Min(g.NY - 1, j1); j++)
                for (int i = Math.Max(0, i0); i <= Math.Min(g.NX - 1, i1); i++)
                    if (tool.Contains(g.Center(i, j, k))) mask[g.Index(i, j, k)] = value;
    }
}
