using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalneLor.Licensing.Core;

namespace JalneLor.Tests.Licensing;

/// <summary>A P-256 key pair made by the test itself, to sign test tokens and manifests.</summary>
public sealed class TestKey
{
    public readonly ECDsa Ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string PublicB64 => Convert.ToBase64String(Ec.ExportSubjectPublicKeyInfo());
    public byte[] Sign(byte[] data) => Ec.SignData(data, HashAlgorithmName.SHA256);

    public string Token(EntitlementToken t)
    {
        var payload = TokenCodec.Payload(t);
        return TokenCodec.Encode(payload, Sign(payload));
    }
}

/// <summary>Plays a server's part inside a test: each request goes to the given function.</summary>
public sealed class FakeServer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public readonly List<string> Calls = new();
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Calls.Add(request.Method + " " + request.RequestUri!.PathAndQuery);
        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Json(object body, HttpStatusCode code = HttpStatusCode.OK) => new(code)
    {
        Content = new StringContent(JsonSerializer.Serialize(body, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
            Encoding.UTF8, "application/json")
    };
}
