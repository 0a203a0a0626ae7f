using System.Collections.Generic;

namespace JalneLor.Licensing.Core
{
    /// <summary>
    /// A published price for a plan + interval.
    /// </summary>
    public sealed record CatalogPrice(
        string Interval,
        long AmountCents,
        string Currency);

    /// <summary>
    /// A feature flag granted by a plan, plus its usage cap (null = unlimited).
    /// *Reset* indicates when usage rolls over.
    /// </summary>
    public sealed record CatalogFeature(
        string Key,
        string Name,
        bool Allowed,
        long? Limit,
        string Reset);

    /// <summary>
    /// The full, public plan catalog.
    /// </summary>
    public sealed record CatalogPlan(
        string Code,
        string Name,
        int MaxDevices,
        List<CatalogPrice> Prices,
        List<CatalogFeature> Features,
        CatalogPrice? Lifetime = null)
    {
        /// <summary>The plan's grant of a feature; null when the plan does not list it.</summary>
        public CatalogFeature? Feature(string key) => Features?.FirstOrDefault(f => f.Key == key);

        /// <summary>Display text of a feature's allowance, e.g. « 20 exports STL par mois ».</summary>
        public string FeatureValue(string key, string label) => Feature(key) switch
        {
            null or { Allowed: false } => "sans " + label,
            { Limit: null } => label + " illimités",
            { Limit: var n, Reset: "month" } => $"{n} {label} par mois",
            { Limit: var n } => $"{n} {label}",
        };
    }

    /// <summary>A request to start a renewal / one-time checkout via the billing API.</summary>
    public sealed record CheckoutRequest(
        string Aud,
        string Plan,
        string Interval,
        string? Provider = null);

    /// <summary>The billing API replies with a hosted-checkout URL to redirect the user to.</summary>
    public sealed record BillingRedirect(string Url);
}
