namespace JalneLor.Core.Casting;

using System.Collections.ObjectModel;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;

/// <summary>Un projet de coulée : le modèle à préparer, les réglages de creux, et les évents placés dessus.</summary>
public sealed class CastingProject : Observable
{
    private Mesh _source = new();
    private HollowResult? _hollow;
    private List<Mesh>? _bodies;
    private Mesh? _receiver;
    private List<InsertedPiece> _inserts = [];
    private List<InsertedPiece>? _composedFor;

    /// <summary>Le modèle de travail à l'état actuel — l'objet qu'on regarde, qu'on enveloppe de
    /// cire et qu'on coule. Recomposé dès qu'une pièce rentre ou sort (<see cref="SetInserts"/>),
    /// de sorte que la suite du pipeline voit toujours un modèle unique.</summary>
    public Mesh Source
    {
        get => _source;
        set
        {
            _source = value;
            // The cached hollow and bodies were computed from the old model, so they are dropped.
            _hollow = null;
            _bodies = null;
            // Un modèle reçu d'ailleurs repart à plat : les pièces déjà posées ne le concernent plus.
            var hadInserts = _receiver != null || _inserts.Count > 0;
            _receiver = null;
            _inserts = [];
            _composedFor = null;
            // Inserts is raised only when there were pieces to clear.
            if (hadInserts) Raise(nameof(Inserts));
            Raise(nameof(Source));
            Raise(nameof(HollowData));
        }
    }

    /// <summary>La pièce reçue sous les pièces posées. <c>null</c> quand aucune pièce n'est posée :
    /// <see cref="Source"/> est alors le modèle lui-même.</summary>
    public Mesh? Receiver => _receiver;

    /// <summary>Les pièces posées dans le moule (fantômes compris), dans l'ordre où l'on les a posées.</summary>
    public IReadOnlyList<InsertedPiece> Inserts => _inserts;

    /// <summary>Le solide qui reçoit les pièces : la pièce reçue s'il y en a une, le modèle sinon.</summary>
    public Mesh BaseModel => _receiver ?? Source;

    /// <summary>Les pièces attachées dont <see cref="Source"/> reflète la présence en cet instant, et non
    /// celles de <see cref="Inserts"/>.</summary>
    public IReadOnlyList<InsertedPiece>? ComposedFor => _composedFor;

    /// <summary>Vrai quand les pièces attachées ont changé — entrée, sortie, ou seulement de place
    /// — depuis la dernière recomposition.</summary>
    public bool ComposedStale => _receiver != null && (_composedFor == null || !_inserts.Where(i => i.Attached).SequenceEqual(_composedFor));

    /// <summary>L'enveloppe du modèle de travail. Tant que la recomposition est en retard, c'est celle
    /// de la pièce reçue étendue aux enveloppes des pièces attachées.</summary>
    public Bounds ModelBounds
    {
        get
        {
            if (!ComposedStale) return _source.GetBounds();
            // ComposedStale can only be true with a receiver, so the null-forgiving access holds
            // here.
            var bounds = _receiver!.GetBounds();
            foreach (var piece in _inserts.Where(i => i.Attached))
            {
                var pieceBounds = piece.WorldBounds;
                bounds.Include(pieceBounds.Min);
                bounds.Include(pieceBounds.Max);
            }
            return bounds;
        }
    }

    /// <summary>Pose les pièces dans le moule et prend <paramref name="composed"/> comme modèle de
    /// travail ; le creux et les corps ne sont oubliés que si ce modèle change vraiment. Sans pièce,
    /// aucune pièce reçue n'est gardée.</summary>
    public void SetInserts(Mesh receiver, IReadOnlyList<InsertedPiece> inserts, Mesh composed)
    {
        // With no pieces no receiver is kept, so Receiver is null and BaseModel falls back to
        // Source.
        _receiver = inserts.Count == 0 ? null : receiver;
        _inserts = [.. inserts];
        // Recording the attached pieces here makes ComposedStale false right after the call.
        _composedFor = _receiver == null ? null : [.. _inserts.Where(i => i.Attached)];
        Raise(nameof(Inserts));
        // Passing the same composite instance keeps the computed bodies and hollow; only a
        // different mesh invalidates them.
        if (!ReferenceEquals(_source, composed))
        {
            _source = composed;
            _hollow = null;
            _bodies = null;
            Raise(nameof(Source));
            Raise(nameof(HollowData));
        }
    }

