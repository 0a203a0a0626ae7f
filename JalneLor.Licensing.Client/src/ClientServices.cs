using System.Net;
using System.Net.Http.Json;
using JalneLor.Licensing.Core;

namespace JalneLor.Licensing.Client;

/// <summary>Résultat d'un contrôle d'autorisation (avant même l'appel API).</summary>
public sealed record Decision(
    bool Allowed,
    string Reason = "",
    long? Remaining = null,
    string? UpsellPlan = null)
{
    public static Decision Ok(long? remaining = null) => new(true, "", remaining);
    public static Decision Denied(string reason, string? upsell = null) => new(false, reason, UpsellPlan: upsell);
}

public sealed class SystemClock : IClock
{
    public long UtcUnixSeconds => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

/// <summary>Appel impossible même avec le cache (machine hors-ligne + TTL dépassé).</summary>
public sealed class TransportUnavailableException : Exception
{
    public TransportUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Traduction locale des codes d'erreur sémantiques + libellé d'interface localisé.</summary>
public static class ClientText
{
    internal static string T(string fr) => Translate(fr);
    internal static string T(string fr, params object[] args)
        => string.Format(Culture, Translate(fr), args);

    /// <summary>
    /// Traduction des messages envoyés ou préparés par ce client. Par défaut : identité
    /// (un client sans carnet ne travesti pas le français en anglais approximatif). Un
    /// shell graphique pose <c>ClientText.Translate = value =&gt; Messages.Translate(value, language)</c>.
    /// </summary>
    public static Func<string, string> Translate { get; set; } = s => s;

    /// <summary>Culture d'affichage : formats numériques de format/args.</summary>
    public static System.Globalization.CultureInfo Culture { get; set; } =
        System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Code langue BCP 47 de l'interface (ex. "en"), ou "" s'il n'y a pas de shell : l'en-tête
    /// <c>Accept-Language</c> n'est alors pas envoyé. Sinon il est reposé à chaque requête du
    /// client — un changement de langue prend donc effet dès l'opération suivante, sans
    /// reconstruire les clients.
    /// </summary>
    public static string Language { get; set; } = "";
}

/// <summary>
/// Échec côté serveur, messages déjà en langage atelier.
/// <c>Code</c> : code sémantique du serveur, ou code posé par le client
/// ("unauthorized", "network", "integrity", "http_&lt;statut&gt;").
/// </summary>
public sealed class CloudException : Exception
{
    /// <summary>Code sémantique du serveur ou du client (ex. "network" pour le transport).</summary>
    public string? Code { get; }
    /// <summary>
    /// 0 when no HTTP response applies: transport failure, timeout or failed integrity check.
    /// </summary>
    public int Status { get; }
    public CloudException(string? code, string message, int status, Exception? inner = null)
        : base(message, inner) { Code = code; Status = status; }
}

/// <summary>
/// Cloud personnel : transfert STREAMÉ (les fichiers d'un atelier excèdent largement la
/// mémoire). Aucun cache hors-ligne : sans joignabilité le logiciel dit simplement que le
/// cloud est injoignable.
/// </summary>
public sealed class CloudClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly ISecureStore _store;

    /// <param name="apiBase">API de confiance par défaut ; HTTPS obligatoire hors loopback.</param>
    public CloudClient(Uri apiBase, ISecureStore store, HttpMessageHandler? handler = null)
    {
        // Loopback is exempt so a local test server can run over plain HTTP; any other host
        // without HTTPS makes construction fail.
        if (apiBase.Scheme != Uri.UriSchemeHttps && !apiBase.IsLoopback)
            throw new ArgumentException("L'API doit être jointe en HTTPS.", nameof(apiBase));
        // An injected handler stays owned by the caller and outlives this client; only the default
        // handler is disposed with _http.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = new Uri(apiBase.ToString().TrimEnd('/') + "/");
        // Pas de timeout global : les gros transferts les tiennent tant qu'ils progressent.
        _http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        _store = store;
    }

