using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;

namespace JalneLor.App.ViewModels;

/// <summary>The Export step: the final piece built and saved as STL, gated by the pack's exports.</summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>The built piece's figures and its parts for the Export step.</summary>
    void RefreshExportInfo()
    {
        PartRows.Clear();
        if (Result is not { } r) { ResultSummary = ""; ResultNotes = ""; return; }
        ResultSummary = Loc.T("{0} g en {1}", Fr.N(SelectedAlloy.Grams(r.Volume), 2), SelectedAlloy.Label)
            + (r.Parts.Count > 1 ? Loc.T(" · {0} parties", r.Parts.Count) : "")
            + Loc.T(" · {0} mm³", Fr.N(r.Volume, 1));
        ResultNotes = string.Join("\n", r.Notes);
        for (int i = 0; i < r.Parts.Count; i++)
        {
            var part = r.Parts[i];
            PartRows.Add(new PartRow
            {
                Part = part, Name = part.Name, ColorIndex = i,
                Volume = Loc.T("{0} mm³", Fr.N(part.Volume, 1)),
                Weight = Fr.N(SelectedAlloy.Grams(part.Volume), 2) + " g",
                Detail = Loc.T("{0} tige{1}", part.Sprues.Count, Loc.Pl(part.Sprues.Count)),
            });
        }
    }

    /// <summary>
    /// Builds the final piece and saves it as binary STL where the user chooses: one file, or one per part
    /// beside it. An export uses one unit of the pack, taken before the work starts.
    /// </summary>
    [RelayCommand]
    private async Task ExportStl()
    {
        if (!HasModel || IsBusy || !HasRemaining("stl.export", Loc.T("Exports STL"))) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = Loc.T("Modèles STL (*.stl)|*.stl"),
            FileName = ModelName + ".stl",
            Title = Loc.T("Enregistrer la pièce finale en STL"),
        };
        if (dlg.ShowDialog() != true) return;
        if (Hollow.Enabled && !await EnsureHollowAsync()) return;
        if (!await Consume("stl.export")) return;
        var snap = Project.Snapshot();
        var path = dlg.FileName;
        var built = await RunBusyAsync(Loc.T("Construction de la pièce finale"), p =>
        {
            var r = Builder.Build(snap, p);
            p.Report((Loc.T("Enregistrement des STL"), 0.95));
            if (r.Parts.Count == 1) StlIO.SaveBinary(r.Parts[0].Mesh, path);
            else
                for (int i = 0; i < r.Parts.Count; i++)
                    StlIO.SaveBinary(r.Parts[i].Mesh, Path.Combine(Path.GetDirectoryName(path) ?? "",
                        Path.GetFileNameWithoutExtension(path) + "_" + (i + 1) + ".stl"));
            return r;
        });
        if (built is null) return;
        Result = built;
        ShowResult = true;
        MarkExported();
        ShowToast(built.Parts.Count == 1 ? Loc.T("Pièce enregistrée : {0}", path)
            : Loc.T("{0} parties enregistrées à côté de {1}", built.Parts.Count, path), 4500);
    }
}
