/*
 * Tests the licence client against an in-process Server that plays login, challenge, authorize,
 * quota and logout, with a settable clock and a fixed device. Each Server holds one store, so
 * every transport and client it makes shares the session and the cached token, which lets a test
 * build a fresh client to see what was saved. Setting Down makes every request fail with 503,
 * which drives the outage, grace and expiry paths.
 */
using System.Net;
using System.Text.Json;
using JalneLor.Licensing.Client;
using JalneLor.Licensing.Core;
using Xunit;

namespace JalneLor.Tests.Licensing;

public class LicenseClientTests
{
    /// <summary>
    /// Time is set by hand from 1,000,000 seconds, so token expiry and grace are crossed by adding
    /// seconds.
    /// </summary>
    sealed class TestClock : IClock { public long UtcUnixSeconds { get; set; } = 1_000_000; }
    /// <summary>
    /// The same id as the Dev field of the tokens the Server signs.
    /// </summary>
    sealed class FixedDevice : IDeviceIdentity { public string DeviceId => "dev1"; }

    /// <summary>The licence server's part: login, challenge, authorize (a token signed by the test's key), consume, logout.</summary>
    sealed class Server
    {
        public readonly TestKey Key = new();
        public readonly TestClock Clock = new();
        public bool Down, RefuseLogin;
        public readonly FakeServer Handler;
        public Server() => Handler = new FakeServer(Answer);

        HttpResponseMessage Answer(HttpRequestMessage r)
        {
            // Down answers every request with 503 before any path is looked at.
            if (Down) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            var path = r.RequestUri!.AbsolutePath;
            if (path.EndsWith("v1/auth/login"))
                return RefuseLogin
                    ? FakeServer.Json(new { code = "invalid_credentials", message = "Identifiants invalides." }, HttpStatusCode.Unauthorized)
                    : FakeServer.Json(new { accessToken = "sess", expiresUnix = Clock.UtcUnixSeconds + 3600 });
            if (path.EndsWith("v1/license/challenge"))
                return FakeServer.Json(new { challengeId = "c1", nonce = "nonce-1", serverUnix = Clock.UtcUnixSeconds, expiresUnix = Clock.UtcUnixSeconds + 60 });
            // The token echoes the challenge nonce and lasts 3600 seconds with 86400 of grace;
            // stl.export is metered with a limit of 3.
            if (path.EndsWith("v1/license/authorize"))
                return FakeServer.Json(new { token = Key.Token(new EntitlementToken
                {
                    Iss = "iss", Aud = "jalnelor", Dev = "dev1", Plan = "full", Nonce = "nonce-1",
                    Iat = Clock.UtcUnixSeconds, Exp = Clock.UtcUnixSeconds + 3600, Srv = Clock.UtcUnixSeconds, GraceSeconds = 86400,
                    Entitlements = { ["stl.export"] = new FeatureGrant(true, Limit: 3, Metered: true), ["goldpour.sim"] = new FeatureGrant(true) }
                }) });
            if (path.EndsWith("v1/quota/consume"))
                return FakeServer.Json(new { granted = true, remaining = 7 });
            if (path.EndsWith("v1/auth/logout")) return new HttpResponseMessage(HttpStatusCode.NoContent);
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        public readonly MemorySecureStore Store = new();
        public HttpLicenseTransport Transport() => new(new HttpClient(Handler) { BaseAddress = new Uri("http://127.0.0.1:9/") }, Store);
        /// <summary>
        /// The key, issuer and audience match those of the tokens signed in Answer.
        /// </summary>
        public LicenseClient Client() => new(new LicenseOptions
        { PublicKeyB64 = Key.PublicB64, Issuer = "iss", Audience = "jalnelor", AppVersion = "1.0.0" }, Transport(), Store, new FixedDevice(), Clock);
    }

    [Fact]
    public async Task Activation_logs_in_challenges_authorizes_and_caches_the_token()
    {
        var s = new Server();
        var c = s.Client();
        Assert.True(await c.ActivateAsync("a@b.fr", "pw"));
        Assert.Equal(LicenseState.Active, c.State);
        Assert.Equal("full", c.PlanCode);
        Assert.True(c.CanExecute(Features.GoldPourSim).Allowed);
        Assert.Equal(new[] { "POST /v1/auth/login", "POST /v1/license/challenge", "POST /v1/license/authorize" }, s.Handler.Calls);
        Assert.Equal(LicenseState.OfflineGrace, s.Client().State);     // reloaded from the cache, checked again
    }

