using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneLor.Core.I18n;

namespace JalneLor.App.ViewModels;

/// <summary>Une étape du guide (côte gauche de l'écran) : <see cref="State"/> ∈ todo | review | done.</summary>
public partial class StepItem : ObservableObject
{
    public required Step Step { get; init; }
    public required string Number { get; init; }
    public required string Title { get; init; }
    public required string Short { get; init; }
    public required string Icon { get; init; }
    public required string Purpose { get; init; }
    public required string Teaser { get; init; }

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _status = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StateText))] private string _state = "todo";
    /// <summary>
    /// Any State other than "done" or "review" reads as to do.
    /// </summary>
    public string StateText => State switch { "done" => Loc.T("faite"), "review" => Loc.T("à revoir"), _ => Loc.T("à faire") };
    public string Tip => Number + ". " + Title + (Status.Length > 0 ? " · " + Status : "") + " (" + StateText + ")";
    /// <summary>
    /// Tip depends on Status and State, but the generator only raises their own names, so both
    /// changes must also raise Tip or the tooltip goes stale.
    /// </summary>
    partial void OnStatusChanged(string value) => OnPropertyChanged(nameof(Tip));
    partial void OnStateChanged(string value) => OnPropertyChanged(nameof(Tip));

    /// <summary>Calcul de masse en cours → spinner dans le balado.</summary>
    [ObservableProperty] private bool _isCalculating;
    /// <summary>Avancement du calcul (0 → 1) ; sert à l'anneau de progression du balado.</summary>
    [ObservableProperty] private double _calcProgress;
}

/// <summary>
/// Un calcul de masse en cours/terminé/annulé, vu par l'étape 6 (journal
/// des calculs) : l'avance, l'état, le détail, le temps écoulé et le bouton pour l'interrompre.
/// </summary>
public sealed partial class CalcJob : ObservableObject
{
    internal CalcJob(string key, string title, Step step, Action<CalcJob> cancel)
    {
        Key = key; Title = title; Step = step;
        CancelCommand = new RelayCommand(() => cancel(this), () => IsRunning);
    }

    public string Key { get; }
    public string Title { get; }
    public Step Step { get; }
    public string IconKey => MainViewModel.StepIcon(Step);
    /// <summary>
    /// Pending counts as running, so a job can be cancelled before its work starts.
    /// </summary>
    public bool IsRunning => State is CalcState.Pending or CalcState.Running;
    public bool IsDone => State == CalcState.Done;
    /// <summary>
    /// A cancelled job is shown like a failed one.
    /// </summary>
    public bool IsFailed => State is CalcState.Failed or CalcState.Cancelled;
    /// <summary>
    /// Progress is clamped to 0..1 before display: 0.456 gives "46 %", 1.2 gives "100 %".
    /// Math.Round rounds halves to even, so 0.125 gives "12 %".
    /// </summary>
    public string PercentText => $"{Math.Round(Math.Clamp(Progress, 0, 1) * 100)} %";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PercentText))] private double _progress;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRunning), nameof(IsDone), nameof(IsFailed))] private CalcState _state;
    [ObservableProperty] private string _detail = Loc.T("Préparation…");
    [ObservableProperty] private string _time = "";
    [ObservableProperty] private string _endText = "";
    public IRelayCommand CancelCommand { get; }

    /// <summary>
    /// Cancel can run only while IsRunning, so every State change must re-query it or the button
    /// stays in its old state.
    /// </summary>
    partial void OnStateChanged(CalcState value) => CancelCommand.NotifyCanExecuteChanged();

    internal readonly CancellationTokenSource Cts = new();
    internal readonly Stopwatch Clock = new();
    /// <summary>
    /// Total runs from construction, while Clock starts stopped.
    /// </summary>
    internal readonly Stopwatch Total = Stopwatch.StartNew();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Finished never runs inline on the thread
    /// that completes it.
    /// </summary>
    internal readonly TaskCompletionSource Finished =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>Tentative en cours, pour pouvoir l'annuler vraiment.</summary>
    internal CancellationTokenSource? Attempt;
    /// <summary>Version des données dont le calcul est pertinent.</summary>
    internal int Version;
    /// <summary>Relance automatique possible (balado et outils), refusée si l'utilisateur a annulé.</summary>
    internal bool Restartable;
    /// <summary>Les données sont-elles restées telles que le calcul les a lues ?</summary>
    internal Func<bool>? Unchanged;
    /// <summary>Remplacé par une version plus récente (affichée comme « en attente », pas comme annulée).</summary>
    internal bool Replaced;
    /// <summary>Annulé par l'utilisateur : on ne relance pas tout seul.</summary>
    internal bool UserCancelled;
}

/// <summary>Conseil métal de l'étape 6 : libellé coloré (vert/orange/rouge).</summary>
public sealed record MetalAdvice(string Title, string Text, string Color);

/// <summary>Ligne de plan de coupe (thermoformé) : couleur par pièce.</summary>
public sealed class CutPartRow
{
    public required int Index { get; init; }
    public required string Name { get; init; }
    public required string Detail { get; init; }
    public required int ColorIndex { get; init; }
    public required bool CanTake { get; init; }
}
