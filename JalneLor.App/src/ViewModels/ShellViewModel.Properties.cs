/*
 * Holds the shell window's observable state: the active tab's view model, an empty-projects flag,
 * the current dialog, and the update offer with its related flags. The toolkit generates a
 * notifying property for each field. Changing the offer or the install-at-exit flag also raises
 * notifications for properties derived from them. Switching tabs moves the active-tab flag from
 * the old view model to the new one.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneLor.Licensing.Client;
using JalneLor.Licensing.Core;
using Microsoft.Win32;

namespace JalneLor.App.ViewModels;

/// <summary>
/// A janela do programa. Cada aba tem seu próprio <see cref="MainViewModel"/>.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private MainViewModel? _active;

    [ObservableProperty]
    private bool _projectsEmpty;

    [ObservableProperty]
    private DialogModel? _dialog;

    /// <summary>
    /// Setting the offer also notifies all eight derived update properties, so bindings re-read
    /// them together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateTitle))]
    [NotifyPropertyChangedFor(nameof(UpdateIsMandatory))]
    [NotifyPropertyChangedFor(nameof(UpdateMandatoryText))]
    [NotifyPropertyChangedFor(nameof(UpdateSummary))]
    [NotifyPropertyChangedFor(nameof(UpdateSizeText))]
    [NotifyPropertyChangedFor(nameof(UpdateBadge))]
    [NotifyPropertyChangedFor(nameof(HasUpdate))]
    [NotifyPropertyChangedFor(nameof(UpdateStateText))]
    private UpdateOffer? _updateAvailable;

    [ObservableProperty]
    private bool _updateOpen;

    [ObservableProperty]
    private bool _updateShowNotes;

    [ObservableProperty]
    private bool _updateChecking;

    /// <summary>
    /// Only the badge and state text depend on this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdateBadge))]
    [NotifyPropertyChangedFor(nameof(UpdateStateText))]
    private bool _installAtExit;

    partial void OnActiveChanged(MainViewModel? oldValue, MainViewModel newValue)
    {
        // The previous value is null on the first assignment, so there is no earlier tab to clear.
        if (oldValue is not null)
        {
            oldValue.IsActiveTab = false;
        }
        newValue.IsActiveTab = true;
    }
}
