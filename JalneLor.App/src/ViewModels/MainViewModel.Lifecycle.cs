/*
 * Holds the state of the casting workflow and wires the loaded project to the UI. The constructor
 * builds the nine timeline steps, loads a project or a demo ring, and then subscribes to its own
 * property changes and to the template features. LoadProject moves the handlers from the old
 * project to the new one: project properties, hollow settings, every feature collection and each
 * existing feature. It then resets selections, previews, simulations and history, and tells the
 * scene that everything changed. The collection handler re-subscribes added features, flags the
 * hollow as possibly outdated when needed, and drops the result and metal simulation. Release
 * removes the subscriptions and clears the events so the window can be collected.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Template for the next branches placed; the constructor hooks its edits to a UI refresh, as
    /// it does for the other New* templates.
    /// </summary>
    public Branch NewBranch { get; } = new() { Name = Loc.T("Prochaines branches"), Diameter = 1.5, Flare = 1.3 };

    /// <summary>
    /// Starts at HandleNone, so no handle is selected until the user picks one.
    /// </summary>
    [ObservableProperty] private int _selectedHandle = HandleNone;
    /// <summary>Tree direction shown in the pickers.</summary>
    public IReadOnlyList<string> TreeDirections { get; } =
    [
        Loc.T("Vers le bas (−Z)"), Loc.T("Vers le haut (+Z)"),
        Loc.T("Vers −Y"), Loc.T("Vers +Y"), Loc.T("Vers −X"), Loc.T("Vers +X"),
    ];
    /// <summary>Simulations running right now, for the indicator at the bottom of the window.</summary>
    public ObservableCollection<CalcJob> RunningCalcs { get; } = [];

    /// <summary>Simulations that finished lately, kept for the history.</summary>
    public ObservableCollection<CalcJob> FinishedCalcs { get; } = [];
    [ObservableProperty] private string _pillTitle = Loc.T("Tout est à jour");
    /// <summary>
    /// The pill starts idle, which matches the up-to-date title above it.
    /// </summary>
    [ObservableProperty] private string _pillState = "idle";

    // Running calculation tasks, kept so Undo/Redo can stop at once the one they
    // belong to instead of leaving it pegging the machine until it finishes.
    private readonly Dictionary<string, Task> _calcTasks = [];
    /// <summary>
    /// Settings and verdict texts for the metal simulation; the texts stay empty until a simulation
    /// fills them.
    /// </summary>
    [ObservableProperty] private double _metalLevel = 1;
    [ObservableProperty] private bool _metalVacuum = true;
    [ObservableProperty] private string _metalVerdict = "";
    [ObservableProperty] private string _metalLast = "";
    [ObservableProperty] private string _metalAdviceTitle = "";

    /// <summary>What to change to fix the problems the simulation sees.</summary>
    public ObservableCollection<MetalAdvice> MetalAdvices { get; } = [];

    /// <summary>
    /// Initialised before the constructor runs, so the first LoadProject call detaches handlers
    /// from this empty project, which were never attached; removing an absent handler does nothing.
    /// </summary>
    public CastingProject Project { get; private set; } = new();

    /// <summary>
    /// Filled by AddStep in timeline order, so index 0 is always the Modele step.
    /// </summary>
    public ObservableCollection<StepItem> Steps { get; } = [];

    [ObservableProperty] private bool _showFeatures = true;

    /// <summary>Toast text, shown as a pill under the toolbar.</summary>
    [ObservableProperty] private string _toast = "";

    [ObservableProperty] private Alloy _selectedAlloy = Alloys.Default;

    // ===== Cut =====
    public ObservableCollection<CutPartRow> CutParts { get; } = [];
    /// <summary>
    /// Cut planes are placed along Z unless the user picks another axis.
    /// </summary>
    [ObservableProperty] private string _newCutAxis = "Z";


    [ObservableProperty] private bool _showResult = true;
    [ObservableProperty] private string _resultSummary = "";
    [ObservableProperty] private string _resultNotes = "";
    public ObservableCollection<PartRow> PartRows { get; } = [];

    /// <summary>Gem presets as colours, for the Sertis swatch picker.</summary>
    public IReadOnlyList<GemSwatch> GemSwatches { get; } =
        Gems.Palette.Select(p => new GemSwatch(p.Name, p.Hex)).ToList();

    private double _gemSat = 0.75, _gemLight = 0.5;

    /// <summary>
    /// Undo states are a list while redo states are a stack. LoadProject calls ResetHistory after a
    /// load, so history is rebuilt for each project.
    /// </summary>
    private readonly List<ProjectState> _undo = [];
    private readonly Stack<ProjectState> _redo = [];
    [ObservableProperty] private string _undoTip = Loc.T("Rien à annuler");
    [ObservableProperty] private string _redoTip = Loc.T("Rien à rétablir");

    public DrillHole NewHole { get; } = new() { Name = Loc.T("Prochains trous") };

    [ObservableProperty] private int _hollowQuality = 1;

    /// <summary>How much weight removing the inside saves.</summary>
    [ObservableProperty] private string _hollowGain = "";

    private double _attraction = 1.5;
    private int _ringAxis = -1;

    /// <summary>What to change to fix the problems the simulation sees.</summary>
    public ObservableCollection<SimAdvice> SimAdvices { get; } = [];
    [ObservableProperty] private bool _vacuum = true;
    [ObservableProperty] private double _plasterLevel = 1;
    public Sprue NewSprue { get; } = new() { Name = Loc.T("Prochaines tiges"), Diameter = 2.5, Length = 7 };

    /// <summary>
    /// The 0 entry lets a stone seat have no prongs.
    /// </summary>
    public IReadOnlyList<int> ProngCounts { get; } = [0, 2, 3, 4, 5, 6, 8];
    /// <summary>
    /// Built by CreateDefaultStone rather than inline, unlike the other templates.
    /// </summary>
    public StoneSeat NewStone { get; } = CreateDefaultStone();
    public PaveZone NewPave { get; } = new() { Name = Loc.T("Prochains pavés") };
    [ObservableProperty] private bool _keepProportions = true;
    private readonly Stopwatch _busyClock = new();

    private readonly List<BackgroundJob> _jobs = [];

    [ObservableProperty] private string _backgroundText = "";
    /// <summary>
    /// Progress over the nine steps added in the constructor; it starts at none done.
    /// </summary>
    [ObservableProperty] private string _journeyText = "0/9";

    /// <summary>
    /// Tile opened by default for each step. Simulation and Coulee both open "resultat", and every
    /// Step added in the constructor has an entry.
    /// </summary>
    private readonly Dictionary<Step, string> _openTiles = new()
    {
        [Step.Modele] = "inserts",
        [Step.Evidage] = "paroi",
        [Step.Nids] = "nids",
        [Step.Sertis] = "pierres",
        [Step.Decoupe] = "plans",
        [Step.Tiges] = "tiges",
        [Step.Simulation] = "resultat",
        [Step.Coulee] = "resultat",
        [Step.Export] = "fichiers",
    };

    [ObservableProperty] private string _inspector = "";
    [ObservableProperty] private string _inspectorTitle = "";
    public VentPatch NewVent { get; } = new() { Name = Loc.T("Prochains nids") };
    /// <summary>Sides a vent patch can be placed on. "Inside the ring" is the one nothing else can reach: a band on the inner wall.</summary>
    public IReadOnlyList<(HiddenSide Side, string Label)> HiddenSides { get; } =
    [
        (HiddenSide.Dessous, Loc.T("Dessous")),
        (HiddenSide.Dessus, Loc.T("Dessus")),
        (HiddenSide.VersLeCentre, Loc.T("Vers l'intérieur (bague)")),
        (HiddenSide.Arriere, Loc.T("Arrière")),
        (HiddenSide.Avant, Loc.T("Avant")),
        (HiddenSide.Gauche, Loc.T("Gauche")),
        (HiddenSide.Droite, Loc.T("Droite")),
    ];
    [ObservableProperty] private string _ventPreviewStatus = "";
    [ObservableProperty] private string _sectionAxis = "Y";
    [ObservableProperty] private string _viewStatus = "";
    private int _previewVersion = -1;

    /// <summary>
    /// Order matters here. Steps are created first, then the project is loaded, and only after that
    /// is OnSelfChanged attached.
    /// </summary>
    public MainViewModel(CastingProject? project)
    {
        // Step numbers are passed as display strings, not derived from the enum, so they must be
        // kept in step with the order of these calls.
        AddStep(Step.Modele, "1", Loc.T("Modèle"), Loc.T("Modèle"),
            Loc.T("Ouvrez la pièce, réglez sa taille et ajoutez des pièces aimantées (bélière, motif, initiale)."),
            Loc.T("Ouvrir la pièce et la mettre à la bonne taille."));
        AddStep(Step.Evidage, "2", Loc.T("Évidage"), Loc.T("Évidage"),
            Loc.T("Videz l'intérieur en gardant une paroi régulière : moins de métal, et le plâtre entre par les nids."),
            Loc.T("Vider l'intérieur pour couler moins de métal."));
        AddStep(Step.Nids, "3", Loc.T("Nids d'abeille"), Loc.T("Nids"),
            Loc.T("Ouvertures en alvéoles qui laissent entrer le plâtre dans le creux, de préférence sur une face cachée."),
            Loc.T("Ouvrir des alvéoles pour que le plâtre entre dans le creux."));
        AddStep(Step.Sertis, "4", Loc.T("Sertis"), Loc.T("Sertis"),
            Loc.T("Logements des pierres avec griffes ou grains, creusés dans la pièce à l'écran."),
            Loc.T("Creuser les logements des pierres."));
        AddStep(Step.Decoupe, "5", Loc.T("Découpe en parties"), Loc.T("Découpe"),
            Loc.T("Séparez la pièce en parties imprimées et coulées séparément ; percez des trous d'assemblage."),
            Loc.T("Séparer la pièce en parties si besoin."));
        AddStep(Step.Tiges, "6", Loc.T("Tiges de coulée"), Loc.T("Tiges"),
            Loc.T("Les tiges amènent le métal : sur les parties épaisses, loin des sertis, tournées vers l'arbre."),
            Loc.T("Placer les tiges qui amènent le métal."));
        AddStep(Step.Simulation, "7", Loc.T("Simulation plâtre"), Loc.T("Plâtre"),
            Loc.T("Le cylindre se remplit de plâtre : on vérifie qu'il pénètre partout dans la pièce évidée."),
            Loc.T("Vérifier que le plâtre entre partout."));
        AddStep(Step.Coulee, "8", Loc.T("Coulée du métal"), Loc.T("Métal"),
            Loc.T("Le cylindre est retourné : le métal entre par les tiges. On repère les zones mal nourries."),
            Loc.T("Voir comment le métal remplit la pièce."));
        AddStep(Step.Export, "9", Loc.T("Export"), Loc.T("Export"),
            Loc.T("Construisez la pièce finale (évidage, nids, sertis, tiges), puis enregistrez chaque partie en STL."),
            Loc.T("Construire la pièce finale et l'enregistrer."));
        // The IsSelected handler from AddStep sets CurrentStep to Modele here. This happens before
        // OnSelfChanged is attached, so that handler does not see this first change.
        Steps[0].IsSelected = true;

        // With no project given, a demo ring is loaded so the screen always has a model to show.
        LoadProject(project ?? new CastingProject { Source = Primitives.DemoRing() });
        // Attached after loading, so the many property changes made by LoadProject do not reach
        // OnSelfChanged.
        PropertyChanged += OnSelfChanged;

        // Editing any template (the next stone, pave, vent, hole, sprue or branch) only queues a
        // UI refresh. It does not touch the project, because templates are not part of it.
        foreach (var f in new PlacedFeature[] { NewStone, NewPave, NewVent, NewHole, NewSprue, NewBranch })
            f.PropertyChanged += (_, _) => QueueUiRefresh();

        // Runs one refresh so the UI reflects the loaded project without waiting for a change.
        QueueUiRefresh();
    }

    /// <summary>Drops every handler that would keep this window and its 3D scene alive.</summary>
    public void Release()
    {
        // Calculations are stopped first, before the project handlers are removed.
        CancelAllCalcs();
        Project.PropertyChanged -= OnProjectChanged;
        Project.Hollow.PropertyChanged -= OnHollowSettingsChanged;
        foreach (var c in Collections(Project)) c.CollectionChanged -= OnFeaturesChanged;
        foreach (var f in Project.AllFeatures()) f.PropertyChanged -= OnFeatureEdited;
        FinalOn = false;
        // Nulling the events drops every subscriber at once; any outside handler on them stops
        // receiving calls.
        SceneChanged = null;
        FeatureEdited = null;
        StateChanged = null;
    }

    /// <summary>Icon name for a timeline step.</summary>
    public static string StepIcon(Step s) => s switch
    {
        Step.Modele => "cube",
        Step.Evidage => "hollow",
        Step.Nids => "hex",
        Step.Sertis => "gem",
        Step.Decoupe => "scissors",
        Step.Tiges => "sprue",
        Step.Simulation => "plaster",
        Step.Coulee => "drop",
        _ => "download",
    };

    /// <summary>
    /// Builds one timeline entry and makes its selection drive CurrentStep.
    /// </summary>
    private void AddStep(Step s, string number, string title, string shortTitle, string purpose, string teaser)
    {
        var item = new StepItem
        {
            Step = s,
            Number = number,
            Title = title,
            Short = shortTitle,
            Icon = StepIcon(s),
            Purpose = purpose,
            Teaser = teaser,
        };
        item.PropertyChanged += (_, e) =>
        {
            // Only a selection becoming true sets the step; deselecting an item leaves CurrentStep
            // unchanged.
            if (e.PropertyName == nameof(StepItem.IsSelected) && item.IsSelected)
                CurrentStep = item.Step;
        };
        Steps.Add(item);
    }

    /// <summary>True when the current step places markers on the model.</summary>
    public bool CanPlace => CurrentStep is Step.Nids or Step.Sertis or Step.Decoupe or Step.Tiges;

    /// <summary>What the current placement will do, shown under the tool.</summary>
    public string PlacementHint => !IsPlacing ? "" : CurrentStep switch
    {
        Step.Nids => Loc.T("Cliquez sur la pièce pour poser un nid d'abeille"),
        Step.Sertis => PaveMode ? Loc.T("Cliquez sur la pièce pour poser une zone de pavé") : Loc.T("Cliquez sur la pièce pour poser une pierre"),
        Step.Decoupe => HoleMode ? Loc.T("Cliquez sur la pièce là où percer un trou") : Loc.T("Cliquez sur la pièce pour placer un plan de coupe"),
        Step.Tiges => BranchMode && SelectedBranch is { } b
            ? Loc.T("Cliquez là où la ramification de {0} arrive sur la pièce", b.Name)
            : BranchMode ? Loc.T("Cliquez sur la pièce là où la branche doit arriver")
                         : Loc.T("Cliquez sur la pièce pour fixer une tige de coulée"),
        _ => "",
    };

    /// <summary>
    /// Swaps in a new project. The order is: stop calculations, move handlers, clear derived state,
    /// recompute flags, then notify the scene once with every change kind.
    /// </summary>
    private void LoadProject(CastingProject p)
    {
        // Calculations belong to the outgoing project, so they are cancelled before it is
        // replaced.
        CancelAllCalcs();
        if (Project is not null)
        {
            Project.Hollow.PropertyChanged -= OnHollowSettingsChanged;
            Project.PropertyChanged -= OnProjectChanged;
            foreach (var c in Collections(Project)) c.CollectionChanged -= OnFeaturesChanged;
        }
        Project = p;
        Project.PropertyChanged += OnProjectChanged;
        Project.Hollow.PropertyChanged += OnHollowSettingsChanged;
        foreach (var c in Collections(Project)) c.CollectionChanged += OnFeaturesChanged;
        // Features already in the project get the edit handler here; features added later get it
        // in OnFeaturesChanged.
        foreach (var f in Project.AllFeatures()) f.PropertyChanged += OnFeatureEdited;

        ResetProbe();
        // Clears the pending part undo and its label so they cannot apply to the new project.
        _partUndo = null; UndoPartText = "";
        FinalPreview = null;
        SectionOffset = 0;
        ModelChanged();
        // Simulations and results computed for the previous project are dropped; the new one
        // starts without any.
        Simulation = null; MetalSim = null;
        Result = null; CutPreview = null;
        RefreshCutApplied();
        SelectedVent = null; SelectedStone = null; SelectedPave = null;
        SelectedCut = null; SelectedHole = null; SelectedSprue = null; SelectedBranch = null;
        // A source with zero triangles counts as no model.
        HasModel = p.Source.TriangleCount > 0;
        // Remember the size at which this was laid out.
        if (HasModel && p.OriginalDiagonal <= 0) p.OriginalDiagonal = p.BaseModel.GetBounds().Size.Length;
        // Project has a private setter without notification, so its dependants are raised by hand.
        OnPropertyChanged(nameof(Project));
        OnPropertyChanged(nameof(Hollow));
        OnPropertyChanged(nameof(HiddenSideLabel));
        OnPropertyChanged(nameof(TreeDirection));
        // The hollow is flagged as stale only when it is enabled, has no computed data and there
        // is a model. For example, an enabled hollow loaded with no HollowData on a ring with
        // triangles is stale, but the same project with an empty source is not.
        HollowStale = p.Hollow.Enabled && p.HollowData is null && HasModel;
        ForgetStale();
        // Bumping the vent and pave counters marks any earlier vent and pave state as older than
        // this load.
        _ventVersion++;
        _paveVersion++;
        RefreshInfo();
        RefreshHollowInfo();
        RefreshStoneItems();
        ResetInsertState();
        // The magnet is warmed only when the project already has inserts.
        if (p.Inserts.Count > 0) WarmMagnet();
        RefreshSteps();
        ResetHistory();
        // Every scene layer is redrawn and the view zooms to fit the newly loaded model.
        Notify(SceneChange.Model | SceneChange.Inner | SceneChange.Features
             | SceneChange.Simulation | SceneChange.Result | SceneChange.CutPreview | SceneChange.ZoomExtents);
    }

    /// <summary>
    /// The seven feature collections. Attach and detach both go through this method, so a
    /// collection added here is handled on both sides.
    /// </summary>
    private static IEnumerable<INotifyCollectionChanged> Collections(CastingProject p)
        => new INotifyCollectionChanged[] { p.Vents, p.Stones, p.Paves, p.Cuts, p.Holes, p.Sprues, p.Branches };

    private void OnProjectChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new source or new hollow data resets the probe; any project property change still
        // marks the model changed.
        if (e.PropertyName is nameof(CastingProject.HollowData) or nameof(CastingProject.Source)) ResetProbe();
        ModelChanged();
        // Only a change of HollowData raises StateChanged.
        if (e.PropertyName == nameof(CastingProject.HollowData)) RaiseStateChanged();
    }

    private void OnHollowSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        ModelChanged();
        // Any hollow setting edit both marks the model changed and lets the hollow be checked for
        // staleness.
        HollowMayHaveChanged();
    }

    private void OnFeaturesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Handlers are moved before the bulk check, so features added during a bulk operation
        // still get edit tracking.
        if (e.NewItems is not null) foreach (PlacedFeature f in e.NewItems) f.PropertyChanged += OnFeatureEdited;
        if (e.OldItems is not null) foreach (PlacedFeature f in e.OldItems) f.PropertyChanged -= OnFeatureEdited;
        // During bulk changes, only the handler bookkeeping above runs; the refresh work below is
        // skipped.
        if (_bulk) return;
        // Changing sprues prunes branches and updates HasSprues, since branches depend on the
        // sprues that exist.
        if (sender == Project.Sprues) { PruneBranches(); OnPropertyChanged(nameof(HasSprues)); }
        ModelChanged();
        // Holes affect the hollow only when a sleeved hole is added or removed, or on Reset, which
        // carries no item lists to check. For example, adding a hole with Sleeve false skips this
        // step, while any change to stones, paves, sprues or branches always runs it.
        if (sender == Project.Stones || sender == Project.Paves
            || (sender == Project.Holes && (e.NewItems?.OfType<DrillHole>().Any(h => h.Sleeve) == true || e.OldItems?.OfType<DrillHole>().Any(h => h.Sleeve) == true
                || e.Action == NotifyCollectionChangedAction.Reset))
            || sender == Project.Sprues || sender == Project.Branches)
            HollowMayHaveChanged();
        if (sender == Project.Stones || sender == Project.Paves) RefreshStoneItems();
        if (sender == Project.Cuts) RefreshCutApplied();
        // The vent counter always changes, but the vent info is refreshed only while a vent is
        // selected.
        if (sender == Project.Vents) { _ventVersion++; if (SelectedVent is not null) RefreshVentInfo(); }
        if (sender == Project.Paves) { _paveVersion++; OnPropertyChanged(nameof(PaveInfo)); }
        Result = null; MetalSim = null; // the parts change, so do the result and the metal
        // After features change, the steps and then the scene features are refreshed.
        RefreshSteps();
        Notify(SceneChange.Features);
    }
}
