using System.ComponentModel;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using JalneLor.App.Licensing;
using JalneLor.Core;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using JalneLor.Core.I18n;

namespace JalneLor.App.ViewModels;

/// <summary>Everything the window shows and does. No code-behind logic beyond opening the
/// file dialogs. Heavy work runs on background threads; WriteableBitmaps are frozen for
/// thread-safety and the result is handed back to the UI thread.</summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>What the project holds: what is edited and removed is the same object.</summary>
    public PlacedFeature? SelectedStoneItem
    {
        get => (PlacedFeature?)SelectedStone ?? SelectedPave;
        set
        {
            // The other kind is cleared first, so at most one of stone and pavé is selected at a
            // time.
            if (value is StoneSeat seat) { SelectedPave = null; SelectedStone = seat; }
            else if (value is PaveZone pave) { SelectedStone = null; SelectedPave = pave; }
            else { SelectedStone = null; SelectedPave = null; }
        }
    }

    void StoneSelectionChanged()
    {
        RefreshGemColor();
        OnPropertyChanged(nameof(PaveInfo));
        OnPropertyChanged(nameof(EditedStone));
        OnPropertyChanged(nameof(EditedPave));
        OnPropertyChanged(nameof(IsStoneSelected));
        OnPropertyChanged(nameof(IsPaveSelected));
        OnPropertyChanged(nameof(ShowStoneEditor));
        OnPropertyChanged(nameof(ShowPaveEditor));
        OnPropertyChanged(nameof(SelectedStoneItem));
        Notify(SceneChange.Selection);
    }

    void RefreshStoneItems() => OnPropertyChanged(nameof(StoneItems));

    /// <summary>The pavé grids laid over the surface; cached per probe and per settings.</summary>
    public PaveLayout PaveLayout
    {
        get
        {
            var key = (Probe, _paveVersion);
            // The layout is rebuilt when the probe object is replaced or the pavé settings version
            // changes. Comparing the probe by reference means a recomputed surface always
            // invalidates the cache.
            if (_paveLayout == null || !ReferenceEquals(_paveKey.Item1, key.Item1) || _paveKey.Item2 != key.Item2)
            {
                // With no pavé zones an empty layout is returned without touching the network.
                _paveLayout = Project.Paves.Count == 0 ? new PaveLayout() : PaveNetwork.Layout(Project, Probe);
                _paveKey = key;
            }
            return _paveLayout;
        }
    }

    /// <summary>Count to display under the selected pavé.</summary>
    public string PaveInfo
    {
        get
        {
            var z = SelectedPave;
            if (z == null || !Project.Paves.Contains(z))
                return "";
            // The layout needs the surface probe. Until it arrives, this asks for it and shows a
            // waiting text instead of counting.
            if (_probe == null)
            {
                WarmProbeSoon();
                return Loc.T("Préparation de la surface…");
            }
            var layout = PaveLayout;
            int stones = layout.Stones.Count(s => ReferenceEquals(s.Owner, z));
            int grains = layout.Grains.Count(g => ReferenceEquals(g.Owner, z));
            int skipped = layout.SkippedOf(z);
            var agree = layout.GroupOf(z);
            // The group includes this zone itself, so a count above one means at least one other
            // zone. Only the others are named.
            string group = agree.Count > 1
                ? Loc.T(" Fusionné avec {0} : un seul réseau, les pierres s'emboîtent.", string.Join(", ", agree.Where(g => !ReferenceEquals(g, z)).Select(g => g.Name)))
                : "";
            string skippedText = skipped > 0
                ? Loc.T(" {0} de côté au bord : pas la place.", Plural(skipped, Loc.T("pierre laissée"), Loc.T("pierres laissées")))
                : "";
            return stones == 0
                ? Loc.T("Aucune pierre ne tient à cet endroit : rapprochez la zone du milieu de la face.") + skippedText + group
                : $"{Plural(stones, "pierre", "pierres")}, {Plural(grains, "grain", "grains")}.{skippedText}{group}";
        }
    }

    /// <summary>Two pavé zones intertwined is one pavé laid across both: their settings follow each other.</summary>
    void SyncPaveGroup(PaveZone z, string property)
    {
        if (_syncingPaves || Project.Paves.Count < 2)
            return;
        var group = PaveNetwork.Groups(Project.Paves.ToList(), Probe).FirstOrDefault(g => g.Contains(z));
        if (group == null || group.Count < 2)
            return;
        // When a stone setting is edited, the edited zone leads and pushes its values to the
        // others. Any other change, such as moving a zone into a group, takes the settings of the
        // group's first zone, so a newcomer adopts the group's values.
        var lead = property is nameof(PaveZone.StoneDiameter) or nameof(PaveZone.Gap) or nameof(PaveZone.Rotation)
                 or nameof(PaveZone.GrainDiameter) or nameof(PaveZone.GrainHeight) or nameof(PaveZone.SeatDepth) ? z : group[0];
        // Assigning to a zone raises its own change notification and comes back here. The flag
        // stops that from recursing through the whole group.
        _syncingPaves = true;
        try
        {
            foreach (var g in group)
                if (!ReferenceEquals(g, lead))
                {
                    g.StoneDiameter = lead.StoneDiameter;
                    g.Gap = lead.Gap;
                    g.Rotation = lead.Rotation;
                    g.GrainDiameter = lead.GrainDiameter;
                    g.GrainHeight = lead.GrainHeight;
                    g.SeatDepth = lead.SeatDepth;
                }
        }
        finally { _syncingPaves = false; }
    }

    // ---------------- settings ---------------------------------------------

    void AddStoneAt(Vec3 p, Vec3 n)
    {
        // Single stones and pavé zones share one licence cap.
        if (!AllowedCap("serti.insert", Project.Stones.Count + Project.Paves.Count, Loc.T("Sertis sur cette pièce")))
            return;
        // Only single stones are limited to the classic pavilion style. Pavé zones pass this
        // check.
        if (!PaveMode && NewStone.Style is not SettingStyle.Grains && !Allowed("serti.type.all"))
            return;
        if (PaveMode)
        {
            var p2 = new PaveZone
            {
                Position = p,
                Normal = Probe.SmoothNormal(p, Math.Max(0.5, NewPave.Radius * 0.6), n),
                Radius = NewPave.Radius,
                StoneDiameter = NewPave.StoneDiameter,
                Gap = NewPave.Gap,
                GrainDiameter = NewPave.GrainDiameter,
                GrainHeight = NewPave.GrainHeight,
                SeatDepth = NewPave.SeatDepth,
                Rotation = NewPave.Rotation,
                GemColor = NewPave.GemColor,
                Name = Loc.T("Pavé {0}", Project.Paves.Count + 1),
            };
            Project.Paves.Add(p2);
            // The list is refreshed before selecting, so the new item is already in it when the
            // selection points at it.
            RefreshStoneItems();
            SelectedStoneItem = p2;
            // The stone count just grew, so the licence's simulation limit is checked again.
            LimitStoneSimulation();
            return;
        }
        var kind = NewStone;
        var s = new StoneSeat
        {
            Position = p,
            Normal = Probe.SmoothNormal(p, Math.Max(0.3, kind.Diameter * 0.45), n),
            Diameter = kind.Diameter,
            SeatDepth = kind.SeatDepth,
            HoleRatio = kind.HoleRatio,
            ThroughHole = kind.ThroughHole,
            Style = kind.Style,
            ProngCount = kind.ProngCount,
            ProngDiameter = kind.ProngDiameter,
            ProngHeight = kind.ProngHeight,
            ProngAngle = kind.ProngAngle,
            Clearance = kind.Clearance,
            GemColor = kind.GemColor,
            Name = Loc.T("Pierre {0} · Ø {1} mm", Project.Stones.Count + 1, Fr.N(kind.Diameter, 2)),
        };
        Project.Stones.Add(s);
        RefreshStoneItems();
        SelectedStoneItem = s;
        LimitStoneSimulation();
    }

    /// <summary>Stops a licence that no longer covers a long simulation, and says so:
    /// the checkbox going back up on its own is the most silent way to refuse.</summary>
    void LimitStoneSimulation()
    {
        // Nothing happens while simulation is off or still within the licence.
        if (!SimulateStones || StoneSimulationAllowed(out _))
            return;
        SimulateStones = false;
        ShowToast(
            Loc.T("Simulation arrêtée : votre pack simule {0} pierre au plus.", License.Limit("stone.simulate")),
            4500);
    }

    [RelayCommand]
    void StylePreset(string style)
    {
        // Enum.Parse throws on a name that is not a SettingStyle member.
        var s = Enum.Parse<SettingStyle>(style);
        if (s != SettingStyle.Grains && !Allowed("serti.type.all"))
        {
            // Re-raising the edited stone makes the view read back the unchanged style, undoing
            // the refused choice on screen.
            OnPropertyChanged(nameof(EditedStone));
            return;
        }
        EditedStone.ApplyStylePreset(s);
    }

    [RelayCommand]
    void ClearStones()
    {
        Project.Stones.Clear();
        Project.Paves.Clear();
        SelectedStoneItem = null;
        RefreshStoneItems();
    }

    // ---------------- background work ---------------------------------------

    [RelayCommand]
    void CancelBusy()
    {
        // This is a no-op when nothing is busy or a cancel was already requested.
        if (_busyCts == null || _busyCts.IsCancellationRequested)
            return;
        BusyCancelling = true;
        BusyText = Loc.T("Annulation…");
        _busyCts.Cancel();
    }

    // ---------------- runtime memory ----------------------------------------

    void StartBusyClock()
    {
        _busyClock.Restart();
        BusyTime = "";
        // The timer is created once and reused by later busy phases. Without a running application
        // it falls back to the current thread's dispatcher.
        _busyTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => TickBusyClock(), Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher);
        _busyTimer.Start();
    }

    void StopBusyClock()
    {
        _busyTimer?.Stop();
        _busyClock.Stop();
    }

    void TickBusyClock()
    {
        double elapsed = _busyClock.Elapsed.TotalSeconds;
        double fraction = BusyProgress;
        // The "s" suffix is the French plural, added once the rounded value reaches 2.
        var text = Loc.T("{0} écoulée{1}", Clock(elapsed), Math.Round(elapsed) >= 2 ? "s" : "");
        // The remaining time assumes a steady rate. For example, 10 s elapsed at 25 % gives 10 ×
        // 0.75 / 0.25 = 30 s left. Below 4 % the estimate swings too much to show, and it never
        // drops under 1 s.
        double left = fraction > .04 ? Math.Max(1, elapsed * (1 - fraction) / fraction) : 0;
        // The estimate is hidden near completion and during the first 1.5 s, when it would mostly
        // be noise.
        if (fraction > .04 && fraction < .995 && elapsed > 1.5)
            text += Loc.T(" · environ {0} restante{1}", Clock(left), Math.Round(left) >= 2 ? "s" : "");
        BusyTime = text;
    }

    static string Clock(double seconds)
    {
        int total = (int)Math.Round(seconds);
        // For example, 125 s gives "2 min 05 s", and 59.6 s rounds to "60 s" before the minute
        // test, so it reads "1 min 00 s".
        return total >= 60 ? Loc.T("{0} min {1:00} s", total / 60, total % 60) : Loc.T("{0} s", total);
    }

    /// <summary>Returns freed bitmaps and the last LOH chunks.</summary>
    static void FreeMemory()
    {
        // CompactOnce applies to the next blocking full collection and then resets itself, so it
        // has to be set before the collect.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        // Finalizers of released bitmaps run here, after the collection that found them
        // unreachable.
        GC.WaitForPendingFinalizers();
    }

    /// <summary>Announces work that happens off screen (a pasted pièce computing, the
    /// surface being prepared): it joins the status line at once, without the modal card
    /// an interactive step opens, and leaves on its own when the returned handle is
    /// disposed. Several can run together; the last one announced is the one displayed.</summary>
    public IDisposable Background(string text)
    {
        var job = new BackgroundJob(this, text);
        _jobs.Add(job);
        RefreshBackground();
        return job;
    }

    void EndBackground(BackgroundJob job)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // A handle may be disposed on a worker thread. The removal is replayed on the UI thread,
        // where _jobs is touched. Disposing twice removes nothing the second time and skips the
        // refresh.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => EndBackground(job));
            return;
        }
        if (_jobs.Remove(job))
            RefreshBackground();
    }

    // The announcement waits a breath, so work that turns out to be quick (a warm surface, a
    // small pièce) never flickers a caption on screen; only work that is really taking time
    // shows it. Leaving takes effect at once.
    async void RefreshBackground()
    {
        if (_jobs.Count == 0)
        {
            _backgroundShow++;
            HasBackground = false;
            BackgroundText = "";
            return;
        }
        BackgroundText = _jobs[^1].Text + (_jobs.Count > 1 ? Loc.T(" · {0} calculs", _jobs.Count) : "");
        // Once the caption is shown, only its text is updated and no new delay starts.
        if (HasBackground)
            return;
        // The generation counter lets a later refresh cancel a pending show. When the list
        // empties, the counter is bumped, so a delay that started earlier finds its number stale
        // and never raises the caption.
        int show = ++_backgroundShow;
        await Task.Delay(350);
        if (show == _backgroundShow && _jobs.Count > 0)
            HasBackground = true;
    }

    /// <summary>Lets the viewport know the probe arrived (so it can sync camera framing).</summary>
    public event Action? ProbeArrived;

    /// <summary>The inner shell the probe of the project asks for: null when there is
    /// nothing to warm (no model, or nothing hollowed out yet).</summary>
    Mesh? CurrentInner => Project.Hollow.Enabled ? Project.HollowData?.InnerShell : null;

    /// <summary>Adopts a probe that was computed off screen, when it is still the one
    /// asked for.</summary>
    public void UseProbe(SurfaceProbe probe)
    {
        // A probe is ignored once one is in place, or when it was computed for another model.
        if (_probe != null || !ReferenceEquals(probe.Source, Project.Source))
            return;
        if (!ReferenceEquals(probe.Inner, CurrentInner))
            return;
        AdoptProbe(probe);
    }

    void AdoptProbe(SurfaceProbe probe)
    {
        // Bumping the token makes any WarmProbe still in its delay give up, since a probe is
        // already here.
        _probeToken++;
        _probe = probe;
        Arrived();
    }

    void Arrived()
    {
        RefreshVentInfo();
        OnPropertyChanged(nameof(PaveInfo));
        RefreshSteps();
        ProbeArrived?.Invoke();
    }

    void ResetProbe()
    {
        _probe = null;
        var dispatcher = Application.Current?.Dispatcher;
        // WarmProbe touches UI-bound state, so from a worker thread it is posted to the
        // dispatcher.
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(() => WarmProbe());
        else
            _ = WarmProbe();
    }

    /// <summary>Asks for the probe of the current model now, instead of waiting for the
    /// first time a step draws from it: the prepared inside of the piece never reaches
    /// the 3-D scene, so nothing asks for it while the evidage step is being filled in.</summary>
    public void WarmProbeSoon()
    {
        if (_probe != null || !HasModel)
            return;
        // A warm-up already under way for this exact model and shell is left to finish.
        if (_warmFor is var (source, inner) && ReferenceEquals(source, Project.Source) && ReferenceEquals(inner, CurrentInner))
            return;
        _ = WarmProbe();
    }

    async Task WarmProbe()
    {
        // Each call takes a new token, and only the latest one still matches after the 60 ms
        // pause. A burst of resets therefore starts a single computation, and an adopted probe
        // cancels a warm-up that is still waiting.
        int token = ++_probeToken;
        await Task.Delay(60);
        if (token != _probeToken || _probe != null || !HasModel)
            return;
        var source = Project.Source;
        var inner = CurrentInner;
        // The same model on the same shell already has a probe under way: a second one
        // would only compute the same surface again.
        if (_warmFor is var (running, sparing) && ReferenceEquals(running, source) && ReferenceEquals(sparing, inner))
            return;
        // This marks the model and shell as under way before the await, so WarmProbeSoon and later
        // calls don't start the same surface twice.
        _warmFor = (source, inner);
        SurfaceProbe? probe = null;
        using (Background(Loc.T("Préparation de la surface")))
        {
            try { probe = await Work.Run(() => new SurfaceProbe(source, inner)); }
            catch (Exception ex) { App.Log(ex); }
        }
        // The marker is cleared only if it still names this model and shell. A newer warm-up for
        // another model keeps its own marker.
        if (_warmFor is var (pending, what) && ReferenceEquals(pending, source) && ReferenceEquals(what, inner))
            _warmFor = null;
        if (probe == null || _probe != null)
            return;
        // The model or its hollow shell may have changed during the computation. A probe for the
        // old shape is thrown away rather than adopted.
        if (ReferenceEquals(source, Project.Source) && ReferenceEquals(inner, CurrentInner))
        {
            _probe = probe;
            Arrived();
        }
    }

    // ---------------- stats helpers -----------------------------------------

    /// <summary>The statistics of the loaded model, or null while they are being counted.</summary>
    ModelStats Stats() => Stats(Project.Source);

    /// <summary>Counted off the UI thread the first time a shape is seen, then remembered:
    /// the interface uses a computed answer or says it is on the way, it never puts a model
    /// between two frames on the screen by counting while it is drawn.</summary>
    ModelStats? Stats(Mesh m)
    {
        if (_stats.TryGetValue(m, out var stats))
            return stats;
        // The running task is remembered, so repeated reads during counting start one measurement,
        // not one per frame.
        if (!_statsRunning.TryGetValue(m, out var running))
        {
            // The project is captured now, so a project replaced meanwhile does not change what
            // this mesh is measured against.
            var project = Project;
            var task = MeasureAsync(project, m);
            _statsRunning.AddOrUpdate(m, task);
            _ = AfterStats(task, m);
        }
        return null;
    }

    async Task<ModelStats> MeasureAsync(CastingProject project, Mesh m)
    {
        using var _ = Background(Loc.T("Analyse du modèle"));
        return await Work.Run(() => Measure(project, m));
    }

    async Task AfterStats(Task<ModelStats> task, Mesh m)
    {
        try { await task; }
        catch (Exception ex) { App.Log(ex); return; }
        // The display refreshes only if the measured mesh is still the source or the receiver.
        if (ReferenceEquals(Project.Source, m) || ReferenceEquals(Project.Receiver, m))
            RefreshInfo();
    }

    /// <summary>The volume of an inserted piece at its scale; the unscaled volume is
    /// remembered per mesh.</summary>
    static double PieceVolume(InsertedPiece p)
    {
        double scale = p.Pose.Scale;
        // The table's value must be a reference type, hence the StrongBox. The absolute value
        // covers meshes wound inward, and volume grows with the cube of the scale, so scale 2
        // gives 8×.
        return _pieceVolumes.GetValue(p.Local, m => new StrongBox<double>(Math.Abs(m.SignedVolume()))).Value * scale * scale * scale;
    }

    static ModelStats Measure(CastingProject p) => Measure(p, p.Source);

    static ModelStats Measure(CastingProject p, Mesh m)
    {
        if (_stats.TryGetValue(m, out var stats))
            return stats;
        // The project's own source reuses its known bodies. Any other mesh is split into shells
        // here.
        var bodies = ReferenceEquals(m, p.Source) ? p.Bodies : Builder.GroupShells(MeshTools.SplitComponents(m));
        double measured = bodies.Count == 1 ? m.SignedVolume() : Builder.MeasureVolume(bodies);
        var stats2 = new ModelStats(bodies.Count, MeshTools.CountOpenEdges(m), measured);
        _stats.AddOrUpdate(m, stats2);
        return stats2;
    }

    static CastingProject ReadProject(string path, IProgress<(string Task, double Fraction)> p)
    {
        // Reading takes the first 70 % of the progress bar.
        var mesh = StlIO.Load(path, new InlineProgress<double>(v => p.Report((Loc.T("Lecture du fichier"), v * 0.7))));
        var prepared = new CastingProject { Source = mesh, SourcePath = path };
        // An empty mesh skips measuring and is returned as loaded.
        if (mesh.TriangleCount == 0)
            return prepared;
        p.Report((Loc.T("Analyse du modèle (volumes, arêtes)"), 0.72));
        // Measuring here on the loading thread fills the cache, so the interface finds the
        // statistics already counted.
        Measure(prepared);
        p.Report((Loc.T("Préparation de la surface"), 0.9));
        return prepared;
    }

    // ---------------- step navigation ---------------------------------------

    public StepItem CurrentStepItem => Steps[(int)CurrentStep];
    /// <summary>
    /// Steps is indexed by the Step value, so its order must follow the enum, with Export last.
    /// </summary>
    public StepItem? NextStepItem => CurrentStep < Step.Export ? Steps[(int)CurrentStep + 1] : null;

    /// <summary>Above the "step after" label in the guide card.</summary>
    public string NextKicker => NextStepItem is { } next
        ? Loc.T("ENSUITE · {0}. {1}", next.Number, next.Title.ToUpper(Loc.Culture))
        : Loc.T("DERNIÈRE ÉTAPE");

    public string NextTeaser => NextStepItem?.Teaser
        ?? Loc.T("Construisez la pièce, puis enregistrez chaque partie en STL.");

    public bool IsLastStep => CurrentStep == Step.Export;
    public bool IsFirstStep => CurrentStep == Step.Modele;

    void RefreshStepView()
    {
        OnPropertyChanged(nameof(CurrentStepItem));
        OnPropertyChanged(nameof(NextStepItem));
        OnPropertyChanged(nameof(NextKicker));
        OnPropertyChanged(nameof(NextTeaser));
        OnPropertyChanged(nameof(IsLastStep));
        OnPropertyChanged(nameof(IsFirstStep));
        OnPropertyChanged(nameof(OpenTile));
        OnPropertyChanged(nameof(CurrentHelp));
        RefreshStepStates();
        RefreshInspector();
    }

    [RelayCommand]
    void ToggleHelp() => HelpOpen = !HelpOpen;

    public string CurrentHelp => CurrentStep switch
    {
        Step.Modele => Loc.T("Ouvrez le STL de la pièce à couler : les mesures sont en millimètres, la taille se lit et se règle aussi en centimètres. Dans la vue, clic gauche pour tourner, clic droit pour déplacer, molette pour zoomer, double-clic droit pour recentrer sur un point. Une pièce insérée se glisse sur le modèle ; Maj + glisser la décolle et la déplace librement, clic droit dessus donne toutes ses actions, Ctrl + molette change sa taille."),
        Step.Evidage => Loc.T("L'évidage vide l'intérieur en gardant une paroi régulière : moins de métal, et le plâtre pourra entrer par les nids d'abeille. En rayons X, la paroi du creux apparaît en voile clair ; « Coupe » (en haut de la vue) montre l'épaisseur de paroi et le creux vide. Les sertis et les tiges gardent automatiquement du métal plein autour d'eux. Le calcul se fait en arrière-plan et se relance tout seul si la pièce change."),
        Step.Nids => Loc.T("Les nids d'abeille sont des ouvertures en alvéoles hexagonales qui laissent entrer le plâtre dans la cavité, de préférence sur une face cachée. Le nid suit la courbe de la pièce et chaque alvéole traverse toute la paroi. Deux nids qui se touchent fusionnent en un seul réseau ; au bord d'une face, les alvéoles sont coupées en gardant un rebord. Pendant un déplacement, les alvéoles s'affichent en brun (orange pour le nid sélectionné), puis la pièce se perce et le creux apparaît à travers les trous."),
        Step.Sertis => Loc.T("Chaque serti creuse le logement de la pierre, le cône du pavillon et le jour, et ajoute les griffes ou les grains en matière. Les réglages s'appliquent à la pierre sélectionnée, ou aux prochaines posées si rien n'est sélectionné. Dans un pavé, les pierres sont en quinconce et chaque grain tient trois pierres ; au bord d'une arête, une pierre n'est posée que si elle a la place."),
        Step.Decoupe => Loc.T("La découpe sépare la pièce en parties imprimées et coulées séparément ; la détection repère les étranglements et les changements de section. Glissez un plan sur la pièce pour le faire passer par un autre point ; ses angles partent de son orientation de départ (0° : plan droit). Chaque partie reçoit ses propres tiges à l'étape suivante. Un trou percé à cheval sur une coupe se retrouve dans les deux parties."),
        Step.Tiges => Loc.T("Les tiges amènent le métal. Elles se fixent sur les parties les plus épaisses, loin des sertis, et pointent vers l'arbre. Tirez la boule orange au bout d'une tige pour la faire pivoter sur son pied ; une tige orientée garde sa direction quand on la fait glisser. Une branche part d'une tige et rejoint un point précis de la pièce : tirez ses boules orange pour la courber, la bague bleue glisse le long de la tige, la boule rose sur la pièce."),
        Step.Simulation => Loc.T("Le cylindre se remplit de plâtre par le bas, sur une grille de voxels de la pièce évidée, nids d'abeille et trous percés compris. Le plâtre entre par les alvéoles ouvertes et les trous qui débouchent dans le creux, et l'air ne sort que par une ouverture plus haute que lui. Les tiges et les branches sont creuses pendant la simulation (le plâtre suit leur canal) et restent pleines à l'export."),
        Step.Coulee => Loc.T("Le cylindre est retourné, l'arbre en haut : le métal entre par le bout des tiges, descend dans leur canal puis dans la pièce, tiré par la gravité et la pompe à vide. Il descend vite et remonte mal. Une zone plus épaisse que le passage qui la nourrit risque la retassure ; une zone de moins de 0,8 mm loin de la tige risque de figer avant d'être remplie. Les zones signalées viennent de ces règles d'atelier."),
        _ => Loc.T("La construction applique toutes les étapes (évidage, nids d'abeille, sertis, griffes, tiges, découpe) puis chaque partie s'enregistre en STL binaire, en millimètres. Le poids affiché ne compte pas le cône de coulée ni l'arbre."),
    };
}
