using System.Text.Json;
using JalneLor.App.Licensing;
using JalneLor.App.Views;
using JalneLor.Core;
using JalneLor.Core.Casting;
using JalneLor.Core.Geometry;
using JalneLor.Core.I18n;
using JalneLor.Licensing.Client;
using JalneLor.Licensing.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Windows;
using HxPoint3D = System.Windows.Media.Media3D.Point3D;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Colors = System.Windows.Media.Colors;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace JalneLor.App.ViewModels;

/// <summary>ViewModel de la fenêtre principale : toutes les commandes de l'interface.</summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>Lance un travail de fond long, sur un FIL SÉPARÉ de l'interface.
    /// C'est ce qui fait que l'écran reste FLUIDE et que le bouton ANNULER fonctionne
    /// pour de bon pendant le calcul :
    /// — l'interface se dessine toute seule, elle n'attend pas la fin ;
    /// — « Annuler » est pris en compte aussitôt ;
    /// — et surtout, si le calcul est ABANDONNÉ, le modèle garde SON état d'avant :
    ///   rien n'a été écrit à mi-chemin, donc la pièce et l'aperçu restent justes.</summary>
    internal async Task<T?> RunBusyAsync<T>(string text, Func<IProgress<(string, double)>, T> work)
    {
        // Only one busy job at a time; a second call returns the default value without running its
        // work.
        if (IsBusy)
            return default;

        var cts = new CancellationTokenSource();
        _busyCts = cts;
        IsBusy = true;
        BusyTitle = text;
        BusyText = Loc.T("Préparation…");
        BusyProgress = 0d;
        BusyCancelling = false;
        IsPlacing = false;
        StartBusyClock();
        var throttled = new ThrottledProgress<(string, double)>(p =>
        {
            BusyText = p.Item1;
            BusyProgress = p.Item2;
        });
        var progress = new CancellableProgress(throttled, cts.Token);
        var task = Work.Run(() => work(progress), cts.Token);
        try
        {
            // Cancelling the token ends the delay task at once, so the await returns without
            // waiting for the work, which may keep running on its own thread until it notices the
            // token.
            var done = await Task.WhenAny(task, Task.Delay(Timeout.Infinite, cts.Token));
            if (done != task)
            {
                // The abandoned task is not awaited again; this continuation reads its exception
                // so a later failure does not surface as an unobserved task exception.
                _ = task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                ShowToast(Loc.T("« {0} » annulé : le projet est resté tel qu'avant.", text), 4500, false, "", null);
                return default;
            }
            return await task;
        }
        catch (OperationCanceledException)
        {
            ShowToast(Loc.T("« {0} » annulé : le projet est resté tel qu'avant.", text), 4500, false, "", null);
            return default;
        }
        catch (Exception ex) when (ex.GetBaseException() is OutOfMemoryException)
        {
            App.Log(ex);
            FreeMemory();
            MessageBox.Show(Loc.T("La mémoire de l'ordinateur ne suffit pas pour ce calcul.\n\nFermez les autres onglets ou applications, ou choisissez une précision plus rapide à l'étape Évidage, puis relancez."),
                "SolbeZa", MessageBoxButton.OK, MessageBoxImage.Warning);
            return default;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            MessageBox.Show(Loc.T("Le calcul n'a pas abouti :\n\n{0}", ex.GetBaseException().Message),
                "SolbeZa", MessageBoxButton.OK, MessageBoxImage.Warning);
            return default;
        }
        finally
        {
            // Cancelling here also ends the infinite delay when the work finished first, and tells
            // work still running after a failure to stop.
            if (!cts.IsCancellationRequested)
                cts.Cancel();
            _busyCts = null;
            StopBusyClock();
            IsBusy = false;
            BusyCancelling = false;
        }
    }

    /// <summary>Lance un calcul d'arrière-plan identifié par sa clé : remplace le calcul
    /// précédent de même clé, attend qu'il s'arrête, prépare le travail puis l'exécute.
    /// Si le projet a changé pendant le calcul (et que le calcul est relançable), il repart
    /// sur la dernière version au lieu de rendre un résultat périmé.</summary>
    private async Task<T?> RunCalcAsync<T>(string key, string title, Step step,
        Func<Task<Func<IProgress<(string, double)>, T>?>> prepare,
        bool restart = false, Func<bool>? unchanged = null)
    {
        // A running job with the same key is marked Replaced before being cancelled, so it ends
        // silently, without a Cancelled state or a toast.
        var previous = RunningCalc(key);
        if (previous is not null)
        {
            previous.Replaced = true;
            previous.Cts.Cancel();
            previous.Attempt?.Cancel();
        }
        var job = new CalcJob(key, title, step, CancelCalc);
        RunningCalcs.Insert(0, job);
        RefreshCalcs();
        try
        {
            while (true)
            {
                // Preparation waits for the previous task of this key to actually stop. The
                // continuation swallows its fault, and WaitAsync still lets this job be cancelled
                // while it waits.
                if (_calcTasks.TryGetValue(key, out var running) && !running.IsCompleted)
                {
                    job.Detail = Loc.T("Arrêt du calcul précédent…");
                    await running.ContinueWith(_ => { }, TaskScheduler.Default).WaitAsync(job.Cts.Token);
                }

                job.Detail = Loc.T("Préparation…");
                var work = await prepare();
                job.Cts.Token.ThrowIfCancellationRequested();
                if (work is null)
                {
                    EndCalc(job, null, null);
                    return default;
                }

                // The model version is read before the work starts, so a change made during the
                // run is detected afterwards.
                int version = _modelVersion;
                // A restart cancels only this attempt. Cancelling job.Cts cancels the attempt and
                // the whole loop.
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(job.Cts.Token);
                job.Attempt = attempt;
                job.Version = version;
                job.Restartable = restart;
                job.Unchanged = unchanged;
                job.State = CalcState.Running;
                job.Progress = 0d;
                job.Clock.Restart();
                var throttled = new ThrottledProgress<(string, double)>(p =>
                {
                    job.Detail = p.Item1;
                    job.Progress = p.Item2;
                });
                var progress = new CancellableProgress(throttled, attempt.Token);
                var task = Work.Run(() => work(progress), attempt.Token);
                // Recording the task lets the next job with this key wait for it at the top of the
                // loop.
                _calcTasks[key] = task;
                bool finished = false;
                T? result = default;
                try
                {
                    var done = await Task.WhenAny(task, Task.Delay(Timeout.Infinite, attempt.Token));
                    if (done == task)
                    {
                        result = await task;
                        finished = true;
                    }
                    else
                    {
                        _ = task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    }
                }
                catch (OperationCanceledException) when (attempt.IsCancellationRequested)
                {
                }
                catch (Exception) when (restart && version != _modelVersion && !job.Cts.IsCancellationRequested)
                {
                }
                finally
                {
                    job.Attempt = null;
                }

                // If the whole job was cancelled, the loop stops here. A cancelled attempt alone
                // falls through to a restart.
                job.Cts.Token.ThrowIfCancellationRequested();
                // The result is kept if the job is not restartable, if the model version did not
                // move, or if the optional check says the result still holds. Otherwise it is
                // dropped and the loop runs again.
                if (finished && (!restart || version == _modelVersion || (unchanged?.Invoke() ?? false)))
                {
                    EndCalc(job, CalcState.Done, null);
                    return result;
                }

                job.State = CalcState.Restarting;
                job.Detail = Loc.T("Le projet a changé : le calcul repart sur la dernière version…");
                job.Progress = 0d;
                RefreshPill();
                // The wait honours the job token, so cancelling during the pause goes to the
                // cancellation handler.
                await Settle(job.Cts.Token);
            }
        }
        catch (OperationCanceledException) when (job.Cts.IsCancellationRequested)
        {
            // A replaced job leaves no trace in the list state; only a user cancel shows the
            // toast.
            if (job.Replaced)
            {
                EndCalc(job, null, null);
            }
            else
            {
                EndCalc(job, CalcState.Cancelled, null);
                if (job.UserCancelled)
                    ShowToast(Loc.T("« {0} » annulé : le projet est resté tel qu'avant.", title), 4500, false, "", null);
            }
            return default;
        }
        catch (Exception ex) when (ex.GetBaseException() is OutOfMemoryException)
        {
            App.Log(ex);
            FreeMemory();
            EndCalc(job, CalcState.Failed, Loc.T("mémoire insuffisante"));
            ShowToast(Loc.T("« {0} » : la mémoire de l'ordinateur ne suffit pas. Fermez les autres onglets ou applications, ou choisissez une précision plus rapide à l'étape Évidage, puis relancez.", title), 9000, false, "", null);
            return default;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            EndCalc(job, CalcState.Failed, Loc.T("n'a pas abouti"));
            ShowToast(Loc.T("« {0} » n'a pas abouti : {1}", title, ex.GetBaseException().Message), 9000, false, "", null);
            return default;
        }
    }

    /// <summary>Prépare la proposition d'évents : évide d'abord si besoin, puis capture
    /// le projet et les réglages pour un calcul qui ne lit que cette capture.</summary>
    private async Task<Func<IProgress<(string, double)>, List<VentPatch>>?> PrepareVentProposalAsync()
    {
        // Hollowing must succeed first; if it fails or is declined, no calculation is started.
        if (!HasModel || !Hollow.Enabled || !await EnsureHollowAsync())
            return null;
        // The snapshot and settings are read here, before the background run, so later edits
        // cannot reach the running calculation.
        var snap = Project.Snapshot();
        var cell = NewVent.CellSize;
        var bar = NewVent.BarWidth;
        return _ => VentPlanner.Propose(snap, cell, bar);
    }

    /// <summary>Vrai si le nom de l'évent commence par l'un des préfixes.</summary>
    private static bool NameHasAnyPrefix(VentPatch v, List<string> prefixes) =>
        prefixes.Any(p => v.Name.StartsWith(p, StringComparison.Ordinal));

    /// <summary>Vrai si la position de l'élément est dans l'outil de coupe (tolérance 0,05).</summary>
    private static bool IsInsideTool(ConvexSolid tool, PlacedFeature f) =>
        tool.Planes.All(pl => pl.Distance(f.Position) <= 0.05);

    /// <summary>Vrai si l'évent part avec le couvercle : dans le groupe coupé ou dans l'outil.</summary>
    private static bool MovesWithLid(LidCut cut, ConvexSolid tool, VentPatch x) =>
        cut.Group.Contains(x) || IsInsideTool(tool, x);

    /// <summary>Vrai si la branche a une descente et que celle-ci a été déplacée.</summary>
    private static bool SprueMoved(List<PlacedFeature> moved, Branch b) =>
        b.Sprue is not null && moved.Contains(b.Sprue);
}
