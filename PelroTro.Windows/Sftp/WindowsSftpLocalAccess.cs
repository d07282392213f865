/*
 * Runs an asynchronous action while impersonating the token returned by
 * WindowsSftpHostLauncher.SelectOrdinaryUserToken, and disposes that token once the action
 * finishes.
 */
using System.Security.Principal;
using PelroTro.Transport.Sftp;

namespace PelroTro.Windows.Sftp;

/// <summary>
/// Выполняет локальный SFTP-доступ от имени обычного пользователя Windows.
/// </summary>
public sealed class WindowsSftpLocalAccess : ISftpLocalAccess
{
    public async Task<T> RunAsync<T>(
        Func<Task<T>> action,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(action);
        token.ThrowIfCancellationRequested();

        using var ordinary = WindowsSftpHostLauncher.SelectOrdinaryUserToken();
        return await WindowsIdentity.RunImpersonatedAsync(ordinary, async () =>
        {
            // Cancellation is checked again inside the impersonated context, just before the
            // action starts.
            token.ThrowIfCancellationRequested();
            return await action().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }
}
