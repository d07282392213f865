/*
 * Runs one account sync pass. When a device-authorization callback is supplied and this instance
 * has not yet bound the computer for the same service object, session version and account, it gets
 * a device credential and binds the computer. It then remembers that triple, so later passes skip
 * binding. Profile exchange is then handed to EngineerCloudSync, which gets IsValid as its
 * freshness check. Ensure runs after every await, so a cancelled token, or a service whose session
 * or account has moved on, stops the pass before anything is applied.
 */
namespace PelroTro.Transport.Cloud;

public sealed class EngineerCloudAccountSync
{
    /// <summary>
    /// Binding cache: the three fields are written together only after a bind succeeds, and -1 and
    /// null stand for no binding yet.
    /// </summary>
    private EngineerCloudService? _boundService;
    private long _boundSessionVersion = -1;
    private string? _boundAccountId;

    public async Task<EngineerCloudSyncResult> SynchronizeAsync(
        EngineerCloudService service,
        long sessionVersion,
        string accountId,
        string accountName,
        string deviceId,
        string computerName,
        Func<CancellationToken, Task<string>>? authorizeDevice,
        EngineerCloudSync profiles,
        Func<EngineerCloudProfile> export,
        Func<EngineerCloudProfile, Task> import,
        Func<bool> canApply,
        Func<bool> isCurrent,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        Ensure();
        if (authorizeDevice is not null && (!ReferenceEquals(_boundService, service)
                || _boundSessionVersion != sessionVersion || _boundAccountId != accountId))
        {
            try
            {
                var binding = await authorizeDevice(cancellationToken);
                Ensure();
                // The credential must start with "Device ", and the slice [7..] drops exactly
                // those seven characters, so "Device abc" sends "abc".
                if (!binding.StartsWith("Device ", StringComparison.Ordinal))
                    throw new InvalidDataException("Не подтверждена установка Engineer.");
                await service.BindComputerAsync(deviceId, binding[7..], computerName, accountId,
                    sessionVersion, cancellationToken);
                Ensure();
            }
            catch (Exception ex) when (ex is not OperationCanceledException
                || !cancellationToken.IsCancellationRequested)
            {
                // Any failure except cancellation of this token, including a cancel raised
                // elsewhere, defers binding without filling the cache, so the next pass retries.
                // Ensure still throws if the account changed meanwhile.
                Ensure();
                return new EngineerCloudSyncResult("binding-deferred",
                    "Компьютер пока не подтверждён в аккаунте. Повторим автоматически. Локальные объекты и подключения сохранены.", 0);
            }
            _boundService = service;
            _boundSessionVersion = sessionVersion;
            _boundAccountId = accountId;
        }
        Ensure();
        return await profiles.SynchronizeAsync(accountId, accountName, service, export, import, canApply, IsValid, cancellationToken);
        bool IsValid() => !cancellationToken.IsCancellationRequested && isCurrent()
            && service.SessionVersion == sessionVersion && service.AccountId == accountId;
        void Ensure()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsValid()) throw new InvalidOperationException("Аккаунт изменился; данные не применены.");
        }
    }
}
