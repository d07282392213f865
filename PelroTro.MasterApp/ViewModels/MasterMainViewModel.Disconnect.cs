/*
 * Handles two engineer actions on the main view model: ending the current session by hand and
 * forcing the selected site's Client to update. Disconnect runs its steps in a fixed, awaited
 * order: diagnostics, control-center events, stopping the connection, queuing the profile restore,
 * telemetry, and finally resetting the bound session state to idle. The forced update reads fresh
 * site status and checks it against the update policy. After the engineer confirms, it enqueues an
 * ApplyUpdate command and polls first for the command result, then for a heartbeat that reports
 * the new version. The `_isUpdatingClient` flag blocks a second run while one is in flight and
 * drives the command's CanExecute.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelroTro.Core.Versioning;
using PelroTro.Protocol.Commands;
using PelroTro.Transport.Updates;
using Microsoft.Extensions.Logging;

using WinMessageBox = System.Windows.MessageBox;
using WinClipboard = System.Windows.Clipboard;

namespace PelroTro.MasterApp.ViewModels;

public sealed partial class MasterMainViewModel : ObservableObject
{
    private async Task DisconnectCoreAsync()
    {
        // `CurrentSessionId` holds the text "нет" when no session is active, so that value is
        // mapped to null for diagnostics. It is captured here because the property is reset at the
        // end of the method.
        var sessionId = CurrentSessionId == "нет" ? null : CurrentSessionId;
        // Captured before `_currentAttemptId` is cleared below, so the opening and closing
        // diagnostics and the diagnostics queue all carry the same operation id.
        var attemptId = _currentAttemptId;

        _diagnostics.Track(
            name: "ui.disconnect_clicked",
            message: "Disconnect action requested",
            level: "info",
            source: "master",
            sessionId: sessionId,
            siteId: SelectedSite?.Id.ToString(),
            gatewayId: SelectedSite?.GatewayId,
            operationId: attemptId,
            category: "behavior",
            action: "started");

        // Each step is awaited in turn. The "ended" event is therefore reported only after the
        // connection has stopped, the restore is queued and telemetry has been sent.
        await ReportControlCenterEventAsync("session.disconnect_requested", "Инженер запросил отключение", "info", null);
        await StopConnectionCoreAsync("ручное отключение");
        await QueueClientProfileRestoreAsync("manual-disconnect");
        CompleteSessionPerformance("manual-disconnect");
        await SendControlCenterTelemetryAsync(true);
        await ReportControlCenterEventAsync("session.ended", "Соединение завершено инженером", "info", null);

        // Unlike the other two Track calls, this one re-reads `CurrentSessionId` at this point
        // rather than using the captured value.
        _diagnostics.Track(
            name: "session.ended",
            message: "Session ended by user",
            level: "info",
            source: "master",
            sessionId: CurrentSessionId == "нет" ? null : CurrentSessionId,
            siteId: SelectedSite?.Id.ToString(),
            gatewayId: SelectedSite?.GatewayId,
            operationId: attemptId,
            category: "technical");

        _diagnostics.Track(
            name: "ui.disconnect_result",
            message: "Disconnect action completed",
            level: "info",
            source: "master",
            sessionId: sessionId,
            siteId: SelectedSite?.Id.ToString(),
            gatewayId: SelectedSite?.GatewayId,
            operationId: attemptId,
            category: "behavior",
            action: "disconnected");

        // Uses the captured ids, so the queued diagnostics still name the session even though the
        // fields are cleared just below.
        await QueueSessionDiagnosticsAsync(sessionId, attemptId, "session_ended");

        // Returns all bound state to idle. `NotifyConnectionCommands` runs last so command
        // availability is re-evaluated only after every field has changed.
        CurrentSessionId = "нет";
        _activityState.SetSessionActive(false);
        SetLanAdapterSelectionRequired(false, null);
        SetConnectionState(false, null);
        _currentAttemptId = null;
        SetStatusValue("Транспорт", "не запущен");
        SessionSummary = "Подключение не активно";
        FooterStatus = "Отключено";
        NotifyConnectionCommands();
    }

    private async Task ForceUpdateClientAsync()
    {
        var selected = SelectedSite;
        // Returns silently when no site is selected or an update is already running.
        if (selected is null || _isUpdatingClient)
        {
            return;
        }

        PelroTro.Protocol.Control.SiteStatusDto? current = null;
        try
        {
            // Fetches a fresh site list instead of relying on the displayed one, so the version,
            // online state and session check use current server data. No flag has been set yet, so
            // a failure here needs no cleanup.
            var sites = await _controlPlaneClient.GetSitesAsync();
            current = sites.FirstOrDefault(item => item.SiteId == selected.Id);
        }
        catch (Exception exception)
        {
            ClientConnectionStatus = "Не удалось проверить Client";
            ClientConnectionDetails = exception.Message;
            ClientConnectionStatusBrush = "#EF4444";
            return;
        }

        if (current is null)
        {
            ClientConnectionStatus = "Client не найден";
            ClientConnectionDetails = "Обновите список объектов и повторите попытку.";
            ClientConnectionStatusBrush = "#EF4444";
            return;
        }

        // The policy is given the engineer's own build version, the Client's reported version,
        // whether the site is online, and whether it has an active session (a non-null
        // `CurrentSessionId`).
        var eligibility = RemoteClientUpdatePolicy.Evaluate(
            BuildVersion.Current,
            current.AgentVersion,
            current.IsOnline,
            current.CurrentSessionId.HasValue);
        if (!eligibility.CanRequestUpdate)
        {
            // When the update is refused, the site list is refreshed and re-applied so the view
            // shows the latest state next to the policy's explanation.
            var latestSites = await _controlPlaneClient.GetSitesAsync();
            ApplySites(latestSites, current.GatewayId);
            ClientConnectionStatus = "Обновление Client недоступно";
            ClientConnectionDetails = eligibility.Message;
            ClientConnectionStatusBrush = "#EAB308";
            return;
        }

        var confirmation = WinMessageBox.Show(
            $"Принудительно обновить PelroTro Client на объекте «{selected.Name}»?\n\n" +
            $"Engineer: {BuildVersion.Current}\nClient: {current.AgentVersion}\n\n" +
            "Client скачает пакет только из настроенного официального канала, проверит SHA-256, установит его и перезапустится. Команда будет отклонена, если до её выполнения появится активная сессия.",
            "Обновление Client",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Any answer other than Yes ends the method before the busy flag or the status fields
        // change.
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // Setting the flag and raising CanExecute disables the command for the whole operation.
        // The finally block below undoes both.
        _isUpdatingClient = true;
        ForceUpdateClientCommand.NotifyCanExecuteChanged();
        ClientConnectionStatus = "Обновляем Client...";
        ClientConnectionDetails = "Команда отправляется; ожидаем загрузку, проверку и запуск установщика.";
        ClientConnectionStatusBrush = "#EAB308";

        var command = new DeviceCommandDto(
            CommandId: Guid.NewGuid().ToString("N"),
            TargetDeviceId: current.GatewayId,
            Type: DeviceCommandType.ApplyUpdate,
            CreatedAtUtc: DateTimeOffset.UtcNow,
            Arguments: new Dictionary<string, string>
            {
                ["installImmediately"] = bool.TrueString,
                ["expectedCurrentVersion"] = current.AgentVersion,
                ["requestedByVersion"] = BuildVersion.Current,
                ["reason"] = "version_mismatch"
            });
        _diagnostics.Track(
            "client.update_requested",
            "Engineer requested Client update because versions differ",
            "info",
            source: "master",
            siteId: current.SiteId.ToString(),
            gatewayId: current.GatewayId,
            category: "behavior",
            action: "requested",
            data: new Dictionary<string, object?>
            {
                ["engineerVersion"] = BuildVersion.Current,
                ["clientVersion"] = current.AgentVersion,
                ["commandId"] = command.CommandId
            });

        try
        {
            await _commandAgentClient.EnqueueAsync(command);

            CommandResultRequest? result = null;
            // At most 150 polls with a 2-second wait before each, about 300 seconds in total,
            // which matches the five minutes stated in the timeout message. If several results
            // share the id, the one with the latest `CompletedAtUtc` wins.
            for (var attempt = 0; attempt < 150; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                var results = await _commandAgentClient.GetResultsAsync();
                result = results
                    .Where(item => item.CommandId == command.CommandId)
                    .OrderByDescending(item => item.CompletedAtUtc)
                    .FirstOrDefault();
                if (result is not null)
                {
                    break;
                }
            }

            if (result is null)
            {
                ClientConnectionStatus = "Client не подтвердил обновление";
                ClientConnectionDetails = "За 5 минут ответ на команду не получен. Client мог уйти offline; повторите после восстановления связи.";
                ClientConnectionStatusBrush = "#EF4444";
                TrackClientUpdateResult(current, command, "timeout", ClientConnectionDetails, "warning");
                return;
            }

            // The message may not parse, in which case `parsed` is null and the raw result message
            // is shown instead.
            var parsed = TryParseClientUpdateResult(result.Message);
            // Only Completed and Accepted move on; every other result value is reported as a
            // refusal.
            if (result.Result is not (DeviceCommandResult.Completed or DeviceCommandResult.Accepted))
            {
                ClientConnectionStatus = "Client отклонил обновление";
                ClientConnectionDetails = parsed?.Message ?? result.Message;
                ClientConnectionStatusBrush = "#EF4444";
                TrackClientUpdateResult(current, command, parsed?.Status ?? result.Result.ToString(), ClientConnectionDetails, "warning");
                return;
            }

            // The Client reports no work to do, so the list is refreshed and the outcome is
            // treated as success.
            if (parsed?.Status == "already_current")
            {
                var latestSites = await _controlPlaneClient.GetSitesAsync();
                ApplySites(latestSites, current.GatewayId);
                ClientConnectionStatus = "Client уже обновлён";
                ClientConnectionDetails = parsed.Message;
                ClientConnectionStatusBrush = "#22C55E";
                TrackClientUpdateResult(current, command, parsed.Status, parsed.Message, "info");
                return;
            }

            // This branch applies only when a parsed reply has neither a scheduled restart nor the
            // status "installing" (compared case-insensitively). A reply that could not be parsed
            // skips this branch and goes on to the heartbeat wait.
            if (parsed is not null &&
                !parsed.RestartScheduled &&
                !string.Equals(parsed.Status, "installing", StringComparison.OrdinalIgnoreCase))
            {
                ClientConnectionStatus = "Установка Client не запущена";
                ClientConnectionDetails = parsed.Message;
                ClientConnectionStatusBrush = "#EAB308";
                TrackClientUpdateResult(current, command, parsed.Status, parsed.Message, "warning");
                return;
            }

            // The Client counts as updated once its heartbeat version is at least the engineer's
            // build. For example, an engineer build of 2.1.0 accepts a Client reporting 2.1.0 or
            // 2.2.0. A version that `TryCompare` cannot parse never counts.
            var expectedVersion = BuildVersion.Current;
            ClientConnectionStatus = "Client устанавливает обновление...";
            ClientConnectionDetails = parsed?.Message ?? result.Message;
            // 120 polls at 2 seconds each give about 240 seconds for the install and restart to
            // show up on the server.
            for (var attempt = 0; attempt < 120; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                var sites = await _controlPlaneClient.GetSitesAsync();
                var updated = sites.FirstOrDefault(item => item.SiteId == selected.Id);
                if (updated is not null &&
                    UpdateVersionComparer.TryCompare(updated.AgentVersion, expectedVersion, out var comparison) &&
                    comparison >= 0)
                {
                    // The gateway id is passed along with the fresh list, as in the other refresh
                    // paths.
                    ApplySites(sites, current.GatewayId);
                    ClientConnectionStatus = "Client обновлён";
                    ClientConnectionDetails = $"Сервер подтвердил новый heartbeat: версия {updated.AgentVersion}.";
                    ClientConnectionStatusBrush = "#22C55E";
                    TrackClientUpdateResult(current, command, "verified", ClientConnectionDetails, "info");
                    return;
                }
            }

            // Reached only after all 120 polls have passed without a matching heartbeat.
            ClientConnectionStatus = "Ожидаем подтверждение Client";
            ClientConnectionDetails = "Установщик был запущен, но сервер ещё не получил heartbeat с новой версией. Не запускайте подключение, пока версия объекта не обновится.";
            ClientConnectionStatusBrush = "#EAB308";
            TrackClientUpdateResult(current, command, "heartbeat_timeout", ClientConnectionDetails, "warning");
        }
        catch (Exception exception)
        {
            ClientConnectionStatus = "Не удалось обновить Client";
            ClientConnectionDetails = exception.Message;
            ClientConnectionStatusBrush = "#EF4444";
            TrackClientUpdateResult(current, command, "failed", exception.Message, "error");
            _logger.LogWarning(exception, "Remote Client update failed. GatewayId={GatewayId}; CommandId={CommandId}", current.GatewayId, command.CommandId);
        }
        finally
        {
            // Runs on every exit from the try block, including the early returns, so the command
            // becomes available again.
            _isUpdatingClient = false;
            ForceUpdateClientCommand.NotifyCanExecuteChanged();
        }
    }
}
