/*
 * Carries an installer that has already been verified: its manifest, raw manifest and signature
 * bytes, and the URIs actually used. It also owns an open file stream and the directory pins that
 * keep the file and its folders held while the package is in use. Disposing releases both.
 */
using PelroTro.Protocol.Updates;

namespace PelroTro.Transport.Updates;

public sealed class VerifiedInstallerPackage : IDisposable
{
    private readonly FileStream _lease;
    private readonly IDisposable _directoryPins;

    internal VerifiedInstallerPackage(
        string path, string role, UpdateManifest manifest,
        byte[] bytes, byte[] signature,
        Uri effectiveManifest, Uri effectiveInstaller,
        FileStream lease,
        IDisposable directoryPins)
    {
        InstallerPath = path;
        Role = role;
        Manifest = manifest;
        ManifestBytes = bytes;
        SignatureBytes = signature;
        EffectiveManifestUri = effectiveManifest;
        EffectiveInstallerUri = effectiveInstaller;
        _lease = lease;
        _directoryPins = directoryPins;
    }

    public string InstallerPath { get; }
    public string CacheDirectory => Path.GetDirectoryName(InstallerPath)!;
    public string Role { get; }
    public string Version => Manifest.Version;
    public string Sha256 => Manifest.InstallerSha256;
    /// <summary>
    /// InstallerSizeBytes must be set; if it is null, Value throws InvalidOperationException when
    /// this is read.
    /// </summary>
    public long SizeBytes => Manifest.InstallerSizeBytes!.Value;
    public UpdateManifest Manifest { get; }
    public ReadOnlyMemory<byte> ManifestBytes { get; }
    public ReadOnlyMemory<byte> SignatureBytes { get; }
    public Uri EffectiveManifestUri { get; }
    public Uri EffectiveInstallerUri { get; }
    /// <summary>
    /// The file lease is closed before the directory pins are released.
    /// </summary>
    public void Dispose()
    {
        _lease.Dispose();
        _directoryPins.Dispose();
    }
}
