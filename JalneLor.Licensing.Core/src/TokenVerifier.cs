using System.Security.Cryptography;
using System.Text;

namespace JalneLor.Licensing.Core;

/// <summary>
/// Vérification hors-ligne (client) : signature ECDSA P-256 + sémantique applicative.
/// Signature vérifiée avant inspection, émetteur, audience, liaison matérielle, nonce,
/// anti-rollback via horloge serveur signée, expiration.
/// </summary>
public sealed class TokenVerifier
{
    private readonly Func<byte[], byte[], bool>[] _keys;
    private readonly string _issuer;
    private readonly string _audience;

    public TokenVerifier(string publicKeyB64, string issuer, string audience)
        : this(new[] { publicKeyB64 }, issuer, audience) { }

    /// <summary>Plusieurs clés de validation : la rotation de la clé de signature n'invalide pas
    /// les jetons déjà émis sous une clé précédente.</summary>
    public TokenVerifier(IEnumerable<string> publicKeysB64, string issuer, string audience)
    {
        _keys = publicKeysB64.Where(k => !string.IsNullOrWhiteSpace(k)).Select(LoadKey).ToArray();
        if (_keys.Length == 0) throw new ArgumentException("Au moins une clé publique est requise.", nameof(publicKeysB64));
        _issuer = issuer;
        _audience = audience;
    }

    public bool Verify(string rawToken, string? expectedNonce, string expectedDevice,
        long nowUnix, long lastServerUnix, out EntitlementToken? token, out TokenRejection reason,
        int skewSeconds = 60, bool ignoreExpiry = false)
    {
        token = null;
        if (!TokenCodec.TrySplit(rawToken, out var payload, out var signature)) { reason = TokenRejection.Malformed; return false; }
        // Une seule clé reconnue suffit à valider le jeton.
        if (!_keys.Any(k => k(payload, signature))) { reason = TokenRejection.BadSignature; return false; }

        EntitlementToken pt;
        try { pt = TokenCodec.ParsePayload(payload); }
        catch { reason = TokenRejection.Malformed; return false; }

        if (pt.Iss != _issuer) { reason = TokenRejection.WrongIssuer; return false; }
        if (pt.Aud != _audience) { reason = TokenRejection.WrongAudience; return false; }
        if (!FixedEquals(pt.Dev, expectedDevice)) { reason = TokenRejection.WrongDevice; return false; }
        if (expectedNonce is not null && !FixedEquals(pt.Nonce, expectedNonce))
        { reason = TokenRejection.NonceMismatch; return false; }

        // Anti-rollback : la machine ne peut pas reculer l'horloge pour prolonger une licence expirée,
        // et les jetons sont liés à l'horloge serveur signée, pas à l'horloge locale.
        if (nowUnix + skewSeconds < lastServerUnix) { reason = TokenRejection.ClockRolledBack; return false; }
        if (pt.Srv + skewSeconds < lastServerUnix) { reason = TokenRejection.ClockRolledBack; return false; }
        if (!ignoreExpiry && nowUnix > pt.Exp + skewSeconds) { reason = TokenRejection.Expired; return false; }

        token = pt;
        reason = TokenRejection.None;
        return true;
    }

    /// <summary>
    /// Charge une clé publique SPKI : vérification par l'implémentation de la plateforme, avec
    /// repli sur le vérificateur managé (<see cref="P256Verifier"/>) si celle-ci est indisponible
    /// ou échoue.
    /// </summary>
    private static Func<byte[], byte[], bool> LoadKey(string publicKeyB64)
    {
        var spki = Convert.FromBase64String(publicKeyB64);
        P256Verifier? managed = null;
        try { managed = P256Verifier.FromSpki(spki); }
        catch (CryptographicException) { /* clé RSA ou format inattendu : chemin natif seul */ }

        ECDsa? platform = null;
        try
        {
            platform = ECDsa.Create();
            platform.ImportSubjectPublicKeyInfo(spki, out _);
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            platform?.Dispose();
            platform = null;
        }
        if (platform is null && managed is null)
            throw new CryptographicException("Clé publique de licence illisible.");

        return (data, sig) =>
        {
            if (platform is not null)
            {
                try { return platform.VerifyData(data, sig, HashAlgorithmName.SHA256); }
                catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
                {
                    if (managed is null) return false;
                }
            }
            return managed!.Verify(data, sig);
        };
    }

    /// <summary>Comparaison sans fuite temporelle sur la longueur (chaînes ASCII ici).</summary>
    private static bool FixedEquals(string a, string b)
    {
        var ab = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        return CryptographicOperations.FixedTimeEquals(ab, bb.Length == ab.Length ? bb : ab.Length == 0 ? bb : Resize(bb, ab.Length))
               && a.Length == b.Length;
    }

    private static byte[] Resize(byte[] src, int len)
    {
        var o = new byte[len];
        Array.Copy(src, o, Math.Min(src.Length, len));
        return o;
    }
}
