/*
 * Tests an update store that accepts a package only when a manifest signed by the configured
 * publisher key matches it, and that repairs an install interrupted during rollback. Each test
 * gets its own temporary root, a fresh P-256 publisher key and a four-entry zip package. A
 * manifest carries the package's hex SHA-256 and byte length, and the signature is base64 text of
 * a DER-encoded ECDSA signature over the manifest bytes. `Store()` builds a new store over the
 * same install and staging folders, so a second call stands in for a service restart that finds
 * earlier state on disk.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using PelroTro.PrivilegedService.Updates;
using Xunit;

namespace PelroTro.Tests.Service;

public sealed class SignedUpdateStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own root; `Dispose`
    /// removes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("pt-store-").FullName;
    private readonly ECDsa _publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// The package is built once per instance, and every manifest in the tests hashes these exact
    /// bytes.
    /// </summary>
    private readonly byte[] _package = Package();

    private string Staging => Path.Combine(_root, "staging");

    /// <summary>
    /// Only the public half of the publisher key reaches the store, as PEM SubjectPublicKeyInfo.
    /// </summary>
    private SignedPrivilegedUpdateStore Store() =>
        new(Path.Combine(_root, "install"), Staging, _publisher.ExportSubjectPublicKeyInfoPem());

    private static byte[] Package()
    {
        using var memory = new MemoryStream();
        // `leaveOpen: true` keeps the memory stream usable after the archive is disposed. The
        // archive must be disposed before `ToArray` so its central directory is written.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var name in new[] { "PelroTro.MasterApp.exe", "PelroTro.MasterApp.dll",
                         "PelroTro.MasterApp.runtimeconfig.json", "appsettings.json" })
                using (var entry = zip.CreateEntry(name).Open())
                    entry.Write(Encoding.UTF8.GetBytes("{}" + name));
        return memory.ToArray();
    }

    /// <summary>
    /// The raw `$$` string lets the single braces of the JSON stand as text, while `{{...}}`
    /// interpolates the hash and size.
    /// </summary>
    private static byte[] Manifest(string sha256, long size) => Encoding.UTF8.GetBytes(
        $$"""{"product":"PelroTro Engineer","channel":"dev","version":"2.0.0.0","sha256":"{{sha256}}","sizeBytes":{{size}}}""");

    /// <summary>
    /// The DER sequence format is chosen explicitly instead of the fixed-length IEEE P1363 form
    /// that `SignData` produces by default.
    /// </summary>
    private static byte[] Sign(ECDsa key, byte[] manifest) => Encoding.ASCII.GetBytes(Convert.ToBase64String(
        key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));

    private Task<PreparedPrivilegedUpdate> StageAsync(byte[] manifest, byte[] signature, byte[] package) =>
        Store().StageAsync("engineer", new Version(1, 0, 0, 0), manifest, signature, new MemoryStream(package));

    [Fact]
    public async Task Signed_matching_package_is_staged()
    {
        var manifest = Manifest(Convert.ToHexString(SHA256.HashData(_package)), _package.Length);

        var prepared = await StageAsync(manifest, Sign(_publisher, manifest), _package);

        Assert.Equal("2.0.0.0", prepared.Version);
        Assert.True(File.Exists(Path.Combine(prepared.PayloadDirectory, "PelroTro.MasterApp.exe")));
    }

    [Fact]
    public async Task Manifest_signed_by_another_key_is_refused()
    {
        var manifest = Manifest(Convert.ToHexString(SHA256.HashData(_package)), _package.Length);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        await Assert.ThrowsAsync<CryptographicException>(() =>
            StageAsync(manifest, Sign(stranger, manifest), _package));
        // Passes when staging was never created or was left empty, so a refused signature leaves
        // no partial payload behind.
        Assert.False(Directory.Exists(Staging) && Directory.EnumerateFileSystemEntries(Staging).Any());
    }

    [Fact]
    public async Task Manifest_changed_after_signing_is_refused()
    {
        var manifest = Manifest(Convert.ToHexString(SHA256.HashData(_package)), _package.Length);
        var signature = Sign(_publisher, manifest);
        // Only the hash field changes, to 64 zeros; the signature still covers the original bytes,
        // so verification must fail.
        var altered = Manifest(new string('0', 64), _package.Length);

        await Assert.ThrowsAsync<CryptographicException>(() => StageAsync(altered, signature, _package));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Package_whose_hash_or_size_differs_from_the_signed_manifest_is_refused(bool sameSize)
    {
        var other = (byte[])_package.Clone();
        // Flipping every bit of the last byte makes the package hashed into the manifest differ
        // from the one actually streamed.
        other[^1] ^= 0xFF;
        // With `sameSize` true only the hash disagrees; with false the size is also one byte
        // short. Both cases must fail with the same message.
        var manifest = Manifest(Convert.ToHexString(SHA256.HashData(other)), sameSize ? other.Length : other.Length - 1);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            StageAsync(manifest, Sign(_publisher, manifest), _package));
        Assert.Contains("signed size", error.Message);
        // `EnumerateFileSystemEntries` throws on a missing folder, so this also requires staging
        // to exist after the refusal.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Staging));
    }

    [Fact]
    public async Task Restart_after_an_interrupted_rollback_puts_the_previous_version_back()
    {
        var manifest = Manifest(Convert.ToHexString(SHA256.HashData(_package)), _package.Length);
        var store = Store();
        var prepared = await store.StageAsync("engineer", new Version(1, 0, 0, 0), manifest, Sign(_publisher, manifest), new MemoryStream(_package));
        // The store installs the Engineer product into this folder; the test seeds it with a "1.0"
        // executable to act as the previous version.
        var installed = Path.Combine(_root, "install", "Engineer");
        Directory.CreateDirectory(installed);
        File.WriteAllText(Path.Combine(installed, "PelroTro.MasterApp.exe"), "1.0");
        // After `Apply` the new payload is in place, and the old folder lives under a name
        // beginning `.engineer-`.
        store.Apply(prepared);
        // The service stopped after the rollback moved the new version aside and before the old one was moved back.
        Directory.Move(installed, Path.Combine(_root, "install", ".engineer-failed-" + prepared.Id));

        // A fresh store reports which products it repaired. It restores the "1.0" copy and removes
        // every `.engineer-*` folder, including the failed one.
        Assert.Equal(["engineer"], Store().RecoverInterruptedUpdates());
        Assert.Equal("1.0", File.ReadAllText(Path.Combine(installed, "PelroTro.MasterApp.exe")));
        Assert.Empty(Directory.EnumerateDirectories(Path.Combine(_root, "install"), ".engineer-*"));
    }

    public void Dispose()
    {
        _publisher.Dispose();
        Directory.Delete(_root, true);
    }
}
