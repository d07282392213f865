using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelroTro.Core.Configuration;
using PelroTro.Protocol.Updates;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Updates;
using Xunit;

namespace PelroTro.Tests.DiagUpdates;

public sealed class UpdatePolicyTests
{
    [Theory]
    [InlineData("1.2.4", "1.2.3", 1)]
    [InlineData("1.2.3", "1.2.3.0", 0)]
    [InlineData("1.2.3+build.7", "1.2.3", 0)]
    [InlineData("1.2.3-rc.1", "1.2.3", -1)]
    [InlineData("1.2.3-beta.2", "1.2.3-alpha.9", 1)]
    [InlineData("0.4.0.2", "0.4.0", -1)]
    [InlineData("0.3.3.5", "0.3.3", 1)]
    public void VersionComparerOrdersReleases(string left, string right, int expected)
    {
        Assert.True(UpdateVersionComparer.TryCompare(left, right, out var comparison));
        Assert.Equal(expected, Math.Sign(comparison));
    }

    [Theory]
    [InlineData("01.2.3")]
    [InlineData("1.2")]
    [InlineData("1.2.3-nightly.1")]
    [InlineData("1.2.3.4-rc.1")]
    [InlineData("")]
    public void VersionComparerRejectsMalformedVersions(string version)
    {
        Assert.False(UpdateVersionComparer.TryCompare(version, "1.2.3", out _));
        Assert.False(UpdateVersionComparer.IsNewer(version, "1.2.3"));
    }

    [Theory]
    [InlineData("1.2.4", "1.2.4", true, false, false, false, true)]
    [InlineData("1.2.4", "1.2.3", true, false, true, true, true)]
    [InlineData("1.2.3", "1.2.4", true, false, true, false, true)]
    [InlineData("1.2.4", "1.2.3", false, false, true, false, true)]
    [InlineData("1.2.4", "1.2.3", true, true, true, false, true)]
    [InlineData("1.2.4", null, true, false, false, false, false)]
    public void RemoteClientUpdateIsOfferedOnlyForAnOlderIdleOnlineClient(
        string engineer, string? client, bool online, bool activeSession,
        bool mismatch, bool canRequest, bool versionKnown)
    {
        var result = RemoteClientUpdatePolicy.Evaluate(engineer, client, online, activeSession);
        Assert.Equal((mismatch, canRequest, versionKnown), (result.HasVersionMismatch, result.CanRequestUpdate, result.IsVersionKnown));
    }

    [Fact]
    public void ManifestSignatureIsCheckedAgainstTheGivenKeyOnly()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = Encoding.UTF8.GetBytes("{\"version\":\"1.2.4.0\"}");
        var signature = Encoding.ASCII.GetBytes(Convert.ToBase64String(
            key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        var pem = key.ExportSubjectPublicKeyInfoPem();

        Assert.True(UpdateManifestAuthentication.Verify(manifest, signature, pem));
        var changed = (byte[])manifest.Clone();
        changed[^2] ^= 1;
        Assert.False(UpdateManifestAuthentication.Verify(changed, signature, pem));
        Assert.False(UpdateManifestAuthentication.Verify(manifest, signature, UpdateManifestAuthentication.PublicKeyPem));
        Assert.False(UpdateManifestAuthentication.Verify(manifest, Encoding.ASCII.GetBytes("not*base64"), pem));
        using var p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        var p384Signature = Encoding.ASCII.GetBytes(Convert.ToBase64String(
            p384.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        Assert.False(UpdateManifestAuthentication.Verify(manifest, p384Signature, p384.ExportSubjectPublicKeyInfoPem()));
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, false, "http://127.0.0.1:8080/api/test-updates/v1/gateway/manifest.json")]
    [InlineData(HttpStatusCode.NotFound, false, "https://updates.example/releases/dev/manifest.json")]
    [InlineData(HttpStatusCode.Forbidden, false, "https://updates.example/releases/dev/manifest.json")]
    [InlineData(HttpStatusCode.Forbidden, true, null)]
    [InlineData(HttpStatusCode.ServiceUnavailable, false, null)]
    public async Task ManifestSourceFallsBackOnlyWhenTheTestChannelIsNotOffered(
        HttpStatusCode status, bool requireTest, string? expected)
    {
        var handler = new StubHandler(_ => new HttpResponseMessage(status));
        using var http = new HttpClient(handler);
        var selector = new UpdateManifestSourceSelector(new Factory(handler));
        var updates = new UpdateOptions { ProductName = "PelroTro Client" };
        var server = new ServerConnectionOptions { ServerBaseUrl = "http://127.0.0.1:8080" };
        var select = selector.SelectAsync(http, updates, server, CancellationToken.None, requireTest);
        if (expected is null)
            Assert.Equal(status, (await Assert.ThrowsAsync<HttpRequestException>(() => select)).StatusCode);
        else
            Assert.Equal(expected, await select);
        Assert.Equal(HttpMethod.Head, handler.Requests.Single().Method);
    }

    [Theory]
    [InlineData("dir\\file.dll", 0)]
    [InlineData("../file.dll", 0)]
    [InlineData("file.dll", 1)]
    public async Task ZipRangesRefuseAnUnsafeOrMissizedLayout(string path, long extraBytes)
    {
        var manifest = ZipManifest(path, compressed: 1, zipBytes: 53 + extraBytes, headerBytes: 30, trailerBytes: 22);
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateZipRanges.RebuildAsync(
            manifest, Path.GetTempPath(), target, (_, _) => throw new InvalidOperationException("no download expected"),
            new ServerConnectionOptions(), CancellationToken.None));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task ZipRangesRefuseAServerThatIgnoresTheRange()
    {
        var manifest = ZipManifest("file.dll", compressed: 4, zipBytes: 0, headerBytes: 30, trailerBytes: 22);
        var directory = Directory.CreateTempSubdirectory().FullName;
        RangeHeaderValue? asked = null;
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateZipRanges.RebuildAsync(
            manifest, directory, Path.Combine(directory, "update.zip"),
            (range, _) =>
            {
                asked = range;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[56]) });
            },
            new ServerConnectionOptions(), CancellationToken.None));
        Assert.Contains("range", error.Message, StringComparison.OrdinalIgnoreCase);
        Assert.Equal((30L, 33L), (asked!.Ranges.Single().From!.Value, asked.Ranges.Single().To!.Value));
    }

    private static UpdateManifest ZipManifest(string path, long compressed, long zipBytes, int headerBytes, int trailerBytes)
    {
        var hash = new string('a', 64);
        var layout = JsonSerializer.SerializeToElement(new
        {
            entries = new[] { new { path, header = new byte[headerBytes], compressedSize = compressed, compressedSha256 = hash, size = 8L, sha256 = hash } },
            trailer = new byte[trailerBytes]
        });
        var size = zipBytes > 0 ? zipBytes : headerBytes + compressed + trailerBytes;
        return new UpdateManifest("PelroTro Client", "dev", "1.2.4", "https://updates.example/releases/dev/package.zip",
            hash, headerBytes + compressed + trailerBytes, DateTimeOffset.UtcNow, ZipRanges: layout) with { SizeBytes = size };
    }

    internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            var response = respond(request);
            response.RequestMessage ??= request;
            return Task.FromResult(response);
        }
    }

    internal sealed class Factory(HttpMessageHandler? handler = null) : IServerHttpClientFactory
    {
        public HttpClient Create(TimeSpan timeout)
            => handler is null ? new HttpClient { Timeout = timeout } : new HttpClient(handler, disposeHandler: false) { Timeout = timeout };
    }
}
