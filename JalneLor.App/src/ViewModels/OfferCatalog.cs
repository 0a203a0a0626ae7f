namespace JalneLor.App.ViewModels;

/// <summary>One buyable action on an offer.</summary>
public sealed record PriceAction(string Plan, string Interval, string Label, string? Aud = null);

/// <summary>An offer row with its prices, summary and buyable actions.</summary>
public sealed record OfferLine(string Name, string Prices, string Summary, bool IsCurrent, IReadOnlyList<PriceAction> Actions)
{ public bool HasActions => Actions.Count > 0; }
