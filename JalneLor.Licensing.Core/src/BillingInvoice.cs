/*
 * Immutable invoice record: amounts are kept as long cents, the issue time as a Unix timestamp,
 * and the provider defaults to stripe.
 */
namespace JalneLor.Licensing.Core
{
    public sealed record BillingInvoice(
        string Number,
        string Status,
        long IssuedUnix,
        long TotalCents,
        long TaxCents,
        long RefundedCents,
        string Currency,
        string? HostedUrl,
        string? PdfUrl,
        string Provider = "stripe");
}
