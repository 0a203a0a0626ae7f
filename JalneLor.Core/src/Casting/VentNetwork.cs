using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>
/// Lays the cells of the vent patches on the model. Each patch's lattice of hexagons (side
/// CellSize/√3, bars BarWidth wide, turned by Rotation) is walked over the surface from its anchor;
/// a cell reaches the cavity when the hollow lies behind it, and is blind, as deep as the wall,
/// otherwise. Patches on one surface that touch make one network whose first patch is the master.
/// </summary>
public static class VentNetwork
{
    /// <summary>Every patch's cells, group by group; a cell already covered by an earlier patch of its group is not laid twice.</summary>
    public static List<VentCell> Layout(CastingProject p, SurfaceProbe probe)
    {
        var cells = new List<VentCell>();
        foreach (var group in Groups(p.Vents.ToList(), probe))
        {
            var laid = new List<VentCell>();
            foreach (var patch in group)
                foreach (var c in Layout(patch, probe, p.Hollow.WallThickness))
                {
                    double pitch = patch.CellSize + patch.BarWidth;
                    if (laid.Any(o => (o.Frame.Origin - c.Frame.Origin).Length < pitch * 0.9)) continue;
                    laid.Add(c);
                }
            cells.AddRange(laid);
        }
        return cells;
    }

    /// <summary>The cells of one patch; <paramref name="wall"/> is the depth of a blind cell.</summary>
    public static IEnumerable<VentCell> Layout(VentPatch patch, SurfaceProbe probe, double wall)
    {
        if (probe.Anchor(patch.Frame) is not SurfacePoint anchor) yield break;
        double side = patch.CellSize / Math.Sqrt(3);
        var polygon = Enumerable.Range(0, 6)
            .Select(k => (x: side * Math.Cos(Math.PI / 2 + k * Math.PI / 3), y: side * Math.Sin(Math.PI / 2 + k * Math.PI / 3)))
            .ToList();
        foreach (var (x, y) in patch.CellCenters())
        {
            if (probe.WalkOrExtend(anchor, x, y, patch.CellSize) is not { } walked) continue;
            var at = walked.P;
            var frame = Frame.FromAxes(at.Point, at.Normal, at.U);
            // A cell whose walk ran off the skin, or one of whose corners finds no skin, is cut at the edge.
            bool partial = walked.Shortfall > 1e-9
                || polygon.Any(c => probe.ProjectAlong(frame.ToWorld(c.x, c.y, 0), frame.N, side) is null);
            var depth = ToolFactory.VoidDepth(at.Point, at.Normal, probe);
            bool reaches = depth is not null;
            double cellWall = depth ?? wall;
            // An opening cell goes a little past the wall into the cavity; a blind one stops at the wall depth.
            double bottom = reaches ? cellWall + Math.Max(0.1, patch.BarWidth) : wall;
            yield return new VentCell(patch, frame, polygon, cellWall, bottom, reaches, partial);
        }
    }

    /// <summary>
    /// Patches on one surface whose discs touch, in the order given (the first of each group is its
    /// master); a patch alone is a group of one.
    /// </summary>
    public static IEnumerable<List<VentPatch>> Groups(List<VentPatch> patches, SurfaceProbe probe)
    {
        var at = patches.Select(v => probe.Anchor(v.Frame) is SurfacePoint s ? (P: s.Point, N: s.Normal) : (P: v.Position, N: v.Normal)).ToList();
        var parent = Enumerable.Range(0, patches.Count).ToArray();
        int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
        for (int i = 0; i < patches.Count; i++)
            for (int j = i + 1; j < patches.Count; j++)
            {
                double reach = patches[i].Radius + patches[j].Radius + Math.Max(patches[i].BarWidth, patches[j].BarWidth);
                if ((at[i].P - at[j].P).Length <= reach && Vec3.Dot(at[i].N, at[j].N) > 0.5)
                {
                    int a = Find(i), b = Find(j);
                    if (a != b) parent[Math.Max(a, b)] = Math.Min(a, b);
                }
            }
        return Enumerable.Range(0, patches.Count).GroupBy(Find).Select(g => g.Select(i => patches[i]).ToList()).ToList();
    }
}
