/*
 * Checks the licensing and update code against keys, files and versions that each test makes for
 * itself. One shared P-256 key pair signs both entitlement tokens and release manifests, and each
 * verifier is built from its base64 public key. Each refusal case changes a single input from a
 * known-good case and asserts the matching reason or result. The last test builds a temporary
 * install tree and exercises root detection, the health mark and the update start.
 */
using System.Text;
using JalneLor.Licensing.Core;
using JalneLor.Licensing.Core.Updates;
using JalneLor.Licensing.Client;
using Xunit;

namespace JalneLor.Tests.Licensing;

public class TokenAndUpdateRulesTests
{
    /// <summary>
    /// Every test in the class signs with this one pair, so a freshly created TestKey acts as a
    /// signer the verifiers do not know.
    /// </summary>
    static readonly TestKey Key = new();
    /// <summary>
    /// The defaults give a token valid from 1000 to 2000 with server time 1000, so a clock of 1500
    /// lies inside it; each parameter lets a case alter a single field.
    /// </summary>
    static EntitlementToken Tok(string aud = "jalnelor", string dev = "dev1", long exp = 2000, long srv = 1000) => new()
    { Kid = "k", Iss = "iss", Aud = aud, Dev = dev, Plan = "full", Iat = 1000, Exp = exp, Srv = srv, Nonce = "n1" };

    [Fact]
    public void Token_signed_by_key_verifies_and_each_fault_is_refused_with_its_reason()
    {
        var v = new TokenVerifier(Key.PublicB64, "iss", "jalnelor");
        // Discards the decoded token and returns only the rejection reason, with defaults that
        // match the good token's window.
        TokenRejection Check(string raw, long now = 1500, long lastServer = 0)
        { v.Verify(raw, "n1", "dev1", now, lastServer, out _, out var r); return r; }

        var good = Key.Token(Tok());
        Assert.True(v.Verify(good, "n1", "dev1", 1500, 0, out var t, out _));
        Assert.Equal("full", t!.Plan);

        // Flipping the low bit of one character changes the signed text, and the test expects a
        // signature failure rather than a parse failure.
        var bytes = Encoding.ASCII.GetBytes(good); bytes[5] ^= 1;
        Assert.Equal(TokenRejection.BadSignature, Check(Encoding.ASCII.GetString(bytes)));
        Assert.Equal(TokenRejection.Malformed, Check("nodot"));
        Assert.Equal(TokenRejection.WrongAudience, Check(Key.Token(Tok(aud: "other"))));
        Assert.Equal(TokenRejection.WrongDevice, Check(Key.Token(Tok(dev: "dev2"))));
        Assert.Equal(TokenRejection.Expired, Check(good, now: 3000));
        // A last seen server time of 5000 is later than the token's server time of 1000, which
        // must be reported as a rolled-back clock.
        Assert.Equal(TokenRejection.ClockRolledBack, Check(good, lastServer: 5000));
        Assert.Equal(TokenRejection.BadSignature, Check(new TestKey().Token(Tok())));
        // With expiry ignored, a time of 3000 and a null nonce still verify.
        Assert.True(v.Verify(good, null, "dev1", 3000, 0, out _, out _, ignoreExpiry: true));
    }

    [Fact]
    public void Managed_P256_verifier_agrees_with_the_platform()
    {
        var data = Encoding.UTF8.GetBytes("charge utile");
        var sig = Key.Sign(data);
        var managed = P256Verifier.FromSpki(Convert.FromBase64String(Key.PublicB64));
        Assert.True(managed.Verify(data, sig));
        sig[10] ^= 1;
        Assert.False(managed.Verify(data, sig));
        // The signature is already altered here, and a 63-byte prefix of it must also be refused.
        Assert.False(managed.Verify(data, sig.AsSpan(0, 63)));
    }

    /// <summary>
    /// Signs the exact bytes that ToJson produces, so verification covers the serialized form.
    /// </summary>
    internal static string SignedManifest(TestKey key, ReleaseManifest m)
    {
        var payload = m.ToJson();
        return ManifestVerifier.Encode(payload, key.Sign(payload));
    }

    [Fact]
    public void Release_manifest_verifies_against_its_key_list()
    {
        var m = new ReleaseManifest { Kid = "r1", Product = "jalnelor", Version = "1.2.0", Size = 10, Sha256 = "ab" };
        var signed = SignedManifest(Key, m);
        // The second entry's value is not a usable key, and Assert.Single expects only r1 to be
        // kept.
        var keys = ReleaseKey.ParseList($"r1:{Key.PublicB64}; r2:remplacer-par-la-cle");
        Assert.Single(keys);
        Assert.True(ManifestVerifier.TryVerify(signed, keys, out var got, out _));
        Assert.Equal("1.2.0", got.Version);
        // The only key offered is r9 while the manifest names r1, and the error must mention r1.
        Assert.False(ManifestVerifier.TryVerify(signed, ReleaseKey.ParseList($"r9:{Key.PublicB64}"), out _, out var err));
        Assert.Contains("r1", err);
        var other = SignedManifest(new TestKey(), m);
        Assert.False(ManifestVerifier.TryVerify(other, keys, out _, out err));
        Assert.Equal("signature du manifeste invalide", err);
        Assert.False(ManifestVerifier.TryVerify("a.b.c", keys, out _, out _));
    }

