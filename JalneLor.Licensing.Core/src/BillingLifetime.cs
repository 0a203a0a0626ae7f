namespace JalneLor.Licensing.Core
{
    /// <summary>
    /// One-shot (non-recurring) product: lifetime / perpetual access. There is no renewal,
    /// so it is not modelled through <see cref="BillingSubscription"/> (which adds a
    /// recurring cycle). It rides on the same <see cref="BillingSummary"/>.
    /// </summary>
    public sealed record BillingLifetime(
        string Plan,
        string Status,
        long SinceUnix,
        long AmountCents,
        string Currency);
}
