/*
 * Fills the account and cloud panels from the license server and launches browser-based payment
 * and billing pages. LoadAccountExtrasAsync reads the plan catalog, then (with a session) the
 * billing summary and device list, then the cloud summary, and rebuilds Offers and the hint text
 * from what succeeded. Subscribe and ManageSubscription get an address from the server, open it
 * only if IsHttps accepts it, then start WatchUpgrade, which polls every 20 seconds for up to 15
 * minutes and reloads the account state once a change shows. Account commands run inside Busy,
 * which refuses re-entry through AccountBusy and reports failures through Message. The fields
 * _paymentMethods and _subscriptionProvider are written by the load and read by the commands, so a
 * load must run first for a payment provider to be chosen.
 */
using JalneLor.App.Licensing;
using JalneLor.Core.I18n;
using JalneLor.Licensing.Client;
using JalneLor.Licensing.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace JalneLor.App.ViewModels;

/// <summary>Shell state — everything the license layer needs for display.</summary>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>Loads plans, subscription, methods and devices; silent without a session.</summary>
    private async Task LoadAccountExtrasAsync()
    {
        // Returns before clearing the note, so with no transport the panel keeps whatever it
        // showed.
        if (License.Transport is null) return;
        // Cleared first so any catch below can set it again; a load where every call succeeds
        // leaves it null.
        AccountExtrasNote = null;

        // Server catalog: sole source of plans and prices. An unreachable
        // server must not wipe the plan list: installations already activated
        // (cached license) keep working offline, precisely when the network drops.
        var plans = new List<(CatalogPlan plan, string price, string specs,
            List<PriceAction> actions, PriceAction? lifetime)>();
        // Set only when the catalog call returns; it later decides whether Offers is cleared, so a
        // failed call leaves plans empty and the cards already shown stay in place.
        var catalogOk = false;
        try
        {
            var catalog = await License.Transport!.GetCatalogAsync("jalnelor");
            catalogOk = true;
            // With no client the code falls back to "free", so the plan coded "free" is treated as
            // the one held and gets no recurring purchase buttons.
            var currentCode = License.Client?.PlanCode ?? "free";
            // Recurring prices are ordered with "month" first and joined by the separator text;
            // e.g. yearly 32900 and monthly 2400 cents read "24 € / mois" then "329 € / an". A
            // plan without recurring prices gets the free wording.
            foreach (var plan in catalog)
            {
                // Monthly price first.
                var priceLine = plan.Prices.Count == 0
                    ? Loc.T("Gratuit")
                    : string.Join(Loc.T(" ou "), plan.Prices
                        .OrderBy(x => x.Interval == "month" ? 0 : 1)
                        .Select(x => PriceText(x.AmountCents, x.Interval)));
                // A lifetime price of zero cents is ignored; a newline separates it from the
                // recurring prices only when the plan has any.
                if (plan.Lifetime is { AmountCents: > 0 } lifetimePrice)
                    priceLine += (plan.Prices.Count == 0 ? "" : "\n")
                        + Loc.T("{0} € à vie (paiement unique)", Money(lifetimePrice.AmountCents));

                // Either feature may be null when the plan lacks it; the `?.Allowed == true` tests
                // then pick the restricted wording.
                var gold = plan.Feature("goldpour.sim");
                var sertis = plan.Feature("serti.type.all");
                // The plural wording is chosen only for MaxDevices above 1, so 0 and 1 both use
                // the singular form.
                var specs = (plan.MaxDevices > 1
                    ? Loc.T("{0} appareils", plan.MaxDevices)
                    : Loc.T("{0} appareil", plan.MaxDevices))
                    + " · " + plan.FeatureValue("stl.export", Loc.T("exports STL"))
                    + " · " + Loc.T("{0} · coulée du métal {1}",
                        sertis?.Allowed == true
                            ? Loc.T("tous les sertis") : Loc.T("serti grain"),
                        gold?.Allowed == true
                            ? Loc.T("incluse") : Loc.T("non incluse"));

                // Purchase buttons unlock when logging in: clicks go to the
                // server, payment is always external (browser). Monthly first.
                var actions = plan.Prices.Count == 0 || plan.Code == currentCode
                    ? new List<PriceAction>()
                    : plan.Prices
                        .OrderBy(x => x.Interval == "month" ? 0 : 1)
                        .Select(x => new PriceAction(plan.Code, x.Interval,
                            PriceText(x.AmountCents, x.Interval)))
                        .ToList();

                // Recurring actions were left empty for the held plan, but the lifetime action is
                // built whenever the lifetime price is positive; its "lifetime" interval is what
                // Subscribe checks, and whether it is shown depends on canBuyLifetime later.
                var pack = plan.Lifetime;
                var lifetime = pack is { AmountCents: > 0 }
                    ? new PriceAction(plan.Code, "lifetime",
                        Loc.T("Acheter à vie · {0} € (paiement unique)",
                            Money(pack.AmountCents)))
                    : null;

                // Tuples are kept instead of filling Offers now, because which actions appear
                // depends on CanSubscribe and canBuyLifetime, known only after the billing call.
                plans.Add((plan, priceLine, specs, actions, lifetime));
            }
        }
        catch (TransportUnavailableException)
        {
            // Network loss sets the note; a denial is swallowed and leaves no note.
            AccountExtrasNote = Unreachable;
        }
        catch (LicenseDeniedException) { }

        // Billing state is reset first, so without a session or after a failed billing call there
        // are no purchase buttons, no payment choice and no billing texts.
        BillingText = null;
        LifetimeText = null;
        CanManageBilling = false;
        CanSubscribe = false;
        ShowPaymentChoice = false;
        _paymentMethods = null;
        _subscriptionProvider = null;
        var billingEnabled = false;
        var canBuyLifetime = false;
        var lifetimeActive = false;
        if (License.Transport.HasSession)
        {
            try
            {
                var billing = await License.Transport.GetBillingSummaryAsync("jalnelor");
                billingEnabled = billing.Enabled;
                // Each capability also requires billing.Enabled, so a server with payment closed
                // hides every buy and manage action whatever the other flags say.
                CanSubscribe = billing.Enabled && billing.CanSubscribe;
                CanManageBilling = billing.Enabled && billing.CanManage;
                canBuyLifetime = billing.Enabled && billing.CanBuyLifetime;
                lifetimeActive = billing.Lifetime?.Status == "active";
                // The plan name is looked up in the catalog just read; when it is absent,
                // FirstOrDefault yields a default tuple with a null plan, and the raw plan code is
                // shown instead.
                LifetimeText = billing.Lifetime is { } life
                    ? Describe(life, plans.FirstOrDefault(
                        x => x.plan.Code == life.Plan).plan?.Name ?? life.Plan)
                    : null;
                // lifetimeActive is passed so the subscription wording can say the lifetime
                // license replaces it.
                BillingText = billing.Subscription is { } sub
                    ? Describe(sub, lifetimeActive)
                    : null;
                // Kept for the portal message in ManageSubscription and the manage-only hint
                // below.
                _subscriptionProvider = billing.Subscription?.Provider;
                // Only "stripe" and "paypal" are kept; any other method name from the server is
                // dropped.
                _paymentMethods = billing.Methods
                    ?.Where(m => m is "stripe" or "paypal").ToList();
                // When the selected method is not offered, the first offered one is taken; e.g.
                // methods ["paypal"] with PaymentMethod "stripe" becomes "paypal". A null or empty
                // list leaves PaymentMethod untouched.
                if (_paymentMethods is { Count: > 0 }
                    && _paymentMethods.Contains(PaymentMethod) != true)
                    PaymentMethod = _paymentMethods[0];
                // The choice appears only with two or more methods and something that can be
                // bought.
                ShowPaymentChoice = (CanSubscribe || canBuyLifetime)
                    && _paymentMethods is { Count: > 1 };
            }
            catch (TransportUnavailableException)
            {
                AccountExtrasNote = Unreachable;
            }
            catch (LicenseDeniedException) { }
        }

        // If the server cannot be read, the cards already built stand.
        if (catalogOk)
            Offers.Clear();
        // After a failed catalog read plans is empty, so nothing is added and the old cards
        // remain; after a good read the cards are rebuilt from scratch.
        foreach (var line in plans)
        {
            // Copied so that adding the lifetime action never alters the list stored in the tuple.
            var actions = (CanSubscribe ? line.actions : new List<PriceAction>()).ToList();
            // Lifetime available: extra action after the subscriptions.
            if (canBuyLifetime && line.lifetime is not null)
                actions.Add(line.lifetime);
            // A card is marked as held only when its code matches the current plan (same "free"
            // fallback as above) and the user is signed in.
            Offers.Add(new OfferLine(line.plan.Name, line.price, line.specs,
                line.plan.Code == (License.Client?.PlanCode ?? "free")
                    && IsSignedIn,
                actions));
        }

        // Hint chosen in priority order: no session, payment closed, lifetime active, something
        // buyable (wording depends on the payment choice, plus a note when only the lifetime is
        // buyable), then manage-only wording depending on the provider.
        OffersHint = !License.Transport.HasSession
            ? Loc.T("Tarifs lus sur le serveur de licences. Connectez-vous pour souscrire.")
            : !billingEnabled
              ? Loc.T("Tarifs lus sur le serveur de licences. Le paiement en ligne n'est pas ouvert : contactez l'éditeur pour souscrire.")
              : lifetimeActive
                ? Loc.T("Licence à vie active : aucun abonnement n'est nécessaire. Factures : « Gérer mon abonnement ».")
                : CanSubscribe || canBuyLifetime
                  ? (ShowPaymentChoice
                      ? Loc.T("Le paiement se fait dans votre navigateur, par carte bancaire sur la page sécurisée du prestataire ou depuis votre compte PayPal.")
                      : Loc.T("Le paiement se fait sur la page sécurisée du prestataire, dans votre navigateur."))
                    + Loc.T(" Le pack s'active quand le prestataire a confirmé le paiement.")
                    + (canBuyLifetime && !CanSubscribe
                        ? Loc.T(" Avec la licence à vie, votre abonnement en cours s'arrête à sa prochaine échéance.")
                        : "")
                  : _subscriptionProvider == "paypal"
                    ? Loc.T("Moyen de paiement ou résiliation : « Gérer mon abonnement » ouvre les paiements automatiques de votre compte PayPal.")
                    : Loc.T("Factures, moyen de paiement, changement de formule ou résiliation : « Gérer mon abonnement ».");

        // Cleared unconditionally, so without a session or after a failed call the device list
        // stays empty.
        Devices.Clear();
        if (License.Transport.HasSession)
        {
            try
            {
                foreach (var device in await License.Transport.ListDevicesAsync(
                             "jalnelor"))
                {
                    // Each device record is copied with its name passed through DeviceName; the
                    // server record is not changed.
                    Devices.Add(device with { Name = DeviceName(device.Name) });
                }
            }
            catch (TransportUnavailableException)
            {
                AccountExtrasNote = Unreachable;
            }
            catch (LicenseDeniedException) { }
        }
        // The cloud summary is asked only when signed in; a CloudException or a missing cloud
        // service clears the cloud account text.
        if (License.Cloud is not null && IsSignedIn)
        {
            try
            {
                var cloud = await License.Cloud.GetSummaryAsync();
                ApplyCloud(cloud);
            }
            catch (CloudException)
            {
                CloudAccountText = null;
            }
        }
        else
            CloudAccountText = null;
    }

    /// <summary>Accounts panel note when the license server is unreachable.</summary>
    private static string Unreachable => Loc.T(
        "Serveur de licences injoignable : appareils et offres affichés au retour de la connexion.");

    /// <summary>Catalog price line, e.g. "24 € / mois", "329 € / an".</summary>
    internal static string PriceText(long cents, string interval) => interval == "month"
        ? Loc.T("{0} € / mois", Money(cents))
        : Loc.T("{0} € / an", Money(cents));

    /// <summary>Euros without decimals when exact, with up to two otherwise.</summary>
    private static string Money(long cents) => (cents / 100m).ToString("#,##0.##", Loc.Culture);

    /// <summary>
    /// Devices panel: the server auto-names devices from their trailing
    /// footprint hex ("Appareil &lt;hexnnnn&gt;"). Localized when the name
    /// follows that pattern; custom names pass through unchanged.
    /// </summary>
    internal static string DeviceName(string name)
    {
        // Matches only "Appareil " plus one to six hex digits; "Appareil 3fa9c2" yields group
        // "3fa9c2", while "Appareil 3fa9c2 bis" or seven digits pass through as typed.
        var match = System.Text.RegularExpressions.Regex.Match(
            name, @"^Appareil ([0-9a-fA-F]{1,6})$");
        return match.Success ? Loc.T("Appareil {0}", match.Groups[1].Value) : name;
    }

    /// <summary>
    /// Converted to the machine's local time before formatting, so an instant near midnight UTC can
    /// show a neighbouring day.
    /// </summary>
    private static string Date(long unix) =>
        DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime()
            .ToString("dd/MM/yyyy", Loc.Culture);

    /// <summary>Human summary of the lifetime license bought.</summary>
    private static string Describe(BillingLifetime l, string planName) => l.Status switch
    {
        "active" => Loc.T(
            "Licence à vie {0} depuis le {1} : sans échéance, mises à jour comprises.",
            planName, Date(l.SinceUnix)),
        "processing" => Loc.T(
            "Achat de la licence à vie {0} en attente de confirmation par votre banque : elle s'activera dès la confirmation.",
            planName),
        _ => Loc.T("Licence à vie : {0}.", l.Status),
    };

    /// <summary>Human summary of a subscription for the account panel.</summary>
    private static string Describe(BillingSubscription s, bool lifetime = false)
    {
        // Same rule as PriceText: any interval other than "month" gets the yearly wording.
        var price = s.Interval == "month"
            ? Loc.T("{0} € / mois", Money(s.AmountCents))
            : Loc.T("{0} € / an", Money(s.AmountCents));
        // Arms are tried top to bottom, so the "active" cases go from most specific (cancel
        // pending with lifetime) to plain; a trial with no TrialEndUnix shows the period end, and
        // unknown statuses are shown raw.
        return s.Status switch
        {
            "trialing" => Loc.T("Essai en cours jusqu'au {0}, puis {1}.",
                Date(s.TrialEndUnix ?? s.CurrentPeriodEndUnix), price),
            // Pending end-of-term cancellation: subscription owned by the
            // user can coexist with a lifetime license bought since
            // (webhook-confirmed) — the lifetime replaces it.
            "active" when s.CancelAtPeriodEnd && lifetime => Loc.T(
                "Abonnement arrêté (licence à vie) : il prend fin le {0}, sans renouvellement.",
                Date(s.CurrentPeriodEndUnix)),
            "active" when lifetime => Loc.T(
                "Abonnement actif ({0}) : son arrêt à l'échéance du {1} est en cours, la licence à vie le remplace.",
                price, Date(s.CurrentPeriodEndUnix)),
            "active" when s.CancelAtPeriodEnd => Loc.T(
                "Abonnement résilié : vos droits restent actifs jusqu'au {0}, sans renouvellement.",
                Date(s.CurrentPeriodEndUnix)),
            "active" => Loc.T("Abonnement actif ({0}{1}), renouvelé le {2}.",
                price,
                s.Provider == "paypal" ? Loc.T(", payé par PayPal") : "",
                Date(s.CurrentPeriodEndUnix)),
            "past_due" or "unpaid" when s.Provider == "paypal" => Loc.T(
                "Paiement PayPal en échec : vérifiez le solde ou la carte liée à votre compte PayPal ; PayPal retentera le paiement."),
            "past_due" or "unpaid" => Loc.T(
                "Paiement en échec : mettez à jour votre moyen de paiement dans « Gérer mon abonnement »."),
            "incomplete" => Loc.T("Paiement en attente de confirmation par votre banque."),
            "paused" => Loc.T("Abonnement en pause."),
            "canceled" or "incomplete_expired" => s.EndedAtUnix is { } end
                ? Loc.T("Abonnement terminé le {0}.", Date(end))
                : Loc.T("Abonnement terminé."),
            _ => Loc.T("Abonnement : {0}.", s.Status),
        };
    }

    /// <summary>
    /// Starts checkout for the plan and price (monthly/annual) and opens the
    /// secure payment page.
    /// </summary>
    [RelayCommand]
    private async Task Subscribe(PriceAction? action)
    {
        // A missing action parameter or transport does nothing, with no message.
        if (action is null || License.Transport is null) return;
        // Runs through Busy, so a second click while an account operation runs is ignored.
        await Busy(async () =>
        {
            try
            {
                // Lifetime purchase: the action carries the "lifetime" interval.
                var lifetime = action.Interval == "lifetime";
                // Provider is null when the server listed no methods, else the selected method if
                // offered, else the first; e.g. ["stripe","paypal"] with PaymentMethod "paypal"
                // gives "paypal".
                var methods = _paymentMethods ?? [];
                var provider = methods.Count == 0
                    ? null
                    : methods.Contains(PaymentMethod) ? PaymentMethod : methods[0];
                // An action without Aud targets "jalnelor"; Aud "jalnelor-cloud" is routed to the
                // cloud panel below.
                var address = await License.Transport!.StartCheckoutAsync(
                    action.Aud ?? "jalnelor", action.Plan, action.Interval, provider);
                // Anything that is neither https nor loopback is refused and no browser is opened.
                if (!IsHttps(address))
                {
                    Message(Loc.T("Adresse de paiement inattendue : opération annulée."), true);
                    return;
                }
                AppUpdates.OpenInBrowser(address);
                // Cloud purchases report on the cloud panel and start WatchCloud instead of
                // WatchUpgrade.
                if (action.Aud == "jalnelor-cloud")
                {
                    // Cloud purchase: the option is activated once the payment is confirmed.
                    CloudSay((provider == "paypal"
                            ? Loc.T("Page PayPal ouverte dans votre navigateur : approuvez le paiement automatique. ")
                            : Loc.T("Page de paiement ouverte dans votre navigateur. "))
                        + Loc.T("L'option sera active ici dès que le paiement sera confirmé (pas avant)."),
                        false);
                    WatchCloud();
                    return;
                }
                // One of four messages, chosen by provider and whether the purchase is lifetime.
                Message(lifetime && provider == "paypal"
                        ? Loc.T("Page PayPal ouverte dans votre navigateur. La licence à vie sera active ici dès que PayPal aura confirmé le paiement (pas avant) ; vous pouvez continuer à travailler en attendant.")
                        : provider == "paypal"
                        ? Loc.T("Page PayPal ouverte dans votre navigateur : approuvez le paiement automatique de l'abonnement. Votre pack sera mis à jour ici dès que PayPal aura confirmé le paiement (pas avant) ; vous pouvez continuer à travailler en attendant.")
                    : lifetime
                        ? Loc.T("Page de paiement unique ouverte dans votre navigateur. La licence à vie sera active ici dès que le prestataire aura confirmé le paiement (pas avant ; quelques jours pour un prélèvement bancaire) ; vous pouvez continuer à travailler en attendant.")
                        : Loc.T("Page de paiement ouverte dans votre navigateur. Votre pack sera mis à jour ici dès que le prestataire aura confirmé le paiement (pas avant) ; vous pouvez continuer à travailler en attendant."),
                    false);
                // The plan code held before checkout is the baseline the watcher compares with;
                // the lifetime flag switches it to reading the billing summary.
                WatchUpgrade(License.Client?.PlanCode, lifetime: lifetime);
            }
            catch (LicenseDeniedException exception)
            {
                // Server explains (anonymous trial used, tier not subscribable...).
                if (action.Aud == "jalnelor-cloud")
                    CloudSay(exception.Message, true);
                else
                    Message(exception.Message, true);
            }
            catch (TransportUnavailableException)
            {
                // Shown on the cloud panel or the account panel according to the action's
                // audience.
                var msg = Loc.T("Serveur de licences injoignable : vérifiez la connexion Internet.");
                if (action.Aud == "jalnelor-cloud")
                    CloudSay(msg, true);
                else
                    Message(msg, true);
            }
        });
    }

    /// <summary>
    /// Opens the billing portal (method, invoices, cancellation: the site
    /// handles all of it).
    /// </summary>
    [RelayCommand]
    private async Task ManageSubscription()
    {
        if (License.Transport is null) return;
        await Busy(async () =>
        {
            try
            {
                var address = await License.Transport.OpenBillingPortalAsync();
                // The portal address passes the same https-or-loopback test as checkout addresses.
                if (!IsHttps(address))
                {
                    Message(Loc.T("Adresse du portail inattendue : opération annulée."), true);
                    return;
                }
                AppUpdates.OpenInBrowser(address);
                Message(_subscriptionProvider == "paypal"
                        ? Loc.T("Paiements automatiques de votre compte PayPal ouverts dans votre navigateur (moyen de paiement, résiliation). Les changements apparaissent ici après « Actualiser ».")
                        : Loc.T("Gestion de l'abonnement ouverte dans votre navigateur. Les changements apparaissent ici après « Actualiser »."),
                    false);
                // Portal returns are not signaled: catch changes while it is open.
                WatchUpgrade(License.Client?.PlanCode);
            }
            catch (LicenseDeniedException exception)
            {
                Message(exception.Message, true);
            }
            catch (TransportUnavailableException)
            {
                Message(Loc.T("Serveur de licences injoignable : vérifiez la connexion Internet."), true);
            }
        });
    }

    /// <summary>Asks the server to email a password-reset link for the typed email.</summary>
    [RelayCommand]
    private async Task ForgotPassword()
    {
        if (License.Transport is null) return;
        // Validated before Busy, so a missing email is reported without any server call.
        var email = AccountEmailInput.Trim();
        // Only checks for a non-empty value containing '@'.
        if (email.Length == 0 || !email.Contains('@'))
        {
            Message(Loc.T("Saisissez d'abord l'email de votre compte, puis cliquez sur « Mot de passe oublié »."), true);
            return;
        }
        await Busy(async () =>
        {
            try
            {
                await License.Transport!.ForgotPasswordAsync(email);
                // The wording does not reveal whether an account exists for the address.
                Message(Loc.T("Si un compte existe pour cette adresse, un email de réinitialisation vient d'être envoyé. Choisissez votre nouveau mot de passe depuis le lien reçu, puis connectez-vous ici."),
                    false);
            }
            catch (LicenseDeniedException exception)
            {
                Message(exception.Message, true);
            }
            catch (TransportUnavailableException)
            {
                Message(Loc.T("Serveur de licences injoignable : vérifiez la connexion Internet."), true);
            }
        });
    }

    private static bool IsHttps(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback);

    /// <summary>
    /// Watches a checkout return: short frequent polls, until the server
    /// recognizes a plan change (webhook confirmed) or the 15-minute window ends.
    /// </summary>
    private void WatchUpgrade(string? planBefore, bool lifetime = false)
    {
        // Cancelling the previous source ends its loop at its next Delay, so only the newest watch
        // keeps polling.
        _upgradeWatch?.Cancel();
        // The source cancels itself after 15 minutes, which makes the pending Delay throw and ends
        // the loop.
        var timeout = _upgradeWatch = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        // Not awaited; WatchUpgradeAsync catches its own exceptions, so nothing escapes to the
        // caller.
        _ = WatchUpgradeAsync(planBefore, lifetime, timeout.Token);
    }

    private async Task WatchUpgradeAsync(string? planBefore, bool lifetime,
        CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // The wait comes before each check, so the first poll is 20 seconds after checkout
                // and at most about 45 polls fit in the window.
                await Task.Delay(TimeSpan.FromSeconds(20), ct);
                // Losing the client or the session ends the watch silently.
                if (License.Client is null || License.Transport?.HasSession != true)
                    return;
                await License.RefreshAsync();
                // Lifetime: the license key does not change, so the change
                // is seen in the billing summary.
                if (lifetime)
                {
                    BillingSummary billing;
                    try
                    {
                        billing = await License.Transport!.GetBillingSummaryAsync(
                            "jalnelor", ct);
                    }
                    catch (Exception ex) when (ex is TransportUnavailableException
                        or LicenseDeniedException)
                    {
                        // Read failures do not end the watch; the loop simply waits for the next
                        // poll.
                        continue;   // retried at the next poll
                    }
                    // The lifetime path keeps polling until the lifetime status reads "active".
                    if (billing.Lifetime?.Status != "active") continue;
                    await LoadAccountExtrasAsync();
                    Message(Loc.T("Votre licence à vie est active : sans échéance, mises à jour comprises."), false);
                    return;
                }
                // Any difference from the baseline ends the loop, including a downgrade or a
                // change to or from null.
                if (License.Client.PlanCode == planBefore) continue;
                break;
            }
            // The panels are reloaded before the message so the new badge text is already current.
            await LoadAccountExtrasAsync();
            Message(Loc.T("Votre pack a été mis à jour : {0}.", LicenseBadge), false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Other failures are logged and end the watch without a user message.
            App.Log(ex);
        }
    }

    private async Task Busy(Func<Task> work)
    {
        // A call made while busy returns before the try, so its work is dropped and
        // OnLicenseChanged is not called for it.
        if (AccountBusy) return;
        AccountBusy = true;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            App.Log(ex);
            // GetBaseException shows the innermost error message rather than a wrapper's.
            Message(Loc.T("Erreur inattendue : ") + ex.GetBaseException().Message, true);
        }
        finally
        {
            // The finally clears the flag even after an error and calls OnLicenseChanged after
            // every run.
            AccountBusy = false;
            OnLicenseChanged();
        }
    }

    private void Message(string text, bool error)
    {
        // Single message slot: each call replaces the previous text and its error state.
        AccountMessage = text;
        AccountMessageIsError = error;
    }

    // ------------------------------------------------------------------
    // Cloud
    // ------------------------------------------------------------------

    /// <summary>Drop-and-mirror sync folder, inside the documents.</summary>
    public static string CloudFolder => Path.Combine(DocumentsFolder, "Cloud");

    /// <summary>Has the Cloud service (tab shown at all).</summary>
    public bool CloudSupported => License.Cloud is not null;

    /// <summary>Upload possible: backup allowed and no transfer running.</summary>
    public bool CloudCanSend => CloudCanUpload && !CloudBusy;

    private static string SignInFirst => Loc.T(
        "Connectez-vous à votre compte (bouton Compte) pour accéder à votre cloud.");

    /// <summary>Human size: binary units, one decimal above kilobytes.</summary>
    internal static string Size(long bytes)
    {
        // From 1 GiB up, one decimal unless exact: 1610612736 bytes gives "1.5" (culture
        // separator), 2147483648 gives "2".
        if (bytes >= 1L << 30) return Loc.T("{0} Go", (bytes / (double)(1L << 30)).ToString(
            bytes % (1L << 30) == 0 ? "0" : "0.0", Loc.Culture));
        // Megabytes drop a trailing zero decimal, e.g. 5 MiB reads "5", 5.5 MiB reads "5.5".
        if (bytes >= 1L << 20) return Loc.T("{0} Mo", (bytes / (double)(1L << 20)).ToString(
            "0.#", Loc.Culture));
        // Kilobytes are rounded to whole units; 1900 bytes is about 1.86 and reads "2".
        if (bytes >= 1L << 10) return Loc.T("{0} Ko", (bytes / 1024.0).ToString("0", Loc.Culture));
        // Below 1024 bytes the raw count is shown; negative values also land here.
        return Loc.T("{0} octets", bytes);
    }

    /// <summary>Opens the Cloud tab and loads its state.</summary>
    [RelayCommand]
    private async Task OpenCloud()
    {
        // Opening the cloud tab closes the account panel and clears the old cloud message before
        // loading.
        CloudOpen = true;
        AccountOpen = false;
        CloudMessage = "";
        await LoadCloudAsync();
    }

    /// <summary>Cloud tab without session: leads to the account panel.</summary>
    [RelayCommand]
    private async Task CloudSignIn()
    {
        // Closes the cloud tab first so the account panel is the one left open.
        CloudOpen = false;
        await OpenAccount();
    }

    [RelayCommand]
    private void CloseCloud()
    {
        // A transfer in progress is canceled or awaited first: closing must
        // not leak a connection or leave a file partially written.
        if (CloudTransferText is not null)
        {
            // A non-null transfer text is taken as a running transfer, and closing is refused
            // until it clears.
            CloudSay(Loc.T("Un transfert est en cours : annulez-le ou attendez la fin avant de fermer."),
                true);
            return;
        }
        CloudOpen = false;
    }

    /// <summary>
    /// Reloads like OpenCloud but leaves the panels and the current cloud message as they are.
    /// </summary>
    [RelayCommand]
    private Task RefreshCloud() => LoadCloudAsync();
}
