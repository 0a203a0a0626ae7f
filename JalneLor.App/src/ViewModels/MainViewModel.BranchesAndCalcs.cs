/*
 * Manages casting branches and the background calculations of the main view model, and runs the
 * metal pour simulation and its animation. Clicks in the view become branches through AddBranchAt.
 * Drags go through the Move methods, each wrapped in KeepRamifications so that descendant branches
 * follow the change. Calculations are held in RunningCalcs, with their attempts cancelled when
 * _modelVersion moves on. A DispatcherTimer ticks their time text while any are running. EndCalc
 * moves each job into a short FinishedCalcs history and refreshes the status pill, which shows
 * running, background, just-finished or idle state in that order of priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using JalneLor.Licensing.Client;
using JalneLor.Licensing.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace JalneLor.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Raises change notifications for everything the branch editor binds to, then for the start
    /// slider. Call it after the selection or the edited branch changes.
    /// </summary>
    private void RefreshBranchPanel()
    {
        OnPropertyChanged(nameof(EditedBranch));
        OnPropertyChanged(nameof(IsBranchSelected));
        OnPropertyChanged(nameof(ShowBranchEditor));
        OnPropertyChanged(nameof(ShowSprueEditor));
        OnPropertyChanged(nameof(BranchInfo));
        OnPropertyChanged(nameof(PlacementHint));
        RefreshBranchStart();
    }

    // Pose une branche qui part de la branche sélectionnée, sinon d'une tige, et arrive au point cliqué.
    private void AddBranchAt(Vec3 p, Vec3 n)
    {
        var parent = SelectedBranch;
        // The sprue is picked in this order: the parent's sprue, then the selected sprue, then the
        // sprue whose position is nearest the clicked point. It is null only when none of these
        // yields one, for example when the project has no sprue.
        var sprue = parent?.Sprue ?? SelectedSprue ?? Project.Sprues.OrderBy(s => (s.Position - p).Length).FirstOrDefault();
        if (sprue is null)
        {
            ShowToast(Loc.T("Posez d'abord une tige de coulée : la branche part d'une tige."));
            return;
        }
        var b = new Branch
        {
            Sprue = sprue,
            Parent = parent,
            Flare = NewBranch.Flare,
            Position = p,
            Normal = Probe.SmoothNormal(p, 0.5, n),
            Name = Loc.T("Branche {0}", NextBranchNumber()),
        };
        if (parent is not null)
        {
            var max = BranchGeometry.MaxAlong(parent);
            // The start is the parent point closest to the click, clamped between 15% of the
            // parent's length and MaxAlong, then rounded to 2 decimals. Example: length 20 and max
            // 18 give bounds 3..18, so a closest value of 1.2 becomes 3. The Math.Min keeps the
            // lower bound at or below max, which Math.Clamp requires, since it throws when min
            // exceeds max.
            b.Along = Math.Round(Math.Clamp(BranchGeometry.ClosestAlong(parent, p), Math.Min(max, BranchGeometry.Length(parent) * 0.15), max), 2);
            // A ramification is never thicker than 85% of its parent: a parent of 2.5 caps a
            // requested 3 at 2.125.
            b.Diameter = Math.Min(NewBranch.Diameter, parent.Diameter * 0.85);
            b.Reason = Loc.T("Ramification de « {0} » vers la pièce.", parent.Name);
        }
        else
        {
            // A branch leaving a sprue starts at 60% of the sprue's length, rounded to one
            // decimal: a length of 12 gives 7.2. Its diameter is capped at 90% of the sprue's.
            b.Along = Math.Round(sprue.Length * 0.6, 1);
            b.Diameter = Math.Min(NewBranch.Diameter, sprue.Diameter * 0.9);
            b.Reason = Loc.T("De « {0} » vers la pièce.", sprue.Name);
        }
        // Default waypoints are computed only after Sprue, Parent, Along, Position and Normal are
        // set, because they are derived from the branch itself.
        b.SetWaypoints(BranchGeometry.DefaultWaypoints(b, Probe.Bvh));
        Project.Branches.Add(b);
        SelectedBranch = b;
        IsPlacing = false;
        ShowToast(parent is not null
            ? Loc.T("Ramification de {0} posée : tirez ses points pour la courber.", parent.Name)
            : Loc.T("Branche posée : tirez ses points pour la courber."));
    }

    /// <summary>
    /// A branch chosen here becomes the parent of the next branch placed, and a sprue becomes its
    /// source. Any other feature changes no selection and only gets the sprue wording of the toast.
    /// </summary>
    public void ChooseBranchOrigin(PlacedFeature f)
    {
        if (f is Branch b)
            SelectedBranch = b;
        else if (f is Sprue s)
            SelectedSprue = s;
        ShowToast(f is Branch
            ? Loc.T("Départ : {0}. Cliquez sur la pièce là où la ramification doit arriver.", f.Name)
            : Loc.T("Départ : {0}. Cliquez sur la pièce là où la branche doit arriver.", f.Name));
    }

    private int NextBranchNumber()
    {
        // Starts at count + 1 and skips any number whose localized name is already taken. With
        // "Branche 1" and "Branche 3" present, 3 is taken, so 4 is returned.
        var k = Project.Branches.Count + 1;
        while (Project.Branches.Any(b => b.Name == Loc.T("Branche {0}", k)))
            k++;
        return k;
    }

    // Retire les branches qui ne sont plus rattachées à rien.
    private void PruneBranches()
    {
        // Branches absent from LiveBranches are removed. ToList takes a copy first, so the
        // collection is not changed while Except still enumerates it. The selection is cleared if
        // it was pruned.
        var live = Project.LiveBranches();
        foreach (var b in Project.Branches.Except(live).ToList())
            Project.Branches.Remove(b);
        if (SelectedBranch is not null && !Project.Branches.Contains(SelectedBranch))
            SelectedBranch = null;
    }

    // Tirer l'arrivée : les points de passage suivent, chacun selon sa proximité de l'arrivée.
    public void MoveBranchEnd(Branch b, Vec3 p, Vec3 n)
    {
        KeepRamifications(b, () =>
        {
            // Weights are taken before the end moves because they are derived from the branch.
            // Each waypoint then moves by the end's displacement times its weight: with weight
            // 0.25, an end moved 2 mm moves that waypoint 0.5 mm. Displacements under 1e-12
            // squared are ignored. The normal is smoothed over at least 0.3 or half the diameter.
            var w = BranchGeometry.Weights(b);
            var dep = p - b.Position;
            b.Position = p;
            b.Normal = Probe.SmoothNormal(p, Math.Max(0.3, b.Diameter * 0.5), n);
            if (dep.LengthSquared > 1e-12)
                b.SetWaypoints(b.Waypoints.Select((q, i) => q + dep * w[i]));
            OnPropertyChanged(nameof(BranchInfo));
        });
    }

    // Tirer le point de départ le fait glisser sur la matière, le long de la tige d'où sort la branche.
    public void MoveBranchStart(Branch b, double along)
    {
        KeepRamifications(b, () =>
        {
            // A branch with neither sprue nor parent has nothing to slide along, so nothing
            // changes.
            if (b.Sprue is null && b.Parent is null)
                return;
            var w = BranchGeometry.Weights(b);
            var o = b.Start;
            // The new start is clamped to 0..StartMax and rounded, and waypoints move by the
            // complement weight 1 - w. Example: w = 0.25 and a start moved 4 mm gives a 3 mm move.
            // A waypoint near the end barely follows the start, just as one near the start barely
            // follows the end.
            b.Along = Math.Round(Math.Clamp(along, 0, StartMax(b)), 2);
            var dep = b.Start - o;
            // Les points de passage suivent le départ : chacun est possédé par les deux extrémités,
            // de sorte que rien ne saute d'un coup.
            if (dep.LengthSquared > 1e-12)
                b.SetWaypoints(b.Waypoints.Select((q, i) => q + dep * (1 - w[i])));
            OnPropertyChanged(nameof(BranchInfo));
            RefreshBranchStart();
        });
    }

    public void MoveBranchPoint(Branch b, int i, Vec3 p)
    {
        // Moves a single waypoint, still inside KeepRamifications so that branches growing from
        // this one stay attached.
        KeepRamifications(b, () => { b.MoveWaypoint(i, p); OnPropertyChanged(nameof(BranchInfo)); });
    }

    // Jusqu'où le départ peut glisser : la tige d'où la branche sort, ou la branche mère.
    private static double StartMax(Branch b)
    {
        // A root branch slides along its sprue, or gets 0 without one. A ramification is limited
        // by its parent's MaxAlong.
        if (b.Parent is null)
            return b.Sprue?.Length ?? 0;
        return BranchGeometry.MaxAlong(b.Parent);
    }

    // Le départ le long de la branche qui le porte. Le modifier déplace le point de départ sur la matière.
    public double BranchStartAlong
    {
        // The getter clamps Along down to StartMax, so the slider never reads past its maximum.
        // The setter goes through MoveBranchStart, so waypoints and descendants follow.
        get => SelectedBranch is { } b ? Math.Min(b.Along, StartMax(b)) : 0;
        set
        {
            if (SelectedBranch is { } b)
                MoveBranchStart(b, value);
        }
    }

    public double BranchStartMax => SelectedBranch is { } b ? Math.Round(StartMax(b), 1) : 0;

    /// <summary>Où le départ s'ancre : sur la tige, ou sur la branche mère (donc une ramification).</summary>
    public string BranchStartLabel => SelectedBranch?.Parent is { } p
        ? Loc.T("Départ sur {0} (depuis son départ)", p.Name)
        : Loc.T("Départ sur la tige (depuis le pied)");

    private void RefreshBranchStart()
    {
        OnPropertyChanged(nameof(BranchStartAlong));
        OnPropertyChanged(nameof(BranchStartMax));
        OnPropertyChanged(nameof(BranchStartLabel));
    }

    /// <summary>Clic dans la vue sur une poignée : on sélectionne l'élément et la poignée.</summary>
    public void SelectHandle(PlacedFeature f, int handle)
    {
        // The feature is selected first, and then the handle is set on it.
        Select(f);
        SelectedHandle = handle;
    }

    [RelayCommand]
    private void AddBranchPoint()
    {
        var b = SelectedBranch;
        if (b is null)
            return;
        // A branch holds at most 8 waypoints. The index of the inserted point becomes the selected
        // handle, so it can be dragged at once.
        if (b.Waypoints.Count >= 8)
        {
            ShowToast(Loc.T("{0} points de passage au plus.", 8));
            return;
        }
        SelectedHandle = BranchGeometry.InsertWaypoint(b);
        OnPropertyChanged(nameof(BranchInfo));
    }

    [RelayCommand]
    private void RemoveBranchPoint()
    {
        var b = SelectedBranch;
        if (b is null || b.Waypoints.Count == 0)
            return;
        // Removes the selected waypoint when the handle is a valid index, otherwise the middle
        // one: with 5 waypoints and no handle, index 2. The handle is then reset because the
        // indices after i shift.
        var i = SelectedHandle >= 0 && SelectedHandle < b.Waypoints.Count ? SelectedHandle : b.Waypoints.Count / 2;
        KeepRamifications(b, () => b.SetWaypoints(b.Waypoints.Where((_, k) => k != i)));
        SelectedHandle = HandleNone;
        OnPropertyChanged(nameof(BranchInfo));
    }

    [RelayCommand]
    private void ResetBranchCurve()
    {
        var b = SelectedBranch;
        if (b is null)
            return;
        KeepRamifications(b, () => b.SetWaypoints(BranchGeometry.DefaultWaypoints(b, Probe.Bvh)));
        SelectedHandle = HandleNone;
        OnPropertyChanged(nameof(BranchInfo));
    }

    // Quand on bouge un élément dont d'autres dépendent, ceux-ci le suivent.
    private void KeepBranches(Sprue s, Action change)
        => BranchGeometry.Follow(Project.LiveBranches().Where(b => b.Sprue == s).ToList(), change);

    /// <summary>
    /// Unlike KeepBranches, which takes only live branches on one sprue, this passes every
    /// descendant of b found in Project.Branches.
    /// </summary>
    private void KeepRamifications(Branch b, Action change)
        => BranchGeometry.Follow(BranchGeometry.Descendants(b, Project.Branches), change);

    private CalcJob? RunningCalc(string key) => RunningCalcs.FirstOrDefault(j => j.Key == key);

    /// <summary>
    /// Synchronous form of RunCalcAsync: prepare runs and its delegate is wrapped in a completed
    /// task. The result is marked non-null with the null-forgiving operator.
    /// </summary>
    public Task<T> RunCalc<T>(string key, string title, Step step, Func<Func<IProgress<(string, double)>, T>> prepare, bool restart = true, Func<bool>? unchanged = null)
        => RunCalcAsync<T>(key, title, step, () => Task.FromResult<Func<IProgress<(string, double)>, T>?>(prepare()), restart, unchanged)!;

    // Attend que le modèle ne bouge plus et que plus aucun geste ne soit en cours.
    private async Task Settle(CancellationToken token)
    {
        // Samples the model version, waits 450 ms and repeats while the version has changed or a
        // gesture is still open. Each edit therefore pushes the wait back by at least 450 ms.
        // Cancelling the token ends the wait through Task.Delay throwing.
        int v;
        do
        {
            v = _modelVersion;
            await Task.Delay(450, token);
        } while (v != _modelVersion || _gesture > 0);
    }

    private void OnModelVersionChanged()
    {
        foreach (var job in RunningCalcs)
        {
            if (job.Restartable && job.State == CalcState.Running && job.Version != _modelVersion)
            {
                // Only the current attempt is cancelled, not the job's own Cts. A restartable job
                // whose Unchanged check returns true keeps running despite the newer version.
                if (job.Unchanged?.Invoke() != true)
                    job.Attempt?.Cancel();
            }
        }
    }

    private void CancelCalc(CalcJob job)
    {
        if (!job.IsRunning)
            return;
        // UserCancelled and the detail text are set before the token is cancelled, so whatever
        // reacts to the cancellation can tell it came from the user.
        job.UserCancelled = true;
        job.Detail = Loc.T("Annulation…");
        job.Cts.Cancel();
    }

    private void DropCalc(string key)
    {
        var job = RunningCalc(key);
        if (job is null)
            return;
        // Replaced is set before both tokens are cancelled, marking the job as superseded rather
        // than cancelled by the user.
        job.Replaced = true;
        job.Cts.Cancel();
        job.Attempt?.Cancel();
    }

    private void CancelAllCalcs()
    {
        // Iterates a copy, so RunningCalcs may change while tokens are cancelled.
        foreach (var job in RunningCalcs.ToList())
        {
            job.Replaced = true;
            job.Cts.Cancel();
            job.Attempt?.Cancel();
        }
    }

    [RelayCommand]
    private void ToggleCalcTray() => CalcTrayOpen = !CalcTrayOpen;

    private void EndCalc(CalcJob job, CalcState? state, string? why = null)
    {
        // TrySetResult tolerates a job being ended twice. A null state removes the job without
        // recording it in the history.
        RunningCalcs.Remove(job);
        job.Finished.TrySetResult();
        if (state is { } s)
        {
            job.State = s;
            var secs = job.Total.Elapsed.TotalSeconds;
            job.EndText = s switch
            {
                CalcState.Done => Loc.T("terminé en {0}", Clock(secs)),
                CalcState.Cancelled => Loc.T("annulé"),
                _ => why ?? Loc.T("n'a pas abouti"),
            };
            // Only a completed job is shown full. Otherwise the progress it had reached is kept.
            // The history keeps the 5 newest jobs, newest first.
            job.Progress = s == CalcState.Done ? 1 : job.Progress;
            FinishedCalcs.Insert(0, job);
            while (FinishedCalcs.Count > 5)
                FinishedCalcs.RemoveAt(FinishedCalcs.Count - 1);
            if (s == CalcState.Done)
                FlashFinished(job);
        }
        RefreshCalcs();
    }

    // Le calcul terminé reste affiché quelques secondes dans la pastille.
    private async void FlashFinished(CalcJob job)
    {
        // Each flash bumps _finishedShow, and after 6 s only the latest flash clears the pill.
        // Example: A finishes (show 1) and B finishes 3 s later (show 2). A's wake-up sees 1 ≠ 2
        // and returns, and B clears at 9 s.
        _justFinished = job;
        var show = ++_finishedShow;
        RefreshPill();
        await Task.Delay(6000);
        if (show != _finishedShow)
            return;
        _justFinished = null;
        RefreshPill();
    }

    private void RefreshCalcs()
    {
        MainCalc = RunningCalcs.FirstOrDefault();
        StepCalc = RunningCalcs.FirstOrDefault(j => j.Step == CurrentStep);
        foreach (var s in Steps)
        {
            var job = RunningCalcs.FirstOrDefault(x => x.Step == s.Step);
            s.IsCalculating = job is not null;
            s.CalcProgress = job?.Progress ?? 0;
        }
        if (RunningCalcs.Count > 0)
        {
            // The timer is created once, at Background priority, every 250 ms, on the
            // application's dispatcher or the current one. It runs only while jobs remain.
            _calcTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
                (_, _) => TickCalcs(), Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher);
            _calcTimer.Start();
        }
        else
        {
            _calcTimer?.Stop();
        }
        RefreshPill();
    }

    private void TickCalcs()
    {
        foreach (var job in RunningCalcs)
        {
            var secs = job.Clock.Elapsed.TotalSeconds;
            var done = job.Progress;
            if (job.State == CalcState.Restarting)
            {
                job.Time = Loc.T("reprise dès que vous aurez fini de modifier");
                continue;
            }
            var text = Loc.T("{0} écoulée{1}", Clock(secs), Math.Round(secs) >= 2 ? "s" : "");
            // The remaining time assumes a steady rate, secs × (1 − done) / done, and is at least
            // 1 s. Example: 10 s at 25% gives 30 s left. It is shown only between 4% and 99.5% and
            // after 1.5 s. The "s" suffix is added when the rounded value is 2 or more.
            var left = done > 0.04 ? Math.Max(1, secs * (1 - done) / done) : 0;
            if (done > 0.04 && done < 0.995 && secs > 1.5)
                text += Loc.T(" · environ {0} restante{1}", Clock(left), Math.Round(left) >= 2 ? "s" : "");
            job.Time = text;
        }
        foreach (var st in Steps)
            st.CalcProgress = RunningCalcs.FirstOrDefault(x => x.Step == st.Step)?.Progress ?? 0;
    }

    private void RefreshPill()
    {
        // Priority order: a running calculation, then background work, then a job that just
        // finished, then idle.
        if (MainCalc is { } job)
        {
            PillState = "calc";
            PillProgress = job.Progress;
            PillTitle = job.State == CalcState.Restarting
                ? Loc.T("{0} · reprise", job.Title)
                : job.Title + " · " + job.PercentText;
            PillDetail = RunningCalcs.Count > 1
                ? Loc.T("{0} calculs en arrière-plan, la vue reste libre", RunningCalcs.Count)
                : Loc.T("en arrière-plan, la vue reste libre");
            return;
        }
        if (HasBackground)
        {
            PillState = "light";
            PillTitle = BackgroundText;
            PillDetail = Loc.T("en arrière-plan");
            return;
        }
        if (_justFinished is not null)
        {
            PillState = "done";
            PillTitle = Loc.T("{0} : terminé", _justFinished.Title);
            PillDetail = "";
            return;
        }
        PillState = HasModel ? "done" : "idle";
        PillTitle = Loc.T("Tout est à jour");
        PillDetail = "";
    }

    /// <summary>
    /// Gold is recognised by an alloy name starting with "Or", whatever its case.
    /// </summary>
    private bool IsGold => SelectedAlloy.Name.StartsWith("Or", StringComparison.OrdinalIgnoreCase);

    public string MetalWord => IsGold ? Loc.T("or") : Loc.T("métal");

    private string TheMetal => IsGold ? Loc.T("l'or") : Loc.T("le métal");

    public string GoldLabel => IsGold ? Loc.T("Or à injecter") : Loc.T("Métal à injecter");

    public string InjectedLabel => IsGold ? Loc.T("Or injecté") : Loc.T("Métal injecté");

    public bool HasSprues => Project.Sprues.Count > 0;

    /// <summary>La simulation de la coulée (étape 6) : le remplissage du moule par le métal depuis les tiges.</summary>
    [RelayCommand]
    private async Task RunMetalSimulation()
    {
        if (!HasModel || !Allowed("goldpour.sim"))
            return;
        if (Project.Sprues.Count == 0)
        {
            ShowToast(Loc.T("Placez d'abord au moins une tige de coulée (étape 6) : c'est par là que le métal entre."));
            return;
        }
        var sim = await RunCalcAsync<MetalResult>("coulee", Loc.T("Simulation de la coulée"), Step.Coulee, async () =>
        {
            // Le creux des tiges doit exister dans le volume : on le (re)calcule s'il manque.
            if (!HasModel || Project.Sprues.Count == 0 || !await EnsureHollowAsync())
                return null;
            // The snapshot and the vacuum setting are read once, when the calculation is prepared.
            // Later changes to MetalVacuum therefore do not reach this run.
            var snap = Project.Snapshot();
            var vac = MetalVacuum;
            return p => MetalSimulator.Run(snap, p, vac);
        });
        if (sim is null)
            return;
        MetalLevel = 1;            // plein à ras bord
        MetalSim = sim;
        if (CurrentStep == Step.Coulee)
            XRay = true;
    }

    /// <summary>La coulée vue en animation : le niveau du métal monte du bas du moule jusqu'à plein.</summary>
    [RelayCommand]
    private async Task AnimatePour()
    {
        if (MetalSim is null || IsPouring)
            return;
        if (!Allowed("goldpour.sim"))
            return;
        IsPouring = true;
        try
        {
            // 41 frames from 0 to 1 in steps of 1/40, 140 ms apart, about 5.6 s in all. StopPour
            // clears IsPouring, which ends the loop at the next frame. The finally block resets
            // the flag even if the loop throws.
            for (var i = 0; i <= 40; i++)
            {
                if (!IsPouring)
                    break;
                MetalLevel = i / 40d;
                await Task.Delay(140);
            }
        }
        finally
        {
            IsPouring = false;
        }
    }

    [RelayCommand]
    private void StopPour() => IsPouring = false;

    private string Grams(double mm3) => Fr.N(SelectedAlloy.Grams(mm3), 2) + " g";

    private void RefreshInjected()
    {
        var m = MetalSim;
        // Shows the grams at the current level against the total volume minus the unfed volume,
        // both converted through the selected alloy.
        GoldInjected = m is null
            ? ""
            : Loc.T("{0} sur {1}", Grams(m.VolumeAt(MetalLevel)), Grams(m.TotalVolume - m.UnfedVolume));
    }
}