    [Fact]
    public async Task Refused_login_leaves_its_reason_and_an_outage_is_unreachable_not_a_refusal()
    {
        var s = new Server { RefuseLogin = true };
        var c = s.Client();
        Assert.False(await c.ActivateAsync("a@b.fr", "bad"));
        Assert.Equal("Identifiants invalides.", c.LastError);
        s.Down = true;
        Assert.False(await c.ActivateAsync("a@b.fr", "pw"));
        Assert.Contains("injoignable", c.LastError);
        // During the outage the catalogue call fails as unavailable, while the device list, which
        // needs the session the refused login never gave, is denied.
        await Assert.ThrowsAsync<TransportUnavailableException>(() => s.Transport().GetCatalogAsync("jalnelor"));
        await Assert.ThrowsAsync<LicenseDeniedException>(() => s.Transport().ListDevicesAsync("jalnelor"));  // no session: local 401
    }

    [Fact]
    public async Task Offline_grace_from_the_cache_then_grace_expired_and_a_tampered_cache()
    {
        var s = new Server();
        var c = s.Client();
        await c.ActivateAsync("a@b.fr", "pw");
        s.Down = true;
        s.Clock.UtcUnixSeconds += 3600 * 5;                  // token expired, grace (1 day) still open
        Assert.Equal(LicenseState.OfflineGrace, await c.RefreshEntitlementsAsync());
        Assert.True(c.CanExecute(Features.GoldPourSim).Allowed);
        // Now 104400 seconds after issue: past 86400 of grace whether it is counted from issue or
        // from expiry.
        s.Clock.UtcUnixSeconds += 86400;
        Assert.Equal(LicenseState.OfflineExpired, await c.RefreshEntitlementsAsync());
        Assert.False(c.CanExecute(Features.GoldPourSim).Allowed);   // back on the free pack

        var raw = s.Store.Load("token")!;
        // Swapping A and B four characters from the end of the cached token is enough for a fresh
        // client to report Tampered.
        s.Store.Save("token", raw[..^4] + (raw[^4] == 'A' ? "B" : "A") + raw[^3..]);
        Assert.Equal(LicenseState.Tampered, s.Client().State);
    }

    [Fact]
    public async Task Free_pack_caps_refuse_the_third_project_and_metered_actions_wait_for_sign_in()
    {
        var s = new Server();
        var c = s.Client();
        Assert.Equal(LicenseState.NotActivated, c.State);
        Assert.True(c.CheckCap(Features.ProjectMax, 1).Allowed);
        // Before activation the free pack allows a project count of 1 and refuses 2.
        Assert.False(c.CheckCap(Features.ProjectMax, 2).Allowed);
        Assert.False(c.CanExecute(Features.GoldPourSim).Allowed);
        Assert.Equal("full", c.CanExecute(Features.SertiTypeAll).UpsellPlan);
        // StlImport is refused here: a metered action waits for sign-in.
        Assert.False((await c.AuthorizeActionAsync(Features.StlImport, "op1")).Allowed);
        Assert.True((await c.AuthorizeActionAsync(Features.StoneSimulate, "op2")).Allowed);   // not metered
        // The free pack still shows 2 STL exports left.
        Assert.Equal(2, await c.GetRemainingQuotaAsync(Features.StlExport));
    }

    [Fact]
    public async Task Metered_quota_is_consumed_on_the_server_when_active_and_on_the_local_ledger_in_grace()
    {
        var s = new Server();
        var c = s.Client();
        await c.ActivateAsync("a@b.fr", "pw");
        var d = await c.AuthorizeActionAsync(Features.StlExport, "op1");
        Assert.True(d.Allowed);
        // When active, the remaining count comes from the server's consume answer, 7, not from the
        // token's limit of 3.
        Assert.Equal(7, d.Remaining);
        Assert.Contains("POST /v1/quota/consume", s.Handler.Calls);

        s.Down = true;
        // 7200 seconds puts the token past its 3600-second life but inside grace, so quota is
        // counted on the local ledger.
        s.Clock.UtcUnixSeconds += 7200;
        await c.RefreshEntitlementsAsync();
        Assert.True((await c.AuthorizeActionAsync(Features.StlExport, "a", 2)).Allowed);
        Assert.False((await c.AuthorizeActionAsync(Features.StlExport, "b", 2)).Allowed);   // 2 + 2 > 3
        // The limit of 3 less the 2 taken by "a" leaves 1; "b" took nothing.
        Assert.Equal(1, await c.GetRemainingQuotaAsync(Features.StlExport));
    }

