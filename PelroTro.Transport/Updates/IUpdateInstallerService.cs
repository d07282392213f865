/*
 * Contract for starting installation of a prepared package directory; automatic installs default
 * to the ordinary install path.
 */
namespace PelroTro.Transport.Updates;

public interface IUpdateInstallerService
{
    Task StartInstallAsync(string packageDirectory, CancellationToken cancellationToken = default);
    Task StartAutomaticInstallAsync(string packageDirectory, CancellationToken cancellationToken = default) =>
        StartInstallAsync(packageDirectory, cancellationToken);
}
