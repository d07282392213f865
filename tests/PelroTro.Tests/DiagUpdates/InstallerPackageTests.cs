using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Updates;
using Xunit;

namespace PelroTro.Tests.DiagUpdates;

public sealed class InstallerPackageTests
{
    private readonly byte[] _installer = RandomNumberGenerator.GetBytes(4096);
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly byte[] _package = Zip("PelroTro.exe", "new build");

    [Fact]
    public async Task InstallerMatchingTheSignedManifestIsVerifiedAndLeased()
    {
        using var server = Serve(tamper: "");
        using var service = Service(server);

        using var package = await service.PrepareAsync("1.2.4.0");

        Assert.Equal("gateway", package.Role);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(_installer)), package.Sha256, ignoreCase: true);
        Assert.Equal(_installer, await File.ReadAllBytesAsync(package.InstallerPath));
        Assert.Equal(server.BaseUrl + "/releases/stable/setup.exe", package.EffectiveInstallerUri.AbsoluteUri);
    }

    [Theory]
    [InlineData("installer")]
    [InlineData("manifest")]
    [InlineData("key")]
    public async Task AnyChangedByteOrForeignSignatureIsRefused(string tamper)
    {
        using var server = Serve(tamper);
        using var service = Service(server);

        await Assert.ThrowsAsync<CryptographicException>(() => service.PrepareAsync("1.2.4.0"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("package")]
    public async Task UpdateCheckWithTheShippedSettingsDownloadsAndVerifiesANewerRelease(string tamper)
    {
        using var server = Serve(tamper, "PelroTro Engineer", "dev", "99.0.0");
        // appsettings.json as shipped, its server (this machine) at the test server's port.
        var shipped = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Replace("http://127.0.0.1:8080", server.BaseUrl)))).Build();
        var status = new UpdateStatusStore();
        using var service = new UpdatePackageService(Options.Create(shipped.GetSection("Updates").Get<UpdateOptions>()!),
            Options.Create(shipped.GetSection("ServerConnection").Get<ServerConnectionOptions>()!),
            new UpdatePolicyTests.Factory(), status, NullLogger<UpdatePackageService>.Instance, null,
            _key.ExportSubjectPublicKeyInfoPem(), Directory.CreateTempSubdirectory().FullName, Directory.CreateTempSubdirectory().FullName);

        Assert.False((await service.CheckAndPrepareAsync(allowDownload: false)).PackagePrepared);
        if (tamper == "package")
        {
            await Assert.ThrowsAsync<CryptographicException>(() => service.CheckAndPrepareAsync(allowDownload: true));
            return;
        }
        var result = await service.CheckAndPrepareAsync(allowDownload: true);

        Assert.Equal((true, true, "99.0.0"), (result.UpdateAvailable, result.PackagePrepared, result.AvailableVersion));
        Assert.Equal("new build", await File.ReadAllTextAsync(Path.Combine(result.PackagePath!, "PelroTro.exe")));
        var prepared = Directory.GetParent(result.PackagePath!)!.FullName;
        Assert.Equal(_package, await File.ReadAllBytesAsync(Path.Combine(prepared, "package.zip")));
        Assert.True(File.Exists(Path.Combine(prepared, "release-manifest.json.sig")));
        Assert.Null(status.Snapshot.Progress);
    }

    private LocalHttpServer Serve(string tamper, string product = "PelroTro Gateway", string channel = "stable", string version = "1.2.4.0")
    {
        string? baseUrl = null;
        byte[]? manifest = null, signature = null;
        var server = new LocalHttpServer(request =>
        {
            manifest ??= Manifest(baseUrl!, product, channel, version);
            signature ??= Sign(manifest, tamper == "key");
            var served = tamper == "manifest" ? Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(manifest).Replace("stable", "Stable")) : manifest;
            var installer = (byte[])_installer.Clone();
            if (tamper == "installer") installer[100] ^= 0x01;
            var package = (byte[])_package.Clone();
            if (tamper == "package") package[40] ^= 0x01;
            return (request.Path.StartsWith("/releases/", StringComparison.Ordinal) ? Path.GetFileName(request.Path) : "") switch
            {
                "manifest.json" => new(200, served),
                "manifest.json.sig" => new(200, signature, "text/plain"),
                "setup.exe" => new(200, installer, "application/octet-stream"),
                "package.zip" => new(200, package, "application/zip"),
                _ => new(404, [])
            };
        });
        baseUrl = server.BaseUrl;
        return server;
    }

    private InstallerPackageService Service(LocalHttpServer server)
        => new(Updates(server), new ServerConnectionOptions { ServerBaseUrl = server.BaseUrl, InsecureHttpCompatibilityOrigin = server.BaseUrl },
            new UpdatePolicyTests.Factory(), _key.ExportSubjectPublicKeyInfoPem(), Directory.CreateTempSubdirectory().FullName);

    private static UpdateOptions Updates(LocalHttpServer server) => new()
    {
        ProductName = "PelroTro Gateway",
        Channel = "stable",
        CurrentVersion = "1.2.3.0",
        ManifestUrl = server.BaseUrl + "/releases/stable/manifest.json"
    };

    private static byte[] Zip(string name, string content)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
            writer.Write(content);
        return memory.ToArray();
    }

    private byte[] Manifest(string baseUrl, string product, string channel, string version) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        product,
        channel,
        version,
        packageUrl = baseUrl + "/releases/stable/package.zip",
        sha256 = Convert.ToHexString(SHA256.HashData(_package)),
        sizeBytes = _package.Length,
        publishedAtUtc = DateTimeOffset.UtcNow,
        installerUrl = baseUrl + "/releases/stable/setup.exe",
        installerSha256 = Convert.ToHexString(SHA256.HashData(_installer)),
        installerSizeBytes = _installer.Length
    });

    private byte[] Sign(byte[] manifest, bool foreignKey)
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signer = foreignKey ? other : _key;
        return Encoding.ASCII.GetBytes(Convert.ToBase64String(
            signer.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
    }
}
