/*
 * Holds the static state and helpers shared by every MainViewModel instance: a per-type property
 * cache, per-mesh caches held in weak tables, and a version string read from the assembly. It also
 * formats feed-zone text lines. It defines ProjectState, a snapshot of one project's mesh, cuts
 * and placed features, and BackgroundJob, a disposable token that unregisters itself from its
 * owner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Caches one PropertyInfo array per Type; the concurrent dictionary lets several threads read
    /// and add entries without extra locking.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> _settable = new();
    public static readonly Vec3[] RingAxes = [Vec3.UnitX, Vec3.UnitY, Vec3.UnitZ];

    // Statistiques, calculs en cours et volumes, mémorisés par maillage sans le retenir.
    private static readonly ConditionalWeakTable<Mesh, ModelStats> _stats = new();
    private static readonly ConditionalWeakTable<Mesh, Task<ModelStats>> _statsRunning = new();
    /// <summary>
    /// ConditionalWeakTable only accepts reference-type values, so each double volume is wrapped in
    /// a StrongBox.
    /// </summary>
    private static readonly ConditionalWeakTable<Mesh, StrongBox<double>> _pieceVolumes = new();

    /// <summary>
    /// Noms des onglets d'outils de conception: «Tile» + nom de clé.
    /// Un onglet de plus est pris en compte automatiquement.
    /// </summary>
    public static readonly string[] TileNames =
        [.. typeof(MainViewModel).GetProperties()
          .Where(p => p.Name.StartsWith("Tile", StringComparison.Ordinal) && p.Name != nameof(TileNames))
          .Select(p => p.Name)];

    /// <summary>
    /// Builds Version once, before the class is first used.
    /// </summary>
    static MainViewModel()
    {
        var version = typeof(MainViewModel).Assembly.GetName().Version;
        Version = version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    // Version produit, dérivée de l'assembly — jamais figée.
    public static string Version { get; }

    /// <summary>
    /// The zero-based index is shown one-based, so index 0 prints as "Zone 1".
    /// </summary>
    internal static string ZoneLine(FeedZone zone, int index) =>
        Loc.T("• Zone {0} : {1} mm³, {2}", index + 1, Fr.N(zone.Volume, 1), zone.Where);

    /// <summary>
    /// Climbs below 0.5 give an empty string: 0.4 adds nothing, while 0.5 appends the climb note.
    /// </summary>
    internal static string ClimbNote(FeedZone zone) =>
        zone.Climb >= 0.5 ? Loc.T(", {0} mm à remonter", Fr.N(zone.Climb, 1)) : "";

    // État complet du projet à un instant donné: maillage, coupes appliquées, évidement et empreintes placées.
    private sealed class ProjectState
    {
        public required Mesh Source { get; set; }
        public IReadOnlyList<Mesh>? Bodies { get; set; }
        public required List<(Vec3, Vec3)> AppliedCuts { get; init; }
        public required double OriginalDiagonal { get; init; }
        public required (bool, double, double, double) Hollow { get; init; }
        public HollowResult? HollowData { get; set; }
        public required Vec3 Up { get; init; }
        public required HiddenSide HiddenSide { get; init; }
        public bool LidOpened { get; init; }
        public required List<VentPatch> Vents { get; init; }
        public required List<StoneSeat> Stones { get; init; }
        public required List<PaveZone> Paves { get; init; }
        public required List<CutPlane> Cuts { get; init; }
        public required List<Sprue> Sprues { get; init; }
        public required List<Branch> Branches { get; init; }
        public Mesh? Receiver { get; init; }
        public List<InsertedPiece>? ComposedFor { get; set; }
        public required Dictionary<PlacedFeature, object[]> Values { get; init; }
        public MainViewModel? IsolatedTab { get; set; }
        public CastingProject? IsolatedProject { get; set; }

        /// <summary>
        /// Enumerates lazily in a fixed order: vents, stones, paves, cuts, holes, sprues, branches.
        /// It reflects the lists' contents at the moment it is iterated.
        /// </summary>
        public IEnumerable<PlacedFeature> Features =>
            Vents.Cast<PlacedFeature>()
                .Concat(Stones)
                .Concat(Paves)
                .Concat(Cuts)
                .Concat(Holes)
                .Concat(Sprues)
                .Concat(Branches);

        public List<DrillHole> Holes { get; init; } = new();
        public List<InsertedPiece> Inserts { get; init; } = new();
        public string Label { get; set; } = "";
    }

    // Tâche de fond: se retire une seule fois du registre, à la libération.
    private sealed class BackgroundJob : IDisposable
    {
        private readonly MainViewModel _owner;
        private bool _done;

        public BackgroundJob(MainViewModel owner, string text)
        {
            _owner = owner;
            Text = text;
        }

        public string Text { get; }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless, so EndBackground is reached at most
            // once for each job.
            if (_done) return;
            _done = true;
            _owner.EndBackground(this);
        }
    }
}
