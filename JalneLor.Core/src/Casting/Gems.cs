/*
 * Gems holds a fixed palette pairing localized stone names with hex colours, and NameOf maps a
 * stored colour back to its display name.
 */
namespace JalneLor.Core.Casting;

using JalneLor.Core.I18n;

/// <summary>
/// Palette des pierres : diamants et pierres de couleur.
/// </summary>
public static class Gems
{
    /// <summary>
    /// Matches the first palette entry, so NameOf names a new stone's colour without a fallback.
    /// </summary>
    public const string Default = "#F4F8FF";

    /// <summary>
    /// Each Loc.T call runs once, when the static field is initialized.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string Hex)> Palette =
    [
        (Loc.T("Diamant"), "#F4F8FF"),
        (Loc.T("Diamant jaune"), "#FFE45C"),
        (Loc.T("Diamant champagne"), "#E8C79A"),
        (Loc.T("Diamant noir"), "#24262B"),
        (Loc.T("Rubis"), "#D3123C"),
        (Loc.T("Saphir"), "#1B4FD8"),
        (Loc.T("Émeraude"), "#0E9F5B"),
        (Loc.T("Améthyste"), "#9B4DE0"),
        (Loc.T("Citrine"), "#F2A516"),
        (Loc.T("Topaze bleue"), "#5CC8F2"),
        (Loc.T("Aigue-marine"), "#8FE3E6"),
        (Loc.T("Péridot"), "#A6D63A"),
        (Loc.T("Grenat"), "#7A1028"),
        (Loc.T("Tourmaline rose"), "#F45FA0"),
        (Loc.T("Morganite"), "#F7B9B0"),
        (Loc.T("Tanzanite"), "#5B4BD6")
    ];

    /// <summary>
    /// Hex comparison ignores case. With no match, FirstOrDefault yields a default tuple whose Name
    /// is null, so the custom-colour label is returned.
    /// </summary>
    public static string NameOf(string color)
        => Palette.FirstOrDefault(p =>
            string.Equals(p.Hex, color, StringComparison.OrdinalIgnoreCase)).Name
           ?? Loc.T("Couleur personnalisée");
}
