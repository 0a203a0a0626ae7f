using System.Globalization;
using JalneLor.Core.Geometry;

namespace JalneLor.Core.Casting;

/// <summary>One subtraction in the carve list — its cache key and the tool solids, built lazily.</summary>
public sealed record CarveItem(string Key, Func<IReadOnlyList<ConvexSolid>> Tools);

/// <summary>One body set's carve state: the base it was carved from, the carved bodies, the keys
/// applied in order and the merged mesh. The bodies before the last subtraction are kept too, so the
/// next update can reuse the prefix of the carve.</summary>
public sealed class CarvedPiece
{
    private readonly Lazy<HashSet<string>> _set;

    public required object Base { get; init; }

    public required IReadOnlyList<Mesh> Bodies { get; init; }

    /// <summary>The bodies before the last subtraction — lets the next update take that last
    /// subtraction back off without carving the rest again.</summary>
    public IReadOnlyList<Mesh>? BeforeLast { get; init; }

    public required IReadOnlyList<string> Applied { get; init; }

    public required Mesh Mesh { get; init; }

    public int Carved { get; init; }

    public bool Rebuilt { get; init; }

    /// <summary>Whether the carve list contains this cache key (a constant-time membership test).</summary>
    public bool Contains(string key) => _set.Value.Contains(key);

    /// <summary>
    /// The lambda postpones reading Applied until first use, because the constructor runs before
    /// the object initializer assigns it.
    /// </summary>
    public CarvedPiece() => _set = new Lazy<HashSet<string>>(() => new HashSet<string>(Applied));

    /// <summary>Applies <paramref name="items">the wanted subtractions</paramref> to the bodies,
    /// reusing the previous result where it still matches: when nothing was removed the previous
    /// bodies are carved further with the new items only; when just the last applied item was removed
    /// the bodies before it are the start. Otherwise the whole list is applied to
    /// <paramref name="baseBodies">the source</paramref>, keeping the previous order for the items
    /// that survive. <paramref name="baseKey">The key of the source's current content</paramref>
    /// guards the reuse: when it differs from the previous piece's base, the source is carved anew.</summary>
    public static CarvedPiece Update(CarvedPiece? prev, object baseKey,
        Func<IReadOnlyList<Mesh>> baseBodies, IReadOnlyList<CarveItem> items)
    {
        var wanted = new HashSet<string>(items.Select(i => i.Key));
        // Reuse is valid only while the source content is the same as when the previous piece was
        // carved.
        if (prev != null && Equals(prev.Base, baseKey))
        {
            var removed = prev.Applied.Where(k => !wanted.Contains(k)).ToList();
            IReadOnlyList<Mesh>? from = null;
            IReadOnlyList<Mesh>? before = null;
            List<string>? keep = null;
            // Nothing was removed, so the carved bodies and their before-last snapshot carry over
            // and only new items get carved on top.
            if (removed.Count == 0)
            {
                from = prev.Bodies;
                before = prev.BeforeLast;
                keep = prev.Applied.ToList();
            }
            else if (removed.Count == 1 && removed[0] == prev.Applied[^1] && prev.BeforeLast != null)
            {
                // Only the last key was removed, so carving restarts from the bodies before it. No
                // older snapshot exists, so before stays null.
                from = prev.BeforeLast;
                keep = prev.Applied.Take(prev.Applied.Count - 1).ToList();
            }
            // Any other removal, such as several keys or one that was not last, falls through to a
            // full rebuild from the source.
            if (from != null)
            {
                var done = new HashSet<string>(keep!);
                var fresh = items.Where(i => !done.Contains(i.Key)).ToList();
                // There are no new items. The previous mesh is reused only when the bodies are the
                // previous bodies; otherwise they are merged again.
                if (fresh.Count == 0)
                    return new CarvedPiece { Base = baseKey, Bodies = from,
                        BeforeLast = before, Applied = keep!,
                        Mesh = Merge(from, prev, removed.Count == 0) };
                return Carve(baseKey, from, keep!, fresh, rebuilt: false);
            }
        }
        // On a rebuild, surviving keys keep their previous relative order and new items follow in
        // list order, since OrderBy is stable. For example, previous [a,b,c] and items [c,d,a]
        // give ranks a=0, c=2 and the order a,c,d.
        var keep0 = prev == null ? new List<string>() : prev.Applied.Where(wanted.Contains).ToList();
        var rank = keep0.Select((k, i) => (k, i)).ToDictionary(x => x.k, x => x.i);
        var ordered = items.OrderBy(i => rank.TryGetValue(i.Key, out var r) ? r : int.MaxValue).ToList();
        // The source bodies are built only on a rebuild, never when the previous carve is reused.
        var from0 = baseBodies();
        // An empty list gives the uncarved source with no before-last snapshot.
        if (ordered.Count == 0)
            return new CarvedPiece { Base = baseKey, Bodies = from0, Applied = [], Mesh = MeshTools.Merge(from0), Rebuilt = true };
        return Carve(baseKey, from0, [], ordered, rebuilt: true);
    }

    /// <summary>The merged mesh to expose with an untouched body list: the previous result's mesh
    /// when the bodies are the previous bodies, otherwise a fresh merge.</summary>
    private static Mesh Merge(IReadOnlyList<Mesh> bodies, CarvedPiece prev, bool same) =>
        same ? prev.Mesh : MeshTools.Merge(bodies);

