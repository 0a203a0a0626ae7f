using System.Globalization;

namespace JalneLor.Core.I18n;

/// <summary>
/// Interface texts. The French source text is both the key and the format pattern; French is the
/// only language the program holds, so a text is shown as written, formatted with <see cref="Culture"/>.
/// </summary>
public static class Loc
{
    /// <summary>Language codes the program can show.</summary>
    public static IReadOnlyList<string> Supported { get; } = new[] { "fr" };

    /// <summary>Each supported language's name, in that language.</summary>
    public static IReadOnlyDictionary<string, string> Names { get; } = new Dictionary<string, string> { ["fr"] = "Français" };

    private static string _lang = "fr";

    /// <summary>Language in use; setting it to a code that <see cref="Parse"/> does not know keeps French.</summary>
    public static string Lang
    {
        get => _lang;
        set
        {
            _lang = Parse(value) ?? "fr";
            Culture = CultureInfo.GetCultureInfo(_lang == "fr" ? "fr-FR" : _lang);
        }
    }

    /// <summary>Culture of numbers and dates in the texts.</summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>The supported code named by <paramref name="text"/> (« fr », « FR », « fr-CA »), or null.</summary>
    public static string? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var code = text.Trim().Split('-', '_')[0].ToLowerInvariant();
        return Supported.Contains(code) ? code : null;
    }

    public static string T(string french) => french;

    public static string T(string french, params object?[] args) => string.Format(Culture, french, args);

    /// <summary>French plural mark: « s » past one.</summary>
    public static string Pl(long n) => n > 1 ? "s" : "";

    /// <summary>The text in every supported language (to recognise a name given in any of them).</summary>
    public static IEnumerable<string> Variants(string french) => Supported.Select(_ => french).Distinct();
}
