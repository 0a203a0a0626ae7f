/*
 * Backs the main window's project state, insert commands, licence gates and plaster simulation.
 * Exported-ness is tracked by keeping a reference to the state object that was last written.
 * Pending model changes are committed only when no gesture is running. View settings travel as a
 * string dictionary through ViewState and ApplyView. Every licence check (Allowed, AllowedCap,
 * HasRemaining, Consume) ends in Deny when refused. A simulation result feeds RefreshSimInfo's
 * verdict text and can be followed by VentPockets, which adds vents and reruns the simulation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneLor.App.Licensing;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// True when what's on the disk matches the current state.
    public bool IsExported => _exportedState != null && ReferenceEquals(_exportedState, _state) && !_commitPending;

    /// Notifies the shell that the project state changed (title asterisk, etc.).
    public event Action? StateChanged;
    /// <summary>
    /// Used so that title or dirty indicators can be refreshed after the exported reference
    /// changes.
    /// </summary>
    private void RaiseStateChanged() => StateChanged?.Invoke();

    /// <summary>
    /// Bundles the current state reference, the hollow data and the pending-commit flag into one
    /// value. With reference-based state tracking, an unchanged token means the same objects and
    /// the same pending status.
    /// </summary>
    internal (object State, object? Hollow, bool Pending) SaveToken
        => (_state, Project.HollowData, _commitPending);

    /// <summary>
    /// First folds any pending change into a new state, so the reference stored next is the one
    /// actually written. If a gesture is running, the commit is skipped and _commitPending stays
    /// true, so IsExported stays false.
    /// </summary>
    private void MarkExported()
    {
        if (_commitPending && _gesture == 0)
            Commit();
        // Holding this exact reference makes IsExported true until the next commit swaps _state
        // for another object.
        _exportedState = _state;
        RaiseStateChanged();
    }

    /// Records the pending model change, if any, unless a gesture or a
    /// calculation is still running.
    public void FlushCommit()
    {
        // Unlike MarkExported, this also waits for any busy calculation, so a commit never lands
        // in the middle of a running job.
        if (_commitPending && _gesture == 0 && !IsBusy)
            Commit();
    }

    /// <summary>View settings (everything that's not the design itself).</summary>
    public Dictionary<string, string> ViewState() => new()
    {
        ["step"] = CurrentStep.ToString(),
        ["alloy"] = SelectedAlloy.Name,
        ["unit"] = LengthUnit,
        ["quality"] = HollowQuality.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["aimant"] = AttractionDistance.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Every key is optional, and an unreadable or unknown value leaves the current setting
    /// untouched instead of failing.
    /// </summary>
    public void ApplyView(IReadOnlyDictionary<string, string> v, bool exported)
    {
        // An alloy name that matches no entry in Alloys.All is ignored.
        if (v.TryGetValue("alloy", out var alloy)
            && Alloys.All.FirstOrDefault(x => x.Name == alloy) is { } a)
            SelectedAlloy = a;
        // Only the two units "mm" and "cm" are accepted; anything else keeps the current unit.
        if (v.TryGetValue("unit", out var unit) && unit is "mm" or "cm")
            LengthUnit = unit;
        // Values outside the three quality levels are clamped, e.g. "5" becomes 2 and "-1" becomes
        // 0.
        if (v.TryGetValue("quality", out var q)
            && int.TryParse(q, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var hq))
            HollowQuality = Math.Clamp(hq, 0, 2);
        // Parsed with the invariant culture, matching the round-trip "R" format that ViewState
        // writes.
        if (v.TryGetValue("aimant", out var at)
            && double.TryParse(at, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var distance))
            AttractionDistance = distance;
        // The step is restored after all the other settings.
        if (v.TryGetValue("step", out var s) && Enum.TryParse<Step>(s, out var step))
            CurrentStep = step;
        // Marks the freshly loaded state as already on disk, so a project that was just opened
        // does not show as modified.
        if (exported)
            _exportedState = _state;
    }

    // ---------------------------- commands ---------------------------------

    [RelayCommand]
    private void OpenProject() => Shell?.ShowProjects(false);

    [RelayCommand]
    private async Task SaveProject()
    {
        // Without a shell the command does nothing.
        if (Shell != null)
            await Shell.SaveAsync();
    }

    // ---------------------------- inserts ----------------------------------

    [RelayCommand(CanExecute = nameof(CanEditInsert))]
    private async Task ResetInsert()
    {
        // Settled yields the selected insert once pending edits are applied, or null, which aborts
        // the command.
        if (await Settled() is not { } piece) return;
        var neutral = Magnet.ResetOrientation(piece);
        // When the orientation is already neutral, only a toast is shown and no undoable change is
        // recorded.
        if (neutral.Equals(piece)) { ShowToast(Loc.T("« {0} » est déjà à plat.", piece.Name), 4500); return; }
        await ReplaceInsert(neutral, Loc.T("Orientation de « {0} » réinitialisée", piece.Name));
    }

    /// <summary>
    /// The null-forgiving operator relies on CanEditInsert having already checked the selection.
    /// </summary>
    private bool CanDetachInsert() => CanEditInsert() && SelectedInsert!.Attached;

    [RelayCommand(CanExecute = nameof(CanDetachInsert))]
    private async Task DetachInsert()
    {
        // Re-checks Attached on the settled piece, because the selection may have changed since
        // CanExecute ran.
        if (await Settled() is not { } piece || !piece.Attached) return;
        // Enough to clear the contact zone on every side, whatever the size.
        var lifted = Magnet.Detach(piece, AttractionDistance + 0.5);
        if (await ReplaceInsert(lifted, Loc.T("« {0} » décollée", piece.Name)))
            ShowToast(Loc.T("« {0} » est décollée : elle ne fait plus partie du modèle. Approchez-la de nouveau pour la recoller.", piece.Name), 4500);
    }

    /// <summary>
    /// The opposite guard to CanDetachInsert, so only one of the attach and detach commands is
    /// enabled at a time.
    /// </summary>
    private bool CanAttachInsert() => CanEditInsert() && !SelectedInsert!.Attached;

    [RelayCommand(CanExecute = nameof(CanAttachInsert))]
    private async Task AttachInsert()
    {
        // Settle first : attaching uses the stone's rotation, so a stale value
        // could lift the stone back into the model.
        if (await Settled() is not { } piece || piece.Attached) return;
        var model = Project.BaseModel;
        // The surface tree is reused when it is already built; otherwise it is built as a busy
        // operation with a progress message.
        var tree = Magnet.HasTree(model)
            ? Magnet.Tree(model)
            : await RunBusyAsync(Loc.T("Préparation de l'aimant"),
                _ => Magnet.Tree(model));
        // A null tree ends the command without any change.
        if (tree == null) return;

        // Search with headroom beyond the stone itself : a freshly dragged
        // stone always sits at least its own size away from the surface.
        double reach = piece.WorldBounds.Size.Length + tree.Bounds.Size.Length
                       + Vec3.Distance(piece.Center, tree.Bounds.Center);
        // When no surface point is found within reach, the stone stays where it is. For example, a
        // stone with a 4 mm bounds diagonal, a model with a 30 mm diagonal and 10 mm between
        // centres gives a reach of 44 mm.
        if (Magnet.Nearest(piece, tree, reach) is not (var point, var normal, _))
            return;
        // Base alignment only : the stone is not to be sunk into the model.
        var attached = Magnet.Attach(piece, point, Magnet.SurfaceNormal(tree, point, normal, Magnet.ContactRadius(piece)));
        // The normal is averaged over the stone's contact radius rather than taken from the single
        // hit, so the stone does not tilt on a small facet.
        await ReplaceInsert(attached, Loc.T("« {0} » collée au modèle", piece.Name));
    }

    [RelayCommand(CanExecute = nameof(CanEditInsert))]
    private async Task DeleteInsert()
    {
        // The piece is captured before the tool is cancelled and the list is rebuilt, so its Id
        // and Name stay available for the filter and the messages.
        var piece = SelectedInsert;
        if (piece == null) return;
        CancelInsertTool();
        // Rebuilds the list without the matching Id; if ApplyInserts reports failure, the
        // selection and the toast are left alone.
        if (await ApplyInserts(Inserts.Where(i => i.Id != piece.Id).ToList(),
                Loc.T("Suppression de « {0} »", piece.Name)))
        {
            SelectedInsertId = null;
            ShowToast(Loc.T("« {0} » supprimée. Ctrl+Z pour la remettre.", piece.Name), 4500);
        }
    }

    /// <summary>For the scene ; idempotent.</summary>
    public void SelectInsert(Guid? id)
    {
        // Assigning only on change avoids raising change notifications again for the same id.
        if (SelectedInsertId != id) SelectedInsertId = id;
    }

    // ---------------------------- licensing --------------------------------

    private static AppLicense License => AppLicense.Current;

    /// <summary>
    /// Brings the current settings back within the licence, for example after a downgrade: the
    /// setting style falls back to Grains and stone simulation is switched off if it is over the
    /// cap.
    /// </summary>
    public void OnLicenseChanged()
    {
        if (!License.Can("serti.type.all").Allowed
            && NewStone.Style != SettingStyle.Grains)
            NewStone.ApplyStylePreset(SettingStyle.Grains);
        if (SimulateStones && !StoneSimulationAllowed(out _))
            SimulateStones = false;
        // These two properties are computed from the licence, so they raise no notification on
        // their own and are notified explicitly here.
        OnPropertyChanged(nameof(GoldPourLocked));
        OnPropertyChanged(nameof(LicenseHint));
    }

    /// <summary>True when the metal pour simulation is not part of the license.</summary>
    public bool GoldPourLocked => !License.Can("goldpour.sim").Allowed;
    public string LicenseHint
    {
        get
        {
            // Writes "no limit" text when the feature has no limit, otherwise the count with a
            // singular word for 0 or 1 and the plural from 2 upwards.
            string N(string f, string one, string many)
            {
                if (License.Limit(f) is not { } n) return Loc.T("{0} sans limite", many);
                return $"{n} {(n > 1 ? many : one)}";
            }

            // Without enforcement or with the full pack, there is nothing to advertise, so the
            // hint is empty.
            if (!License.IsEnforced || License.IsFull) return "";
            string styles = License.Can("serti.type.all").Allowed
                ? Loc.T("tous les sertis")
                : Loc.T("serti grain");
            return Loc.T("Votre pack : {0}, {1} et {2} par pièce, ",
                    styles,
                    N("serti.insert", Loc.T("serti"), Loc.T("sertis")),
                    N("vent.max", Loc.T("nid d'abeille"), Loc.T("nids d'abeille")))
                   + Loc.T("{0}. Le pack Full lève ces limites.",
                       N("stone.simulate", Loc.T("pierre simulée"), Loc.T("pierres simulées")));
        }
    }

    /// <summary>
    /// A boolean gate for a single feature; on refusal it has already informed the user through
    /// Deny before returning false.
    /// </summary>
    private bool Allowed(string feature)
    {
        var d = License.Can(feature);
        if (d.Allowed) return true;
        // The reason is rewritten as an upsell only when the client state is Active and a plan is
        // offered. Otherwise the original reason is shown.
        if (License.Client?.State == JalneLor.Licensing.Core.LicenseState.Active && d.UpsellPlan != null)
            d = d with { Reason = Loc.T("{0} fait partie du pack Full.", FeatureTitle(feature)) };
        // The decision is shown either with the feature-specific upsell text or with its original
        // reason.
        Deny(d);
        return false;
    }

    /// <summary>
    /// Unknown features fall back to a generic title.
    /// </summary>
    private static string FeatureTitle(string f) => f switch
    {
        "goldpour.sim" => Loc.T("La simulation de la coulée du métal"),
        "serti.type.all" => Loc.T("Le serti à griffes et le serti sans griffe"),
        _ => Loc.T("Cette fonction"),
    };

    /// <summary>A per-project ceiling (nests, simulated stones): only reachable
    /// on the Starter pack.</summary>
    private bool AllowedCap(string feature, long current, string what)
    {
        // Cap compares the current per-project count against the pack ceiling.
        var d = License.Cap(feature, current);
        if (d.Allowed) return true;
        // The reason is always replaced by a message quoting the ceiling and shown under the limit
        // title.
        Deny(d with { Reason = Loc.T("{0} : limite de votre pack atteinte ({1}). Le pack Full n'a pas de limite.", what, License.Limit(feature)!) }, LimitTitle);
        return false;
    }

    /// <summary>A metered quota (imports, new projects): refused, with an
    /// offer, once the units included in the pack are used.</summary>
    private bool HasRemaining(string feature, string what)
    {
        // A metered feature counts as exhausted only when nothing remains and a positive limit
        // exists. With Remaining 0 and Limit 5 it is exhausted. With no limit it never is.
        var d = License.Can(feature);
        bool exhausted = d.Remaining is 0 && License.Limit(feature) is > 0;
        if (d.Allowed && !exhausted) return true;
        // For an active client, an exhausted quota is turned into a refusal with the "full" upsell
        // plan, and " this month" is appended when the quota is monthly.
        if (exhausted && License.Client?.State == JalneLor.Licensing.Core.LicenseState.Active)
            d = d with
            {
                Allowed = false, UpsellPlan = "full",
                Reason = Loc.T("{0} : les {1} inclus dans votre pack sont utilisés{2}. Le pack Full n'a pas de limite.",
                    what, License.Limit(feature)!,
                    License.Monthly(feature) ? Loc.T(" ce mois-ci") : ""),
            };
        // The limit title is used only for an exhausted quota; other refusals keep the default
        // title.
        Deny(d, exhausted ? LimitTitle : null);
        return false;
    }

    /// <summary>Whether <c>import_stl</c> would be allowed: lets the caller warn
    /// the user <i>before</i> they start positioning an imported file.</summary>
    public bool CanImportStl() => HasRemaining("stl.import", Loc.T("Imports STL"))
                                  && HasRemaining("project.create", Loc.T("Nouveaux projets"));

    /// <summary>Consumes one usage; reports what remains when the pack has a limit.</summary>
    private async Task<bool> Consume(string feature)
    {
        // Unlike HasRemaining, which only checks, this call uses one unit of the feature.
        var d = await License.UseAsync(feature);
        if (d.Allowed)
        {
            // The remaining count is announced only for features that have a limit.
            if (d.Remaining is long n && License.Limit(feature) != null)
                ShowToast(Loc.T("{0} : {1} restant{2} sur votre pack.", FeatureLabel(feature), n, Loc.Pl(n)), 4500);
            return true;
        }
        Deny(d);
        return false;
    }

    /// <summary>How much of a per-project cap is still available (null when
    /// unlimited); lets callers take part of a vector and say so, rather than
    /// refusing everything at once.</summary>
    private long? CapRoom(string feature, long current)
        => License.Limit(feature) is { } cap ? Math.Max(0, cap - current) : (long?)null;

    /// <summary>Simulating the stones is capped per project by the pack.</summary>
    private bool StoneSimulationAllowed(out long count)
    {
        // Paved stones count only when at least one pavé exists. For example, 4 stones plus a
        // 12-stone pavé layout gives 16, which passes a limit of 20.
        count = Project.Stones.Count + (Project.Paves.Count == 0 ? 0 : PaveLayout.Stones.Count);
        var limit = License.Limit("stone.simulate");
        // A null limit on an allowed feature means no cap.
        return License.Can("stone.simulate").Allowed ? limit is null || count <= limit : false;
    }

    private static string LimitTitle => Loc.T("Limite de votre pack");

    /// <summary>
    /// Falls back to a toast when no shell is attached.
    /// </summary>
    private void Deny(JalneLor.Licensing.Client.Decision d, string? title = null)
    {
        if (Shell != null) Shell.Gate(d, title);
        else ShowToast(d.Reason, 4500);
    }

    /// <summary>
    /// Feature keys without a label are shown as the raw key.
    /// </summary>
    private static string FeatureLabel(string f) => f switch
    {
        "stl.import" => Loc.T("Imports STL"),
        "stl.export" => Loc.T("Exports STL"),
        "project.create" => Loc.T("Nouveaux projets"),
        _ => f,
    };

    // ---------------------------- simulation -------------------------------

    public string VideoLabel => VideoProgress.Length == 0
        ? Loc.T("Vidéo")
        : Loc.T("Arrêter · {0}", VideoProgress);

    [RelayCommand]
    private async Task RunSimulation()
    {
        if (!HasModel) return;

        // The async setup runs first and returns the work delegate, or null to abort. Vacuum and a
        // project snapshot are captured in locals so the delegate reads them instead of the live
        // view model.
        var result = await RunCalcAsync<PlasterResult>("sim", Loc.T("Simulation du plâtre"), Step.Simulation, async () =>
        {
            // The hollow is prepared before the simulation; if that fails, the simulation does not
            // start.
            if (!HasModel || !await EnsureHollowAsync()) return null;
            var packageVacuum = Vacuum;
            var snapshot = Project.Snapshot();
            return progress => PlasterSimulator.Run(snapshot, packageVacuum, progress);
        }, true);
        if (result == null) return;
        // Shows the plaster at its full level as soon as a new result arrives.
        PlasterLevel = 1;
        Simulation = result;
        // Show the filled cavities through the model.
        if (CurrentStep == Step.Simulation)
            XRay = true;
    }

    [RelayCommand]
    private async Task Animate()
    {
        // Returns without starting a second loop when an animation is already running.
        if (Simulation is not { } sim || IsAnimating) return;
        IsAnimating = true;
        try
        {
            // Goes through 41 levels from 0 to 1 at 140 ms each, about 5.7 s. Clearing IsAnimating
            // (StopAnimation) ends the loop at the next check.
            for (int i = 0; i <= 40 && IsAnimating; i++)
            {
                PlasterLevel = i / 40.0;
                await Task.Delay(140);
            }
        }
        finally { IsAnimating = false; }
    }

    [RelayCommand]
    private void StopAnimation() => IsAnimating = false;

    [RelayCommand]
    private async Task VentPockets()
    {
        if (Simulation is not { } sim) return;
        // The simulation in effect when the command started is passed into the job, so the vents
        // are planned against the same result.
        var patches = await RunCalc<List<VentPatch>>("ventpockets", Loc.T("Ajout des évents"), Step.Simulation, () =>
        {
            // If the simulation was replaced before the job starts, null aborts it.
            if (!ReferenceEquals(Simulation, sim)) return null;
            var snapshot = Project.Snapshot();
            return _ => VentPlanner.ForPockets(snapshot, sim);
        }, false);
        // A result computed for an older simulation is discarded.
        if (patches == null || !ReferenceEquals(Simulation, sim))
            return;

        // Names the undo step before the vents are added to the project.
        NameAction(Loc.T("Évents ajoutés aux bulles d'air"));
        // A nest is meant to be added by hand ; doing it fifty at a time is
        // where the ceiling actually bites, here.
        if (CapRoom("vent.max", Project.Vents.Count) is { } room && patches.Count > room)
        {
            // Partial acceptance: with a cap of 10 and 7 existing vents, room is 3, so 3 of 8
            // planned vents are kept and the toast reports 3 of 8.
            ShowToast(Loc.T("Votre pack limite les nids d'abeille : {0} évent{1} ajouté{2} sur {3}.",
                room, Loc.Pl(room), Loc.Pl(room), patches.Count), 4500);
            patches = patches.Take((int)room).ToList();
            // With no room left at all, nothing is added and no rerun happens.
            if (patches.Count == 0) return;
        }

        foreach (VentPatch vent in patches)
            Project.Vents.Add(vent);
        // The toast's empty-list text covers a planner that found no pocket to open.
        ShowToast(patches.Count == 0
            ? Loc.T("Aucune poche à ouvrir.")
            : Loc.T("{0} évent{1} ajouté{2} au sommet des poches. Nouvelle simulation…", patches.Count, Loc.Pl(patches.Count), Loc.Pl(patches.Count)), 4500);

        // Re-measured against the current design ; the analysis (poches,
        // closed cavities) is recomputed by the simulation itself.
        if (patches.Count > 0) await RunSimulation();
    }

    // ------------------------------------------------------------------
    private void RefreshSimInfo()
    {
        // Advice and tree-direction hints are reset first, so nothing from a previous result
        // survives.
        var s = Simulation;
        SimAdvices.Clear();
        SimAdviceTitle = "";
        BetterTreeDirection = "";
        CanVentPockets = false;
        if (s == null)
        {
            SimFill = ""; SimVerdict = ""; SimDetail = ""; SimOk = false;
            return;
        }

        SimFill = Fr.N(s.FillPercent, 1) + " %";
        // Volumes at or below 0.3 mm³ are not counted as closed or trapped.
        bool closed = s.ClosedVolume > 0.3;
        bool trapped = s.TrappedVolume > 0.3;
        // Trapped air is acceptable only when the simulation used vacuum; any closed volume fails.
        SimOk = !closed && (s.Vacuum || !trapped);

        string where = Entries(s);
        string suffix = where.Length > 0 ? Loc.T(" par {0}", where) : "";
        // No internal cavity (to fill) and nothing closed : the model is
        // already solid and nothing can trap air inside.
        bool full = s.InternalVolume - s.ChannelVolume < 0.5 && !closed && (s.Vacuum || !trapped);
        // Solid piece: internal volume, minus the sprue channels, under 0.5 mm³. For example, 2.0
        // mm³ internal with 1.8 mm³ of channels leaves 0.2, so the piece counts as full.
        if (full)
        {
            SimVerdict = s.ChannelVolume > 0.05
                ? Loc.T("Pièce pleine : seul le canal des tiges se remplit de plâtre.")
                : Loc.T("Pièce pleine : rien à remplir à l'intérieur.");
            SimOk = true;
        }
        else if (closed)
        {
            // The verdicts are checked in order: full, then closed, then trapped without vacuum,
            // then trapped with vacuum, then complete filling.
            SimVerdict = Loc.T("{0} : le plâtre n'y entre pas, le métal la remplira.", Plural(s.ClosedCavities.Count, Loc.T("cavité fermée"), Loc.T("cavités fermées")));
        }
        else if (trapped && !s.Vacuum)
        {
            SimVerdict = Loc.T("Air piégé sans vide : {0} ({1} mm³). Voir les solutions ci-dessous.",
                Plural(s.Pockets.Count, Loc.T("bulle"), Loc.T("bulles")), Fr.N(s.TrappedVolume, 1));
        }
        else if (trapped)
        {
            SimVerdict = Loc.T("Remplissage complet grâce au vide{0}. Sans cloche à vide, de l'air resterait piégé : voir ci-dessous.", suffix);
        }
        else
        {
            SimVerdict = Loc.T("Le plâtre remplit toute la pièce{0}, sans air piégé.", suffix);
        }

        // The detail line adds channel, trapped and closed volumes only above 0.05 mm³, and lists
        // the plaster entries when there is any opening.
        SimDetail = Loc.T("Vides intérieurs : {0} mm³", Fr.N(s.InternalVolume, 1))
              + (s.ChannelVolume > 0.05
                  ? Loc.T(" (dont canaux des tiges et branches : {0} mm³)", Fr.N(s.ChannelVolume, 1)) : "")
              + Loc.T(" · rempli : {0} mm³", Fr.N(s.FilledVolume, 1))
              + (s.VentOpenings + s.HoleOpenings + s.SprueOpenings > 0
                  ? Loc.T(" · entrées du plâtre : {0}", Entries(s))
                  : Loc.T(" · aucune alvéole, aucun trou ni aucune tige ne débouche dans le creux"))
              + (s.TrappedVolume > 0.05 ? Loc.T(" · air piégé (sans vide) : {0} mm³", Fr.N(s.TrappedVolume, 1)) : "")
              + (s.ClosedVolume > 0.05 ? Loc.T(" · fermé : {0} mm³", Fr.N(s.ClosedVolume, 1)) : "");

        // Advice is built from the same closed and trapped flags used for the verdict.
        BuildAdvice(s, closed, trapped);
    }

    /// <summary>
    /// Uses the singular for 0 as well as 1.
    /// </summary>
    private static string Plural(int n, string one, string many) => $"{n} {(n > 1 ? many : one)}";

    /// <summary>
    /// Lists the sprue, vent and hole openings in that order, with wording that changes for
    /// branched sprues and for counts above one.
    /// </summary>
    private string Entries(PlasterResult s)
    {
        var parts = new List<string>();
        if (s.SprueOpenings > 0)
        {
            bool branched = Project.Branches.Count > 0;
            parts.Add(s.SprueOpenings > 1
                ? branched ? Loc.T("{0} tiges et branches creuses", s.SprueOpenings) : Loc.T("les {0} tiges creuses", s.SprueOpenings)
                : branched ? Loc.T("une tige ou branche creuse") : Loc.T("la tige creuse"));
        }
        if (s.VentOpenings > 0)
            parts.Add(s.VentOpenings > 1
                ? Loc.T("les {0} alvéoles des nids d'abeille", s.VentOpenings)
                : Loc.T("l'alvéole du nid d'abeille"));
        if (s.HoleOpenings > 0)
            parts.Add(s.HoleOpenings > 1
                ? Loc.T("les {0} trous percés", s.HoleOpenings)
                : Loc.T("le trou percé"));
        // Joins with commas and a final "and": three parts give "a, b and c", one part is returned
        // as is, and no openings give an empty string.
        return parts.Count > 1
            ? string.Join(", ", parts.Take(parts.Count - 1)) + Loc.T(" et ") + parts[^1]
            : string.Join("", parts);
    }
}
