/*
 * Contract for service updates: looking up the installed version, preparing from a manifest, a
 * signature and a source, and starting an install by version and SHA-256.
 */
namespace PelroTro.Transport.Updates;

public interface IDesktopServiceUpdate
{
    Task<string> GetInstalledVersionAsync(CancellationToken cancellationToken);
    Task<string> PrepareAsync(byte[] manifest, byte[] signature, Uri source, bool allowDownload, CancellationToken cancellationToken);
    Task<bool> BeginInstallAsync(string version, string sha256, CancellationToken cancellationToken);
}
