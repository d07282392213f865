/*
 * Contracts for wrapping async SFTP local work and for checking and starting an SFTP host.
 */
namespace PelroTro.Transport.Sftp;

public interface ISftpLocalAccess
{
    Task<T> RunAsync<T>(Func<Task<T>> action, CancellationToken token);
}

public interface ISftpHostLauncher
{
    Task<SftpHostStatus> CheckAsync(CancellationToken cancellationToken = default);
    Task<ISftpHost> StartAsync(SftpHostLaunchContext context, CancellationToken cancellationToken);
}
