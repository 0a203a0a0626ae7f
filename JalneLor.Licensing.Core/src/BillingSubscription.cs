/*
 * Immutable subscription record with value equality: the amount is in long cents, trial and end
 * times are nullable, and the provider defaults to stripe.
 */
namespace JalneLor.Licensing.Core
{
    public sealed record BillingSubscription(
        string Plan,
        string Status,
        string Interval,
        long AmountCents,
        string Currency,
        long CurrentPeriodEndUnix,
        bool CancelAtPeriodEnd,
        long? TrialEndUnix,
        long? EndedAtUnix,
        string Provider = "stripe");
}
