/*
 * Checks for application updates through an HTTP transport and accepts an offer only when its
 * signed manifest agrees with it. CheckAsync fetches the latest offer and maps transport failures
 * and a null offer to a status. It then runs Validate, which verifies the manifest against the
 * configured release keys and compares its type, version, size and hash with the advertised fields
 * and the installed version. A rejected offer is reported through ReportAsync before the result
 * returns. NotesAsync and ReportAsync turn transport failures into an empty list or nothing.
 */
using JalneLor.Licensing.Core.Updates;

namespace JalneLor.Licensing.Client;

/// Une mise a jour proposee par le service.
public sealed record UpdateOffer(
    string Id,
    string Version,
    string Channel,
    long PublishedAt,
    bool Mandatory,
    string MandatoryReason,
    string MinVersion,
    string Title,
    string Summary,
    List<string> Features,
    List<string> Fixes,
    string Notes,
    long Size,
    string Sha256,
    string PackageUrl,
    string Manifest);

/// Un article de notes de version telecharge.
public sealed record UpdateNote(
    string Id,
    string Version,
    string Channel,
    long PublishedAt,
    bool Mandatory,
    string Title,
    string Summary,
    List<string> Features,
    List<string> Fixes,
    string Notes);

/// <summary>
/// Offer is set for Available and Rejected results, Manifest only for Available.
/// </summary>
public sealed record UpdateCheckResult(UpdateStatus Status, UpdateOffer? Offer = null, ReleaseManifest? Manifest = null, string? Message = null);

/// Verifie les mises a jour signees auprès du service.
public sealed class UpdateClient
{
    private readonly HttpLicenseTransport _transport;
    /// <summary>
    /// Copied into a list once; an empty set makes IsConfigured false, and CheckAsync then returns
    /// before any network call.
    /// </summary>
    private readonly List<ReleaseKey> _keys;
    private readonly string _product;
    private readonly IDeviceIdentity _device;

    public UpdateClient(HttpLicenseTransport transport, IEnumerable<ReleaseKey> releaseKeys, string product, IDeviceIdentity device)
    {
        _transport = transport;
        _keys = releaseKeys.ToList();
        _product = product;
        _device = device;
    }

    public bool IsConfigured => _keys.Count > 0;

    /// Interroge le service pour la fiche de mise a jour.
    public async Task<UpdateCheckResult> CheckAsync(string currentVersion, string? channel = null, CancellationToken ct = default)
    {
        if (!IsConfigured)
            return new UpdateCheckResult(UpdateStatus.NotConfigured, Message: ClientText.T("Mises à jour automatiques non configurées dans cette version."));

        UpdateOffer? offer;
        try
        {
            offer = await _transport.GetLatestReleaseAsync(_product, currentVersion, _device.DeviceId, channel, ct);
        }
        catch (TransportUnavailableException)
        {
            return new UpdateCheckResult(UpdateStatus.Unavailable, Message: ClientText.T("Serveur de mises à jour injoignable."));
        }
        catch (LicenseDeniedException e)
        {
            // A denial from the service is shown as Unavailable, carrying the service's own
            // message.
            return new UpdateCheckResult(UpdateStatus.Unavailable, Message: e.Message);
        }

        // A null offer means the service returned nothing newer.
        if (offer == null)
            return new UpdateCheckResult(UpdateStatus.UpToDate);

        var reject = Validate(offer, currentVersion, out var manifest);
        if (reject != null)
        {
            // Awaiting this cannot fail the check, since ReportAsync catches every exception.
            await ReportAsync("verify_failed", offer.Version, currentVersion, reject);
            return new UpdateCheckResult(UpdateStatus.Rejected, Offer: offer, Message: reject);
        }
        return new UpdateCheckResult(UpdateStatus.Available, Offer: offer, Manifest: manifest);
    }

    /// Verifie une proposition : signature, version, empreinte,
    /// version superieure et applicabilite. Retourne la raison de refus.
    public string? Validate(UpdateOffer offer, string currentVersion, out ReleaseManifest? manifest)
    {
        manifest = null;

        // From here on the verified manifest m is authoritative; the unsigned offer fields are
        // only compared against it.
        if (!ManifestVerifier.TryVerify(offer.Manifest, _keys, out var m, out var error))
            return ClientText.T("manifeste refusé : {0}", ClientText.T(error!));

        if (m!.Type != "app")
            return ClientText.T("le manifeste ne concerne pas l'application");

        // The signed version must parse and equal the advertised one, so an offer saying 2.1.0
        // with a signed 2.0.0 is refused.
        if (!Versions.TryParse(m.Version, out _) || Versions.Compare(m.Version, offer.Version) != 0)
            return ClientText.T("version annoncée différente de la version signée");
        // Size must match exactly; the hash comparison ignores case, so upper and lower case hex
        // both match.
        if (m.Size != offer.Size || !string.Equals(m.Sha256, offer.Sha256, StringComparison.OrdinalIgnoreCase))
            return ClientText.T("empreinte annoncée différente de l'empreinte signée");
        // Equal versions are refused too: signed 1.4.0 against installed 1.4.0 compares to 0.
        if (Versions.Compare(m.Version, currentVersion) <= 0)
            return ClientText.T("version proposée non plus récente que la version installée");

        // A non-null result from the policy check is returned as the refusal reason.
        if (UpdatePolicy.CheckApplicable(m, _product, "app", currentVersion) is { } refusal)
            return refusal;

        // Set only on success, so callers see null after any refusal.
        manifest = m;
        return null;
    }

    /// Notes de version.
    public async Task<List<UpdateNote>> NotesAsync(string? channel = null, CancellationToken ct = default)
    {
        try
        {
            // Failures give an empty list, the same as having no notes.
            return await _transport.GetReleaseNotesAsync(_product, channel, ct);
        }
        catch (TransportUnavailableException) { return new List<UpdateNote>(); }
        catch (LicenseDeniedException) { return new List<UpdateNote>(); }
    }

    /// Telemetrie d'une operation de mise a jour.
    public async Task ReportAsync(string evt, string version, string? fromVersion = null, string? error = null)
    {
        // Runs without cancellation and swallows all errors, so reporting is best-effort.
        try { await _transport.SendReleaseTelemetryAsync(_product, version, fromVersion, evt, _device.DeviceId, error, CancellationToken.None); }
        catch (Exception) { /* sans importance */ }
    }
}
