/*
 * Contract for authorizing an update installation from the exact manifest bytes.
 */
namespace PelroTro.Transport.Updates;

public interface ITestUpdateInstallationAuthorizer
{
    Task AuthorizeAsync(byte[] exactManifestBytes, CancellationToken cancellationToken);
}
