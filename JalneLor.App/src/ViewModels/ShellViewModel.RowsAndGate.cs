using JalneLor.Core.I18n;

namespace JalneLor.App.ViewModels;

/// <summary>Élément de la galerie des projets enregistrés.</summary>
public sealed class ProjectItem
{
    public required string Path { get; init; }
    public required string Title { get; init; }
    public required string FileName { get; init; }
    public required string DateText { get; init; }
    public required string TabsText { get; init; }
    public System.Windows.Media.ImageSource? Thumbnail { get; init; }
    public bool IsRecovered { get; init; }
    /// <summary>Brouillon jamais enregistré : pas d'actions dédiées, il se gère depuis
    /// « Nouveau projet ».</summary>
    public bool IsNew { get; init; }

    /// <summary>Horodatage machine (tri).</summary>
    public DateTimeOffset SavedAt { get; init; }
}

partial class ShellViewModel
{
    /// <summary>Le titre et le texte peuvent changer selon la licence (Pro/Full).</summary>
    internal async Task Gate(JalneLor.Licensing.Client.Decision d, string? title = null)
    {
        // Message adapté à la cause du refus : pas connecté → « connectez-vous » (comme les
        // imports STL), sinon action absente du pack Full → son libellé (« Fonction du pack
        // Full »), pour ne pas inciter à se reconnecter.
        title ??= d.UpsellPlan == "full"
            ? Loc.T("Fonction du pack Full")
            : Loc.T("Action impossible");
        var info = License.Client?.State == JalneLor.Licensing.Core.LicenseState.NotActivated
            ? Loc.T("Connectez-vous (compte gratuit ou Full) pour utiliser les imports et exports.")
            : "";
        var r = await Ask(title, d.Reason, info,
            Loc.T("Voir mon compte et les offres"), "", Loc.T("Fermer"));
        if (r == "primary") await OpenAccount();
    }
}

/// <summary>Une ligne du dialogue : un fichier du cloud, formaté en liste.</summary>
public sealed class CloudRow
{
    public CloudRow(JalneLor.Licensing.Core.CloudFileInfo file) => File = file;
    public JalneLor.Licensing.Core.CloudFileInfo File { get; }
    public string Name => File.Name;
    public bool IsProject => File.Kind == "project";
    /// <summary>Type affiché en regard du nom ("STL" ou "Projet").</summary>
    public string KindText => IsProject ? Loc.T("Projet") : "STL";
    /// <summary>Sous-titre : taille, date, heure d'envoi (heure locale).</summary>
    public string Detail
    {
        get
        {
            var d = DateTimeOffset.FromUnixTimeSeconds(File.UpdatedUnix).ToLocalTime();
            return Loc.T("{0} · envoyé le {1} à {2}", ShellViewModel.Size(File.Size), d.ToString("dd/MM/yyyy", Loc.Culture), d.ToString("HH:mm", Loc.Culture));
        }
    }
    /// <summary>Bulle du bouton d'ouverture, selon qu'il va ramener un objet ou un projet.</summary>
    public string OpenTip => IsProject ? Loc.T("Télécharger le projet et l'ouvrir (ses onglets remplacent ceux de la fenêtre)")
                                       : Loc.T("Télécharger le STL et l'ouvrir dans un onglet (compte comme un import STL)");
}

public sealed record LanguageChoice(string Code, string Name);

public sealed class DialogModel
{
    public required string Title { get; init; }
    public required string Message { get; init; }
    public string Note { get; init; } = "";
    public string Primary { get; init; } = "";
    public string Secondary { get; init; } = "";
    public string Cancel { get; init; } = "";
    internal TaskCompletionSource<string> Done { get; } = new();
}

/// <summary>Une ligne du bloc d'informations de la mise à jour.</summary>
public sealed record ReleaseNoteLine(
    string Header,
    string? Summary,
    IReadOnlyList<string>? Features,
    IReadOnlyList<string>? Fixes,
    string? Notes);