    /// <summary>Applies <paramref name="fresh"/> (in order) to <paramref name="from"/> and extends
    /// the record: all the leading tools as one subtraction grouped per body, then the last one alone
    /// — the split that makes the next pass's one-step removals reuse the pass-before-last bodies.</summary>
    private static CarvedPiece Carve(object baseKey, IReadOnlyList<Mesh> from,
        List<string> applied, List<CarveItem> fresh, bool rebuilt)
    {
        // fresh is never empty here, because both callers return early when there is nothing to
        // carve.
        var lead = fresh.Take(fresh.Count - 1).ToList();
        var last = fresh[^1];
        // The leading tools go in one combined subtraction and the last item in its own, so
        // BeforeLast is always exactly one key back.
        var beforeLast = lead.Count == 0 ? from
            : Subtract(from, lead.SelectMany(i => i.Tools()).ToList());
        var bodies = Subtract(beforeLast, last.Tools());
        // This extends the caller's list. Both callers pass a list of their own: a copy of the
        // kept keys or a new empty one.
        applied.AddRange(lead.Select(i => i.Key));
        applied.Add(last.Key);
        return new CarvedPiece { Base = baseKey, Bodies = bodies, BeforeLast = beforeLast,
            Applied = applied, Mesh = MeshTools.Merge(bodies), Carved = fresh.Count, Rebuilt = rebuilt };
    }

    /// <summary>One CSG per body; bodies are independent, so they run in parallel. Result order
    /// follows the input regardless.</summary>
    private static IReadOnlyList<Mesh> Subtract(IReadOnlyList<Mesh> bodies, IReadOnlyList<ConvexSolid> tools)
    {
        // With no tools, the same list instance comes back.
        if (tools.Count == 0) return bodies;
        // AsOrdered keeps each result at its body's index.
        return bodies.AsParallel().AsOrdered().Select(b => Builder.SubtractAll(b, tools)).ToList();
    }

    /// <summary>Invariant number text for the cache keys, rounded to five decimals.</summary>
    private static string F(double v) => v.ToString("0.#####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Components are joined by commas, so (1, 0.5, 2.0000001) gives "1,0.5,2". Values that agree
    /// to five decimals share a key.
    /// </summary>
    private static string F(Vec3 v) => $"{F(v.X)},{F(v.Y)},{F(v.Z)}";

    /// <summary>The bodies carving starts from: clones of the source bodies, each with its hollow
    /// shell appended when there is one.</summary>
    public static IReadOnlyList<Mesh> StartBodies(IReadOnlyList<Mesh> sourceBodies, HollowResult? hollow)
    {
        // Shells are appended to the clones. Shells beyond the body count are ignored, and bodies
        // beyond the shell count stay plain.
        var bodies = sourceBodies.Select(b => b.Clone()).ToList();
        if (hollow != null)
            for (var b = 0; b < bodies.Count && b < hollow.BodyShells.Count; b++)
                bodies[b].Append(hollow.BodyShells[b]);
        return bodies;
    }

    /// <summary>Cache keys: everything that changes a subtraction's geometry.</summary>
    public static string Key(StoneSeat s) => $"s|{F(s.Frame.Origin)}|{F(s.Frame.N)}|{F(s.Frame.U)}|{F(s.Diameter)}|{F(s.SeatDepth)}|{F(s.Clearance)}|{F(s.HoleRatio)}|{s.ThroughHole}";
    /// <summary>
    /// The leading letter keeps keys of different feature kinds apart.
    /// </summary>
    public static string Key(DrillHole h) => $"h|{F(h.Position)}|{F(h.Normal)}|{F(h.Diameter)}|{F(h.Depth)}|{h.Through}";
    public static string Key(PaveStone s) => $"p|{F(s.Frame.Origin)}|{F(s.Frame.N)}|{F(s.Frame.U)}|{F(s.Master.StoneDiameter)}|{F(s.Master.SeatDepth)}";

    /// <summary>The carve list in subtraction order — stone seats as built (feature order), pave
    /// stones, standalone drills last; a key already listed is not added again.</summary>
    public static List<CarveItem> Items(IEnumerable<StoneSeat> stones, PaveLayout? paves,
        IEnumerable<DrillHole> holes, SurfaceProbe? probe)
    {
        // The first feature with a given key wins, so two identical seats are carved once.
        var seen = new HashSet<string>();
        var items = new List<CarveItem>();
        void Add(string key, Func<IReadOnlyList<ConvexSolid>> tools) { if (seen.Add(key)) items.Add(new CarveItem(key, tools)); }
        foreach (var s in stones)
        {
            var st = s;
            // Tools are built lazily, only when a carve actually subtracts this item.
            Add(Key(st), () => { var t = ToolFactory.Stone(st, probe); return t.Hole != null ? [t.Seat, t.Hole] : [t.Seat]; });
        }
        if (paves != null)
            foreach (var st in paves.Stones)
            {
                var ps = st;
                // Every argument here apart from the frame, diameter and seat depth is a constant,
                // which is why the pavé key holds only those three.
                Add(Key(ps), () => { var t = ToolFactory.Stone(ps.Frame, ps.Master.StoneDiameter, ps.Master.SeatDepth, 0.02, 0.5, false, Array.Empty<(double, double)>(), 0, 0, null); return t.Hole != null ? [t.Seat, t.Hole] : [t.Seat]; });
            }
        foreach (var d in holes)
        {
            var dr = d;
            Add(Key(dr), () => [ToolFactory.Drill(dr, probe)]);
        }
        return items;
    }
}
