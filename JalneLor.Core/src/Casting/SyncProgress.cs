namespace JalneLor.Core.Casting;

/// <summary>An <see cref="IProgress{T}" /> that hands each report straight to its callback on the
/// reporting thread.</summary>
public sealed class SyncProgress<T> : IProgress<T>
{
    private readonly Action<T> _report;

    public SyncProgress(Action<T> report) => _report = report;

    /// <summary>
    /// Runs the callback at once on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// the synchronization context it captured.
    /// </summary>
    public void Report(T value) => _report(value);
}
