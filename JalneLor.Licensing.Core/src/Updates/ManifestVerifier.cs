/*
 * Checks a signed update manifest token of the form payload.signature, with both halves in
 * base64url, and returns the parsed manifest only if its format version is 1, its Kid matches one
 * of the supplied release keys and the ECDSA P-256 SHA-256 signature over the raw payload bytes
 * verifies. TryVerify reports each failure as a French message in error instead of throwing. It
 * relies on FromB64Url to decode both halves and on FromSpki to turn the key's base64
 * SubjectPublicKeyInfo into an ECDsa instance. Encode and ToB64Url build the same token format in
 * the other direction.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace JalneLor.Licensing.Core.Updates;

/// <summary>
/// Vérifie un manifeste de mise à jour signé ECDSA P-256 (jeton <c>payload.signature</c>,
/// base64url) à l'aide des clés publiques de publication fournies.
/// </summary>
public static class ManifestVerifier
{
    /// <summary>En-tête SubjectPublicKeyInfo d'une clé publique P-256 non compressée.</summary>
    private static readonly byte[] SpkiHeader =
    {
        0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01, 0x06,
        0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00,
    };

    public static bool TryVerify(string? signed, IEnumerable<ReleaseKey> keys,
                                 out ReleaseManifest manifest, out string error)
    {
        manifest = null!;
        error = "";
        if (string.IsNullOrWhiteSpace(signed)) { error = "manifeste absent"; return false; }

        var trimmed = signed.Trim();
        var dot = trimmed.IndexOf('.');
        // Requires exactly one dot with text on both sides, so "a.b.c", ".b" and "a." are all
        // rejected.
        if (dot <= 0 || dot == trimmed.Length - 1 || trimmed.IndexOf('.', dot + 1) >= 0)
        { error = "format de manifeste invalide"; return false; }

        byte[] payload, sig;
        try { payload = FromB64Url(trimmed[..dot]); sig = FromB64Url(trimmed[(dot + 1)..]); }
        catch (FormatException) { error = "encodage du manifeste invalide"; return false; }

        ReleaseManifest m;
        try { m = ReleaseManifest.FromJson(payload); }
        catch (Exception) { error = "contenu du manifeste illisible"; return false; }

        if (m.V != 1) { error = "version de format de manifeste non prise en charge"; return false; }
        // The first key whose Kid matches wins, so a duplicate Kid resolves to the earliest entry
        // in keys.
        var key = keys.FirstOrDefault(k => k.Kid == m.Kid);
        if (key == null) { error = "clé de publication inconnue « " + m.Kid + " »"; return false; }
        // 64 bytes is two 32-byte values placed back to back, the layout VerifyData expects by
        // default for P-256.
        if (sig.Length != 64) { error = "signature de longueur invalide"; return false; }

        try
        {
            // Bad base64 in PublicKeyB64 throws FormatException and a wrong key layout throws
            // CryptographicException from FromSpki. Both map to the same message.
            using var ecdsa = FromSpki(Convert.FromBase64String(key.PublicKeyB64));
            if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256))
            { error = "signature du manifeste invalide"; return false; }
        }
        catch (CryptographicException) { error = "clé publique de publication invalide"; return false; }
        catch (FormatException) { error = "clé publique de publication invalide"; return false; }
        manifest = m;
        return true;
    }

    /// <summary>Importe une clé P-256 publique au format SubjectPublicKeyInfo.</summary>
    public static ECDsa FromSpki(byte[] spki)
    {
        // 65 is one prefix byte plus 32-byte X and 32-byte Y coordinates, and the byte right after
        // the header must be 0x04.
        if (spki.Length != SpkiHeader.Length + 65 || spki[SpkiHeader.Length] != 0x04)
            throw new CryptographicException("Clé P-256 attendue.");
        for (var i = 0; i < SpkiHeader.Length; i++)
            if (spki[i] != SpkiHeader[i]) throw new CryptographicException("Clé P-256 attendue.");

        var x = new byte[32];
        var y = new byte[32];
        Buffer.BlockCopy(spki, SpkiHeader.Length + 1, x, 0, 32);
        Buffer.BlockCopy(spki, SpkiHeader.Length + 33, y, 0, 32);
        return ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } });
    }

    /// <summary>Encode un couple (payload, signature) en jeton <c>p.s</c> base64url, sans remplissage.</summary>
    public static string Encode(byte[] payload, byte[] signature) => ToB64Url(payload) + "." + ToB64Url(signature);

    /// <summary>
    /// Produces standard base64, drops the "=" padding and swaps "+" and "/" for "-" and "_", which
    /// FromB64Url reverses.
    /// </summary>
    public static string ToB64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64Url(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding. For example, "YWI" has length 3 and gets one "=". A remainder of 1
        // can never be valid base64 and throws FormatException, which TryVerify catches.
        switch (t.Length % 4)
        {
            case 2: t += "=="; break;
            case 3: t += "="; break;
            case 1: throw new FormatException();
        }
        return Convert.FromBase64String(t);
    }
}