    [Fact]
    public void Release_applicability_safe_paths_rollout_and_hash()
    {
        var m = new ReleaseManifest { Product = "jalnelor", Version = "1.3.0", MinVersion = "1.1.0" };
        // Installed 1.2.0 lies between the floor 1.1.0 and the target 1.3.0; null means
        // applicable, and a non-null value is a refusal reason.
        Assert.Null(UpdatePolicy.CheckApplicable(m, "jalnelor", "app", "1.2.0"));
        Assert.NotNull(UpdatePolicy.CheckApplicable(m, "autre", "app", "1.2.0"));
        Assert.NotNull(UpdatePolicy.CheckApplicable(m, "jalnelor", "app", "1.4.0"));   // downgrade
        Assert.NotNull(UpdatePolicy.CheckApplicable(m, "jalnelor", "app", "1.0.0"));   // below the floor
        m.AllowDowngrade = true;
        Assert.Null(UpdatePolicy.CheckApplicable(m, "jalnelor", "app", "1.4.0"));

        Assert.True(UpdatePolicy.IsSafeRelativePath("bin/JalneLor.dll"));
        foreach (var bad in new[] { "../x", "/etc/x", "C:x", "a/./b", "a. /b", "a|b", "" })
            Assert.False(UpdatePolicy.IsSafeRelativePath(bad), bad);

        // At 100 percent even a null device is included, at 0 none is, and a null device is
        // excluded at 50.
        Assert.True(UpdatePolicy.InRollout(null, "r", 100));
        Assert.False(UpdatePolicy.InRollout("dev", "r", 0));
        Assert.False(UpdatePolicy.InRollout(null, "r", 50));
        // Of 200 device ids at 50 percent, any count from 60 to 140 is accepted.
        var inHalf = Enumerable.Range(0, 200).Count(i => UpdatePolicy.InRollout("dev" + i, "r", 50));
        Assert.InRange(inHalf, 60, 140);
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            UpdatePolicy.Sha256Hex(Encoding.ASCII.GetBytes("abc")));
    }

    [Fact]
    public void Versions_compare_numerically_and_normalise()
    {
        Assert.True(Versions.Compare("1.10.0", "1.9.0") > 0);
        // Build metadata after '+' and a trailing zero fourth part do not change the comparison.
        Assert.Equal(0, Versions.Compare("1.2.0+abc", "1.2.0.0"));
        Assert.True(Versions.Compare("1.0", "garbage") > 0);
        Assert.False(Versions.TryParse("-1.10.0", out _));
        Assert.False(Versions.TryParse("1", out _));
        Assert.Equal("1.13.0", Versions.Normalize("1.13.0.0"));
        // The sort key orders as ordinal strings in the same order as numeric comparison.
        var sorted = new[] { "1.10.0", "1.9.2", "1.9.10" }.OrderBy(Versions.SortKey, StringComparer.Ordinal).ToArray();
        Assert.Equal(new[] { "1.9.2", "1.9.10", "1.10.0" }, sorted);
        Assert.Throws<FormatException>(() => Versions.Normalize("x"));
    }

    [Fact]
    public void Install_root_detection_health_mark_and_no_launcher()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var run = Path.Combine(root, "versions", "1.4.0");
        Directory.CreateDirectory(run);
        // The root is recognised only once it holds both the state file and the launcher.
        Assert.Null(InstallPaths.DetectRoot(run, null));               // no state.json, no launcher
        File.WriteAllText(Path.Combine(root, InstallPaths.StateFile), "{}");
        File.WriteAllText(Path.Combine(root, InstallPaths.LauncherExe), "");
        Assert.Equal(root, InstallPaths.DetectRoot(run, null));
        Assert.Null(InstallPaths.DetectRoot(Directory.CreateTempSubdirectory().FullName, root)); // not run from versions/

        // The installed version is taken from the folder under versions that the code runs from.
        var host = InstallHost.Detect(run, null)!;
        Assert.Equal("1.4.0", host.InstalledVersion);
        host.ReportHealthy("1.4.0");
        Assert.True(File.Exists(InstallPaths.HealthFile(root, "1.4.0")));
        File.Delete(host.Launcher);
        var offer = new UpdateOffer("id", "1.5.0", "stable", 0, false, "", "", "", "", new(), new(), "", 0, "", "", "");
        // With the launcher deleted, starting an update fails.
        Assert.False(host.StartUpdate(offer, 1));
    }
}