    /// <summary>Pose les pièces SANS toucher à <see cref="Source"/> : la recomposition est remise à
    /// plus tard, et <see cref="ComposedStale"/> dit qu'elle reste à faire.</summary>
    public void DeferInserts(Mesh receiver, IReadOnlyList<InsertedPiece> inserts)
    {
        // Coming from no receiver, "nothing attached" is recorded as composed, so ComposedStale
        // turns true as soon as any attached piece exists. With a receiver already set, the
        // previous record is kept.
        if (_receiver == null) _composedFor = [];
        _receiver = receiver;
        _inserts = [.. inserts];
        Raise(nameof(Inserts));
    }

    /// <summary>Pose des pièces sans recomposer : reprise d'une session, où le composé a été sauvé tel
    /// quel. <paramref name="composedFor"/> dit ce que ce composé intègre.</summary>
    public void RestoreInserts(Mesh receiver, IReadOnlyList<InsertedPiece> inserts,
        IReadOnlyList<InsertedPiece>? composedFor)
    {
        // The record of what the composite holds is updated before the early return, so a restore
        // with unchanged pieces still refreshes it. Without a receiver or without pieces there is
        // nothing to record.
        _composedFor = receiver == null || inserts.Count == 0 ? null :
            composedFor != null ? [.. composedFor] : null;
        // Same receiver and same pieces in the same order: nothing changed, so nothing is raised.
        if (ReferenceEquals(_receiver, receiver) && _inserts.SequenceEqual(inserts)) return;
        _receiver = inserts.Count == 0 ? null : receiver;
        _inserts = [.. inserts];
        Raise(nameof(Inserts));
    }

    /// <inheritdoc cref="RestoreInserts(Mesh, IReadOnlyList{InsertedPiece}, IReadOnlyList{InsertedPiece}?)"/>
    /// <remarks>Sans attestation, seules les pièces attachées sont comptées comme intégrées.</remarks>
    public void RestoreInserts(Mesh receiver, IReadOnlyList<InsertedPiece> inserts) =>
        RestoreInserts(receiver, inserts, [.. inserts.Where(i => i.Attached)]);

    /// <summary>Les corps du modèle de travail, regroupés en coques ; calculés à la première demande et
    /// oubliés dès que le modèle change.</summary>
    public IReadOnlyList<Mesh> Bodies => _bodies ??= Builder.GroupShells(MeshTools.SplitComponents(_source, [.. AppliedPlanes]));

    /// <summary>Les corps déjà calculés, sans les calculer (<c>null</c> s'ils ne le sont pas).</summary>
    public IReadOnlyList<Mesh>? CachedBodies => _bodies;

    /// <summary>Remet d'un bloc la maille, ses corps et son creux (reprise d'une session), sans toucher
    /// aux pièces posées.</summary>
    public void RestoreSource(Mesh source, IReadOnlyList<Mesh>? bodies, HollowResult? hollow)
    {
        _source = source;
        // An existing List<Mesh> is kept as is and any other list is copied. Null leaves the
        // bodies to be computed on first demand.
        _bodies = bodies as List<Mesh> ?? (bodies is null ? null : [.. bodies]);
        _hollow = hollow;
        Raise(nameof(Source));
        // _hollow is set directly, so the HollowData change has to be raised here.
        Raise(nameof(HollowData));
    }

    /// <summary>Chemin du modèle importé, pour partager/réexporter ; vide pour la bague de démo.</summary>
    public string SourcePath { get => _sourcePath; set => Set(ref _sourcePath, value); }
    private string _sourcePath = "";

    /// <summary>Nom du projet. Quand il est absent, <see cref="DisplayName"/> retombe sur le nom du
    /// fichier source.</summary>
    public string? Name { get; set; }

    /// <summary>Le nom à montrer partout — onglet, barre de titre : le nom du projet, sinon celui du
    /// fichier source, sinon « Bague de démonstration ».</summary>
    public string DisplayName =>
        Name ?? (!string.IsNullOrEmpty(SourcePath)
            ? System.IO.Path.GetFileNameWithoutExtension(SourcePath)
            : Loc.T("Bague de démonstration"));

    /// <summary>Les coupes déjà appliquées, sous forme de <see cref="Plane"/>, calculées à la demande
    /// depuis <see cref="AppliedCuts"/>.</summary>
    public IEnumerable<Plane> AppliedPlanes => AppliedCuts.Select(c => Plane.FromPointNormal(c.point, c.normal));

    /// <summary>Coupes déjà appliquées, point + normale, dans l'ordre — le canal que
    /// <see cref="TransformAll"/> réécrit comme les éléments posés.</summary>
    public List<(Vec3 point, Vec3 normal)> AppliedCuts { get; } = [];

    /// <summary>La diagonale de l'enveloppe du modèle importé, avant toute mise à l'échelle
    /// (0 = inconnue : bague de démonstration ou projet ancien).</summary>
    public double OriginalDiagonal { get; set; }

