using System.Collections.Generic;

namespace JalneLor.Licensing.Core
{
    /// <summary>
    /// Billing overview: current subscription, invoices, lifetime purchase, payment methods,
    /// and whether the billing surfaces are available.
    /// </summary>
    public sealed record BillingSummary(
        bool Enabled,
        bool CanSubscribe,
        bool CanManage,
        BillingSubscription? Subscription,
        List<BillingInvoice> Invoices,
        BillingLifetime? Lifetime = null,
        bool CanBuyLifetime = false,
        IReadOnlyList<string>? Methods = null);
}
