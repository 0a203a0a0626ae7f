using System.Globalization;

namespace JalneLor.Licensing.Core.Updates;

/// <summary>
/// Numéros de version <c>M.m.p[.b]</c> des releases (p. ex. <c>1.13.0</c>, <c>1.6.8.3</c>),
/// comparés composante par composante après lecture numérique (pas lexicographique :
/// <c>1.10.0</c> &gt; <c>1.9.0</c>).
/// </summary>
public static class Versions
{
    public static bool TryParse(string? v, out int[] parts)
    {
        parts = new int[4];
        if (string.IsNullOrWhiteSpace(v)) return false;
        // les métadonnées de construction (« +sha ») et le pré-numéro (« -x ») sont ignorés
        var main = v.Trim();
        // Only a cut after the first character is applied. A leading '-' or '+' stays in place and
        // makes the first component fail to parse.
        var cut = main.IndexOfAny(new[] { '+', '-', ' ' });
        if (cut > 0) main = main[..cut];
        var raw = main.Split('.');
        if (raw.Length < 2 || raw.Length > 4) return false;
        for (var i = 0; i < raw.Length; i++)
            // pas de signe ni d'espaces : évite qu'« -1.10.0 » soit lu comme 1.10.0
            if (!int.TryParse(raw[i], NumberStyles.None, CultureInfo.InvariantCulture, out parts[i])
                || parts[i] > 99_999) return false;
        return true;
    }

    /// <summary>&lt;0 si <paramref name="a"/> &lt; <paramref name="b"/>.</summary>
    public static int Compare(string? a, string? b)
    {
        var okA = TryParse(a, out var pa);
        var okB = TryParse(b, out var pb);
        // A valid version sorts above an invalid one, and two invalid versions compare equal.
        if (!okA || !okB) return okA.CompareTo(okB); // un invalide est plus petit
        for (var i = 0; i < 4; i++)
        {
            if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
        }
        return 0;
    }

    /// <summary>Clé de tri textuelle à composantes à largeur fixe.</summary>
    public static string SortKey(string v)
    {
        if (!TryParse(v, out var p)) throw new FormatException("Numéro de version invalide : " + v);
        // Five digits match the 99999 cap, so ordinal order of keys equals numeric order: "1.10.0"
        // becomes "00001.00010.00000.00000".
        return string.Join(".", p.Select(x => x.ToString("D5", CultureInfo.InvariantCulture)));
    }

    /// <summary>Forme canonique (« 1.13.0.0 » → « 1.13.0 »).</summary>
    public static string Normalize(string v)
    {
        if (!TryParse(v, out var p)) throw new FormatException("Numéro de version invalide : " + v);
        return p[3] == 0 ? $"{p[0]}.{p[1]}.{p[2]}" : $"{p[0]}.{p[1]}.{p[2]}.{p[3]}";
    }
}
