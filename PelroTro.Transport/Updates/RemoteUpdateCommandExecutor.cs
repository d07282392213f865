/*
 * Decides how the client reacts to a remote update command and returns a result code plus a JSON
 * message describing the outcome. Argument checks run first: session and installer readiness, the
 * immediate-install policy and a stale-version guard. A rejected command therefore never triggers
 * a package check. After that, the package service checks and prepares, and the prepared result
 * leads to one outcome: up to date, not prepared, insufficient release, awaiting local consent,
 * prepared, scheduled after the session, or handed to the installer.
 */
using System.Text.Json;
using PelroTro.Protocol.Commands;
using PelroTro.Transport.Runtime;

namespace PelroTro.Transport.Updates;

/// <summary>
/// Message holds the serialized ClientUpdateCommandResultDto rather than plain text, and
/// ShutdownForUpdate is set only on the path that has already passed the package to the installer.
/// </summary>
internal sealed record RemoteUpdateCommandExecution(
    DeviceCommandResult Result,
    string Message,
    bool ShutdownForUpdate = false);

internal static class RemoteUpdateCommandExecutor
{
    public static async Task<RemoteUpdateCommandExecution> ExecuteAsync(
        DeviceCommandDto command,
        string currentVersion,
        IUpdatePackageService updatePackageService,
        IUpdateInstallerService? installerService,
        bool canRestartApplication,
        IUpdateStatusStore updateStatusStore,
        IApplicationActivityState applicationActivityState,
        CancellationToken cancellationToken)
    {
        var arguments = command.Arguments;
        var installImmediately = RemoteUpdateCommandPolicy.RequestsImmediateInstall(arguments);
        // Only the exact string "1" turns on deferred installation; any other value or a missing
        // argument leaves it off.
        var installAfterSession = arguments?.GetValueOrDefault("installAfterSession") == "1";
        // A deferred install needs a live session to wait for, an installer and permission to
        // restart, so a missing one rejects the command before any work is done.
        if (installAfterSession
            && (!applicationActivityState.HasActiveSession || installerService is null || !canRestartApplication))
        {
            return Result(
                DeviceCommandResult.Rejected,
                "session_not_ready",
                currentVersion,
                null,
                "Client ещё не подтвердил готовность сессии или установщика. Обновите сведения и повторите.",
                false,
                false);
        }

        if (installImmediately
            && !RemoteUpdateCommandPolicy.CanStartImmediateInstall(arguments, applicationActivityState.HasActiveSession, applicationActivityState.HasPendingConnectionOperation))
        {
            return Result(
                DeviceCommandResult.Rejected,
                "blocked_active_session",
                currentVersion,
                null,
                "Принудительное обновление отклонено: на Client активна сессия или выполняется подключение.",
                false,
                false);
        }

        // A non-blank expectedCurrentVersion that does not match the running version stops the
        // command before any package work, so it never acts on outdated object details.
        if (arguments is not null
            && arguments.TryGetValue("expectedCurrentVersion", out var expectedVersion)
            && !string.IsNullOrWhiteSpace(expectedVersion)
            && !UpdateVersionComparer.AreEquivalent(expectedVersion, currentVersion))
        {
            // If the sender's own version matches the running one, the mismatch means the client
            // already reached the requested version, so the result is success instead of a
            // conflict.
            if (arguments.TryGetValue("requestedByVersion", out var requestedByVersion)
                && UpdateVersionComparer.AreEquivalent(requestedByVersion, currentVersion))
            {
                return Result(
                    DeviceCommandResult.Success,
                    "already_current",
                    currentVersion,
                    currentVersion,
                    $"Client уже работает на запрошенной версии {currentVersion}.",
                    false,
                    false);
            }

            return Result(
                DeviceCommandResult.Conflict,
                "stale_client_state",
                currentVersion,
                null,
                $"Версия Client изменилась до выполнения команды: ожидалась {expectedVersion}, сейчас {currentVersion}. Обновите сведения об объекте.",
                false,
                false);
        }

        // The package service is called only after every argument-based check has passed.
        var update = await updatePackageService.CheckAndPrepareAsync(cancellationToken);
        if (!update.UpdateAvailable)
        {
            updateStatusStore.Update(update);
            return Result(
                DeviceCommandResult.Success,
                "up_to_date",
                update.CurrentVersion,
                update.AvailableVersion,
                update.Message,
                false);
        }

        // An available update without a prepared package or a non-blank path can be neither
        // installed nor scheduled, so it ends here as a conflict.
        if (!update.PackagePrepared || string.IsNullOrWhiteSpace(update.PackagePath))
        {
            updateStatusStore.Update(update);
            return Result(
                DeviceCommandResult.Conflict,
                "package_not_prepared",
                update.CurrentVersion,
                update.AvailableVersion,
                update.Message,
                false);
        }

        // This applies only to install requests that carry requestedByVersion; plain prepare
        // commands skip the release comparison, and this branch does not write to the status
        // store.
        if ((installImmediately || installAfterSession)
            && arguments?.TryGetValue("requestedByVersion", out var requestedVersion) is true
            && !RemoteUpdateCommandPolicy.IsReleaseSufficient(update.AvailableVersion, requestedVersion))
        {
            return Result(
                DeviceCommandResult.Conflict,
                "requested_version_unavailable",
                update.CurrentVersion,
                update.AvailableVersion,
                $"В официальном канале доступна версия {update.AvailableVersion ?? "неизвестно"}, а Engineer работает на {requestedVersion}. Принудительная установка не запущена.",
                false);
        }

        // An update that needs an installer always stops at local consent, even when immediate
        // installation was requested.
        if (update.RequiresInstaller)
        {
            updateStatusStore.Update(update);
            return Result(
                DeviceCommandResult.Success,
                "awaiting_local_consent",
                update.CurrentVersion,
                update.AvailableVersion,
                "Установщик скачан. Установку можно подтвердить в окне Client.",
                false);
        }

        if (!installImmediately)
        {
            updateStatusStore.Update(update);
            if (installAfterSession)
            {
                // Checked just before RequestInstall so that a cancelled command leaves no install
                // request in the store.
                cancellationToken.ThrowIfCancellationRequested();
                // A false return from RequestInstall is reported as a changed package; on success
                // the stored message is replaced and restartScheduled is true.
                if (!updateStatusStore.RequestInstall(update.PackagePath))
                    return Result(DeviceCommandResult.Conflict, "package_changed", update.CurrentVersion, update.AvailableVersion, "Подготовленный пакет изменился. Проверьте обновление ещё раз.", false);
                updateStatusStore.SetMessage("Пакет проверен. Client установит обновление после завершения сессии.");
                return Result(DeviceCommandResult.Success, "scheduled", update.CurrentVersion, update.AvailableVersion, "Пакет проверен. Client установит обновление после завершения сессии.", true);
            }
            return Result(
                DeviceCommandResult.Success,
                "prepared",
                update.CurrentVersion,
                update.AvailableVersion,
                update.Message,
                false);
        }

        // Reached only for immediate installs; this failure returns Failure and leaves the status
        // store untouched.
        if (installerService is null || !canRestartApplication)
        {
            return Result(
                DeviceCommandResult.Failure,
                "installer_unavailable",
                update.CurrentVersion,
                update.AvailableVersion,
                "Пакет загружен, но компонент установки или перезапуска Client недоступен.",
                false);
        }

        // The status store is updated only after StartInstallAsync returns, so an exception from
        // the installer propagates without recording the update.
        await installerService.StartInstallAsync(update.PackagePath, cancellationToken);
        updateStatusStore.Update(update);
        return Result(
            DeviceCommandResult.Success,
            "installing",
            update.CurrentVersion,
            update.AvailableVersion,
            $"Обновление {update.AvailableVersion} проверено и передано установщику. Client перезапускается.",
            true,
            true);
    }

    /// <summary>
    /// Every outcome goes through this helper, and shutdownForUpdate defaults to false, so only
    /// callers that pass it explicitly request a shutdown.
    /// </summary>
    private static RemoteUpdateCommandExecution Result(
        DeviceCommandResult result,
        string status,
        string? currentVersion,
        string? availableVersion,
        string message,
        bool restartScheduled,
        bool shutdownForUpdate = false)
        => new(
            result,
            JsonSerializer.Serialize(new ClientUpdateCommandResultDto(
                status,
                currentVersion,
                availableVersion,
                message,
                restartScheduled)),
            shutdownForUpdate);
}