    [Fact]
    public async Task Sign_out_posts_logout_and_drops_the_licence()
    {
        var s = new Server();
        var c = s.Client();
        await c.ActivateAsync("a@b.fr", "pw");
        await c.DeactivateAsync();
        Assert.Equal(LicenseState.NotActivated, c.State);
        Assert.Contains("POST /v1/auth/logout", s.Handler.Calls);
        // A new transport on the same store has no session, and a new client finds no licence.
        Assert.False(s.Transport().HasSession);
        Assert.Equal(LicenseState.NotActivated, s.Client().State);
    }

    [Fact]
    public async Task Account_extras_reach_their_endpoints_and_the_catalogue_reads_its_features()
    {
        string? body = null;
        var h = new FakeServer(r =>
        {
            body = r.Content?.ReadAsStringAsync().Result;
            return r.RequestUri!.AbsolutePath switch
            {
                "/v1/catalog/jalnelor" => FakeServer.Json(new[] { new CatalogPlan("full", "Full", 2, new() { new("month", 2400, "EUR") },
                    new() { new("stl.export", "Exports", true, 20, "month"), new("goldpour.sim", "Coulée", true, null, "") }) }),
                "/v1/billing/checkout" => FakeServer.Json(new { url = "https://pay.example/x" }),
                "/v1/auth/register" => FakeServer.Json(new { code = "weak_password", message = "Mot de passe trop faible." }, HttpStatusCode.BadRequest),
                _ => new HttpResponseMessage(HttpStatusCode.NoContent),
            };
        });
        var store = new MemorySecureStore();
        store.Save("session", "sess");
        var t = new HttpLicenseTransport(new HttpClient(h) { BaseAddress = new Uri("http://127.0.0.1:9/") }, store);

        var plan = (await t.GetCatalogAsync("jalnelor")).Single();
        // A limit of 20 per month reads as a count, a null limit reads as unlimited, and a feature
        // the plan lacks reads as "sans" while Feature returns null.
        Assert.Equal("20 exports STL par mois", plan.FeatureValue("stl.export", "exports STL"));
        Assert.Equal("coulée illimités", plan.FeatureValue("goldpour.sim", "coulée"));
        Assert.Equal("sans pierres", plan.FeatureValue("stone.simulate", "pierres"));
        Assert.Null(plan.Feature("stone.simulate"));
        Assert.Equal("https://pay.example/x", await t.StartCheckoutAsync("jalnelor", "full", "month", "stripe"));
        Assert.Contains("\"provider\":\"stripe\"", body);

        // ClientText.Language is set on the type, not on an instance, so it is reset in finally to
        // keep other tests on the default.
        ClientText.Language = "fr";
        try
        {
            var e = await Assert.ThrowsAsync<LicenseDeniedException>(() => t.RegisterAsync("a@b.fr", "x"));
            Assert.Equal("weak_password", e.Code);
            // The register body carries the chosen language, and the server's 400 comes back as a
            // LicenseDeniedException with its code.
            Assert.Contains("\"lang\":\"fr\"", body);
        }
        finally { ClientText.Language = ""; }
        await t.ForgotPasswordAsync("a@b.fr");
        await t.RemoveDeviceAsync("d 1");
        // The device id "d 1" is percent-encoded in the DELETE path.
        Assert.Contains("DELETE /v1/devices/d%201", h.Calls);
    }

    [Fact]
    public void Device_identity_is_stable_per_store_and_the_file_store_round_trips()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var store = new FileSecureStore(dir);
        var id = new DefaultDeviceIdentity(store).DeviceId;
        // The id is 32 characters long, read back the same by a second store on the same folder,
        // and different for an empty memory store.
        Assert.Equal(32, id.Length);
        Assert.Equal(id, new DefaultDeviceIdentity(new FileSecureStore(dir)).DeviceId);
        Assert.NotEqual(id, new DefaultDeviceIdentity(new MemorySecureStore()).DeviceId);
        store.Save("a/b:c", "v");
        // A key with / and : still round-trips through the file store, and Delete makes Load
        // return null.
        Assert.Equal("v", new FileSecureStore(dir).Load("a/b:c"));
        store.Delete("a/b:c");
        Assert.Null(store.Load("a/b:c"));
    }
}
