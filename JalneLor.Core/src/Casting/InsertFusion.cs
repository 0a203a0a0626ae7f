using System.Runtime.CompilerServices;
using JalneLor.Core.Geometry;
namespace JalneLor.Core.Casting;
/// <summary>How the composition of a mould went: whether the fusion was exact or had to be relaxed.</summary>
public sealed class FusionReport
{
    public int Pieces { get; set; }
    public int Attempts { get; set; }
    public int Defects { get; set; }
    public bool Exact { get; set; } = true;
    public string Timings { get; set; } = "";
}

/// <summary>
/// Composes a cast: the receiver with its inserts driven into it.
///
/// The inserts arrive at the surface, draped, and they often turn out to overlap the receiver. Boolean union
/// needs the parts in general position and rejects the tangencies that a flush fit produces, so after a
/// failed attempt each insert is jittered a hair (of the order of a micrometre) and the union is retried.
/// After three failed attempts the result is no longer exact: the inserts are appended unfused and the
/// report carries the defect count.
/// </summary>
public static class InsertFusion
{
    private const int MaxAttempts = 3;
    /// <summary>
    /// Boxes are inflated by this much so an insert that only touches a body still counts as
    /// contact.
    /// </summary>
    private const double ContactGuard = 0.001;

    /// <summary>Compose the mould: receiver, or receiver + inserts.</summary>
    public static Mesh Compose(Mesh receiver, IReadOnlyList<InsertedPiece> inserts,
        FusionReport report = null, IProgress<double> progress = null)
    {
        report ??= new FusionReport();
        // Only attached inserts take part; with none, the same receiver instance is returned.
        var pieces = inserts.Where(i => i.Attached).ToList();
        report.Pieces = pieces.Count;
        if (pieces.Count == 0) return receiver;
        var parts = Parts(receiver);
        progress?.Report(0.05);

        // Drape against the receiver, so the fused position of each insert is an explicit input.
        // Inserts that aren't draped keep their pose.
        var draper = pieces.Any(p => p.Draped) ? Magnet.Tree(receiver) : null;
        var worlds = pieces.Select(p => draper != null ? Magnet.Shaped(p, draper) : p.World()).ToList();
        var wBoxes = worlds.Select(w => w.GetBounds().Inflate(ContactGuard)).ToList();
        var contactParts = new List<int>();
        for (int i = 0; i < parts.Bodies.Count; i++)
            if (wBoxes.Any(b => b.Intersects(parts.Boxes[i]))) contactParts.Add(i);
        // Bodies clear of every insert skip the union and are appended unchanged afterwards.
        var otherParts = Enumerable.Range(0, parts.Bodies.Count).Except(contactParts)
            .Select(i => parts.Bodies[i]).ToList();

        for (int attempt = 0; attempt < MaxAttempts; attempt++)
        {
            var parents = new List<Mesh>();
            var trees = new List<Bvh>();
            foreach (int k in contactParts)
            {
                parents.Add(parts.Bodies[k]);
                trees.Add(parts.Trees[k]());
            }
            for (int i = 0; i < pieces.Count; i++)
            {
                // The first attempt uses the placed pose as is; later ones jitter more each time.
                parents.Add(attempt == 0 ? worlds[i] : Jittered(pieces[i], worlds[i], attempt));
                trees.Add(null);   // no prebuilt tree for inserts
            }
            var union = new UnionReport();
            // After 0.05 for the split, each attempt gets a third of 0.85 from 0.1: the second
            // runs from about 0.383 to 0.667.
            double p0 = 0.1 + 0.85 * attempt / MaxAttempts, span = 0.85 / MaxAttempts;
            var relay = progress == null ? null : new Relay(v => progress.Report(p0 + span * v));
            var body = MeshUnion.Union(parents, trees, report: union, progress: relay);
            report.Attempts = attempt + 1;
            // The report keeps the values of the last attempt only.
            report.Defects = union.Defects;
            report.Timings = union.Timings;
            if (union.Clean)
            {
                progress?.Report(1);
                if (otherParts.Count == 0) return body;
                var final = new Mesh();
                foreach (var part in otherParts) final.Append(part);
                final.Append(body);
                return final;
            }
        }

        // The union stayed unclean after every jitter: append the inserts to the receiver unfused
        // and mark the result as not exact.
        report.Exact = false;
        // The fallback appends the unjittered inserts to a copy of the whole receiver.
        var raw = receiver.Clone();
        foreach (var world in worlds) raw.Append(world);
        progress?.Report(1);
        return raw;
    }

    /// <summary>
    /// Keyed by mesh instance and held only while that instance is alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Mesh, ReceiverParts> _parts = [];

    /// <summary>The receiver as separate disconnected bodies, with their bounding boxes and trees, computed the first time only.</summary>
    private static ReceiverParts Parts(Mesh receiver) => _parts.GetValue(receiver, static m =>
    {
        var singles = Builder.GroupShells(MeshTools.SplitComponents(m));
        // A single body gets its tree from Magnet.Tree on each call rather than a cached one.
        if (singles.Count <= 1) return new ReceiverParts
        {
            Bodies = [m],
            Boxes = [m.GetBounds()],
            Trees = [() => Magnet.Tree(m)],
        };
        // One tree per body, built only the first time an insert touches it; most bodies never do.
        var trees = singles.Select(b => new Lazy<Bvh>(() => new Bvh(b),
            LazyThreadSafetyMode.ExecutionAndPublication)).ToArray();
        return new ReceiverParts
        {
            Bodies = singles,
            Boxes = singles.Select(b => b.GetBounds()).ToArray(),
            Trees = trees.Select(t => (Func<Bvh>)(() => t.Value)).ToArray(),
        };
    });

    private static Mesh Jittered(InsertedPiece piece, Mesh world, int attempt)
    {
        // 2 microradians per attempt about the piece's centre, plus a tiny shift per attempt: far under printing resolution.
        var axis = new Vec3(0.4123, -0.7311, 0.5437).Normalized();
        // Attempt 1 turns by 2e-6 rad, attempt 2 by 4e-6 rad.
        var turn = Quat.FromAxisAngle(axis, 2e-6 * attempt);
        // About 0.000024 units of shift per attempt; every insert moves the same way in a given
        // attempt.
        var shift = new Vec3(0.000017, -0.000011, 0.000013) * attempt;
        var point = piece.Center;
        var moved = world.Clone();
        moved.Transform(v => point + turn.Rotate(v - point) + shift);
        return moved;
    }

    private sealed class ReceiverParts
    {
        public required List<Mesh> Bodies { get; init; }
        public required Bounds[] Boxes { get; init; }
        public required Func<Bvh>[] Trees { get; init; }
    }

    /// <summary>Reports progress into a fixed slice of a larger operation.</summary>
    private sealed class Relay(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