    /// <summary>Réglages du micro-creux, exécutés par <see cref="Hollower"/>.</summary>
    public HollowSettings Hollow { get; } = new();

    /// <summary>Vrai une fois le haut du moule ouvert.</summary>
    public bool LidOpened { get; set; }

    /// <summary>Le résultat de <see cref="Hollower"/> (null = jamais creusé, ou projet fraîchement chargé).
    /// Chaque affectation est signalée.</summary>
    public HollowResult? HollowData
    {
        get => _hollow;
        set { _hollow = value; Raise(nameof(HollowData)); }
    }

    /// <summary>Vrai si le creux affiché porte une clé de protection qui ne correspond plus aux
    /// réglages actuels.</summary>
    public bool HollowOutdated => _hollow?.ProtectionKey is { } key && key != Hollower.ProtectionKey(this);

    /// <summary>Les branches utiles : celles dont la sortie est bien reliée à <see cref="Sprues"/>,
    /// dans l'ordre racine → feuilles (une branche suit son parent).</summary>
    public List<Branch> LiveBranches()
    {
        // A branch counts only if its sprue is still in Sprues. Each pass places the branches
        // whose parent is already placed, and a branch whose parent never gets placed (not live,
        // or part of a cycle) is left out. For branches listed as C, B, A with C under B under A,
        // the passes place A, then B, then C, and a fourth pass with no progress ends the loop.
        var live = Branches.Where(b => b.Sprue != null && Sprues.Contains(b.Sprue)).ToList();
        var ordered = new List<Branch>();
        var placed = new HashSet<Branch>();
        while (true)
        {
            bool progress = false;
            foreach (var b in live)
                if ((b.Parent == null || placed.Contains(b.Parent)) && placed.Add(b))
                {
                    ordered.Add(b);
                    progress = true;
                }
            if (!progress) break;
        }
        return ordered;
    }

    /// <summary>La face retenue en coulée à cire perdue.</summary>
    public HiddenSide HiddenSide { get; set; }

    /// <summary>Direction vers la face retenue ; sans face choisie, la direction du point vers le
    /// centre de l'enveloppe du modèle.</summary>
    public Vec3 HiddenDirection(Vec3 at)
    {
        var c = Source.GetBounds().Center;
        return HiddenSide switch
        {
            Core.Casting.HiddenSide.Dessous  => -Vec3.UnitZ,
            Core.Casting.HiddenSide.Dessus   =>  Vec3.UnitZ,
            Core.Casting.HiddenSide.Arriere  =>  Vec3.UnitY,
            Core.Casting.HiddenSide.Avant    => -Vec3.UnitY,
            Core.Casting.HiddenSide.Gauche   => -Vec3.UnitX,
            Core.Casting.HiddenSide.Droite   =>  Vec3.UnitX,
            _                                => (c - at).Normalized(),
        };
    }

    /// <summary>La direction qui reste « le haut » du modèle. Par défaut l'axe Z.</summary>
    public Vec3 Up { get; set; } = Vec3.UnitZ;

    /// <summary>Met le projet à l'échelle, axe par axe, autour du centre de la base de son enveloppe.</summary>
    public void Scale(Vec3 factor)
    {
        var b = ModelBounds;
        var pivot = new Vec3(b.Center.X, b.Center.Y, b.Min.Z);
        // The pivot sits at the bottom centre of the bounds, so the base keeps its height: with
        // Min.Z = 0 and factor Z = 2, a point at Z = 3 goes to Z = 6. Normals are divided by the
        // factor, not multiplied, then renormalised: (0.707, 0.707, 0) under factor (2, 1, 1)
        // becomes (0.35, 0.71, 0), about (0.45, 0.89, 0) once normalised.
        TransformAll(
            p => pivot + new Vec3((p.X - pivot.X) * factor.X, (p.Y - pivot.Y) * factor.Y, (p.Z - pivot.Z) * factor.Z),
            n => new Vec3(n.X / factor.X, n.Y / factor.Y, n.Z / factor.Z).Normalized());
    }

