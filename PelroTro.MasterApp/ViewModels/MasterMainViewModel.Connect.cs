/*
 * Runs one connect attempt from the selected remote site to an active tunnel session, and reports
 * each stage to diagnostics, the log and the control-center event channel. The steps run in a
 * fixed order: refresh and check the site, require at least one route, run a preflight on the
 * first route, resolve an access password, push the gateway configuration, bring up the tunnel
 * adapter and extra routes, create the session, start the packet pump, wait for the client
 * transport, then verify a LAN target. An early return changes only status text and diagnostics.
 * Any exception goes to one catch block that reports the failure, tears down and resets the
 * session state. The finally block clears the busy flag in every case, and clears the attempt id
 * unless the attempt ended connected.
 */
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using PelroTro.Core.Sessions;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Protocol.Control;
using PelroTro.Transport.Overlay;
using PelroTro.Windows.Networking;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelroTro.MasterApp.ViewModels;

public sealed partial class MasterMainViewModel : ObservableObject
{
    /// <summary>
    /// The cancellation token goes to most awaited stages, but status reads and control-center
    /// reports take none. Because the catch block takes every Exception, a cancellation that
    /// surfaces as an exception is reported and cleaned up the same way as a failure.
    /// </summary>
    private async Task ConnectCoreAsync(CancellationToken cancellationToken)
    {
        // Repeated clicks while an attempt is running or a session exists return silently, with no
        // status change and no tracking event.
        if (SelectedSite is null || _isConnecting || _isConnected)
        {
            return;
        }

        // This rejection happens before an attempt id exists, so nothing is tracked for it. Only
        // FooterStatus and LastError change.
        if (!SelectedSite.IsConnectableClient)
        {
            FooterStatus = "Подключение Engineer к Engineer временно отключено. Найдите устройство с приложением PelroTro Client.";
            LastError = "Engineer-to-Engineer connection is disabled";
            return;
        }

        // The id is stored in _currentAttemptId and passed to every Track call below, so all
        // events from one click can be correlated. The finally block clears it again if the
        // attempt did not end connected.
        var attemptId = DiagnosticCorrelation.CreateAttemptId();
        _currentAttemptId = attemptId;
        // Any LAN-adapter warning left from an earlier session is cleared before the command
        // states are refreshed, so the connect commands show the busy state.
        SetConnectionOperationActive(true);
        SetLanAdapterSelectionRequired(false);
        NotifyConnectionCommands();

        _diagnostics.Track(
            "ui.connect_clicked",
            "Connect action requested",
            "info",
            "master",
            gatewayId: SelectedSite.Id.ToString(),
            clientGatewayId: SelectedSite.GatewayId,
            attemptId: attemptId,
            metadata: new Dictionary<string, object?>
            {
                ["targetDisplayId"] = SelectedSite.GatewayDisplayId,
                ["targetName"] = SelectedSite.Name
            },
            category: "behavior",
            resultOutcome: "started");

        _logger.LogInformation(
            "Connect attempt accepted. AttemptId={AttemptId}; GatewayId={GatewayId}; TargetDisplayId={TargetDisplayId}",
            attemptId,
            SelectedSite.GatewayId,
            SelectedSite.GatewayDisplayId);

        try
        {
            FooterStatus = "Обновляю состояние выбранного Client...";
            // The refresh can replace or clear SelectedSite, so the code after it reads
            // SelectedSite again instead of keeping the earlier reference.
            if (!await RefreshSelectedSiteForConnectAsync(cancellationToken))
            {
                _diagnostics.Track("ui.connect_result", "Connect action stopped because the selected Client could not be refreshed", "warning", "master", clientGatewayId: SelectedSite?.GatewayId, category: "behavior", resultOutcome: "refresh_failed", attemptId: attemptId);
                return;
            }

            // A site that vanished during the refresh becomes an exception, which is handled by
            // the catch block and its full cleanup.
            var site = SelectedSite ?? throw new InvalidOperationException("Выбранный Client исчез во время подготовки подключения.");
            if (!site.IsOnline)
            {
                // For an offline site, further connects are blocked for 10 seconds and the method
                // returns. Nothing has been configured yet and nothing is thrown, so no cleanup
                // runs.
                BlockConnectFor(TimeSpan.FromSeconds(10));
                FooterStatus = $"Client {site.GatewayDisplayId} сейчас offline. Подключение не запускаю.";
                GatewayConfigResult = "Client не в сети. Проверьте, что приложение запущено на удалённом компьютере и видит сервер.";
                LastError = "Client offline";
                _diagnostics.Track("session.failed", FooterStatus, "warning", "master", gatewayId: site.Id.ToString(), clientGatewayId: site.GatewayId, errorCode: "GATEWAY_OFFLINE", metadata: new Dictionary<string, object?> { ["stage"] = "preflight" }, attemptId: attemptId);
                _diagnostics.Track("ui.connect_result", "Connect action stopped because Client is offline", "info", "master", gatewayId: site.Id.ToString(), clientGatewayId: site.GatewayId, category: "behavior", resultOutcome: "client_offline", attemptId: attemptId);
                return;
            }

            // Route order matters here. The first entry is the subnet used for the preflight and
            // for the tunnel adapter, and every later entry is added as an extra route. For
            // example, with three routes, route 0 configures the adapter and routes 1 and 2 go to
            // the route manager.
            var targets = GetConnectionRoutes();
            if (targets.Count == 0)
            {
                FooterStatus = "Перед подключением укажите хотя бы одну сеть или IP адрес, например 192.168.1.0/24 или 192.168.1.151.";
                _diagnostics.Track("ui.connect_result", "Connect action stopped because no routes are configured", "info", "master", gatewayId: site.Id.ToString(), clientGatewayId: site.GatewayId, category: "behavior", resultOutcome: "routes_missing", attemptId: attemptId);
                return;
            }

            var subnet = targets[0];
            // The local conflict is worked out before the preflight but is only reported after the
            // configuration is pushed. A conflict never stops the connect. It only adds a warning
            // and status text.
            var localConflict = DiagnoseLocalRouteConflict(subnet);
            // ConfigureAwait(true) resumes on the captured context, so the observable property
            // assignments that follow run where the awaiting call started.
            var preflight = await RunConnectionPreflightAsync(subnet, site, cancellationToken, attemptId).ConfigureAwait(true);
            ConnectionPreflightSummary = preflight.Summary;
            if (!preflight.CanConnect)
            {
                FooterStatus = $"Подключение остановлено проверкой готовности: {preflight.BlockingReason}";
                LastError = preflight.BlockingReason;
                _diagnostics.Track("ui.connect_result", "Connect action stopped by preflight", "info", "master", gatewayId: site.Id.ToString(), clientGatewayId: site.GatewayId, category: "behavior", resultOutcome: "preflight_blocked", attemptId: attemptId);
                return;
            }

            ClientAccessPasswordEntry? clientPasswordEntry = null;
            if (site.RequiresAccessPassword)
            {
                // Password parameters need a non-blank salt and at least 100_000 iterations.
                // Otherwise the method throws into the catch block, which runs the failure cleanup
                // even though nothing is set up yet.
                if (string.IsNullOrWhiteSpace(site.AccessPasswordSalt) || site.AccessPasswordIterations < 100_000)
                {
                    throw new InvalidOperationException("Client требует пароль, но сервер не передал корректные параметры проверки.");
                }

                // A stored password for this gateway is used without a prompt and is marked to be
                // remembered. The entry is then handed to session creation further down.
                if (_clientAccessPasswordStore.TryGet(site.GatewayId, out var savedPassword))
                {
                    clientPasswordEntry = new ClientAccessPasswordEntry(savedPassword, Remember: true);
                }
                else
                {
                    // A null result means the prompt was dismissed. The method returns without
                    // cleanup because nothing has been changed on the client at this point.
                    clientPasswordEntry = PromptForClientAccessPassword(site);
                    if (clientPasswordEntry is null)
                    {
                        FooterStatus = "Подключение отменено: пароль Client не введён.";
                        _diagnostics.Track("ui.connect_result", "Connect action cancelled at Client password prompt", "info", "master", gatewayId: site.Id.ToString(), clientGatewayId: site.GatewayId, category: "behavior", resultOutcome: "password_cancelled", attemptId: attemptId);
                        return;
                    }

                    _diagnostics.Track("ui.client_password_prompted", "Client access password requested", "info", "master", gatewayId: site.Id.ToString(), clientGatewayId: site.GatewayId, category: "behavior", resultOutcome: "submitted", attemptId: attemptId);
                }
            }
            else
            {
                // If the site no longer requires a password, any stored password for its gateway
                // is removed.
                TryRemoveSavedClientPassword(site.GatewayId);
            }

            FooterStatus = "Перед подключением временно применяю профиль этого Engineer на Client...";
            // The configuration is pushed with 45 confirmation attempts and without waiting for
            // server sync. A false result becomes an exception whose message carries
            // GatewayConfigResult.
            if (!await SendGatewayConfigCoreAsync(confirmationAttempts: 45, waitForServerSync: false, cancellationToken).ConfigureAwait(true))
            {
                throw new InvalidOperationException($"Client не подтвердил временную сетевую конфигурацию. {GatewayConfigResult}");
            }

            _diagnostics.Track(
                "session.start_requested",
                $"Connect clicked for {site.Name}",
                "info",
                "master",
                gatewayId: site.Id.ToString(),
                clientGatewayId: site.GatewayId,
                attemptId: attemptId,
                metadata: new Dictionary<string, object?>
                {
                    ["publishedSubnet"] = subnet,
                    ["targets"] = targets.ToArray(),
                    ["targetDisplayId"] = site.GatewayDisplayId,
                    ["targetName"] = site.Name
                });

            FooterStatus = $"Подключаюсь к опубликованной сети Client {subnet}...";
            SetStatusValue("Локальная сеть", localConflict.UserMessage);
            if (localConflict.HasConflict)
            {
                _logger.LogWarning("Route conflict before connect. PublishedSubnet={Subnet}; Details={Details}", subnet, localConflict.Details);
                _diagnostics.Track(
                    "route.overlap_detected",
                    "Remote subnet overlaps a local route; preferred PelroTro route will be installed and verified",
                    "warning",
                    "master",
                    gatewayId: site.Id.ToString(),
                    clientGatewayId: site.GatewayId,
                    attemptId: attemptId,
                    metadata: new Dictionary<string, object?>
                    {
                        ["publishedSubnet"] = subnet,
                        ["details"] = localConflict.Details,
                        ["policy"] = "allow-with-verified-tunnel-route"
                    });
            }

            // The adapter is configured with the first route's subnet before it is started.
            await _tunnelAdapter.ConfigureAsync(subnet, cancellationToken).ConfigureAwait(true);
            await _tunnelAdapter.StartAsync(cancellationToken).ConfigureAwait(true);

            // The list is cleared first and then grows only after each EnsureRouteAsync call
            // succeeds. If one call throws, the list holds just the routes that were actually
            // added. The list is reused below to emit one route.added event per route.
            _activeExtraRoutes.Clear();
            foreach (var extraTarget in targets.Skip(1))
            {
                await _routeManager.EnsureRouteAsync(extraTarget, cancellationToken).ConfigureAwait(true);
                _activeExtraRoutes.Add(extraTarget);
            }

            // The session is created only after the adapter and routes exist. Its id replaces the
            // placeholder value in CurrentSessionId, which the catch block tests for.
            var session = await ConnectSessionWithAccessPasswordRetryAsync(site, clientPasswordEntry, cancellationToken).ConfigureAwait(true);
            CurrentSessionId = session.Id.ToString();
            _activityState.SetSessionActive(true);
            _sessionPerformanceTracker.Start(CurrentSessionId, site.GatewayId);
            SessionPerformanceSummary = $"Сессия {CurrentSessionId}: сбор показателей начат.";
            _diagnostics.Track("session.started", "Session created", "info", "master", sessionId: CurrentSessionId, gatewayId: site.Id.ToString(), clientGatewayId: site.GatewayId, metadata: new Dictionary<string, object?> { ["mode"] = "relay", ["publishedSubnet"] = subnet }, attemptId: attemptId);
            await ReportControlCenterEventAsync("session.started", "Engineer создал соединение", "info", new Dictionary<string, object?> { ["siteId"] = site.Id, ["gatewayId"] = site.GatewayId, ["publishedSubnet"] = subnet });

            // Status reads take no cancellation token, so they run to completion regardless of the
            // token.
            var status = await _overlayOrchestrator.GetStatusAsync();
            SetStatusValue("Транспорт", status.Status);
            _diagnostics.Track("adapter.created", "L3 adapter started", "info", "master", sessionId: CurrentSessionId, gatewayId: site.Id.ToString(), clientGatewayId: site.GatewayId, attemptId: attemptId);
            foreach (var extraTarget in _activeExtraRoutes)
            {
                _diagnostics.Track("route.added", $"Route added: {extraTarget}", "info", "master", sessionId: CurrentSessionId, gatewayId: site.Id.ToString(), clientGatewayId: site.GatewayId, metadata: new Dictionary<string, object?> { ["route"] = extraTarget }, attemptId: attemptId);
            }

            var adapterStatus = await _tunnelAdapter.GetStatusAsync();
            SetStatusValue("L3-адаптер", $"{adapterStatus.Status}: {adapterStatus.Message}");

            // The pump receives the session, the gateway, all routes (not only the first) and the
            // broadcast and multicast switches.
            await _overlayPacketPump.StartAsync(session.Id, site.GatewayId, targets, AllowBroadcastTraffic, AllowMulticastTraffic, cancellationToken);
            SetStatusValue("Транспорт", _overlayPacketPump.Status);
            FooterStatus = "Client настраивает сетевой транспорт...";
            // The transport report decides two things: whether fallback or adapter warnings are
            // shown, and whether LAN verification runs.
            var clientTransport = await WaitForClientTransportReadyAsync(site.GatewayId, cancellationToken).ConfigureAwait(true);
            SetLanAdapterSelectionRequired(clientTransport.LanAdapterSelectionRequired, clientTransport.LanAdapterWarning);
            // Both branches can run. When fallback mode and missing adapter selection coincide,
            // the adapter text wins because it is assigned second.
            if (clientTransport.NetworkStatus == "Fallback")
            {
                ClientConnectionStatus = $"Резервный режим · {clientTransport.NetworkErrorCode}";
                ClientConnectionDetails = clientTransport.NetworkErrorMessage ?? "Основной транспорт Client недоступен.";
                ClientConnectionStatusBrush = "#EAB308";
            }

            if (clientTransport.LanAdapterSelectionRequired)
            {
                ClientConnectionStatus = "Требуется настройка LAN-адаптера";
                ClientConnectionDetails = clientTransport.LanAdapterWarning ?? "Транспорт подключён, но LAN-адаптер Client не выбран.";
                ClientConnectionStatusBrush = "#EAB308";
                _diagnostics.Track("lan.adapter_configuration_required", ClientConnectionDetails, "warning", "master", sessionId: CurrentSessionId, gatewayId: site.Id.ToString(), clientGatewayId: site.GatewayId, metadata: new Dictionary<string, object?> { ["adapterCount"] = clientTransport.LanAdapterCount, ["selectedInterfaceId"] = clientTransport.SelectedLanInterfaceId }, category: "behavior", resultOutcome: "shown", attemptId: attemptId);
            }

            // While the client's LAN adapter is unselected, verification is skipped. A result that
            // is neither configured nor verified takes its place.
            var targetVerification = clientTransport.LanAdapterSelectionRequired
                ? new TargetVerificationResult(false, false, "не проверялась", "Проверка LAN-цели отложена до выбора адаптера Client.")
                : await VerifyTargetAccessAsync(site, targets, cancellationToken);
            // The summary, the footer, the reported event and the final outcome all branch on the
            // same four cases: adapter selection required, target verified, target configured but
            // silent, and no target configured.
            SessionSummary = clientTransport.LanAdapterSelectionRequired
                ? $"{site.Name}: транспорт подключён, LAN-адаптер Client не настроен"
                : targetVerification.Verified
                    ? $"{site.Name}: LAN-доступ подтверждён для {targetVerification.Target}"
                    : targetVerification.IsConfigured
                        ? $"{site.Name}: транспорт подключён к {subnet}, контрольная LAN-цель не ответила"
                        : $"{site.Name}: транспорт подключён к {subnet}, контрольная LAN-цель не настроена";
            FooterStatus = clientTransport.LanAdapterSelectionRequired
                ? "Подключение активно. Адаптер не выбран."
                : targetVerification.Verified
                    ? $"Подключение активно. Проверен доступ к {targetVerification.Target}."
                    : targetVerification.IsConfigured
                        ? $"Транспорт активен, но контрольная LAN-цель не ответила: {targetVerification.Message}"
                        : "Подключение активно. Контрольная LAN-цель не настроена.";
            LastError = "";
            // The profile is saved as connected, and the connection state is set, only after
            // transport and verification results are known.
            SaveSelectedConnectionProfile(routes: null, markConnected: true, site);
            SetConnectionState(true, site.GatewayId);

            // A session is degraded when adapter selection is required or a configured target did
            // not answer. With no target configured, IsConfigured is false, so the session is
            // reported as session.active at info level.
            var degradedSession = clientTransport.LanAdapterSelectionRequired
                || (targetVerification.IsConfigured && !targetVerification.Verified);
            await ReportControlCenterEventAsync(
                degradedSession ? "session.degraded" : "session.active",
                clientTransport.LanAdapterSelectionRequired
                    ? "Транспорт подключён, LAN-адаптер Client не настроен"
                    : targetVerification.Verified
                        ? "Соединение и LAN-цель подтверждены"
                        : targetVerification.IsConfigured
                            ? "Транспорт работает, контрольная LAN-цель не ответила"
                            : "Транспорт работает, контрольная LAN-цель не настроена",
                degradedSession ? "warning" : "info",
                new Dictionary<string, object?>
                {
                    ["target"] = targetVerification.Target,
                    ["targetConfigured"] = targetVerification.IsConfigured,
                    ["targetVerified"] = targetVerification.Verified,
                    ["targetVerification"] = targetVerification.Message,
                    ["lanAdapterSelectionRequired"] = clientTransport.LanAdapterSelectionRequired,
                    ["lanAdapterWarning"] = clientTransport.LanAdapterWarning
                });
            // Telemetry is forced out right away so the control center sees the new session state.
            await SendControlCenterTelemetryAsync(force: true);

            // Both "adapter selection required" and "configured target silent" map to
            // connected_unverified. Only a missing target configuration yields plain connected.
            _diagnostics.Track(
                "ui.connect_result",
                "Connect action completed",
                "info",
                "master",
                sessionId: CurrentSessionId,
                gatewayId: site.Id.ToString(),
                clientGatewayId: site.GatewayId,
                attemptId: attemptId,
                category: "behavior",
                resultOutcome: clientTransport.LanAdapterSelectionRequired
                    ? "connected_unverified"
                    : targetVerification.Verified
                        ? "connected_verified"
                        : targetVerification.IsConfigured
                            ? "connected_unverified"
                            : "connected");
        }
        catch (Exception exception)
        {
            // CurrentSessionId holds a placeholder when no session was created. Mapping it to null
            // keeps that placeholder out of the failure events.
            var safeSessionId = CurrentSessionId == "нет" ? null : CurrentSessionId;
            // The failure description supplies the stage, error code and metadata used by the log
            // entry, both Track calls and the control-center report.
            var failure = DescribeConnectionFailure(exception);
            _logger.LogError(
                exception,
                "Connect failed. AttemptId={AttemptId}; Stage={Stage}; ErrorCode={ErrorCode}",
                attemptId,
                failure.Stage,
                failure.ErrorCode);
            FooterStatus = $"Подключение не выполнено: {exception.Message}";
            LastError = exception.Message;
            _diagnostics.Track(
                "session.failed",
                exception.Message,
                "error",
                "master",
                safeSessionId,
                SelectedSite?.Id.ToString(),
                SelectedSite?.GatewayId,
                failure.ErrorCode,
                failure.Metadata,
                attemptId: attemptId);
            _diagnostics.Track(
                "ui.connect_result",
                "Connect action failed",
                "warning",
                "master",
                safeSessionId,
                SelectedSite?.Id.ToString(),
                SelectedSite?.GatewayId,
                failure.ErrorCode,
                failure.Metadata,
                attemptId: attemptId,
                category: "behavior",
                resultOutcome: "failed");
            // The failure is reported before any state is reset, so the report still sees the
            // current site and session.
            await ReportControlCenterEventAsync("session.failed", exception.Message, "error", new Dictionary<string, object?> { ["errorType"] = exception.GetType().Name, ["errorCode"] = failure.ErrorCode, ["stage"] = failure.Stage });
            SetConnectionState(false);
            CompleteSessionPerformance("connect-failed");
            await SendControlCenterTelemetryAsync(force: true);
            // Tunnel and route teardown happen after the connection state and performance tracking
            // are closed. The teardown gets the attempt id and the session id, which is null if
            // the failure came before session creation.
            await CleanupAfterFailedConnectAsync(attemptId!, safeSessionId!);
            // Session diagnostics are queued while the failed session's id is still known.
            // CurrentSessionId is set back to the placeholder only after this call.
            await QueueSessionDiagnosticsAsync(safeSessionId, attemptId, "connect_failed");
            CurrentSessionId = "нет";
            _activityState.SetSessionActive(false);
            SetLanAdapterSelectionRequired(false);
        }
        finally
        {
            // The busy flag is cleared on every path, including early returns.
            SetConnectionOperationActive(false);
            // The attempt id is kept only while connected, so later events from the live session
            // can still use it.
            if (!_isConnected)
            {
                _currentAttemptId = null;
            }
            NotifyConnectionCommands();
        }
    }
}
