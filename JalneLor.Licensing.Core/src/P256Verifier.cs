using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace JalneLor.Licensing.Core;

/// <summary>
/// Vérification ECDSA P-256 sur les entiers managés (<see cref="BigInteger"/>),
/// sans <c>ECDsa.Create</c> ni aucune API cryptographique de la plateforme.
/// </summary>
/// <remarks>
/// Coordonnées jacobiennes, point à l'infini isolé (Z = 0), rejet des signatures de
/// longueur ≠ 64 et des valeurs hors <c>[1..n-1]</c>, y compris <c>r</c> ou <c>s</c> nuls.
/// FIPS 186-5 §6.4.1 / SEC 1 §4.1.4 : e = int(H(m)), w = s⁻¹ mod n, u₁ = e·w, u₂ = r·w,
/// R = u₁·G + u₂·Q, puis contrôle final <c>R.x ≡ r (mod n)</c>.
/// </remarks>
public sealed class P256Verifier
{
    private readonly Pt _q;

    private P256Verifier(Pt q) { _q = q; }

    public static P256Verifier FromSpki(byte[] spki)
    {
        // SPKI non compressé canonique : en-tête DER (id-ecPublicKey, prime256v1) puis 04 ∥ X ∥ Y
        if (spki.Length != SpkiHeader.Length + 65 ||
            !spki.AsSpan(0, SpkiHeader.Length).SequenceEqual(SpkiHeader) ||
            spki[SpkiHeader.Length] != 0x04)
            throw new CryptographicException("Clé publique P-256 attendue (SPKI non compressée).");
        var x = U(spki.AsSpan(SpkiHeader.Length + 1, 32));
        var y = U(spki.AsSpan(SpkiHeader.Length + 33, 32));
        if (x >= P || y >= P || Mod(y * y - (x * x * x + A*x + B), P) != 0)
            throw new CryptographicException("Point public hors de la courbe P-256.");
        return new(new Pt(x, y));
    }

    /// <summary>ECDSA P-256 r∥s sur SHA-256 : signature brute de 64 octets (pas de DER),
    /// r et s dans [1..n−1], puis w = s⁻¹, R = u₁G + u₂Q et contrôle R.x ≡ r (mod n).</summary>
    public bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        if (signature.Length != 64) return false;
        var r = U(signature[..32]);
        var s = U(signature[32..]);
        if (r.Sign <= 0 || r >= N || s.Sign <= 0 || s >= N) return false;

        var hashed = U(SHA256.HashData(data));
        var w  = BigInteger.ModPow(s, N - 2, N);                 // s⁻¹ (n premier)
        var u1 = Mod(hashed * w, N);
        var u2 = Mod(r * w, N);

        var gJ     = J.From(G);
        var qJ     = J.From(_q);
        var jointQ = J.Add(gJ, qJ);                              // G+Q

        var rJ = J.Infinity;                                     // R = ∞
        for (var k = (int)Math.Max(u1.GetBitLength(), u2.GetBitLength()) - 1; k >= 0; k--)
        {
            rJ = J.Double(rJ);
            bool mb = !(u1 >> k).IsEven;
            bool pb = !(u2 >> k).IsEven;
            if (mb && pb) rJ = J.Add(rJ, jointQ);
            else if (mb)  rJ = J.Add(rJ, gJ);
            else if (pb)  rJ = J.Add(rJ, qJ);
        }

        if (rJ.Z.IsZero) return false;                           // R = ∞
        var zinv = Inv(rJ.Z);
        return Mod(Mod(rJ.X * zinv * zinv, P), N) == r;          // FIPS 186-5 §6.4.1 / SEC 1 §4.1.4
    }
    private static BigInteger Inv(BigInteger v) => BigInteger.ModPow(Mod(v, P), P - 2, P);

    // Courbe P-256 (FIPS 186-5)
    private static readonly BigInteger P = H("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF"),
        A = P - 3,
        B = H("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B"),
        N = H("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");

    private static readonly Pt G = new(
        H("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"),
        H("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5"));

    private static readonly byte[] SpkiHeader =
        Convert.FromHexString("3059301306072A8648CE3D020106082A8648CE3D030107034200");

    private sealed record Pt(BigInteger X, BigInteger Y);
    private readonly record struct J(BigInteger X, BigInteger Y, BigInteger Z)
    {
        public static J Infinity { get => new(BigInteger.One, BigInteger.One, BigInteger.Zero); }
        public static J From(Pt p) => new(p.X, p.Y, BigInteger.One);
        public static J Double(J a)
        {
            if (a.Z.IsZero || a.Y.IsZero) return Infinity;
            // a = -3 → M = 3(X−Z²)(X+Z²)
            var Z2 = Mod(a.Z * a.Z, P);
            var Y2 = Mod(a.Y * a.Y, P);
            var S  = Mod(a.X * Y2, P);
            var M  = Mod(3 * (a.X - Z2) * (a.X + Z2), P);
            var X3 = Mod(M*M - 8*S, P);
            var Y3 = Mod(M * (4*S - X3) - 8 * Y2 * Y2, P);
            var Z3 = Mod((a.Y + a.Z) * (a.Y + a.Z) - Y2 - Z2, P);
            return new(X3, Y3, Z3);
        }
        public static J Add(J a, J b)
        {
            if (a.Z.IsZero) return b;
            if (b.Z.IsZero) return a;
            var Z1Z1 = Mod(a.Z * a.Z, P);
            var Z2Z2 = Mod(b.Z * b.Z, P);
            var U1   = Mod(a.X * Z2Z2, P);
            var U2   = Mod(b.X * Z1Z1, P);
            var S1   = Mod(a.Y * b.Z * Z2Z2, P);
            var S2   = Mod(b.Y * a.Z * Z1Z1, P);
            var H    = Mod(U2 - U1, P);
            var r    = Mod(2 * (S2 - S1), P);

            if (H.IsZero)                                        // même abscisse
            {
                if (!r.IsZero) return Infinity;                  // P + -P = ∞
                return Double(a);                                // P + P = 2P
            }

            var I = Mod(4*H*H, P);
            var J = Mod(H*I, P);
            var V = Mod(U1*I, P);
            var X3   = Mod(r*r - J - 2*V, P);
            var Y3   = Mod(r*(V - X3) - 2*S1*J, P);
            var Z3   = Mod(((a.Z + b.Z) * (a.Z + b.Z) - Z1Z1 - Z2Z2) * H, P);
            return new(X3, Y3, Z3);
        }
    }

    private static BigInteger Mod(BigInteger v, BigInteger m) { var r = v % m; return r < 0 ? r + m : r; }
    private static BigInteger U(ReadOnlySpan<byte> b) => new(b, isUnsigned: true, isBigEndian: true);
    private static BigInteger H(string hex) => BigInteger.Parse("0" + hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
}
