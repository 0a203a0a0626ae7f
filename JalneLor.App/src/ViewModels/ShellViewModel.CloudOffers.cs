/*
 * Builds the cloud storage offer list from the server catalog, the signed-in user's billing
 * summary and the plans already active in the given summary. Each priced plan becomes an
 * OfferLine, sorted by storage size. A plan gets subscribe or switch actions only when billing
 * allows subscribing and the plan is not already owned. Along the way it updates the payment
 * method choice, CloudCanManage and CloudOffersHint. Unreachable-server and denied errors become
 * hint text; other exceptions propagate.
 */
using JalneLor.Core.Casting;
using JalneLor.Core.I18n;
using JalneLor.Licensing.Client;
using JalneLor.Licensing.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using Process = System.Diagnostics.Process;

namespace JalneLor.App.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    // Fiche d'un fichier du cloud, par genre et par nom (sans casse).
    private JalneLor.Licensing.Core.CloudFileInfo? CloudFile((string Kind, string? Project) x) =>
        _cloud?.Files.FirstOrDefault(f =>
            f.Kind == x.Kind && string.Equals(f.Name, x.Project, StringComparison.OrdinalIgnoreCase));

    /// <summary>Les options de stockage cloud : le catalogue du serveur, les
    /// moyens de paiement ouverts et l'abonnement en cours s'il y en a un.
    /// Affichage seul : les montants viennent du catalogue côté serveur.</summary>
    private async Task LoadCloudOffersAsync(CloudSummary? summary)
    {
        // Without a transport nothing can be fetched, so the offers and the hint keep their
        // previous values.
        if (License.Transport is null)
            return;
        try
        {
            var plans = await License.Transport.GetCatalogAsync("jalnelor-cloud", default);
            BillingSummary? billing = null;
            if (License.Transport.HasSession)
            {
                try
                {
                    // A denied billing call leaves billing null. The catalog still shows, with no
                    // actions, and the hint says online payment is closed.
                    billing = await License.Transport.GetBillingSummaryAsync("jalnelor-cloud", default);
                }
                catch (LicenseDeniedException)
                {
                }
                // Only "stripe" and "paypal" are kept. If neither remains, the previous method
                // list and the selected method stay unchanged.
                var methods = billing?.Methods?.Where(m => m == "stripe" || m == "paypal").ToList();
                if (methods is not null && methods.Count > 0)
                {
                    _paymentMethods = methods;
                    if (!methods.Contains(PaymentMethod))
                        PaymentMethod = methods[0];
                    ShowPaymentChoice = methods.Count > 1;
                }
            }

            bool canSubscribe = billing is not null && billing.Enabled && billing.CanSubscribe;
            CloudCanManage = billing is not null && billing.Enabled && billing.CanManage && billing.Subscription is not null;
            // Codes of plans already active, or an empty set when there is no summary.
            var active = summary?.Plans.Select(p => p.Code).ToHashSet() ?? new HashSet<string>();
            var subscription = billing?.Subscription;
            bool live = subscription is not null
                && (subscription.Status == "active" || subscription.Status == "trialing");
            // A live subscription set to cancel at period end does not count as subscribed. Its
            // plan can then be offered again, unless the summary lists it as active.
            string? subscribed = live && !subscription!.CancelAtPeriodEnd ? subscription.Plan : null;

            CloudOffers.Clear();
            // Plans with no price are skipped. A plan without a "cloud.storage_mb" feature sorts
            // as 0 MB.
            foreach (var p in plans.Where(p => p.Prices.Count > 0)
                         .OrderBy(p => p.Features.FirstOrDefault(f => f.Key == "cloud.storage_mb")?.Limit ?? 0))
            {
                long storageMb = p.Features.FirstOrDefault(f => f.Key == "cloud.storage_mb")?.Limit ?? 0;
                // Monthly prices come first. For example, a month price and a year price give
                // "month text" + " ou " + "year text".
                string prices = string.Join(Loc.T(" ou "), p.Prices.OrderBy(x => x.Interval == "month" ? 0 : 1)
                    .Select(x => PriceText(x.AmountCents, x.Interval)));
                bool owned = active.Contains(p.Code) || subscribed == p.Code;
                // The label reads "switch to this option" when any subscription or active plan
                // exists, and "subscribe" otherwise.
                var actions = !canSubscribe || owned
                    ? new List<PriceAction>()
                    : p.Prices.OrderBy(x => x.Interval == "month" ? 0 : 1)
                        .Select(x => new PriceAction(p.Code, x.Interval,
                            subscribed != null || active.Count > 0
                                ? Loc.T("Passer à cette option · {0}", PriceText(x.AmountCents, x.Interval))
                                : Loc.T("Souscrire · {0}", PriceText(x.AmountCents, x.Interval)),
                            "jalnelor-cloud"))
                        .ToList();
                // Shifting left by 20 turns megabytes into bytes: 1024 MB becomes 1073741824 bytes
                // for Size.
                CloudOffers.Add(new OfferLine(p.Name, prices,
                    Loc.T("{0} pour vos projets et STL, sur tous vos ordinateurs", Size(storageMb << 20)),
                    owned, actions));
            }

            // The hint is checked in this order: no session, billing missing or closed, current
            // subscription, then the default payment notice.
            CloudOffersHint = !License.Transport.HasSession
                ? Loc.T("Tarifs hors taxes lus sur le serveur. Connectez-vous pour souscrire.")
                : billing is null || !billing.Enabled
                    ? Loc.T("Le paiement en ligne n'est pas ouvert : contactez l'éditeur pour souscrire une option.")
                    : subscribed != null
                        ? Loc.T("Changer d'option : la nouvelle s'applique dès son paiement confirmé, l'ancienne s'arrête à son échéance. Factures et résiliation : « Gérer mon abonnement ».")
                        : Loc.T("Paiement sur la page sécurisée du prestataire, dans votre navigateur. L'option s'active dès que le paiement est confirmé.");
        }
        catch (TransportUnavailableException)
        {
            // If the catalog call fails, CloudOffers keeps its previous contents.
            CloudOffersHint = Loc.T("Serveur injoignable : options affichées au retour de la connexion.");
        }
        catch (LicenseDeniedException)
        {
            CloudOffersHint = Loc.T("Options de stockage indisponibles pour le moment.");
        }
    }
}
