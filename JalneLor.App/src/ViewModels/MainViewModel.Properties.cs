using System.Windows;
using System.Windows.Media.Media3D;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneLor.Core.Geometry;
using JalneLor.Core.Casting;
using JalneLor.Core.I18n;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    public partial string GoldDetail { get; set; } = "";

    [ObservableProperty]
    public partial string GoldInjected { get; set; } = "";

    // true = parede segura → card ciano (`ok`); false = crítico → vermelho (`warn`)
    [ObservableProperty]
    public partial bool MetalOk { get; set; } = true;

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string BusyText { get; set; } = "";

    // pct real 0..1 pra barra dos processos longos (step 3); -1 = indeterminado.
    [ObservableProperty]
    public partial double BusyProgress { get; set; } = -1;

    // Estados do picking de stones no viewport (geometria/WPF fica no code-behind).
    [ObservableProperty]
    public partial bool IsPlacing { get; set; }

    // X-ray: arestas escuras por cima na tela de stones/sprues (geometria - code-behind).
    [ObservableProperty]
    public partial bool XRay { get; set; }

    // Toast do export: esmeralda + feedback tátil quando conclui.
    [ObservableProperty]
    public partial bool ToastDone { get; set; }

    // Metadados do modelo aberto (QW-3): nome/dims/tris/peso e aviso de sanitize.
    [ObservableProperty]
    public partial string ModelName { get; set; } = "";

    [ObservableProperty]
    public partial string Dimensions { get; set; } = "";

    [ObservableProperty]
    public partial string TriangleInfo { get; set; } = "";

    [ObservableProperty]
    public partial string VolumeInfo { get; set; } = "";

    [ObservableProperty]
    public partial string WeightInfo { get; set; } = "";

    [ObservableProperty]
    public partial string ModelWarning { get; set; } = "";
    /// <summary>
    /// Starts false while the model metadata strings start as "", so views bound to them show
    /// blanks until these are assigned.
    /// </summary>
    [ObservableProperty]
    public partial bool HasModel { get; set; }

    // ---- tabs (step 3 = Vazamento & Vácuo; step 4 = Caixa; step 5 = Embutir) ----
    [ObservableProperty]
    public partial bool IsActiveTab { get; set; }

    // Undo (cut/feature) exibido na área do viewport do step ativo.
    [ObservableProperty]
    public partial string ToastActionLabel { get; set; } = "";

    // Texto robusto do undo no viewport: "Desfazer: Corte +Z" com destaque no eixo.
    [ObservableProperty]
    public partial string UndoPartText { get; set; } = "";

    [ObservableProperty]
    public partial CutPlane SelectedCut { get; set; }

    /// <summary>
    /// Replacing the list raises change notification, but editing the inner lists in place does
    /// not. Assigning the same list again also stays silent, because the generated setter skips
    /// values equal to the current one, which for a list means the same reference. Readers must
    /// handle null.
    /// </summary>
    [ObservableProperty]
    public partial System.Collections.Generic.List<System.Collections.Generic.List<Mesh>>? CutPreview { get; set; }

    // Resumo das peças do corte que será desfeito.
    [ObservableProperty]
    public partial string CutSummary { get; set; } = "";

    [ObservableProperty]
    public partial BuildResult Result { get; set; }
    [ObservableProperty]
    public partial bool SimulateStones { get; set; }
}
