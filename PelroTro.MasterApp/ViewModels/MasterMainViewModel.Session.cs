/*
 * Handles the connection-session side of the main view model: checking that a site's targets can
 * be reached through the session routes, pushing route configuration to a Client as a queued
 * command and waiting for it to be confirmed, and keeping connect and disconnect availability in
 * step with connection state. Command-based operations enqueue a DeviceCommandDto and then poll
 * the command results once per second, matching on CommandId. Outcomes go to bindable status
 * strings and to the diagnostics tracker under the current attempt id. Shared fields such as
 * _isConnected, _isConnecting and _connectBlockedUntilUtc drive CanConnect, so every change to
 * them is followed by command notifications.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelroTro.MasterApp.Connections;
using PelroTro.Diagnostics;
using PelroTro.Protocol.Commands;
using PelroTro.Protocol.Control;
using PelroTro.Protocol.Sessions;
using PelroTro.Transport.Diagnostics;
using PelroTro.Transport.Overlay;
using Microsoft.Extensions.Logging;

namespace PelroTro.MasterApp.ViewModels;

public sealed partial class MasterMainViewModel
{
    /// <summary>
    /// Tries each TCP service inside the routes in order and stops at the first connect that
    /// succeeds; only if all of them fail does it try one ICMP ping. The first result flag is false
    /// only when no target is configured, and the second is true only when a probe succeeded.
    /// </summary>
    private async Task<TargetVerificationResult> VerifyTargetAccessAsync(
        SiteItemViewModel site,
        IReadOnlyList<string> routes,
        CancellationToken cancellationToken)
    {
        // The second argument to Normalize is passed as true. Only services that have a port in
        // 1..65535, a protocol containing "tcp" and an IPv4 host inside one of the routes are
        // probed.
        var servicesWithCompatibility = PublishedServiceCatalog.Normalize(site.PublishedServices.Select(service =>
            new PublishedServiceDto(service.Name, service.Host, service.Port, service.Protocol)), true);
        var failures = new List<string>();
        var tcpServices = servicesWithCompatibility.Where(item =>
            item.Port is > 0 and <= 65_535 &&
            item.Protocol.Contains("tcp", StringComparison.OrdinalIgnoreCase) &&
            IsTargetInsideRoutes(item.Host, routes)).ToArray();
        // The ping target also has to fall inside the routes. A host name never qualifies, because
        // IsTargetInsideRoutes accepts only IPv4 literals.
        var hasProbeTarget = !string.IsNullOrWhiteSpace(site.LanProbeTarget) &&
                             IsTargetInsideRoutes(site.LanProbeTarget, routes);

        // With nothing to probe, the check is recorded as skipped rather than failed, so no
        // TARGET_NOT_VERIFIED warning is raised.
        if (tcpServices.Length == 0 && !hasProbeTarget)
        {
            TrackTargetVerification(site, "не задана", false, "Контрольная TCP- или ICMP-цель не настроена", routes, configured: false);
            return new TargetVerificationResult(false, false, "не задана", "Контрольная TCP- или ICMP-цель не настроена");
        }

        foreach (var service in tcpServices)
        {
            // Each service gets its own 4-second budget linked to the caller's token. A timeout
            // therefore ends only that attempt, and the loop moves on to the next service.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(4));
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(service.Host, service.Port, timeoutCts.Token);
                var connectedTarget = $"{service.Host}:{service.Port}";
                TrackTargetVerification(site, connectedTarget, true, "TCP-соединение установлено", routes);
                return new TargetVerificationResult(true, true, connectedTarget, "TCP-соединение установлено");
            }
            catch (Exception exception) when (exception is SocketException or TimeoutException or OperationCanceledException)
            {
                // A timeout and a caller cancellation both surface as OperationCanceledException.
                // Checking the outer token tells them apart: real cancellation is rethrown, while
                // a per-service timeout is recorded as a failure.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                failures.Add($"{service.Host}:{service.Port}: {exception.Message}");
            }
        }

        if (hasProbeTarget)
        {
            try
            {
                using var ping = new Ping();
                // The ping uses its own 3000 ms timeout, and WaitAsync lets the caller's token
                // abandon it early. The OperationCanceledException that results is not caught here
                // and propagates to the caller.
                var reply = await ping.SendPingAsync(site.LanProbeTarget!, 3_000).WaitAsync(cancellationToken);
                if (reply.Status == IPStatus.Success)
                {
                    var message = $"ICMP ответ получен за {reply.RoundtripTime} мс";
                    TrackTargetVerification(site, site.LanProbeTarget!, true, message, routes);
                    return new TargetVerificationResult(true, true, site.LanProbeTarget!, message);
                }

                failures.Add($"{site.LanProbeTarget}: ICMP {reply.Status}");
            }
            catch (Exception exception) when (exception is PingException or TimeoutException)
            {
                failures.Add($"{site.LanProbeTarget}: {exception.Message}");
            }
        }

        // The reported target is the first candidate TCP service, or the probe address when there
        // were no TCP candidates. Only the first three failure messages are joined into the
        // details.
        var selectedServicesWithCompatibility = tcpServices.FirstOrDefault();
        var target = selectedServicesWithCompatibility is null
            ? string.IsNullOrWhiteSpace(site.LanProbeTarget) ? "не задана" : site.LanProbeTarget
            : $"{selectedServicesWithCompatibility.Host}:{selectedServicesWithCompatibility.Port}";
        var details = failures.Count == 0
            ? "Client не опубликовал TCP-сервис или LAN probe для сквозной проверки"
            : string.Join("; ", failures.Take(3));
        TrackTargetVerification(site, target, false, details, routes);
        return new TargetVerificationResult(true, false, target, details);
    }

    private static bool IsTargetInsideRoutes(string target, IReadOnlyList<string> routes)
    {
        if (!IPAddress.TryParse(target, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var addressValue = ToUInt32(address);
        return routes.Any(route =>
            TryParseCidr(route, out var networkAddress, out var prefixLength) &&
            IsInSubnet(addressValue, networkAddress, prefixLength));
    }

    /// <summary>
    /// Maps the outcome to an event name: skipped when nothing is configured, otherwise success or
    /// failed. Only the configured-but-failed case gets warning level and the TARGET_NOT_VERIFIED
    /// code.
    /// </summary>
    private void TrackTargetVerification(
        SiteItemViewModel site,
        string target,
        bool verified,
        string message,
        IReadOnlyList<string> routes,
        bool configured = true)
    {
        // The placeholder session id is sent as null, so events raised outside a session carry no
        // session id.
        _diagnostics.Track(
            configured ? verified ? "target.check.success" : "target.check.failed" : "target.check.skipped",
            message,
            configured && !verified ? "warning" : "info",
            "master",
            CurrentSessionId == "нет" ? null : CurrentSessionId, site.Id.ToString(),
            site.GatewayId,
            configured && !verified ? "TARGET_NOT_VERIFIED" : null,
            new Dictionary<string, object?>
            {
                ["target"] = target,
                ["routes"] = routes.ToArray(),
                ["configured"] = configured,
                ["verified"] = verified
            },
            "technical",
            null,
            null,
            _currentAttemptId);
    }

    /// <summary>
    /// Closes the tracked session with the given reason. When the tracker returns no report, the
    /// summary is left as it was and null is returned.
    /// </summary>
    private SessionPerformanceReport? CompleteSessionPerformance(string reason)
    {
        var report = _sessionPerformanceTracker.Complete(reason);
        if (report is null)
        {
            return null;
        }

        // Average latency is formatted with F0, so 12.6 ms appears as 13 ms.
        SessionPerformanceSummary =
            $"Сессия {report.SessionId}: отправлено {FormatBytes(report.SentBytes)}, получено {FormatBytes(report.ReceivedBytes)}, " +
            $"потери {report.DroppedPackets}, TCP retransmit {report.TcpRetransmits}, " +
            $"восстановления канала {report.TransportReconnects}, средняя задержка Client→Engineer {report.AverageGatewayToMasterLatencyMs:F0} мс.";
        return report;
    }

    /// <summary>
    /// The compare-exchange moves the flag from 0 to 1 only for the first caller, so concurrent or
    /// repeated server-ended signals start reconciliation once. Nothing here resets the flag.
    /// </summary>
    private void ScheduleServerEndedSessionCleanup(Guid sessionId, string? serverState)
    {
        if (Interlocked.CompareExchange(ref _serverEndedSessionCleanupScheduled, 1, 0) != 0)
        {
            return;
        }

        // Fire-and-forget: the caller does not wait for reconciliation to finish.
        _ = ReconcileServerEndedSessionAsync(sessionId, serverState);
    }

    /// <summary>
    /// Best-effort reporting of a session event attributed to the engineer side.
    /// </summary>
    private async Task ReportControlCenterEventAsync(
        string eventType,
        string message,
        string level = "info",
        IReadOnlyDictionary<string, object?>? details = null)
    {
        // A CurrentSessionId that is not a GUID, such as the no-session placeholder, means there
        // is no server session to report to.
        if (!Guid.TryParse(CurrentSessionId, out var sessionId))
        {
            return;
        }

        try
        {
            await _controlPlaneClient.ReportSessionEventAsync(sessionId, new SessionEventRequest(
                DateTimeOffset.UtcNow,
                level,
                "engineer",
                eventType,
                message,
                details));
        }
        catch (Exception exception)
        {
            // Delivery failures are only logged at debug level and swallowed, so a failed report
            // never interrupts the calling flow.
            _logger.LogDebug(exception, "Control center event {EventType} was not delivered.", eventType);
        }
    }

    /// <summary>
    /// Combines the final counters from the performance report with the live overlay snapshot. The
    /// snapshot supplies the current master status, the latest latency and the active TCP flow
    /// count, while the report supplies the average latency.
    /// </summary>
    private SessionTelemetryRequest CreateSessionTelemetry(SessionPerformanceReport report)
    {
        var overlay = _overlayDiagnostics.Snapshot;
        return new SessionTelemetryRequest(
            report.CapturedAtUtc,
            "engineer",
            overlay.MasterStatus,
            report.SentPackets,
            report.ReceivedPackets,
            report.DroppedPackets,
            report.SentBytes,
            report.ReceivedBytes,
            report.TcpClientBytes,
            report.TcpLanBytes,
            report.TcpRetransmits,
            report.TransportReconnects,
            overlay.LastGatewayToMasterLatencyMs,
            report.AverageGatewayToMasterLatencyMs,
            report.LastWarning,
            string.IsNullOrWhiteSpace(LastError) ? report.LastDropReason : LastError,
            new Dictionary<string, object?>
            {
                ["activeTcpFlows"] = overlay.ActiveTcpFlows,
                ["tcpDroppedResponses"] = report.TcpDroppedResponses,
                ["tcpUnknownFlows"] = report.TcpUnknownFlows,
                ["reason"] = report.Reason,
                ["state"] = report.State
            });
    }

    /// <summary>
    /// Reloads the selected site from the server before connecting, so the connect attempt uses
    /// fresh online state and configuration rather than a stale list entry.
    /// </summary>
    private async Task<bool> RefreshSelectedSiteForConnectAsync(CancellationToken cancellationToken)
    {
        var gatewayId = SelectedSite?.GatewayId;
        if (string.IsNullOrWhiteSpace(gatewayId))
        {
            FooterStatus = "Не удалось определить ID выбранного Client.";
            LastError = FooterStatus;
            return false;
        }

        // Server health only updates the status row. The site list is requested even when the
        // health check reports the server as unavailable.
        var serverAvailable = await _controlPlaneClient.CheckHealthAsync(cancellationToken);
        SetStatusValue("Сервер", serverAvailable ? "доступен" : "недоступен");
        // Gateway ids are compared case-insensitively. A Client that was removed on the server
        // leaves SelectedSite unchanged and makes the method return false.
        var matchingSite = (await _controlPlaneClient.GetSitesAsync(cancellationToken))
            .FirstOrDefault(site => string.Equals(site.GatewayId, gatewayId, StringComparison.OrdinalIgnoreCase));
        if (matchingSite is null)
        {
            FooterStatus = "Client больше не найден на сервере. Обновите список объектов.";
            GatewayConfigResult = FooterStatus;
            LastError = "Client not found";
            return false;
        }

        // Builds the new item from the server data together with the locally saved profile for the
        // same gateway, so local route settings survive the refresh.
        var profile = _connectionStore.FindByGatewayId(gatewayId);
        SelectedSite = CreateSiteItem(matchingSite, profile);
        _logger.LogInformation(
            "Selected Client refreshed before connect. GatewayId={GatewayId}; DisplayId={DisplayId}; SiteId={SiteId}; Online={Online}; LastSeenUtc={LastSeenUtc}",
            SelectedSite.GatewayId,
            SelectedSite.GatewayDisplayId,
            SelectedSite.Id,
            SelectedSite.IsOnline,
            SelectedSite.LastSeenUtc);
        return true;
    }

    private void OpenLogsFolder()
    {
        // CreateDirectory does nothing when the folder already exists. It guarantees the folder is
        // there before the shell is asked to open it.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelroTro", "logs");
        Directory.CreateDirectory(folder);
        // UseShellExecute is required so that a folder path opens in the system file browser
        // instead of being started as an executable.
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>
    /// Queues a diagnostic ping that runs on the Client and polls for its result for about 12
    /// seconds. All failures end up as text in DiagnosticResult rather than as exceptions.
    /// </summary>
    private async Task QueueGatewayPingAsync()
    {
        if (SelectedSite is null)
        {
            return;
        }

        try
        {
            var command = new DeviceCommandDto(
                Guid.NewGuid().ToString("N"),
                SelectedSite.GatewayId,
                DeviceCommandType.DiagnosticPing,
                DateTimeOffset.UtcNow,
                new Dictionary<string, string> { ["target"] = DiagnosticTarget });
            await _commandAgentClient.EnqueueAsync(command);
            DiagnosticResult = $"Команда Ping с Client отправлена на {SelectedSite.GatewayDisplayId}. Ожидаю результат...";

            for (var attempt = 0; attempt < 12; attempt++)
            {
                await Task.Delay(1000);
                var results = await _commandAgentClient.GetResultsAsync();
                // If several results share the command id, the one with the latest CompletedAtUtc
                // wins.
                var result = results
                    .Where(item => item.CommandId == command.CommandId)
                    .OrderByDescending(item => item.CompletedAtUtc)
                    .FirstOrDefault();
                if (result is not null)
                {
                    DiagnosticResult = result.Message;
                    return;
                }
            }

            DiagnosticResult = "Команда отправлена, но результат ещё не получен. Проверьте политику команд и окно подтверждения на Client.";
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Gateway diagnostic ping command failed.");
            DiagnosticResult = $"Ping с Client не запущен: {exception.Message}";
        }
    }

    /// <summary>
    /// The interactive path allows up to 45 one-second confirmation polls and also waits for the
    /// server to report the new subnet.
    /// </summary>
    private async Task SendGatewayConfigAsync()
    {
        _ = await SendGatewayConfigCoreAsync(45, waitForServerSync: true);
    }

    /// <summary>
    /// Sends the current route list to the Client as a session-scoped configuration command.
    /// Returns true only when the Client reports Succeeded or Promised within the given number of
    /// one-second polls.
    /// </summary>
    private async Task<bool> SendGatewayConfigCoreAsync(
        int confirmationAttempts,
        bool waitForServerSync,
        CancellationToken cancellationToken = default)
    {
        if (SelectedSite is null)
        {
            return false;
        }

        // The gateway ids are captured before any await, so a selection change during polling
        // cannot redirect the command or its confirmation.
        var targetGatewayId = SelectedSite.GatewayId;
        var targetGatewayDisplayId = SelectedSite.GatewayDisplayId;
        // Blocks changes only during an established connection. While a connect is still in
        // progress the configuration may be sent, which lets the connect flow push routes.
        if (_isConnected && !_isConnecting)
        {
            GatewayConfigResult = "Настройки нельзя применить во время активного подключения. Отключитесь, измените маршруты и подключитесь заново.";
            return false;
        }

        var routeItems = GetConnectionRouteItems();
        // The first route becomes the primary publishedSubnet and the same value used later for
        // the server sync check. An empty route list is rejected.
        var subnet = routeItems.FirstOrDefault()?.Destination ?? "";
        if (string.IsNullOrWhiteSpace(subnet))
        {
            GatewayConfigResult = "Укажите хотя бы одну сеть или IP адрес, например 192.168.1.0/24 или 192.168.1.151.";
            return false;
        }

        // The profile is saved before the online check, so edited routes are kept even when the
        // Client is offline and nothing is sent.
        SaveSelectedConnectionProfile(routeItems);

        if (!SelectedSite.IsOnline)
        {
            GatewayConfigResult = $"Client {targetGatewayDisplayId} offline. Маршрут не отправлен.";
            FooterStatus = "Выбранный Client не в сети.";
            return false;
        }

        try
        {
            _logger.LogInformation("Sending Client configuration. GatewayId={GatewayId}; DisplayId={DisplayId}; Subnet={Subnet}; Broadcast={Broadcast}; Multicast={Multicast}; Attempts={Attempts}; WaitForServerSync={WaitForServerSync}", targetGatewayId, targetGatewayDisplayId, subnet, AllowBroadcastTraffic, AllowMulticastTraffic, confirmationAttempts, waitForServerSync);

            var command = new DeviceCommandDto(
                Guid.NewGuid().ToString("N"),
                targetGatewayId,
                DeviceCommandType.UpdateConfiguration,
                DateTimeOffset.UtcNow,
                new Dictionary<string, string>
                {
                    ["ownerMasterDeviceId"] = _identity.DeviceId,
                    ["ownerMasterDisplayId"] = _identity.DisplayId,
                    ["ownerMasterMachineName"] = _identity.MachineName,
                    ["ownerMasterName"] = Login,
                    ["configurationScope"] = "session",
                    ["publishedSubnet"] = subnet,
                    ["publishedSubnets"] = string.Join(';', routeItems.Select(route => route.Destination)),
                    ["allowDiscoveryTraffic"] = AllowDiscoveryTraffic.ToString(),
                    ["allowBroadcastTraffic"] = AllowBroadcastTraffic.ToString(),
                    ["allowMulticastTraffic"] = AllowMulticastTraffic.ToString(),
                    ["lanProbeTarget"] = ""
                });
            await _commandAgentClient.EnqueueAsync(command, cancellationToken);
            GatewayConfigResult = $"Маршруты {string.Join(", ", routeItems.Select(route => route.Destination))} отправлены на Client {targetGatewayDisplayId}. Жду подтверждения...";

            for (var attempt = 0; attempt < confirmationAttempts; attempt++)
            {
                await Task.Delay(1000, cancellationToken);
                var results = await _commandAgentClient.GetResultsAsync(cancellationToken);
                var result = results
                    .Where(item => item.CommandId == command.CommandId)
                    .OrderByDescending(item => item.CompletedAtUtc)
                    .FirstOrDefault();
                if (result is not null)
                {
                    // Promised counts as acceptance just like Succeeded. Any other result stops
                    // polling immediately with the Client's message.
                    if (result.Result is not (DeviceCommandResult.Succeeded or DeviceCommandResult.Promised))
                    {
                        GatewayConfigResult = $"Client не применил маршрут: {result.Message}";
                        return false;
                    }

                    // Because of the short-circuit, server sync is awaited only when requested.
                    // When it is not requested, the message credits confirmation to the Client
                    // alone.
                    var synchronized = waitForServerSync && await WaitForGatewaySubnetAsync(targetGatewayId, subnet);
                    GatewayConfigResult = synchronized
                        ? $"{result.Message} Master получил новую подсеть."
                        : $"{result.Message} Client подтвердил маршрут.";
                    _logger.LogInformation("Client configuration accepted. GatewayId={GatewayId}; DisplayId={DisplayId}; Subnet={Subnet}; Result={Result}", targetGatewayId, targetGatewayDisplayId, subnet, result.Result);
                    SaveSelectedConnectionProfile(routeItems);
                    return true;
                }
            }

            // After a timeout the site list is reloaded, so the UI shows the Client's latest
            // server-side state next to the unconfirmed message.
            await LoadSitesAsync(targetGatewayId);
            GatewayConfigResult = "Команда отправлена, но подтверждение ещё не получено. Проверьте работу Client и связь с сервером.";
            _logger.LogWarning("Client configuration was not confirmed in time. GatewayId={GatewayId}; DisplayId={DisplayId}; Subnet={Subnet}; Attempts={Attempts}", targetGatewayId, targetGatewayDisplayId, subnet, confirmationAttempts);
            return false;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Gateway configuration command failed.");
            GatewayConfigResult = $"Настройки Client не применились: {exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// Reloads sites up to 10 times with a 750 ms pause after each miss, about 7.5 seconds plus
    /// load time. It succeeds when the selected site is this gateway and its published subnet
    /// matches, ignoring case.
    /// </summary>
    private async Task<bool> WaitForGatewaySubnetAsync(string gatewayId, string expectedSubnet)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            await LoadSitesAsync(gatewayId);
            if (SelectedSite?.GatewayId == gatewayId &&
                string.Equals(SelectedSite.PublishedSubnet, expectedSubnet, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            await Task.Delay(750);
        }

        return false;
    }

    /// <summary>
    /// Connect is allowed only with a selected site, no operation in progress, no active connection
    /// and any cooldown from BlockConnectFor already over.
    /// </summary>
    private bool CanConnect() =>
        SelectedSite is not null &&
        !_isConnecting &&
        !_isConnected &&
        DateTimeOffset.UtcNow >= _connectBlockedUntilUtc;

    private void BlockConnectFor(TimeSpan delay)
    {
        // The block is only ever extended. A shorter delay never brings an existing cooldown
        // forward.
        var blockedUntil = DateTimeOffset.UtcNow.Add(delay);
        if (blockedUntil > _connectBlockedUntilUtc)
        {
            _connectBlockedUntilUtc = blockedUntil;
        }

        ConnectCommand.NotifyCanExecuteChanged();
        // Each call starts its own re-enable task for its own deadline. A re-check that fires
        // before a longer block has ended still finds CanConnect false.
        _ = RestoreConnectAvailabilityAsync(blockedUntil);
    }

    private async Task RestoreConnectAvailabilityAsync(DateTimeOffset blockedUntil)
    {
        var delay = blockedUntil - DateTimeOffset.UtcNow;
        if (delay > TimeSpan.Zero)
        {
            // The 50 ms margin makes sure that UtcNow is already past the deadline when CanConnect
            // is re-evaluated.
            await Task.Delay(delay + TimeSpan.FromMilliseconds(50));
        }

        // CanExecuteChanged has to be raised on the UI thread, so the call is marshalled through
        // the dispatcher when this continuation runs elsewhere. Without a current application it
        // is raised directly.
        var commandDispatcher = System.Windows.Application.Current?.Dispatcher;
        if (commandDispatcher?.CheckAccess() == false)
        {
            commandDispatcher.Invoke(ConnectCommand.NotifyCanExecuteChanged);
            return;
        }

        ConnectCommand.NotifyCanExecuteChanged();
    }

    private void SetConnectionState(bool isConnected, string? connectedGatewayId = null)
    {
        // Repeating the same state does nothing, so no property or command notifications are
        // raised twice.
        if (_isConnected == isConnected)
        {
            return;
        }

        _isConnected = isConnected;
        _activityState.SetSessionActive(isConnected);
        // On connect the gateway id comes from the argument, then the previously stored id, then
        // the selected site. On disconnect it is always cleared.
        _connectedGatewayId = isConnected ? connectedGatewayId ?? _connectedGatewayId ?? SelectedSite?.GatewayId : null;
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsLanAdapterSelectionRequired));
        RefreshClientLanAccess();
        NotifyConnectionCommands();
    }

    /// <summary>
    /// Only sets the flag and activity state. It raises no command notifications, so CanConnect
    /// keeps its old result until something calls NotifyConnectionCommands.
    /// </summary>
    private void SetConnectionOperationActive(bool active)
    {
        _isConnecting = active;
        _activityState.SetConnectionOperationActive(active);
    }

    private void SyncDiagnosticTransferStatus()
    {
        var transferStatus = _diagnosticTransferStatusStore.Snapshot;
        // The queue count is appended only when bundles are pending. For example, 2 pending
        // bundles adds "· в очереди: 2" to the message.
        DiagnosticTransferStatus = transferStatus.PendingBundles > 0
            ? $"{transferStatus.Message} · в очереди: {transferStatus.PendingBundles}"
            : transferStatus.Message;
    }

    /// <summary>
    /// Raises the change notification first, then passes the recomputed access value to the LAN
    /// settings view model.
    /// </summary>
    private void RefreshClientLanAccess()
    {
        OnPropertyChanged(nameof(CanManageClientLan));
        ClientLanSettings.SetAccessState(CanManageClientLan);
    }

    /// <summary>
    /// Recorded only while the missing-adapter warning is active. Opening the settings from
    /// anywhere else is not tracked as a behavior event.
    /// </summary>
    public void RecordClientAdapterSetupOpened()
    {
        if (!IsLanAdapterSelectionRequired)
        {
            return;
        }

        _diagnostics.Track(
            "ui.client_adapter_setup_opened",
            "Engineer opened Client LAN settings from the missing-adapter warning",
            "info",
            "master",
            CurrentSessionId == "нет" ? null : CurrentSessionId,
            SelectedSite?.Id.ToString(),
            SelectedSite?.GatewayId,
            null,
            null,
            "behavior",
            null,
            outcome: "opened",
            attemptId: _currentAttemptId);
    }

    private void SetLanAdapterSelectionRequired(bool isRequired, string? warning = null)
    {
        // The warning text is refreshed on every call, even when the flag does not change. A
        // custom warning is used only when selection is required and the warning is non-blank.
        LanAdapterSelectionWarningText = isRequired
            ? string.IsNullOrWhiteSpace(warning)
                ? "Выберите LAN-адаптер Client, подключённый к сети объекта. До настройки доступ к устройствам LAN может не работать."
                : warning
            : "Выберите LAN-адаптер Client, подключённый к сети объекта.";

        // The property change is raised only when the flag actually flips.
        if (_lanAdapterSelectionRequired == isRequired)
        {
            return;
        }

        _lanAdapterSelectionRequired = isRequired;
        OnPropertyChanged(nameof(IsLanAdapterSelectionRequired));
    }

    /// <summary>
    /// Re-evaluates CanExecute for every connection-related command and raises the derived
    /// properties that depend on connection state, so buttons and hints update together.
    /// </summary>
    private void NotifyConnectionCommands()
    {
        FindObjectCommand.NotifyCanExecuteChanged();
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
        RunPreflightCommand.NotifyCanExecuteChanged();
        SendGatewayConfigCommand.NotifyCanExecuteChanged();
        AddConnectionRouteCommand.NotifyCanExecuteChanged();
        RemoveConnectionRouteCommand.NotifyCanExecuteChanged();
        ForceUpdateClientCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsRouteSelectionEnabled));
        OnPropertyChanged(nameof(HasActiveConnectionAction));
        OnPropertyChanged(nameof(ConnectButtonText));
        OnPropertyChanged(nameof(DisconnectButtonText));
        OnPropertyChanged(nameof(ConnectActionHint));
    }
}
