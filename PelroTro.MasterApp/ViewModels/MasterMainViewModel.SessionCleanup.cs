/*
 * Handles the view model's connection teardown and heartbeat work: reconciling a session that the
 * server reports as ended, cleaning up after a failed connect, and sending a throttled engineer
 * heartbeat to the control plane. The heartbeat reports the current session id. When the response
 * says that session is no longer active, it passes the id and reported state to
 * ScheduleServerEndedSessionCleanup. ReconcileServerEndedSessionAsync stops the transport while
 * holding _connectionLifecycleGate, resets the session-facing properties, and finally clears
 * _serverEndedSessionCleanupScheduled. Both cleanup paths stop the transport through
 * StopConnectionCoreAsync and record diagnostics events. Their failures are logged rather than
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PelroTro.Protocol.Control;
using Microsoft.Extensions.Logging;

namespace PelroTro.MasterApp.ViewModels
{
    public sealed partial class MasterMainViewModel : ObservableObject
    {
        /// <summary>
        /// Acts only if the reported session is still the current one, so a late report about an
        /// older session changes nothing. Any exception is logged and swallowed.
        /// </summary>
        private async Task ReconcileServerEndedSessionAsync(Guid sessionId, string? serverState)
        {
            try
            {
                // The gate is acquired outside the inner try, so Release in the inner finally runs
                // only after a successful wait and never releases a gate that was not taken.
                await _connectionLifecycleGate.WaitAsync().ConfigureAwait(true);
                try
                {
                    // CurrentSessionId that is not a Guid, such as the "нет" placeholder set
                    // below, or a different Guid ends the method early. The inner finally still
                    // clears the operation flag and releases the gate.
                    if (!Guid.TryParse(CurrentSessionId, out var currentSessionId) || currentSessionId != sessionId)
                    {
                        return;
                    }

                    SetConnectionOperationActive(true);
                    NotifyConnectionCommands();

                    // Example: a null or blank state is logged and tracked as "NotFound", and "
                    // Ended " becomes "Ended".
                    var normalizedState = string.IsNullOrWhiteSpace(serverState)
                        ? "NotFound"
                        : serverState.Trim();
                    _logger.LogWarning(
                        "Server reports that the current session is no longer active. SessionId={SessionId}; State={State}",
                        CurrentSessionId,
                        normalizedState);
                    // The id and attempt id are captured before they are reset further down, so
                    // the diagnostics queued after the stop still refer to the ended session.
                    var sessionIdText = CurrentSessionId;
                    var attemptId = _currentAttemptId;
                    _diagnostics.Track(
                        "session.server_ended",
                        "Server ended the session; local transport cleanup started",
                        "warning",
                        "master",
                        sessionIdText,
                        SelectedSite?.Id.ToString(),
                        _connectedGatewayId ?? SelectedSite?.GatewayId,
                        data: new Dictionary<string, object?> { ["serverState"] = normalizedState },
                        attemptId: attemptId);
                    CompleteSessionPerformance("server-session-ended");

                    // The transport is stopped before the UI state is reset. If stopping throws,
                    // the resets below are skipped, the outer catch logs the error, and the
                    // session properties keep their old values.
                    await StopConnectionCoreAsync("сессия завершена сервером").ConfigureAwait(true);
                    await QueueSessionDiagnosticsAsync(sessionIdText, attemptId, "server_session_ended").ConfigureAwait(true);

                    // "нет" does not parse as a Guid, so later heartbeats send no session id and
                    // no performance report.
                    CurrentSessionId = "нет";
                    _activityState.SetSessionActive(false);
                    SetLanAdapterSelectionRequired(false);
                    SetConnectionState(isConnected: false);
                    _currentAttemptId = null;
                    SetStatusValue("Транспорт", "не запущен");
                    SessionSummary = "Сессия завершена сервером";
                    FooterStatus = "Соединение остановлено: сервер завершил сессию";
                    NotifyConnectionCommands();
                }
                finally
                {
                    SetConnectionOperationActive(false);
                    NotifyConnectionCommands();
                    _connectionLifecycleGate.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to reconcile a session already ended by the server. SessionId={SessionId}", sessionId);
            }
            finally
            {
                // Runs on success, early return and failure alike, so a later heartbeat can
                // schedule this cleanup again.
                Interlocked.Exchange(ref _serverEndedSessionCleanupScheduled, 0);
            }
        }

        /// <summary>
        /// Stops the transport and queues a client profile restore tagged "connect-failed". Unlike
        /// the server-ended path, this method does not take _connectionLifecycleGate itself. A
        /// failure is tracked with stage "cleanup" and is not rethrown.
        /// </summary>
        private async Task CleanupAfterFailedConnectAsync(string attemptId, string? sessionId)
        {
            _diagnostics.Track(
                "connection.cleanup_started",
                "Cleanup after failed connect started",
                attemptId: attemptId,
                sessionId: sessionId,
                siteId: SelectedSite?.Id.ToString(),
                gatewayId: SelectedSite?.GatewayId);

            try
            {
                await StopConnectionCoreAsync("очистка после неудачного подключения").ConfigureAwait(true);
                // Reached only if the stop succeeded. Otherwise the catch records the failure and
                // the restore is not queued.
                await QueueClientProfileRestoreAsync("connect-failed").ConfigureAwait(true);
                _diagnostics.Track(
                    "connection.cleanup_completed",
                    "Cleanup after failed connect completed",
                    attemptId: attemptId,
                    sessionId: sessionId,
                    siteId: SelectedSite?.Id.ToString(),
                    gatewayId: SelectedSite?.GatewayId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Cleanup after failed connect failed. AttemptId={AttemptId}", attemptId);
                _diagnostics.Track(
                    "connection.cleanup_failed",
                    ex.Message,
                    "warning",
                    "master",
                    sessionId,
                    SelectedSite?.Id.ToString(),
                    SelectedSite?.GatewayId,
                    ex.GetType().Name,
                    new Dictionary<string, object?> { ["stage"] = "cleanup" },
                    attemptId: attemptId);
            }
        }

        /// <summary>
        /// Throttled to one send per 15 seconds unless force is set, and never overlapping.
        /// Example: a send starting at time t sets the next allowed time to t+15s, so an unforced
        /// call at t+10s returns at once and one at t+16s proceeds.
        /// </summary>
        private async Task SendControlCenterTelemetryAsync(bool force = false)
        {
            if (_isSendingControlCenterTelemetry || (!force && DateTimeOffset.UtcNow < _nextControlCenterTelemetryAt))
            {
                return;
            }

            _isSendingControlCenterTelemetry = true;
            // The next allowed time is set before the request, so a failed or timed-out send also
            // waits the full 15 seconds.
            _nextControlCenterTelemetryAt = DateTimeOffset.UtcNow.AddSeconds(15);

            try
            {
                // A performance report, the quality sample and session telemetry are produced only
                // while CurrentSessionId parses as a Guid. Otherwise the heartbeat goes out with a
                // null session and null telemetry.
                var sessionIdAvailable = Guid.TryParse(CurrentSessionId, out var parsedSessionId);
                var performance = sessionIdAvailable
                    ? _sessionPerformanceTracker.CurrentReport
                    : null;
                var telemetry = performance is null
                    ? null
                    : CreateSessionTelemetry(performance);
                if (performance is not null)
                {
                    _diagnostics.Track(
                        "quality.sample",
                        "Engineer session quality sampled",
                        "info",
                        "master",
                        CurrentSessionId,
                        SelectedSite?.Id.ToString(),
                        _connectedGatewayId ?? SelectedSite?.GatewayId,
                        null,
                        new Dictionary<string, object?>
                        {
                            ["sentPackets"] = performance.SentPackets,
                            ["receivedPackets"] = performance.ReceivedPackets,
                            ["droppedPackets"] = performance.DroppedPackets,
                            ["sentBytes"] = performance.SentBytes,
                            ["receivedBytes"] = performance.ReceivedBytes,
                            ["tcpRetransmits"] = performance.TcpRetransmits,
                            ["transportReconnects"] = performance.TransportReconnects,
                            ["averageLatencyMs"] = performance.AverageGatewayToMasterLatencyMs
                        },
                        "technical",
                        "bulk",
                        null,
                        _currentAttemptId);
                }
                var response = await _controlPlaneClient.SendEngineerHeartbeatAsync(
                    new EngineerHeartbeatRequest(
                        Login: Login,
                        DeviceId: _identity.DeviceId,
                        DisplayId: _identity.DisplayId,
                        DeviceName: _identity.MachineName,
                        AppVersion: CurrentVersion,
                        Status: _isConnected || _isConnecting ? "online" : "idle",
                        CurrentSessionId: sessionIdAvailable ? parsedSessionId : null,
                        CapturedAtUtc: DateTimeOffset.UtcNow,
                        Metadata: new Dictionary<string, object?>
                        {
                            ["gatewayId"] = _connectedGatewayId ?? SelectedSite?.GatewayId,
                            ["siteId"] = SelectedSite?.Id,
                            ["appRunId"] = AppRunId
                        },
                        SessionTelemetry: telemetry),
                    CancellationToken.None).ConfigureAwait(true);

                // Cleanup is requested only when a session id was sent and the server answers that
                // this session is not active. The parsed id is passed on so reconciliation can
                // ignore the report if the current session has changed meanwhile.
                if (sessionIdAvailable && response.CurrentSessionActive == false)
                {
                    ScheduleServerEndedSessionCleanup(parsedSessionId, response.CurrentSessionState);
                }
            }
            catch (HttpRequestException ex)
            {
                // Network errors and timeouts are treated as transient and logged at debug level.
                // Other exceptions are logged as warnings, and none are rethrown.
                _logger.LogDebug(ex, "Control center telemetry is temporarily unavailable.");
            }
            catch (TaskCanceledException ex)
            {
                _logger.LogDebug(ex, "Control center telemetry timed out.");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Control center telemetry failed.");
            }
            finally
            {
                // Cleared in finally so a failed send does not block later heartbeats.
                _isSendingControlCenterTelemetry = false;
            }
        }
    }
}
