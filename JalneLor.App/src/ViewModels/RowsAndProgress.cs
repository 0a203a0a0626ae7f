using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Media.Media3D;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace JalneLor.App.ViewModels;

/// <summary>One cut, hollow or layout state.</summary>
internal sealed record PartUndo(
    Mesh? Source, HollowResult? Hollow, List<CutPlane> Cuts, List<(Vec3 p, Vec3 n)> Applied,
    List<VentPatch> Vents, List<StoneSeat> Stones, List<PaveZone> Paves, List<DrillHole> Holes,
    List<Sprue> Sprues, List<Branch> Branches, string PartName, MainViewModel Tab,
    bool? HollowEnabled = null, bool Lid = false)
{
    /// <summary>Mesh with receiver at the moment (built later) and the attached inserts (copied then).</summary>
    public Mesh? Receiver { get; init; }
    public IReadOnlyList<InsertedPiece> Inserts { get; init; } = [];
}

/// <summary>A part in the list — enough for the panel, the viewport and exports.</summary>
public sealed class PartRow
{
    public required Part Part { get; init; }
    public required string Name { get; init; }
    public required string Volume { get; init; }
    public required string Weight { get; init; }
    public required string Detail { get; init; }
    public required int ColorIndex { get; init; }
}

/// <summary>A stone the user can fit. The colour drives the swatches in the
/// calculator — it is indicative (a clear stone reads translucent pale, a dark one
/// close to black), not a precise spectral rendering.</summary>
public sealed class GemSwatch
{
    public GemSwatch(string name, string color)
    {
        Name = name;
        Color = color;
        // An unrecognised colour string makes this constructor throw.
        var b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        // A frozen brush can be shared across threads and by many swatches.
        b.Freeze();
        Brush = b;
    }
    public string Name { get; }
    public string Color { get; }
    public System.Windows.Media.Brush Brush { get; }
}

public sealed record InsertRow(Guid Id, string Name, string Status, bool Attached);

public sealed record SimAdvice(string Number, string Title, string Text, bool IsProblem);

/// <summary>A <see cref="IProgress{T}"/> that invokes the callback inline —
/// suitable for milestone reports (a handful, from a long-running solver) where
/// standard Progress marshalling would either allocate per report or drop the last one.</summary>
public sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// The callback runs on the reporting thread, so it must be thread-safe itself.
    /// </summary>
    public void Report(T value) => report(value);
}
/// <summary>Wraps the progress the Calculate dialog hands in: the token is
/// consulted every time the worker publishes, so a Cancel reaches the worker
/// even though it does not carry the token (cancellation stays cooperative).</summary>
internal sealed class CancellableProgress(IProgress<(string Message, double Fraction)> inner,
    CancellationToken token) : IProgress<(string Message, double Fraction)>
{
    public void Report((string Message, double Fraction) value)
    {
        // This throws OperationCanceledException inside the worker's own Report call, which
        // unwinds the worker.
        token.ThrowIfCancellationRequested();
        inner.Report(value);
    }
}

/// <summary>Applies a progress stream at UI-friendly cadence: the latest value
/// seen is delivered at most every <see cref="MinTicks"/> ticks (~100 ms),
/// with calls coalesced — a per-element loop can report hundreds of thousands
/// of times per second and an update per call would flood the UI thread.</summary>
internal sealed class ThrottledProgress<T> : IProgress<T>
{
    /// <summary>~10 Hz. Thirty pushes a second of layout/render work on the UI
    /// thread through a heavy scene; the worker keeps running regardless, so
    /// capping what the screen shows costs no throughput.</summary>
    private static readonly long MinTicks = System.Diagnostics.Stopwatch.Frequency / 10;
    private readonly SynchronizationContext _ui;
    private readonly Action<T> _apply;
    private readonly object _gate = new();
    private T _latest = default!;
    private int _pending;
    private long _last;
    public ThrottledProgress(Action<T> apply)
    {
        // With no current context (no UI thread), the plain context posts to the thread pool.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        _apply = apply;
    }
    public void Report(T value)
    {
        lock (_gate) _latest = value;
        // Only the first report after a flush schedules delivery. Later ones just overwrite the
        // latest value, which is how calls coalesce.
        if (Interlocked.Exchange(ref _pending, 1) == 1) return;
        // The wait is measured from the last flush. If that was 40 ms ago, delivery waits about 60
        // ms. On the very first report the last flush is still zero, so delivery is immediate.
        var wait = Interlocked.Read(ref _last) + MinTicks - System.Diagnostics.Stopwatch.GetTimestamp();
        if (wait <= 0) _ui.Post(Flush, null);
        else Task.Delay(TimeSpan.FromSeconds(wait / (double)System.Diagnostics.Stopwatch.Frequency))
            .ContinueWith(_ => _ui.Post(Flush, null), TaskScheduler.Default);
    }
    private void Flush(object? _)
    {
        // Clearing the flag before reading the latest value means a report that races with this
        // flush schedules another one, so its value is never lost.
        Volatile.Write(ref _pending, 0);
        Interlocked.Exchange(ref _last, System.Diagnostics.Stopwatch.GetTimestamp());
        T v; lock (_gate) v = _latest;
        _apply(v);
    }
}