    public void Dispose() => _http.Dispose();

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        // Checked before any network call: with no stored session the call fails locally, using
        // the same "unauthorized" code and 401 status as a server refusal.
        var token = _store.Load("session");
        if (string.IsNullOrEmpty(token))
            throw new CloudException("unauthorized", ClientText.T("Connectez-vous à votre compte."), 401);
        var msg = new HttpRequestMessage(method, path);
        msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // TryParseAdd skips an unparsable language value instead of throwing, so the request still
        // goes out, just without the header.
        if (ClientText.Language.Length > 0) msg.Headers.AcceptLanguage.TryParseAdd(ClientText.Language);
        return msg;
    }

    /// <summary>
    /// Envoi avec délai facultatif (null = aucun délai, pour les transferts longs). Les erreurs
    /// de transport et les réponses en échec se traduisent en <see cref="CloudException"/>.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage msg, TimeSpan? timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout.HasValue) cts.CancelAfter(timeout.Value);
        HttpResponseMessage resp;
        // Only headers are awaited so large bodies can stream; a successful response is returned
        // undisposed and the caller owns it.
        try { resp = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, cts.Token); }
        catch (HttpRequestException e)
        {
            throw new CloudException("network",
                ClientText.T("Serveur injoignable : vérifiez la connexion Internet."), 0, e);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            // Reached only when the local timeout fired; the caller's own cancellation propagates
            // unchanged as OperationCanceledException.
            throw new CloudException("network", ClientText.T("Le serveur ne répond pas : réessayez."), 0, e);
        }
        if (resp.IsSuccessStatusCode) return resp;  // appelant : using(resp) par son flux de lecture

        using (resp)
        {
            var status = (int)resp.StatusCode;
            ApiError? err = null;
            // A missing or non-JSON error body leaves err null, and the status-based message below
            // is used instead.
            try { err = await resp.Content.ReadFromJsonAsync<ApiError>(Json, ct); }
            catch (Exception e) when (e is System.Text.Json.JsonException
                or NotSupportedException or HttpRequestException) { /* corps non-JSON : intermédiaire serveur */ }

            // After a 401 the stored session is dropped, so the next Request fails locally until a
            // new login saves one.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                _store.Delete("session");  // session expirée/retirée : repartir du login
            // A server message wins; otherwise any 5xx gets the retry-later text before 413 and
            // 429 are checked.
            var message = err?.Message ?? (status switch
            {
                _ when status >= 500 => ClientText.T("Serveur momentanément indisponible ({0}) : réessayez plus tard.", status),
                413 => ClientText.T("Fichier trop gros pour le serveur."),
                429 => ClientText.T("Trop de requêtes : réessayez dans un instant."),
                _ => ClientText.T("Requête refusée ({0}).", status),
            });
            throw new CloudException(err?.Code ?? "http_" + status, message, status);
        }
    }

    public async Task<CloudSummary> GetSummaryAsync(CancellationToken ct = default)
    {
        using var resp = await SendAsync(Request(HttpMethod.Get, "v1/cloud"), TimeSpan.FromSeconds(30), ct);
        return (await resp.Content.ReadFromJsonAsync<CloudSummary>(Json, ct))!;
    }

    /// <summary>
    /// Dépôt d'un fichier local : SHA256 calculé EN AMONT sur le fichier source (passe
    /// dédiée), puis envoi streamé.
    /// </summary>
    public async Task<CloudFileInfo> UploadFileAsync(
        string kind, string path, string? name = null,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        string sha;
        await using (var hin = File.OpenRead(path))
        {
            // The hash needs its own pass because its header must be sent before the body streams;
            // the file is then reopened from the start.
            var digest = await System.Security.Cryptography.SHA256.HashDataAsync(hin, ct);
            sha = Convert.ToHexString(digest).ToLowerInvariant();
        }
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        // fs.Length fixes the declared size; if the file shrinks meanwhile, ProgressContent throws
        // rather than send a short body.
        return await UploadAsync(kind, name ?? Path.GetFileName(path), fs, fs.Length, sha, progress, ct);
    }

    /// <summary>
    /// Dépôt streamé (jamais tout en mémoire). Le contenu est à longueur connue ; le SHA256
    /// éventuel part en en-tête X-Content-SHA256. <paramref name="progress"/> reçoit les octets envoyés.
    /// </summary>
    public async Task<CloudFileInfo> UploadAsync(
        string kind, string name, Stream content, long length,
        string? sha256 = null, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        var path = "v1/cloud/files?kind=" + Uri.EscapeDataString(kind) + "&name=" + Uri.EscapeDataString(name);
        using var msg = Request(HttpMethod.Put, path);
        // Content-Length comes from length, not from the stream; exactly length bytes are read
        // from content's current position.
        msg.Content = new ProgressContent(content, length, progress);
        msg.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        if (sha256 != null) msg.Headers.Add("X-Content-SHA256", sha256);
        using var resp = await SendAsync(msg, timeout: null, ct);
        return (await resp.Content.ReadFromJsonAsync<CloudFileInfo>(Json, ct))!;
    }

    /// <summary>
    /// Téléchargement streamé vers un fichier : fichier partiel + vérification SHA256
    /// (en-tête si présent, sinon valeur de la fiche) + remplacement atomique. Toute
    /// erreur supprime le partiel et se traduit localement.
    /// </summary>
    public async Task DownloadToFileAsync(
        CloudFileInfo file, string path, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        var tmp = path + ".partiel";
        try
        {
            using var resp = await SendAsync(Request(HttpMethod.Get, "v1/cloud/files/" + Uri.EscapeDataString(file.Id)), timeout: null, ct);
            // The header takes precedence over the record's hash; only its first value is used.
            var expected = resp.Headers.TryGetValues("X-Content-SHA256", out var v2) ? v2.First() : file.Sha256;
            using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256);
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buf = new byte[81920];
                long total = 0;
                try
                {
                    int n;
                    while ((n = await src.ReadAsync(buf, ct)) > 0)
                    {
                        // Hash and size cover the bytes actually written, so a truncated or
                        // altered body is caught after the loop.
                        sha.AppendData(buf, 0, n);
                        await dst.WriteAsync(buf.AsMemory(0, n), ct);
                        total += n;
                        progress?.Report(total);
                    }
                }
                catch (Exception e) when (e is IOException or HttpRequestException)
                {
                    throw new CloudException("network", ClientText.T("Téléchargement interrompu : réessayez."), 0, e);
                }
                var actual = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
                // Case-insensitive because the computed hash is lowercase while expected may
                // arrive in either case.
                if (total != file.Size || !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    throw new CloudException("integrity",
                        ClientText.T("Fichier reçu incomplet ou altéré : rien n'a été enregistré, réessayez."), 0);
            }
            // Runs only after dst is disposed, so the temporary file is closed and flushed before
            // it replaces path.
            File.Move(tmp, path, overwrite: true);  // remplacement atomique, partiel jamais visible
        }
        finally
        {
            // Cleanup errors are swallowed so they never hide the original exception; after a
            // successful move tmp no longer exists.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        using var resp = await SendAsync(Request(HttpMethod.Delete, "v1/cloud/files/" + Uri.EscapeDataString(id)), TimeSpan.FromSeconds(30), ct);
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>Contenu streamé avec rapport de progression (octets envoyés).</summary>
    private sealed class ProgressContent : HttpContent
    {
        private readonly Stream _source;
        private readonly long _length;
        private readonly IProgress<long>? _progress;
        public ProgressContent(Stream source, long length, IProgress<long>? progress)
        { _source = source; _length = length; _progress = progress; }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => await Copy(stream, CancellationToken.None);
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
            => Copy(stream, ct);
        protected override bool TryComputeLength(out long length) { length = _length; return true; }

        private async Task Copy(Stream target, CancellationToken ct)
        {
            var buf = new byte[81920];
            var left = _length; long sent = 0;
            while (left > 0)
            {
                // Reads never exceed what is left, so a longer source is cut off at length bytes.
                var n = await _source.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)), ct);
                // A zero read before length bytes means the source ended early; sending fewer
                // bytes would contradict the declared Content-Length.
                if (n == 0) throw new IOException(ClientText.T("Fichier local raccourci pendant l'envoi."));
                await target.WriteAsync(buf.AsMemory(0, n), ct);
                left -= n; sent += n;
                _progress?.Report(sent);
            }
        }
    }
}
