/*
 * Holds the view state for the account and billing panel, the cloud panel and the projects panel
 * as plain fields, from which the CommunityToolkit source generator builds public properties that
 * raise PropertyChanged when the value changes. The view binds to those generated properties, and
 * other parts of the partial class set them. CloudCanSend is computed from cloud state, so it is
 * refreshed through notifications rather than stored here.
 */
using JalneLor.Licensing.Client;
using JalneLor.Licensing.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalneLor.App.ViewModels
{
    public partial class ShellViewModel : ObservableObject
    {

        [ObservableProperty]
        private bool accountMessageIsError;

        [ObservableProperty]
        private string? accountExtrasNote;

        [ObservableProperty]
        private string? billingText;

        [ObservableProperty]
        private bool canManageBilling;

        [ObservableProperty]
        private bool canSubscribe;

        [ObservableProperty]
        private string? lifetimeText;

        [ObservableProperty]
        private bool showPaymentChoice;

        [ObservableProperty]
        private bool cloudOpen;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CloudCanSend))]
        private bool cloudBusy;

        [ObservableProperty]
        private bool cloudLoading;

        [ObservableProperty]
        private bool cloudMessageIsError;

        /// <summary>
        /// Text fields start as string.Empty rather than null, so bindings get a string before the
        /// first update.
        /// </summary>
        [ObservableProperty]
        private string cloudUsageText = string.Empty;

        [ObservableProperty]
        private double cloudUsage;

        [ObservableProperty]
        private bool cloudUsageHigh;

        [ObservableProperty]
        private string cloudCountsText = string.Empty;

        [ObservableProperty]
        private string cloudPlanText = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CloudCanSend))]
        private bool cloudCanUpload;

        [ObservableProperty]
        private bool cloudAvailable;

        [ObservableProperty]
        private bool cloudEmpty;

        [ObservableProperty]
        private string cloudOffersHint = string.Empty;

        [ObservableProperty]
        private bool cloudCanManage;
        [ObservableProperty]
        private string? cloudTransferText;
        [ObservableProperty]
        private double cloudTransfer;
        [ObservableProperty]
        private string? cloudAccountText;

        [ObservableProperty]
        private string? projectPath;

        [ObservableProperty]
        private string projectStatus = string.Empty;

        [ObservableProperty]
        private bool hasUnsavedChanges;

        [ObservableProperty]
        private bool projectsOpen;

        [ObservableProperty]
        private bool projectsLoading;

        /// <summary>
        /// Field initializers set the starting text directly, without raising PropertyChanged;
        /// later changes go through the generated setter.
        /// </summary>
        [ObservableProperty]
        private string projectsTitle = "Projets";

        [ObservableProperty]
        private string projectsSubtitle = "Projets distants et sauvegardes automatiques.";
    }
}
