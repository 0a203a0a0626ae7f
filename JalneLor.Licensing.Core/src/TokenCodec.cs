/*
 * Converts an entitlement token to and from its `payload.signature` text form. JSON is written and
 * read with the same shared options, so the signed bytes and the parsed object follow one
 * convention. `TrySplit` decodes both segments through `B64`; a caller then checks the signature
 * over the raw payload bytes before calling `ParsePayload`.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalneLor.Licensing.Core;

/// <summary>Encodage canonique : <c>b64url(payload) + "." + b64url(sig)</c>.</summary>
public static class TokenCodec
{
    /// <summary>
    /// Null properties are left out and names are camelCased, so the bytes that get signed depend
    /// on these settings as much as on the token's values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Sérialisation déterministe (ordre des champs = ordre de déclaration).</summary>
    public static byte[] Payload(EntitlementToken token) => JsonSerializer.SerializeToUtf8Bytes(token, Json);

    /// <summary>
    /// `Deserialize` returns null for the JSON literal `null`, which is turned into a
    /// `FormatException` here; invalid JSON throws `JsonException`.
    /// </summary>
    public static EntitlementToken ParsePayload(byte[] payload) =>
        JsonSerializer.Deserialize<EntitlementToken>(payload, Json)
        ?? throw new FormatException("Charge utile vide.");

    public static string Encode(byte[] payload, byte[] signature) =>
        $"{B64.Url(payload)}.{B64.Url(signature)}";

    public static bool TrySplit(string token, out byte[] payload, out byte[] signature)
    {
        payload = Array.Empty<byte>();
        signature = Array.Empty<byte>();
        if (string.IsNullOrEmpty(token)) return false;
        var dot = token.IndexOf('.');
        // Exactly one dot is allowed, and it cannot come first or last: "a.b" passes, while ".b",
        // "a." and "a.b.c" are rejected.
        if (dot <= 0 || dot == token.Length - 1 || token.IndexOf('.', dot + 1) >= 0) return false;
        try
        {
            payload = B64.FromUrl(token[..dot]);
            signature = B64.FromUrl(token[(dot + 1)..]);
            return payload.Length > 0 && signature.Length > 0;
        }
        catch { return false; }
    }
}

/// <summary>Base64 URL-safe sans remplissage (RFC 7515).</summary>
public static class B64
{
    public static string Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromUrl(string s)
    {
        var padded = s.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding up to a multiple of 4. A length of 6 gets 2, a length of 8 gets
        // 0, and a length of 5 gets 3, which `FromBase64String` rejects.
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }
}