    /// <summary>Le jeu de coordonnées entier du projet (points et directions des normales) transformé
    /// d'un bloc : mise à l'échelle, miroir, rotation. La pièce reçue, les pièces posées, les éléments
    /// posés et les coupes suivent ; les corps et le creux calculés sont oubliés.</summary>
    public void TransformAll(Func<Vec3, Vec3> point, Func<Vec3, Vec3> direction)
    {
        // Une pièce reçue qui n'est autre que le modèle reprend sa copie transformée, sans seconde copie.
        var receiverRides = ReferenceEquals(_receiver, _source);
        // The mesh is cloned rather than transformed in place, since snapshots share the same mesh
        // instance.
        var source = Source.Clone();
        source.Transform(point);
        _source = source;
        _bodies = null;
        if (_receiver != null)
        {
            // When receiver and model are one object, the receiver takes the transformed clone, so
            // they stay the same instance.
            var receiver = receiverRides ? source : _receiver.Clone();
            if (!receiverRides) receiver.Transform(point);
            _receiver = receiver;
            var moved = new Dictionary<InsertedPiece, InsertedPiece>();
            // The dictionary maps each piece to one transformed copy. A piece listed in both
            // _inserts and _composedFor therefore becomes the same instance in both, and
            // ComposedStale does not turn true just because everything moved.
            InsertedPiece Move(InsertedPiece i) => moved.TryGetValue(i, out var j) ? j : moved[i] = i.Transformed(point, direction);
            _inserts = [.. _inserts.Select(Move)];
            _composedFor = _composedFor?.Select(Move).ToList();
            Raise(nameof(Inserts));
        }
        // Setting through the property also raises HollowData.
        HollowData = null;
        foreach (var f in AllFeatures())
        {
            f.Position = point(f.Position);
            f.Normal = direction(f.Normal);
            // Waypoints are positions, so they take the point transform, not the direction one.
            if (f is Branch b) b.SetWaypoints(b.Waypoints.Select(point));
        }
        for (var i = 0; i < AppliedCuts.Count; i++)
            AppliedCuts[i] = (point(AppliedCuts[i].point), direction(AppliedCuts[i].normal));
        // Source is raised last, once receiver, pieces, features and cuts all use the new
        // coordinates.
        Raise(nameof(Source));
    }

    /// <summary>Copie indépendante : mêmes maillages et éléments, collections neuves.</summary>
    public CastingProject Snapshot()
    {
        // Meshes, bodies, hollow result and pieces are shared by reference. Only the lists and
        // collections are new, so adding or removing in one project leaves the other unchanged.
        var s = new CastingProject
        {
            _source = _source, _bodies = _bodies, _hollow = _hollow,
            _sourcePath = _sourcePath, Name = Name, OriginalDiagonal = OriginalDiagonal,
            Up = Up, HiddenSide = HiddenSide, LidOpened = LidOpened,
            _receiver = _receiver, _inserts = [.. _inserts],
            _composedFor = _composedFor?.ToList(),
        };
        // Hollow has no setter, so its settings are copied one by one into the snapshot's own
        // instance.
        s.Hollow.Enabled = Hollow.Enabled;
        s.Hollow.WallThickness = Hollow.WallThickness;
        s.Hollow.VoxelSize = Hollow.VoxelSize;
        s.Hollow.MinCavityVolume = Hollow.MinCavityVolume;
        s.AppliedCuts.AddRange(AppliedCuts);
        foreach (var v in Vents) s.Vents.Add(v);
        foreach (var e in Stones) s.Stones.Add(e);
        foreach (var p in Paves) s.Paves.Add(p);
        foreach (var x in Cuts) s.Cuts.Add(x);
        foreach (var h in Holes) s.Holes.Add(h);
        foreach (var s2 in Sprues) s.Sprues.Add(s2);
        foreach (var b in Branches) s.Branches.Add(b);
        return s;
    }

    /// <summary>Tous les éléments posés — la source unique des gestes de transformation.</summary>
    public IEnumerable<PlacedFeature> AllFeatures() => Vents.Cast<PlacedFeature>()
        .Concat(Stones).Concat(Paves).Concat(Cuts).Concat(Holes).Concat(Sprues).Concat(Branches);

    /// <summary>Les patches d'évent posés sur la peau du modèle.</summary>
    public ObservableCollection<VentPatch> Vents { get; } = [];

    /// <summary>Les empreintes de pierres posées.</summary>
    public ObservableCollection<StoneSeat> Stones { get; } = [];

    /// <summary>Les zones à motifs posées.</summary>
    public ObservableCollection<PaveZone> Paves { get; } = [];

    /// <summary>Les tranches posées (Couper).</summary>
    public ObservableCollection<CutPlane> Cuts { get; } = [];

    /// <summary>Les trous percés (Percer).</summary>
    public ObservableCollection<DrillHole> Holes { get; } = [];

    /// <summary>Les jets posés.</summary>
    public ObservableCollection<Sprue> Sprues { get; } = [];

    /// <summary>Les branches posées — <see cref="Sprue"/> = feuille, <see cref="Branch"/> = branche.</summary>
    public ObservableCollection<Branch> Branches { get; } = [];
}
