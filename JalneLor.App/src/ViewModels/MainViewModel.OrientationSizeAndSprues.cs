/*
 * Turns a plaster simulation result into ordered advice cards and lets the user try the tree
 * orientation that the simulation suggests. It also shows the model size and scale in the chosen
 * unit, and converts each sprue's direction to and from tilt and azimuth angles measured against
 * the tree axis. Project.Up is the shared state behind TreeDirection, TreeFrame, SprueDirection
 * and the angle fields. The _aiming flag stops RefreshSprueAngles from overwriting angles while
 * ApplySprueAngles is turning a sprue. Every size change goes through ApplyScale, which marks the
 * hollow shell stale and refreshes the steps.
 */
using System.Collections.Concurrent;
using System.Windows.Threading;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Adds cards to SimAdvices: explanations get "!" or "?" and solutions get a running number.
    /// Nothing is added unless there is a closed cavity or trapped air.
    /// </summary>
    private void BuildAdvice(PlasterResult s, bool closed, bool trapped)
    {
        if (!closed && !trapped) return;

        // Pockets inside a sprue channel do not count here, because a vent on the part does not
        // reach them.
        CanVentPockets = s.ClosedCavities.Count > 0 || s.Pockets.Any(x => !x.InChannel);

        // Each Next() call increments the captured counter, so solution cards read 1, 2, 3 in the
        // order they are added, whatever conditional cards were skipped.
        int n = 0;
        string Next() => (++n).ToString();

        // The index is taken before filtering so that bubble numbers match across both lists. With
        // pockets [part, channel, part], the part list shows Bulle 1 and 3 and the channel list
        // shows Bulle 2.
        var numbered = s.Pockets.Select((p, i) => (p, i)).ToList();
        string List(bool inChannel) => string.Join("\n",
            numbered.Where(x => x.p.InChannel == inChannel).Select(x =>
                Loc.T("• Bulle {0} : {1} mm³, {2} (en orange dans la vue).", x.i + 1, Fr.N(x.p.Volume, 1), x.p.Where)));

        // The title is set here, and the trapped branch below only replaces it when there is no
        // closed cavity.
        if (closed)
        {
            SimAdviceTitle = Loc.T("Cavité fermée : ce qui se passe");
            var below = string.Join("\n", s.ClosedCavities.Select((c, i) =>
                Loc.T("• Cavité {0} : {1} mm³, {2} (en rouge dans la vue).", i + 1, Fr.N(c.Volume, 1), c.Where)));
            SimAdvices.Add(new SimAdvice("!", Loc.T("Aucune ouverture"),
                Loc.T("Ces creux n'ont aucune sortie vers l'extérieur : le plâtre ne peut pas y entrer, même sous vide. À la coulée, le métal remplira tout le creux et la pièce ne sera pas allégée à cet endroit.\n") + below, true));
            SimAdvices.Add(new SimAdvice(Next(), Loc.T("Percer un nid d'abeille sur la cavité"),
                Loc.T("Étape 3 : « Proposer les nids » place des alvéoles au-dessus de chaque creux, ou cliquez sur « Ajouter des évents » ci-dessous. Placez de préférence l'ouverture en haut de la cavité pendant la coulée du plâtre (côté opposé à l'arbre) : l'air sortira par là. Un trou percé qui débouche dans le creux (étape 5, sans manchon) fait aussi entrer le plâtre, comme une tige posée juste au-dessus du creux (étape 6) : elle est creuse dans la simulation et le plâtre suit son canal jusque dans la pièce."), false));
        }

        // With only closed cavities, the advice stops after the two closed-cavity cards.
        if (!trapped) return;
        if (!closed)
            SimAdviceTitle = s.Vacuum
                ? Loc.T("Sans cloche à vide : ce qui se passerait")
                : Loc.T("Air piégé : ce qui se passe");
        int cavityCount = s.Pockets.Count(x => !x.InChannel);
        if (cavityCount > 0)
            SimAdvices.Add(new SimAdvice("?", Loc.T("Pourquoi l'air reste coincé"),
                Loc.T("Le plâtre monte depuis la base du cylindre, côté arbre, et chasse l'air vers le haut. Dans la pièce évidée, l'air ne peut sortir que par une ouverture placée plus haut que lui. Ici, les ouvertures qui mènent à ces creux sont plus basses : le plâtre les noie d'abord et l'air reste coincé sous le plafond du creux. Là où il reste de l'air, il n'y a pas de plâtre : à la coulée, le métal remplit ce volume (pièce plus lourde) ou forme des boules sur la paroi.\n") + List(false), true));
        if (cavityCount < s.Pockets.Count)
            SimAdvices.Add(new SimAdvice("?", Loc.T("De l'air dans le canal d'une tige"),
                Loc.T("Le plâtre entre par le bout de la tige, côté arbre, et monte dans son canal. Quand le canal finit en cul-de-sac (tige posée sur du métal plein, sans creux dessous) ou remonte puis redescend, l'air qui y reste ne peut pas sortir et un évent sur la pièce n'y change rien. Sous vide, le plâtre le remplit quand même. Ce canal n'existe que dans la simulation : à l'export, les tiges et les branches restent pleines.\n") + List(true), true));

        // Without vacuum, this estimates the fill under vacuum by adding the trapped air to the
        // filled volume, capped at the internal volume. For example, internal 200, filled 150 and
        // trapped 30 give min(200, 180) / 200 = 90 %. It shows 100 when there is no internal
        // volume.
        double v = s.InternalVolume > 0
            ? 100 * Math.Min(s.InternalVolume, s.FilledVolume + (s.Vacuum ? 0 : s.TrappedVolume)) / s.InternalVolume : 100;
        SimAdvices.Add(new SimAdvice(Next(), Loc.T("Mettre le cylindre sous vide"),
            Loc.T("La solution la plus sûre. Après avoir versé le plâtre, passez le cylindre sous cloche à vide jusqu'à ce que le plâtre bouillonne puis retombe (1 à 2 minutes), en vibrant : l'air sort même par les ouvertures du bas. ")
            + (s.Vacuum ? Loc.T("C'est le réglage actuel de la simulation.") : Loc.T("Cochez « Mise en revêtement sous vide » pour le vérifier : {0} % rempli.", Fr.N(v, 0))), false));

        // The vent button's count covers part pockets plus closed cavities, and the number only
        // appears in the text when it is above one.
        int ventable = cavityCount + s.ClosedCavities.Count;
        if (cavityCount > 0)
            SimAdvices.Add(new SimAdvice(Next(), Loc.T("Ouvrir un évent au point haut de chaque bulle"),
                Loc.T("Un petit nid d'abeille au sommet de chaque bulle de la pièce laisse l'air s'échapper par le haut pendant que le plâtre monte. ")
                + (ventable > 1 ? Loc.T("Le bouton « Ajouter des évents aux bons endroits » en place {0} et relance la simulation.", ventable) : Loc.T("Le bouton « Ajouter des évents aux bons endroits » en place un et relance la simulation.")), false));

        // Only the first alternative orientation is considered, and it must cut trapped air by
        // more than 0.3 mm³. A result of 5.0 against 4.8 does not qualify, since 4.8 is not below
        // 4.7. The label stored here is what TryBetterOrientation reads.
        var alt = s.Orientations.FirstOrDefault();
        if (alt != null && alt.TrappedVolume < s.TrappedVolume - 0.3)
        {
            BetterTreeDirection = TreeLabelFor(alt.Up);
            SimAdvices.Add(new SimAdvice(Next(), Loc.T("Orienter l'arbre autrement"),
                Loc.T("Avec l'arbre « {0} » (étape 6), les ouvertures se retrouvent en haut et l'air piégé passe de {1} à {2} mm³. Le bouton ci-dessous l'essaie : les tiges proposées automatiquement sont replacées côté arbre ; vérifiez celles posées à la main. Ctrl+Z revient en arrière.",
                    BetterTreeDirection, Fr.N(s.TrappedVolume, 1), Fr.N(alt.TrappedVolume, 1)), false));
        }

        SimAdvices.Add(new SimAdvice(Next(), Loc.T("Bien couler le plâtre"),
            Loc.T("Sans vide : malaxez le plâtre puis dégazez-le, versez lentement le long de la paroi du cylindre (jamais directement sur la pièce), tapotez et vibrez pour faire remonter les bulles. Cela limite les bulles mais ne vide pas un creux fermé par le haut."), false));
    }

    /// <summary>Essaie la direction d'arbre conseillée par la simulation, puis relance celle-ci.</summary>
    [RelayCommand]
    private async Task TryBetterOrientation()
    {
        // Nothing happens until BuildAdvice has stored a suggested label.
        if (string.IsNullOrEmpty(BetterTreeDirection)) return;
        string label = BetterTreeDirection;
        NameAction(Loc.T("Orientation conseillée de l'arbre"));
        // The TreeDirection setter changes Project.Up and clears the simulation, so the tree
        // vector on the next line already uses the new orientation.
        TreeDirection = label;
        var tree = -Project.Up;
        var sprues = Project.Sprues.ToList();
        // A sprue counts as facing away when its smoothed surface normal has a dot product below
        // 0.1 with the tree direction, that is, more than about 84° from it.
        bool facesAway = sprues.Any(sp => Vec3.Dot(Probe.SmoothNormal(sp.Position, 0.6, sp.Normal), tree) < 0.1);
        // Fixed directions or existing branches mean hand-made work, and proposing a new set would
        // replace it. In that case sprues are only re-aimed.
        bool placedByHand = sprues.Any(sp => sp.FixedDirection) || Project.Branches.Count > 0;
        string sprueNote = Loc.T("les tiges suivent");
        if (facesAway && !placedByHand)
        {
            NameAction(Loc.T("Orientation conseillée de l'arbre"));
            // The planner runs on a snapshot of the project rather than on the live project,
            // through the worker that this factory returns.
            var proposed = await RunCalc<List<Sprue>>("sprues", Loc.T("Choix des tiges côté arbre"), Step.Tiges,
                () =>
                {
                    var snap = Project.Snapshot();
                    return (IProgress<(string, double)>? p) => SpruePlanner.Propose(snap, p);
                });
            // A null or empty proposal keeps the existing sprues and the default note.
            if (proposed != null && proposed.Count > 0)
            {
                NameAction(Loc.T("Orientation conseillée de l'arbre"));
                Project.Sprues.Clear();
                foreach (var sp in proposed) Project.Sprues.Add(sp);
                SelectedSprue = null;
                sprueNote = Loc.T("{0} côté arbre", Plural(proposed.Count, Loc.T("nouvelle tige posée"), Loc.T("nouvelles tiges posées")));
            }
        }
        else
        {
            // Sprues with a fixed direction keep it; the others are re-aimed toward the new tree
            // from their smoothed normal, inside KeepBranches.
            foreach (var sp in sprues.Where(x => !x.FixedDirection))
            {
                var n = Probe.SmoothNormal(sp.Position, 0.6, sp.Normal);
                KeepBranches(sp, () =>
                {
                    sp.Normal = SprueDirection(n);
                });
            }
            // Here facesAway can only be true together with hand placement, so the user is asked
            // to check those sprues.
            if (facesAway)
                sprueNote = Loc.T("vérifiez les tiges posées à la main (étape 6)");
        }
        ShowToast(Loc.T("Arbre « {0} » : {1}. Nouvelle simulation…", label, sprueNote));
        await RunSimulation();
    }

    /// <summary>
    /// Sizes are stored in millimetres. In cm, values are divided by 10, shown with 3 decimals and
    /// stepped by 0.01; in mm, 2 decimals and a 0.1 step are used.
    /// </summary>
    private double UnitFactor => LengthUnit == "cm" ? 10 : 1;
    public int SizeDecimals => LengthUnit == "cm" ? 3 : 2;
    public double SizeStep => LengthUnit == "cm" ? 0.01 : 0.1;
    /// <summary>
    /// The size is zero when the source mesh has no triangles, so every size field then reads zero.
    /// </summary>
    private Vec3 ModelSize => Project.Source.TriangleCount == 0 ? Vec3.Zero : Project.ModelBounds.Size;

    /// <summary>
    /// The cm text divides by 10 and keeps two decimals; the mm text keeps one.
    /// </summary>
    private string FormatSize(Vec3 s)
        => LengthUnit == "cm"
            ? Loc.T("{0} × {1} × {2} cm", Fr.N(s.X / 10, 2), Fr.N(s.Y / 10, 2), Fr.N(s.Z / 10, 2))
            : Loc.T("{0} × {1} × {2} mm", Fr.N(s.X, 1), Fr.N(s.Y, 1), Fr.N(s.Z, 1));

    // Taille réelle du modèle, dans l'unité voulue (stocké en mm).
    public double SizeX { get => ModelSize.X / UnitFactor; set => Resize(0, value); }
    public double SizeY { get => ModelSize.Y / UnitFactor; set => Resize(1, value); }
    public double SizeZ { get => ModelSize.Z / UnitFactor; set => Resize(2, value); }

    /// <summary>Agrandissement global au regard de la taille d'origine.</summary>
    public double ScalePercent
    {
        // The scale is derived from the current bounding diagonal over the original one: 50 over
        // 40 gives 125. It returns 100 when there is no model or no original diagonal.
        get => Project.OriginalDiagonal > 0 && Project.BaseModel.TriangleCount > 0
            ? Project.BaseModel.GetBounds().Size.Length / Project.OriginalDiagonal * 100 : 100;
        set
        {
            double old = ScalePercent;
            // Values below 1 % or changes under 0.05 are refused, and RaiseSize makes the bound
            // field show the real value again. Accepted values apply a relative factor: going from
            // 125 to 150 scales by 1.2.
            if (!HasModel || value < 1 || Math.Abs(value - old) < 0.05) { RaiseSize(); return; }
            double f = value / old;
            ApplyScale(new Vec3(f, f, f));
        }
    }

    /// <summary>
    /// All four size properties are computed from the geometry, so they are notified together after
    /// any change or refused edit.
    /// </summary>
    private void RaiseSize()
    {
        OnPropertyChanged(nameof(SizeX));
        OnPropertyChanged(nameof(SizeY));
        OnPropertyChanged(nameof(SizeZ));
        OnPropertyChanged(nameof(ScalePercent));
    }

    /// <summary>Change une taille via la boîte centrale : uniformément ou sur un seul axe.</summary>
    private void Resize(int axis, double value)
    {
        var size = ModelSize;
        // The axis index selects X, Y or Z, and any index other than 0 or 1 means Z.
        double current = axis switch { 0 => size.X, 1 => size.Y, _ => size.Z };
        // An edit within half a unit of the last shown decimal is ignored: with 2 decimals the
        // threshold is 0.005. Typing back the rounded value therefore does not rescale, and a
        // near-zero current size avoids dividing by zero.
        if (!HasModel || current < 1e-9 || value <= 0
            || Math.Abs(value - current / UnitFactor) < 0.5 * Math.Pow(10, -SizeDecimals))
        {
            RaiseSize();
            return;
        }

        // In cm, with a current size of 20 mm and an input of 3, the factor is 30 / 20 = 1.5. With
        // KeepProportions it applies to all three axes, otherwise only to the edited one.
        double f = value * UnitFactor / current;
        Vec3 factor = KeepProportions
            ? new Vec3(f, f, f)
            : axis switch { 0 => new Vec3(f, 1, 1), 1 => new Vec3(1, f, 1), _ => new Vec3(1, 1, f) };
        ApplyScale(factor);
    }

    /// <summary>Grossit ou rétrécit pour l'impression (facteur relatif ; Ctrl+molette).</summary>
    [RelayCommand]
    private void ScaleBy(string? factor)
    {
        // The factor is parsed with the invariant culture so that "1.1" is read the same under a
        // French decimal comma. Unparsable or non-positive factors are ignored.
        if (!HasModel
            || !double.TryParse(factor, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double f) || f <= 0)
            return;
        ApplyScale(new Vec3(f, f, f));
        ShowToast(Loc.T("Nouvelle taille : {0}.", FormatSize(ModelSize)));
    }

    private void ApplyScale(Vec3 factor)
    {
        // Every resize path, whether field, percentage or shortcut, ends here. With hollowing
        // enabled, the hollow shell is marked stale because it no longer matches the scaled model.
        NameAction(Loc.T("Nouvelle taille du modèle"));
        Project.Scale(factor);
        HollowStale = Hollow.Enabled;
        AfterGeometryChange();
        RefreshSteps();
    }

    /// <summary>
    /// The sprue editor edits the selected sprue, or else the template used for new sprues.
    /// </summary>
    public Sprue EditedSprue => SelectedSprue ?? NewSprue;
    public bool IsSprueSelected => SelectedSprue != null;

    /// <summary>Direction de l'arbre choisie à l'étape Tiges, en clair.</summary>
    public string TreeDirection
    {
        get => TreeLabelFor(Project.Up);
        set
        {
            // An unknown label gives -1 and falls to +Z, the same as index 0. The order of this
            // mapping must match TreeLabelFor.
            int i = Array.IndexOf(TreeDirections.ToArray(), value);
            Project.Up = i switch
            {
                1 => -Vec3.UnitZ,
                2 => Vec3.UnitY,
                3 => -Vec3.UnitY,
                4 => Vec3.UnitX,
                5 => -Vec3.UnitX,
                _ => Vec3.UnitZ,
            };
            // The previous simulation is dropped because it was computed for another orientation.
            Simulation = null;
            OnPropertyChanged(nameof(TreeDirection));
            // Tilt and azimuth are relative to the tree frame, so they are recomputed for the
            // selected sprue.
            RefreshSprueAngles();
            ScheduleCommit();
        }
    }

    /// <summary>Libellé en clair de la direction de l'arbre correspondant à un vecteur « haut ».</summary>
    private string TreeLabelFor(Vec3 up)
        => up.Z > 0.9 ? TreeDirections[0]
         : up.Z < -0.9 ? TreeDirections[1]
         : up.Y > 0.9 ? TreeDirections[2]
         : up.Y < -0.9 ? TreeDirections[3]
         : up.X > 0.9 ? TreeDirections[4]
         : TreeDirections[5];

    /// <summary>Repère dont la normale pointe vers l'arbre.</summary>
    private Frame TreeFrame => new(Vec3.Zero, -Project.Up);

    /// <summary>Bascule depuis l'axe de l'arbre : 0° vers l'arbre, 90° à l'horizontale.</summary>
    public double SprueTilt
    {
        get => _sprueTilt;
        set
        {
            // Tilts past 180° stand for the mirrored form of a direction, which RefreshSprueAngles
            // picks to keep the azimuth stable.
            _sprueTilt = Math.Clamp(value, 0, 360);
            ApplySprueAngles();
        }
    }

    /// <summary>Rotation autour de l'axe de l'arbre, ramenée entre 0° et 360°.</summary>
    public double SprueAzimuth
    {
        get => _sprueAzimuth;
        set
        {
            // Negative input wraps around: -30 gives ((-30 % 360) + 360) % 360 = 330.
            _sprueAzimuth = ((value % 360) + 360) % 360;
            ApplySprueAngles();
        }
    }

    private void ApplySprueAngles()
    {
        if (SelectedSprue is not { } s) return;
        var tree = TreeFrame;
        double tilt = _sprueTilt * System.Math.PI / 180;
        double az = _sprueAzimuth * System.Math.PI / 180;
        // Tilt 0 points along N toward the tree, while tilt 90 with azimuth 0 gives U and with
        // azimuth 90 gives V.
        var dir = tree.N * System.Math.Cos(tilt)
                  + (tree.U * System.Math.Cos(az) + tree.V * System.Math.Sin(az)) * System.Math.Sin(tilt);
        // While the sprue turns, _aiming makes RefreshSprueAngles return at once, so the angles
        // typed by the user are not rewritten from the result.
        _aiming = true;
        try { OrientSprue(s, dir); }
        finally { _aiming = false; }
    }

    /// <summary>Recalcule bascule et azimut depuis la tige sélectionnée, en gardant l'azimut le plus proche du précédent.</summary>
    private void RefreshSprueAngles()
    {
        if (_aiming) return;
        // Gap is the distance around the circle: Gap(350, 10) is 20.
        double Gap(double a, double b) => Math.Min(Math.Abs(a - b) % 360, 360 - (Math.Abs(a - b) % 360));
        if (SelectedSprue is { } s)
        {
            var tree = TreeFrame;
            var (u, v, w) = tree.ToLocal(s.Normal);
            // w is the component along the tree axis, so its arccosine is the tilt from the tree.
            double tilt = Math.Acos(Math.Clamp(w, -1, 1)) * 180 / System.Math.PI;
            if (u * u + v * v > 1e-6)
            {
                double azimuth = (Math.Atan2(v, u) * 180 / System.Math.PI + 360) % 360;
                double mirrored = (azimuth + 180) % 360;
                // One direction can be written as (tilt, az) or (360 - tilt, az + 180), and the
                // form closer to the previous azimuth is kept. With a previous azimuth of 200, a
                // computed tilt of 30 at azimuth 10 becomes tilt 330 at azimuth 190.
                if (Gap(mirrored, _sprueAzimuth) < Gap(azimuth, _sprueAzimuth) - 1e-6)
                {
                    tilt = 360 - tilt;
                    azimuth = mirrored;
                }
                _sprueAzimuth = Math.Round(azimuth, 1);
            }
            else if (tilt < 1 && _sprueTilt > 180)
            {
                tilt = 360;
            }
            _sprueTilt = Math.Round(tilt, 1);
        }
        OnPropertyChanged(nameof(SprueTilt));
        OnPropertyChanged(nameof(SprueAzimuth));
    }

    private void OrientSprue(Sprue s, Vec3 dir)
    {
        // A zero vector carries no direction and is ignored.
        if (dir.LengthSquared < 1e-12) return;

        KeepBranches(s, () =>
        {
            s.Normal = dir;
            // FixedDirection makes re-aiming after an orientation change skip this sprue.
            s.FixedDirection = true;
        });
    }

    /// <summary>Vise un point arbitraire (pointage 3D) : la tige se tourne vers lui.</summary>
    public void AimSprueAt(Sprue s, Vec3 target)
    {
        Vec3 dir = target - s.Position;
        // Targets closer than 0.3 to the sprue foot give no reliable direction and are ignored.
        if (dir.Length < 0.3) return;
        OrientSprue(s, dir.Normalized());
    }

    /// <summary>Tige tournée vers l'arbre, inclinée d'abord pour ne pas couper dans la peau.</summary>
    private Vec3 SprueDirection(Vec3 n)
    {
        // The normal, weighted 0.6, is added to the unit tree direction. A normal perpendicular to
        // the tree gives a sprue about 31° (atan 0.6) from the tree axis.
        var up = -Project.Up.Normalized();
        var d = (n.Normalized() * 0.6 + up);
        return d.LengthSquared < 1e-6 ? n : d.Normalized();
    }

    private void AddSprueAt(Vec3 p, Vec3 n)
    {
        // A new sprue copies the diameter, length and flare of the NewSprue template and is
        // numbered from the current sprue count.
        var s = new Sprue
        {
            Position = p,
            Normal = SprueDirection(Probe.SmoothNormal(p, 0.6, n)),
            Diameter = NewSprue.Diameter,
            Length = NewSprue.Length,
            Flare = NewSprue.Flare,
            Name = Loc.T("Tige {0}", Project.Sprues.Count + 1),
            Reason = Loc.T("Tige placée à la main.")
        };
        Project.Sprues.Add(s);
        SelectedSprue = s;
    }

    [RelayCommand]
    private async Task ProposeSprues()
    {
        // The factory returns null when there is no model or hollowing does not succeed, and in
        // that case the sprues are left unchanged.
        var sprues = await RunCalcAsync<List<Sprue>>("sprues", Loc.T("Choix des tiges de coulée"), Step.Tiges,
            async () =>
            {
                if (!HasModel || !await EnsureHollowAsync()) return null;
                var snap = Project.Snapshot();
                return (IProgress<(string, double)>? p) => SpruePlanner.Propose(snap, p);
            });
        if (sprues == null) return;
        NameAction(Loc.T("Tiges proposées"));
        // The proposal replaces every sprue, and the first one is selected, or none when the list
        // is empty.
        Project.Sprues.Clear();
        foreach (var s in sprues) Project.Sprues.Add(s);
        SelectedSprue = sprues.FirstOrDefault();
        ShowToast(sprues.Count == 0 ? Loc.T("Aucun point d'attache dégagé trouvé : placez la tige à la main.") : Loc.T("{0} tige{1} proposée{2}.", sprues.Count, Loc.Pl(sprues.Count), Loc.Pl(sprues.Count)));
    }

    [RelayCommand]
    private void AimSprueToTree()
    {
        if (SelectedSprue is not { } s) return;
        // The smoothing radius here is 0.6, the same one used when a sprue is placed.
        var n = Probe.SmoothNormal(s.Position, 0.6, s.Normal);
        KeepBranches(s, () =>
        {
            s.Normal = SprueDirection(n);
            // Seul ce bouton redonne son orientation automatique à une tige posée à la main.
            s.FixedDirection = false;
        });
    }

    [RelayCommand]
    private void AimSprueNormal()
    {
        if (SelectedSprue is not { } s) return;
        // The smoothing radius is at least half the diameter, so a wide sprue follows the average
        // surface under its foot. OrientSprue then marks the direction as fixed.
        var n = Probe.SmoothNormal(s.Position, Math.Max(0.6, s.Diameter * 0.5), s.Normal);
        OrientSprue(s, n);
    }

    [RelayCommand]
    private void ClearSprues()
    {
        Project.Sprues.Clear();
        SelectedSprue = null;
    }

    // ---- Pierres / réserves ----

    private static StoneSeat CreateDefaultStone()
    {
        // The template for new stones starts at a diameter of 1.5 with the claw setting preset
        // applied.
        var s = new StoneSeat { Name = Loc.T("Prochaines pierres"), Diameter = 1.5 };
        s.ApplyStylePreset(SettingStyle.Griffes);
        return s;
    }

    /// <summary>Le réglage en cours d'édition : la sélection, sinon le modèle des nouvelles pierres.</summary>
    public StoneSeat EditedStone => SelectedStone ?? NewStone;

    /// <summary>Le rang de grains en cours d'édition : la sélection, sinon le modèle du nouveau rang.</summary>
    public PaveZone EditedPave => SelectedPave ?? NewPave;

    public bool IsStoneSelected => SelectedStone != null;
    public bool IsPaveSelected => SelectedPave != null;

    /// <summary>
    /// L'éditeur affiché est celui d'une pierre : pierre sélectionnée, ou pose de pierres
    /// hors mode rang sans rang sélectionné.
    /// </summary>
    public bool ShowStoneEditor => SelectedStone != null || (SelectedPave == null && !PaveMode);

    /// <summary>Idem pour un rang de grains : mode rang en pose, ou rang sélectionné.</summary>
    public bool ShowPaveEditor => SelectedPave != null || (SelectedStone == null && PaveMode);

    // Pierres et rangs de grains réunis dans une seule liste.
    public IEnumerable<PlacedFeature> StoneItems => Project.Stones.Cast<PlacedFeature>().Concat(Project.Paves);
}
