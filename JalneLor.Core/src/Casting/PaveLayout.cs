using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>One pavé stone seat, at cell (<paramref name="I"/>, <paramref name="J"/>) of
/// <paramref name="Master"/>'s grid, placed for <paramref name="Owner"/>.</summary>
public sealed record PaveStone(PaveZone Owner, PaveZone Master, Frame Frame, int I, int J);

/// <summary>One pavé grain pad on <paramref name="Master"/>'s grid, placed for
/// <paramref name="Owner"/>.</summary>
public sealed record PaveGrain(PaveZone Owner, PaveZone Master, Frame Frame);

public sealed class PaveLayout
{
    public List<PaveStone> Stones { get; } = new();
    public List<PaveGrain> Grains { get; } = new();
    // Connected zones.
    public List<List<PaveZone>> Groups { get; } = new();
    // Stones dropped per zone.
    public Dictionary<PaveZone, int> Skipped { get; } = new();

    /// <summary>
    /// A zone with no entry has had nothing dropped.
    /// </summary>
    public int SkippedOf(PaveZone z) => Skipped.TryGetValue(z, out int n) ? n : 0;
    /// <summary>
    /// A zone in no group is treated as a group of its own. This list is new on each call, so
    /// adding to it leaves Groups unchanged.
    /// </summary>
    public List<PaveZone> GroupOf(PaveZone z) => Groups.FirstOrDefault(g => g.Contains(z)) ?? new() { z };

    /// <summary>Stone tools and grain tool rods, optionally only those owned by
    /// <paramref name="owner"/> — for the per-part preview.</summary>
    public (List<ToolFactory.StoneTools> Stones, List<ConvexSolid> Grains, List<Frame> Frames) Tools(PaveZone? owner = null)
    {
        var stones = new List<ToolFactory.StoneTools>(); var frames = new List<Frame>();
        foreach (var s in Stones)
        {
            // With no owner, every stone is returned.
            if (owner != null && s.Owner != owner) continue;
            // Seat sizes come from the master zone whose grid placed the stone, not from the
            // owner.
            var m = s.Master;
            // Frames stay index-aligned with stones.
            frames.Add(s.Frame);
            stones.Add(ToolFactory.Stone(s.Frame, m.StoneDiameter, m.SeatDepth, 0.02, 0.5, false, Array.Empty<(double, double)>(), 0, 0, null!));
        }
        var grains = new List<ConvexSolid>();
        foreach (var g in Grains)
        {
            if (owner != null && g.Owner != owner) continue;
            grains.Add(ConvexSolid.RoundedRod(g.Frame, g.Master.GrainDiameter / 2, -0.5, g.Master.GrainHeight));
        }
        return (stones, grains, frames);
    }
}
