/*
 * Tests the cloud storage client and the update checker against FakeServer handlers that answer by
 * path and method. The cloud test keeps uploaded bytes in the handler, serves them back, and can
 * corrupt them to check the hash; the 401 test checks that the session is dropped; the update test
 * serves offers carrying a manifest signed by a TestKey whose public half is the configured
 * release key.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using JalneLor.Licensing.Client;
using JalneLor.Licensing.Core;
using JalneLor.Licensing.Core.Updates;
using Xunit;

namespace JalneLor.Tests.Licensing;

public class CloudAndUpdateClientTests
{
    /// <summary>
    /// Lowercase hex of the SHA-256, the form compared with the X-Content-SHA256 header.
    /// </summary>
    static string Hex(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    [Fact]
    public async Task Cloud_upload_then_download_checks_the_hash_and_a_corrupted_body_leaves_no_file()
    {
        byte[]? stored = null; string? sentSha = null; bool corrupt = false;
        var h = new FakeServer(r =>
        {
            var path = r.RequestUri!.AbsolutePath;
            if (r.Method == HttpMethod.Put)
            {
                stored = r.Content!.ReadAsByteArrayAsync().Result;
                sentSha = r.Headers.GetValues("X-Content-SHA256").Single();
                return FakeServer.Json(new CloudFileInfo("f1", "bague.stl", "stl", stored.Length, sentSha, 1));
            }
            if (path == "/v1/cloud")
                return FakeServer.Json(new CloudSummary(true, null, true, 1000, 10, 0, 1, new() { new("cloud5", "Cloud 5 Go", null) }, new()));
            var body = (byte[])stored!.Clone();
            // Flipping the low bit of the first byte makes the body differ from the uploaded hash.
            if (corrupt) body[0] ^= 1;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
        });
        var store = new MemorySecureStore();
        store.Save("session", "sess");
        using var cloud = new CloudClient(new Uri("http://127.0.0.1:9"), store, h);
        var dir = Directory.CreateTempSubdirectory().FullName;
        var src = Path.Combine(dir, "bague.stl");
        File.WriteAllBytes(src, Encoding.ASCII.GetBytes("solid bague\nendsolid\n"));

        var info = await cloud.UploadFileAsync("stl", src);
        // The client hashes the file before sending and puts the digest in the header.
        Assert.Equal(Hex(File.ReadAllBytes(src)), sentSha);
        Assert.Equal("Cloud 5 Go", (await cloud.GetSummaryAsync()).Plans.Single().Name);

        var dst = Path.Combine(dir, "copie.stl");
        await cloud.DownloadToFileAsync(info, dst);
        Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(dst));

        corrupt = true;
        var dst2 = Path.Combine(dir, "autre.stl");
        var e = await Assert.ThrowsAsync<CloudException>(() => cloud.DownloadToFileAsync(info, dst2));
        Assert.Equal("integrity", e.Code);
        Assert.False(File.Exists(dst2));
        // The failed download leaves neither the target nor the .partiel file beside it.
        Assert.False(File.Exists(dst2 + ".partiel"));
    }

    [Fact]
    public async Task Cloud_401_drops_the_session_and_the_next_call_fails_locally()
    {
        var h = new FakeServer(_ => FakeServer.Json(new ApiError("unauthorized", "Session expirée."), HttpStatusCode.Unauthorized));
        var store = new MemorySecureStore();
        store.Save("session", "sess");
        using var cloud = new CloudClient(new Uri("http://127.0.0.1:9"), store, h);
        var e = await Assert.ThrowsAsync<CloudException>(() => cloud.DeleteAsync("f1"));
        Assert.Equal("Session expirée.", e.Message);
        Assert.Null(store.Load("session"));
        await Assert.ThrowsAsync<CloudException>(() => cloud.GetSummaryAsync());
        // The second call fails without reaching the server: only one request was handled.
        Assert.Single(h.Calls);
        Assert.Throws<ArgumentException>(() => new CloudClient(new Uri("http://example.org"), store));
    }

    /// <summary>
    /// Builds an offer in which only the advertised size and the signed manifest vary.
    /// </summary>
    static UpdateOffer Offer(string manifest, long size) =>
        new("rel1", "1.5.0", "stable", 0, false, "", "", "Nouveautés", "", new(), new(), "", size, "abcd", "https://x/p", manifest);

    [Fact]
    public async Task Update_offer_signed_by_the_release_key_is_available_a_size_mismatch_rejected_no_key_not_configured()
    {
        var key = new TestKey();
        var manifest = TokenAndUpdateRulesTests.SignedManifest(key, new ReleaseManifest
        { Kid = "r1", Product = "jalnelor", Version = "1.5.0", Size = 100, Sha256 = "ABCD" });
        UpdateOffer? served = null;
        var h = new FakeServer(r => r.RequestUri!.AbsolutePath == "/v1/releases/latest"
            ? FakeServer.Json(served!)
            : new HttpResponseMessage(HttpStatusCode.NoContent));
        var t = new HttpLicenseTransport(new HttpClient(h) { BaseAddress = new Uri("http://127.0.0.1:9/") }, new MemorySecureStore());
        var device = new DefaultDeviceIdentity(new MemorySecureStore());
        // The key list pairs kid r1 with the test key's public half, matching the manifest's Kid.
        var updates = new UpdateClient(t, ReleaseKey.ParseList("r1:" + key.PublicB64), "jalnelor", device);

        served = Offer(manifest, 100);
        var ok = await updates.CheckAsync("1.4.0");
        Assert.Equal(UpdateStatus.Available, ok.Status);
        Assert.Equal("1.5.0", ok.Manifest!.Version);

        served = Offer(manifest, 101);
        var bad = await updates.CheckAsync("1.4.0");
        // The offer says 101 bytes while the signed manifest says 100, so it is rejected and
        // reported by a telemetry post.
        Assert.Equal(UpdateStatus.Rejected, bad.Status);
        Assert.Contains("POST /v1/releases/telemetry", h.Calls);
        Assert.Equal(UpdateStatus.Rejected, (await updates.CheckAsync("1.5.0")).Status);   // not newer

        var none = new UpdateClient(t, ReleaseKey.ParseList(null), "jalnelor", device);
        // With no release keys, a check gives NotConfigured.
        Assert.Equal(UpdateStatus.NotConfigured, (await none.CheckAsync("1.4.0")).Status);
    }
}
