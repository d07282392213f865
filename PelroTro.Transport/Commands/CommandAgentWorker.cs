/*
 * Runs a background polling loop that fetches remote commands for this device, claims each one,
 * checks it against local permits, session state, policy and optional user approval, runs it, and
 * reports the result back until delivery succeeds. ExecuteAsync drives the loop and hands each
 * claimed command to HandleCommandAsync, which decides whether to run it and calls
 * ExecuteCommandAsync to dispatch by command type to the LAN, gateway configuration, update,
 * diagnostics, ping and network tool handlers. Optional services arrive as injected sequences and
 * only the first instance is used, so a missing service usually becomes an Unsupported result
 * instead of an exception. Update shutdowns and application restarts wait until
 * CompleteResultAsync has delivered the result, using the shared _updateShutdowns set. Network
 * tool monitors live as long as the worker and are stopped in StopAsync and cancelled in Dispose.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Core.Versioning;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Diagnostics.Events;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Protocol.Commands;
using PelroTro.Protocol.Sessions;
using PelroTro.Protocol.Control;
using PelroTro.Transport.ControlPlane;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Diagnostics;
using PelroTro.Transport.Overlay;
using PelroTro.Transport.Runtime;
using PelroTro.Transport.Sessions;
using PelroTro.Transport.Updates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Commands;

/// <summary>
/// Hosted service whose single long-running ExecuteAsync processes commands one at a time in poll
/// order, so a slow command such as an update or a scan delays every later command until its result
/// is delivered.
/// </summary>
public sealed class CommandAgentWorker : BackgroundService
{
    private readonly IDeviceIdentityProvider _identityProvider;
    private readonly ICommandAgentClient _client;
    private readonly ICommandApprovalService _approvalService;
    private readonly IEventJournal _eventJournal;
    /// <summary>
    /// These dependencies are injected as sequences so they may be absent. Most call sites take
    /// FirstOrDefault and treat null as not registered. The packet handlers are the exception:
    /// every registered handler is reset after a configuration change.
    /// </summary>
    private readonly IEnumerable<IGatewayLocalSettingsStore> _gatewaySettingsStores;
    private readonly IEnumerable<IGatewayRuntimeConfiguration> _gatewayRuntimeConfigurations;
    private readonly IEnumerable<IGatewaySessionConfigurationLeaseManager> _gatewaySessionConfigurationLeases;
    private readonly IEnumerable<IGatewayAccessPolicyStore> _gatewayAccessPolicyStores;
    private readonly IEnumerable<TcpGatewayLanPacketHandler> _tcpGatewayLanPacketHandlers;
    private readonly IEnumerable<IControlPlaneClient> _controlPlaneClients;
    private readonly IEnumerable<IUpdatePackageService> _updatePackageServices;
    private readonly IEnumerable<IUpdateInstallerService> _updateInstallerServices;
    private readonly IEnumerable<IUpdateApplicationLifetime> _updateApplicationLifetimes;
    private readonly IUpdateStatusStore _updateStatusStore;
    private readonly IApplicationActivityState _applicationActivityState;
    private readonly IEnumerable<IDiagnosticsBundleService> _diagnosticsBundleServices;
    private readonly IEnumerable<IApplicationRestartService> _applicationRestartServices;
    private readonly IEnumerable<IClientLanManagementService> _clientLanManagementServices;
    private readonly IIncomingEngineerActivityStore _incomingEngineerActivityStore;
    private readonly IOptions<CommandAgentOptions> _options;
    private readonly Microsoft.Extensions.Logging.ILogger<CommandAgentWorker> _logger;
    /// <summary>
    /// Optional permit store. When it is null or not Enabled, the permit and equipment checks in
    /// this class let commands through; AccessTokenFor only needs it to be non-null to return a
    /// session token.
    /// </summary>
    private readonly GatewayAccessPermitStore? _accessPermits;
    /// <summary>
    /// Used as a concurrent set of command ids, with the byte value ignored. PrepareUpdateAsync
    /// adds an id when the update requires a shutdown, and CompleteResultAsync removes it only
    /// after the result reached the server, then requests the shutdown. Ids are compared
    /// case-insensitively.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _updateShutdowns =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly NetworkToolsRuntime _networkTools;

    /// <summary>
    /// Pairs the network tools service with the monitor jobs built on that same instance, so
    /// foreground runs and background monitors share one service for the worker's lifetime.
    /// </summary>
    private sealed class NetworkToolsRuntime
    {
        public NetworkToolsRuntime(NetworkToolsService service)
        {
            Service = service;
            Monitors = new NetworkToolsMonitorJobs(service);
        }

        public NetworkToolsService Service { get; }

        public NetworkToolsMonitorJobs Monitors { get; }
    }

    public CommandAgentWorker(
        IDeviceIdentityProvider identityProvider,
        ICommandAgentClient client,
        ICommandApprovalService approvalService,
        IEventJournal eventJournal,
        IEnumerable<IGatewayLocalSettingsStore> gatewaySettingsStores,
        IEnumerable<IGatewayRuntimeConfiguration> gatewayRuntimeConfigurations,
        IEnumerable<IGatewaySessionConfigurationLeaseManager> gatewaySessionConfigurationLeases,
        IEnumerable<IGatewayAccessPolicyStore> gatewayAccessPolicyStores,
        IEnumerable<TcpGatewayLanPacketHandler> tcpGatewayLanPacketHandlers,
        IEnumerable<IControlPlaneClient> controlPlaneClients,
        IEnumerable<IUpdatePackageService> updatePackageServices,
        IEnumerable<IUpdateInstallerService> updateInstallerServices,
        IEnumerable<IUpdateApplicationLifetime> updateApplicationLifetimes,
        IUpdateStatusStore updateStatusStore,
        IApplicationActivityState applicationActivityState,
        IEnumerable<IDiagnosticsBundleService> diagnosticsBundleServices,
        IEnumerable<IApplicationRestartService> applicationRestartServices,
        IEnumerable<IClientLanManagementService> clientLanManagementServices,
        IIncomingEngineerActivityStore incomingEngineerActivityStore,
        IOptions<CommandAgentOptions> options,
        Microsoft.Extensions.Logging.ILogger<CommandAgentWorker> logger,
        IEnumerable<NetworkToolsService>? networkToolsServices = null,
        GatewayAccessPermitStore? accessPermits = null)
    {
        _identityProvider = identityProvider;
        _client = client;
        _approvalService = approvalService;
        _eventJournal = eventJournal;
        _gatewaySettingsStores = gatewaySettingsStores;
        _gatewayRuntimeConfigurations = gatewayRuntimeConfigurations;
        _gatewaySessionConfigurationLeases = gatewaySessionConfigurationLeases;
        _gatewayAccessPolicyStores = gatewayAccessPolicyStores;
        _tcpGatewayLanPacketHandlers = tcpGatewayLanPacketHandlers;
        _controlPlaneClients = controlPlaneClients;
        _updatePackageServices = updatePackageServices;
        _updateInstallerServices = updateInstallerServices;
        _updateApplicationLifetimes = updateApplicationLifetimes;
        _updateStatusStore = updateStatusStore;
        _applicationActivityState = applicationActivityState;
        _diagnosticsBundleServices = diagnosticsBundleServices;
        _applicationRestartServices = applicationRestartServices;
        _clientLanManagementServices = clientLanManagementServices;
        _incomingEngineerActivityStore = incomingEngineerActivityStore;
        _options = options;
        _logger = logger;
        _accessPermits = accessPermits;
        // When no NetworkToolsService is registered, a service built with two null arguments is
        // used instead, so network tool commands still have an instance to run on.
        _networkTools = new(
            networkToolsServices?.FirstOrDefault() ??
            new NetworkToolsService(null, null));
    }

    /// <summary>
    /// base.StopAsync cancels the stopping token and waits for ExecuteAsync. The finally block
    /// makes sure background monitors are stopped even if that wait throws or is cut short by the
    /// host's cancellation token.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await base.StopAsync(cancellationToken);
        }
        finally
        {
            await _networkTools.Monitors.StopAllAsync();
        }
    }

    /// <summary>
    /// Cancels monitors synchronously, because Dispose cannot await; StopAsync is the path that
    /// waits for them to finish.
    /// </summary>
    public override void Dispose()
    {
        _networkTools.Monitors.CancelAll();
        base.Dispose();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The options value is read once at start. The same settings object is passed to every
        // command, so policy changes need a restart of the worker to take effect.
        var settings = _options.Value;
        if (!settings.Enabled)
        {
            _logger.LogInformation("CommandAgent disabled by configuration.");
            return;
        }

        var identity = _identityProvider.GetIdentity();
        // The poll interval is clamped to between 2 and 300 seconds. For example, a configured 1
        // gives a 2 second delay, and 600 gives 300.
        var delay = TimeSpan.FromSeconds(Math.Clamp(settings.PollIntervalSeconds, 2, 300));
        _logger.LogInformation(
            "CommandAgent started. DeviceId={DeviceId}; DisplayId={DisplayId}; Policy={Policy}; UpdatePolicy={UpdatePolicy}",
            identity.DeviceId,
            identity.DisplayId,
            settings.CommandPolicy,
            settings.UpdatePolicy);

        // Backoff after failed polls starts at the normal poll delay and is capped at five
        // minutes. Warnings are rate-limited to one per minute, and skipped failures are reported
        // as the suppressed count.
        var failureBackoff = new FailureBackoffState(
            minimumDelay: delay,
            logInterval: TimeSpan.FromMinutes(1),
            maximumDelay: TimeSpan.FromMinutes(5));
        // State that survives a failed iteration. pendingCommand is a command whose claim attempt
        // threw, and pendingResult is a result whose delivery did not finish. The next iteration
        // retries these before polling again, so a claimed command is never executed twice.
        CommandResultRequest? pendingResult = null;
        DeviceCommandDto? pendingCommand = null;
        var pendingType = default(DeviceCommandType);

        while (!stoppingToken.IsCancellationRequested)
        {
            var nextDelay = delay;
            try
            {
                // Delivers a result left over from the previous iteration before taking new work.
                // pendingType keeps the command type that goes with it, which CompleteResultAsync
                // needs to decide on a restart.
                if (pendingResult is not null)
                {
                    await CompleteResultAsync(pendingResult, pendingType, stoppingToken);
                    pendingResult = null;
                }

                // If a claim attempt threw last time, that single command is retried in place of a
                // new poll, so it is not lost between poll responses.
                var commands = pendingCommand is null
                    ? await _client.PollAsync(identity.DeviceId, stoppingToken)
                    : [pendingCommand];
                foreach (var command in commands)
                {
                    // pendingCommand is set only while the claim call is in flight. If
                    // TryClaimAsync throws, the outer catch leaves it set for the retry. If the
                    // claim returns false, another agent or the server has taken the command and
                    // it is skipped.
                    pendingCommand = command;
                    var claimed = await _client.TryClaimAsync(command.CommandId, stoppingToken);
                    pendingCommand = null;
                    if (!claimed)
                        continue;

                    try
                    {
                        pendingResult = await HandleCommandAsync(identity.DeviceId, command, settings, stoppingToken);
                    }
                    catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                    {
                        _logger.LogError(
                            ex,
                            "Claimed command could not be completed. CommandId={CommandId}",
                            command.CommandId);
                        pendingResult = new CommandResultRequest(
                            command.CommandId,
                            identity.DeviceId,
                            DeviceCommandResult.Failed,
                            DateTimeOffset.UtcNow,
                            "Client не выполнил команду. Подробности записаны в журнал.");
                    }

                    // The type is recorded before delivery so that if CompleteResultAsync does not
                    // finish, the retry at the top of the loop still knows whether the command was
                    // a restart.
                    pendingType = command.Type;
                    await CompleteResultAsync(pendingResult, pendingType, stoppingToken);
                    pendingResult = null;
                }

                // Reaching this point means the poll, the claims and the result deliveries all
                // succeeded. RecordSuccess returns a summary only when this ends a run of
                // failures, and that summary is logged once as a recovery.
                var recovered = failureBackoff.RecordSuccess();
                if (recovered is not null)
                {
                    _logger.LogInformation(
                        "CommandAgent connection recovered. Failures={Failures}; Suppressed={Suppressed}",
                        recovered.ConsecutiveFailures,
                        recovered.SuppressedFailures);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The failure sets the next wait. For example, repeated poll errors grow the delay
                // from the poll interval up to the five minute cap, and the ShouldLog flag thins
                // out the warnings.
                var decision = failureBackoff.RecordFailure(DateTimeOffset.UtcNow);
                nextDelay = decision.RetryDelay;
                if (decision.ShouldLog)
                {
                    _logger.LogWarning(
                        ex,
                        "CommandAgent poll failed. RetrySeconds={RetrySeconds}; ConsecutiveFailures={Failures}; SuppressedSincePreviousLog={Suppressed}",
                        decision.RetryDelay.TotalSeconds,
                        decision.ConsecutiveFailures,
                        decision.SuppressedFailures);
                }
            }

            // This delay also observes the stopping token, so shutdown during the wait ends
            // ExecuteAsync with an OperationCanceledException.
            await Task.Delay(nextDelay, stoppingToken);
        }
    }

    /// <summary>
    /// Runs the checks in a fixed order and returns the result to report without throwing for
    /// ordinary failures. Checks: a locally stopped session, a current server permit for network
    /// commands, policy Off, the allowlist, the server session guard, manual approval, then a
    /// second stop and session check right before execution. The first check that fails decides the
    /// result and message.
    /// </summary>
    private async Task<CommandResultRequest> HandleCommandAsync(
        string deviceId,
        DeviceCommandDto command,
        CommandAgentOptions settings,
        CancellationToken cancellationToken)
    {
        using var trace = new OperationTrace(
            _logger,
            "command",
            command.CommandId.ToString());
        trace.Event("received", new { Type = command.Type.ToString() });
        // Update preparation is governed by UpdatePolicy, while every other type uses
        // CommandPolicy. This lets updates be set to Manual while ordinary commands run
        // automatically, or the other way round.
        var policy = command.Type == DeviceCommandType.PrepareAgentUpdate
            ? settings.UpdatePolicy
            : settings.CommandPolicy;
        // These defaults are overwritten on every branch below, so they only show the shape of the
        // result.
        var result = DeviceCommandResult.Unsupported;
        string message = "Тип команды пока не поддержан.";
        var gatewayPolicy = _accessPermits;
        // Only these four types need a current server permit, and only when a permit store is
        // present and enabled. Other types, such as CollectDiagnostics, skip this check.
        var requiresCurrentPermit = gatewayPolicy is not null &&
            gatewayPolicy.Enabled &&
            command.Type is DeviceCommandType.ReadSystemInfo or DeviceCommandType.PingEquipment
                or DeviceCommandType.ApplyGatewayConfiguration or DeviceCommandType.ScanClientLan;
        // A session the user stopped locally rejects the command even before policy is checked.
        // Here the session id only has to parse as a Guid, unlike TrySessionId, which also refuses
        // Guid.Empty.
        if (Guid.TryParse(command.Arguments?.GetValueOrDefault("sessionId"), out var localSessionId) &&
            _accessPermits?.IsLocallyStopped(localSessionId) == true)
        {
            result = DeviceCommandResult.Rejected;
            message = "Сессия завершена на Client.";
        }
        else if (requiresCurrentPermit && !HasCurrentAccessPermit(command))
        {
            result = DeviceCommandResult.Rejected;
            message = "Для удалённой сетевой операции требуется действующее серверное разрешение сессии.";
        }
        else if (policy == CommandExecutionPolicy.Off)
        {
            result = DeviceCommandResult.Rejected;
            message = "Команда запрещена локальной политикой.";
        }
        else if (!IsSupportedAutomaticCommand(command.Type))
        {
            result = DeviceCommandResult.Unsupported;
            message = "Тип команды не входит в безопасный allowlist.";
        }
        else if (!await ScopedCommandSessionGuard.IsAllowedAsync(
                     command,
                     deviceId,
                     _controlPlaneClients.FirstOrDefault(),
                     cancellationToken))
        {
            result = DeviceCommandResult.Rejected;
            message = "Сеанс команды завершён или не подтверждён сервером. Команда не выполнена.";
        }
        else if (policy == CommandExecutionPolicy.Manual &&
            !(command.Type is DeviceCommandType.ApplyGatewayConfiguration
                or DeviceCommandType.RespondSessionActive
                or DeviceCommandType.RestartApplication
                or DeviceCommandType.CaptureClientLan
                or DeviceCommandType.RestoreClientLan
                or DeviceCommandType.ScanClientLan) &&
            !await ApproveCommandAsync(deviceId, command, cancellationToken))
        {
            result = DeviceCommandResult.Rejected;
            message = "Пользователь отклонил команду.";
        }
        else
        {
            try
            {
                // Checked again just before execution, because approval can wait for the user for
                // a long time. During that wait the session may have been stopped locally or ended
                // on the server.
                if ((TrySessionId(command, out var sessionId) && _accessPermits?.IsLocallyStopped(sessionId) == true) ||
                    !await ScopedCommandSessionGuard.IsAllowedAsync(
                        command,
                        deviceId,
                        _controlPlaneClients.FirstOrDefault(),
                        cancellationToken))
                {
                    result = DeviceCommandResult.Rejected;
                    message = "Сеанс команды завершён или не подтверждён сервером. Команда не выполнена.";
                }
                else
                {
                    trace.Stage("execute");
                    (result, message) = await ExecuteCommandAsync(command, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                result = DeviceCommandResult.Failed;
                trace.Fail(ex);
                message = $"Команда {command.Type} не выполнена на Client: {ex.Message}";
                _logger.LogError(
                    ex,
                    "Command execution failed. CommandId={CommandId}; Type={Type}; Stage={Stage}",
                    command.CommandId,
                    command.Type,
                    "command.execute");
            }
        }

        // The outcome of every command, whether rejected, unsupported, failed or succeeded, is
        // traced, written to the event journal and logged before it is returned.
        trace.Event("result", new { Result = result.ToString(), Policy = policy.ToString() });
        _eventJournal.Info($"команда {command.Type}: {message}");
        _logger.LogInformation(
            "Command handled. CommandId={CommandId}; Type={Type}; Policy={Policy}; Result={Result}; Message={Message}",
            command.CommandId,
            command.Type,
            policy,
            result,
            message);
        return new CommandResultRequest(command.CommandId, deviceId, result, DateTimeOffset.UtcNow, message);
    }

    /// <summary>
    /// Retries ReportResultAsync every two seconds until it succeeds or the token is cancelled, and
    /// never runs the command again. After delivery it performs the side effect that had to wait
    /// for it: an update shutdown, or a restart one second later for a successful
    /// RestartApplication.
    /// </summary>
    private async Task CompleteResultAsync(
        CommandResultRequest result,
        DeviceCommandType type,
        CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await _client.ReportResultAsync(result, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _eventJournal.Warning("CommandAgent не смог передать результат; повторим передачу.");
                _logger.LogWarning(
                    ex,
                    "Command result delivery failed; will retry without re-executing. CommandId={CommandId}; Type={Type}",
                    result.CommandId,
                    type);
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }

                continue;
            }

            // The result is with the server: only now may the app restart or shut down for the update.
            if (_updateShutdowns.TryRemove(result.CommandId, out _))
            {
                _updateApplicationLifetimes.FirstOrDefault()?.RequestShutdownForUpdate();
            }
            else if (type == DeviceCommandType.RestartApplication && result.Result == DeviceCommandResult.Succeeded)
            {
                _applicationRestartServices.FirstOrDefault()?.ScheduleRestart(TimeSpan.FromSeconds(1));
            }

            return;
        }

        // Reached only when the token was already cancelled before a delivery attempt, so the
        // caller sees cancellation rather than a silent return.
        throw new OperationCanceledException(token);
    }

    /// <summary>
    /// For update commands, the server is told that confirmation is pending before the approval
    /// prompt blocks. The prompt's answer is the return value.
    /// </summary>
    private async Task<bool> ApproveCommandAsync(
        string deviceId,
        DeviceCommandDto command,
        CancellationToken token)
    {
        if (command.Type == DeviceCommandType.PrepareAgentUpdate)
        {
            await ReportUpdateProgressAsync(deviceId, command, "Ожидаем подтверждение обновления на Client…", token);
        }
        return await _approvalService.ApproveAsync(command, token);
    }

    /// <summary>
    /// Sends an interim Accepted result carrying a progress text for the same command. It does this
    /// only when the command opted in with updateProgressV1 set to "1"; otherwise it returns at
    /// once.
    /// </summary>
    private async Task ReportUpdateProgressAsync(
        string deviceId,
        DeviceCommandDto command,
        string message,
        CancellationToken token)
    {
        if (command.Arguments?.GetValueOrDefault("updateProgressV1") != "1") return;
        try
        {
            // Each progress report gets at most two seconds. A slow server then cannot hold up the
            // approval prompt or the update progress loop.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            await _client.ReportResultAsync(new CommandResultRequest(
                command.CommandId,
                deviceId,
                DeviceCommandResult.Accepted,
                DateTimeOffset.UtcNow,
                message), timeout.Token);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(
                ex,
                "Client update progress could not be reported. CommandId={CommandId}",
                command.CommandId);
        }
    }

    /// <summary>
    /// Relies on the numeric order of DeviceCommandType. Every member whose value lies between
    /// PrepareAgentUpdate and ScanClientLan, inclusive, is allowed, so placing a new member inside
    /// that range allows it automatically.
    /// </summary>
    private static bool IsSupportedAutomaticCommand(DeviceCommandType type) => type is
        >= DeviceCommandType.PrepareAgentUpdate and <= DeviceCommandType.ScanClientLan;

    /// <summary>
    /// Dispatches by command type and returns the result and message for the server. Results that
    /// carry structured data put JSON in the message. Types inside the allowlist that have no
    /// branch here end at the audit-only success at the bottom.
    /// </summary>
    private async Task<(DeviceCommandResult Result, string Message)> ExecuteCommandAsync(DeviceCommandDto command, CancellationToken cancellationToken)
    {
        // Links the caller's token with the session token from the permit store. An operation then
        // stops when either the worker stops or that session token is cancelled. Without a permit
        // store or a valid session id, only the caller's token applies.
        using var sessionLifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            AccessTokenFor(command));
        cancellationToken = sessionLifetime.Token;
        cancellationToken.ThrowIfCancellationRequested();
        if (command.Type == DeviceCommandType.PingEquipment)
        {
            return await RunDiagnosticPingAsync(command, cancellationToken);
        }

        if (command.Type == DeviceCommandType.ApplyGatewayConfiguration)
        {
            return await ApplyGatewayConfigurationAsync(command, cancellationToken);
        }

        // Returns a snapshot of the LAN adapters. It also picks an adapter when the command asks
        // for specific routes, and the result is serialized as a ClientLanCommandResponse.
        if (command.Type == DeviceCommandType.CaptureClientLan)
        {
            var service = _clientLanManagementServices.FirstOrDefault();
            if (service is null)
                return (DeviceCommandResult.Unsupported, "Сервис управления LAN Client не зарегистрирован.");
            var snapshot = service.CaptureSnapshot();
            ClientLanSelectionDto? selectionResult = null;
            // Adapter selection needs a non-empty session id and an owning engineer device id.
            // Without them the request is rejected rather than answered with an unscoped
            // selection.
            if (command.Arguments?.TryGetValue("requestedLanRoutes", out var requestedRoutesJson) == true)
            {
                if (!Guid.TryParse(command.Arguments.GetValueOrDefault("sessionId"), out var selectionSessionId) ||
                    selectionSessionId == Guid.Empty ||
                    string.IsNullOrWhiteSpace(command.Arguments.GetValueOrDefault("ownerMasterDeviceId")))
                {
                    return (DeviceCommandResult.Rejected, "Для подбора адаптера требуется действующая рабочая сессия.");
                }

                // Splits on semicolons into at most 257 parts. For example, 300 routes give 257
                // parts, with the rest of the text in the last part. The 256 limit below then
                // skips the remembered adapter lookup for oversized requests.
                var requestedRoutes = requestedRoutesJson?.Split(';', 257, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    ?? [];
                var preferredInterfaceId = command.Arguments.GetValueOrDefault("preferredLanInterfaceId");
                if (string.IsNullOrWhiteSpace(preferredInterfaceId))
                {
                    // With no preferred adapter given, the runtime configuration is asked for the
                    // adapter it remembers for this engineer and route set. This only works when
                    // the registered configuration is the concrete GatewayRuntimeConfiguration
                    // type.
                    var routeCount = requestedRoutes.Length;
                    if (routeCount > 0 && routeCount <= 256 &&
                        _gatewayRuntimeConfigurations.FirstOrDefault() is GatewayRuntimeConfiguration gatewayConfiguration)
                    {
                        preferredInterfaceId = gatewayConfiguration.GetRememberedAdapter(
                            command.Arguments["ownerMasterDeviceId"],
                            requestedRoutes);
                    }
                }
                var leaseForSelection = _gatewaySessionConfigurationLeases.FirstOrDefault();
                // The adapter to protect is the one the active lease recorded as the previous LAN
                // interface, if any. Otherwise it is the adapter the snapshot marks as selected.
                // This choice is passed to the selector with the requested routes.
                var protectedInterfaceId = string.IsNullOrWhiteSpace(leaseForSelection?.PreviousLanInterfaceId)
                    ? snapshot.SelectedInterfaceId
                    : leaseForSelection!.PreviousLanInterfaceId;
                var resolution = RouteAwareLanAdapterSelector.Resolve(
                    snapshot,
                    requestedRoutes,
                    preferredInterfaceId,
                    protectedInterfaceId);
                // The last flag is true only when the selection succeeded and chose the preferred
                // adapter, compared case-insensitively. A successful fallback to another adapter
                // therefore reports false.
                selectionResult = new(
                    resolution.Adapter?.Id,
                    resolution.Success,
                    resolution.Message,
                    resolution.Success &&
                    string.Equals(resolution.Adapter?.Id, preferredInterfaceId, StringComparison.OrdinalIgnoreCase));
            }

            return (DeviceCommandResult.Succeeded,
                JsonSerializer.Serialize(new ClientLanCommandResponse(
                    true,
                    "Снимок LAN Client получен.",
                    snapshot,
                    null,
                    selectionResult)));
        }

        // Undoes the temporary LAN setup. Any pending network activation request is cleared first.
        // An active lease is rolled back as a whole. Otherwise the temporary address is removed
        // and the stored settings are rewritten with an empty temporary address.
        if (command.Type == DeviceCommandType.RestoreClientLan)
        {
            (_gatewayRuntimeConfigurations.FirstOrDefault() as IGatewayNetworkActivation)?.ClearNetworkRequest();
            var service = _clientLanManagementServices.FirstOrDefault();
            if (service is null)
                return (DeviceCommandResult.Unsupported, "Сервис управления LAN Client не зарегистрирован.");
            var lease = _gatewaySessionConfigurationLeases.FirstOrDefault();
            // An active session lease owns the full rollback, so this branch returns right after
            // it. The direct address restore below runs only when no lease is active.
            if (lease is not null && lease.HasActiveLease)
            {
                await lease.RollbackAsync("engineer-requested-restore", cancellationToken);
                return (DeviceCommandResult.Succeeded,
                    JsonSerializer.Serialize(new ClientLanCommandResponse(
                        true,
                        "Рабочий профиль Engineer удалён; исходная конфигурация Client восстановлена.",
                        service.CaptureSnapshot())));
            }
            // The snapshot taken before the restore decides the message. For example, if no
            // temporary address was active, the reply says nothing was changed, even though the
            // restore call still ran.
            var snapshotBeforeRestore = service.CaptureSnapshot();
            await service.RestoreTemporaryAddressAsync(cancellationToken);
            var store = _gatewaySettingsStores.FirstOrDefault();
            var runtimeConfiguration = _gatewayRuntimeConfigurations.FirstOrDefault();
            if (store is not null && runtimeConfiguration is not null)
            {
                // All current settings are copied and only the temporary address is cleared.
                // KeepAwakeEnabled is then taken from the locally stored settings inside the
                // store's update callback, so that local preference is kept.
                var current = runtimeConfiguration.Current;
                var restoredSettings = CreateCompleteSettings(current);
                restoredSettings.LanTemporaryAddress = "";
                restoredSettings = store.Update(currentLocal =>
                {
                    restoredSettings.KeepAwakeEnabled = currentLocal.KeepAwakeEnabled;
                    return restoredSettings;
                });
                runtimeConfiguration.Apply(restoredSettings);
            }
            var snapshot = service.CaptureSnapshot();
            var restoreMessage = snapshotBeforeRestore.TemporaryAddressActive
                ? "Временная настройка PelroTro удалена; исходные DHCP, DNS, метрика, маршруты и адреса адаптера восстановлены и проверены."
                : "Активная временная настройка PelroTro не найдена; Windows-IP не изменялись.";
            return (DeviceCommandResult.Succeeded,
                JsonSerializer.Serialize(new ClientLanCommandResponse(
                    true,
                    restoreMessage,
                    snapshot)));
        }

        // Scans a subnet through the chosen adapter and reports how many hosts responded, along
        // with a fresh snapshot and the per-host replies.
        if (command.Type == DeviceCommandType.ScanClientLan)
        {
            // A permit with a positive MaxEquipmentIps limits the session to individual IP checks,
            // so a subnet scan is rejected. A permit with a limit of zero, or no permit, allows
            // the scan.
            if (_accessPermits is { Enabled: true } && TrySessionId(command, out var scanSessionId))
            {
                var scanPermit = _accessPermits.CurrentPermit(scanSessionId);
                if (scanPermit is not null && scanPermit.MaxEquipmentIps > 0)
                    return (DeviceCommandResult.Rejected, "Free разрешает проверки только двух выбранных IP. Используйте диагностику отдельного IP.");
            }
            var service = _clientLanManagementServices.FirstOrDefault();
            if (service is null)
                return (DeviceCommandResult.Unsupported, "Сервис управления LAN Client не зарегистрирован.");
            var arguments = command.Arguments ?? new Dictionary<string, string>();
            arguments.TryGetValue("lanInterfaceId", out var scanInterfaceId);
            arguments.TryGetValue("publishedSubnet", out var scanSubnet);
            arguments.TryGetValue("lanProbeTarget", out var scanLanProbeTarget);
            // The adapter and subnet are required, but the probe target is optional and passed on
            // as it is, which may be null.
            if (string.IsNullOrWhiteSpace(scanInterfaceId) || string.IsNullOrWhiteSpace(scanSubnet))
                return (DeviceCommandResult.Failed, "Для сканирования нужны выбранный LAN-адаптер и маршрут.");
            var replies = await service.ScanSubnetAsync(scanInterfaceId, scanSubnet, scanLanProbeTarget, cancellationToken);
            return (DeviceCommandResult.Succeeded, JsonSerializer.Serialize(new ClientLanCommandResponse(
                true,
                $"Сканирование завершено: отвечают {replies.Count(item => item.Responded)} узлов.",
                service.CaptureSnapshot(),
                replies)));
        }

        if (command.Type == DeviceCommandType.PrepareAgentUpdate)
        {
            return await PrepareUpdateAsync(command, cancellationToken);
        }

        if (command.Type == DeviceCommandType.CollectDiagnostics)
        {
            return await CollectDiagnosticsAsync(cancellationToken);
        }

        if (command.Type == DeviceCommandType.RespondSessionActive)
        {
            return (
                DeviceCommandResult.Succeeded,
                "Client отвечает и принимает команды.");
        }

        if (command.Type == DeviceCommandType.RestartApplication)
        {
            var restartService = _applicationRestartServices.FirstOrDefault();
            return restartService is not null && restartService.IsAvailable
                ? (DeviceCommandResult.Succeeded, "Client подтвердил перезапуск приложения.")
                : (DeviceCommandResult.Failed, "Не найден компонент PelroTro Updater для перезапуска.");
        }

        return (DeviceCommandResult.Succeeded, "Команда принята. Для этого типа пока выполняется только аудит.");
    }

    /// <summary>
    /// Runs the remote update through RemoteUpdateCommandExecutor while a separate task reports
    /// progress. When the executor says a shutdown is needed, only the command id is marked here;
    /// the shutdown happens after the result has been delivered.
    /// </summary>
    private async Task<(DeviceCommandResult Result, string Message)> PrepareUpdateAsync(DeviceCommandDto command, CancellationToken cancellationToken)
    {
        var updateService = _updatePackageServices.FirstOrDefault();
        if (updateService is null)
            return (DeviceCommandResult.Unsupported, "Сервис обновления не зарегистрирован в приложении.");
        // With installAfterSession set to "1", the build number is passed as the current version;
        // otherwise BuildVersion.Current is passed. Which comparison the executor then makes
        // depends on that code.
        var installAfterSession = command.Arguments?.GetValueOrDefault("installAfterSession") == "1";
        using var progressLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The progress task is started without being awaited so it runs alongside the update. It
        // gets its own linked token so it can be stopped on its own when the update finishes.
        var progress = TrackUpdateProgressAsync(command, progressLifetime.Token);
        RemoteUpdateCommandExecution execution;
        try
        {
            execution = await RemoteUpdateCommandExecutor.ExecuteAsync(
                command,
                installAfterSession ? BuildVersion.BuildNumber : BuildVersion.Current,
                updateService,
                _updateInstallerServices.FirstOrDefault(),
                _updateApplicationLifetimes.Any(),
                _updateStatusStore,
                _applicationActivityState,
                cancellationToken);
        }
        finally
        {
            await progressLifetime.CancelAsync();
            await progress;
        }
        if (execution.ShutdownForUpdate)
            _updateShutdowns[command.CommandId] = 0;
        return (execution.Result, execution.Message);
    }

    /// <summary>
    /// Reports the update status text right away, then checks it every two seconds, sending only
    /// when the text changed. It ends quietly when its token is cancelled.
    /// </summary>
    private async Task TrackUpdateProgressAsync(DeviceCommandDto command, CancellationToken token)
    {
        if (command.Arguments?.GetValueOrDefault("updateProgressV1") != "1") return;
        PeriodicTimer? timer = null;
        try
        {
            timer = new(TimeSpan.FromSeconds(2));
            var deviceId = _identityProvider.GetIdentity().DeviceId;
            string? lastMessage = null;
            do
            {
                var message = _updateStatusStore.Snapshot.Progress ?? "Client готовит обновление…";
                // Inside a do-while, continue jumps to the loop condition, so an unchanged message
                // simply waits for the next timer tick.
                if (message == lastMessage) continue;
                await ReportUpdateProgressAsync(deviceId, command, message, token);
                lastMessage = message;
            }
            while (await timer.WaitForNextTickAsync(token));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally { timer?.Dispose(); }
    }

    /// <summary>
    /// Builds a diagnostics archive tagged with the gateway role and this device's identity. The
    /// resulting file path is returned in the success message.
    /// </summary>
    private async Task<(DeviceCommandResult Result, string Message)> CollectDiagnosticsAsync(CancellationToken cancellationToken)
    {
        var service = _diagnosticsBundleServices.FirstOrDefault();
        if (service is null)
            return (DeviceCommandResult.Unsupported, "Сервис диагностики не зарегистрирован в приложении.");
        var identity = _identityProvider.GetIdentity();
        var bundle = await service.CreateBundleAsync(new DiagnosticsBundleRequest(
            Role: "gateway",
            DisplayId: identity.DisplayId,
            NodeId: identity.DeviceId,
            Reason: "remote_collect_diagnostics"), cancellationToken);
        return (DeviceCommandResult.Succeeded, $"Диагностический архив создан: {bundle.FilePath}");
    }

    /// <summary>
    /// Validates the engineer's arguments, builds new gateway settings from them and the current
    /// configuration, and may take over the session lease. It then applies a temporary address,
    /// saves and applies the settings, resets packet handlers, re-registers the gateway and may
    /// request network activation. Any exception after the lease is prepared rolls the lease back
    /// and rethrows.
    /// </summary>
    private async Task<(DeviceCommandResult Result, string Message)> ApplyGatewayConfigurationAsync(DeviceCommandDto command, CancellationToken cancellationToken)
    {
        var store = _gatewaySettingsStores.FirstOrDefault();
        var runtimeConfiguration = _gatewayRuntimeConfigurations.FirstOrDefault();
        if (store is null || runtimeConfiguration is null)
            return (DeviceCommandResult.Unsupported, "На этом приложении нет хранилища настроек Gateway.");

        var arguments = command.Arguments ?? new Dictionary<string, string>();
        arguments.TryGetValue("publishedSubnet", out var publishedSubnet);
        arguments.TryGetValue("publishedSubnets", out var publishedSubnetsInput);
        arguments.TryGetValue("allowDiscoveryTraffic", out var discoveryInput);
        arguments.TryGetValue("allowBroadcastTraffic", out var broadcastInput);
        arguments.TryGetValue("allowMulticastTraffic", out var multicastInput);
        arguments.TryGetValue("lanProbeTarget", out var lanProbeTarget);
        arguments.TryGetValue("lanInterfaceId", out var lanInterfaceId);
        arguments.TryGetValue("temporaryAddress", out var temporaryAddress);
        arguments.TryGetValue("temporaryPrefixLength", out var temporaryPrefixLengthInput);
        arguments.TryGetValue("applyTemporaryAddress", out var applyTemporaryAddressInput);
        arguments.TryGetValue("allowInternetAdapterModification", out var allowInternetAdapterModificationInput);
        arguments.TryGetValue("ownerMasterDeviceId", out var ownerMasterDeviceId);
        arguments.TryGetValue("ownerMasterDisplayId", out var ownerMasterDisplayId);
        arguments.TryGetValue("ownerMasterMachineName", out var ownerMasterMachineName);
        arguments.TryGetValue("ownerMasterName", out var ownerMasterName);
        // Network activation needs a parseable session, a runtime configuration that supports
        // activation, and a lease manager. Without all three the request is rejected before
        // anything is recorded or changed.
        var activateNetwork = GatewayNetworkActivationRequest.IsRequested(arguments);
        var activationSessionId = default(Guid);
        if (activateNetwork)
        {
            if (!GatewayNetworkActivationRequest.TryGetSession(arguments, out activationSessionId) ||
                runtimeConfiguration is not IGatewayNetworkActivation ||
                _gatewaySessionConfigurationLeases.FirstOrDefault() is null)
            {
                return (DeviceCommandResult.Rejected, "Для включения сети требуется действующая рабочая сессия.");
            }
        }
        // The engineer's activity is recorded before route validation, so it is stored even when
        // the request later fails validation.
        _incomingEngineerActivityStore.Record(
            ownerMasterDeviceId,
            ownerMasterDisplayId,
            ownerMasterMachineName,
            ownerMasterName,
            command.CreatedAtUtc);

        var current = runtimeConfiguration.Current;
        List<string> normalizedRoutes;
        if (arguments.GetValueOrDefault("lanConfigurationAction") == "select-adapter" &&
            !string.IsNullOrWhiteSpace(lanInterfaceId) && !activateNetwork &&
            string.IsNullOrWhiteSpace(publishedSubnet) &&
            string.IsNullOrWhiteSpace(publishedSubnetsInput) &&
            !(bool.TryParse(applyTemporaryAddressInput, out var adapterSelectionAppliesTemporaryAddress) && adapterSelectionAppliesTemporaryAddress))
        {
            // Adapter selection must preserve the verified route even if the
            // engineer changes and discards an unrelated draft route value.
            normalizedRoutes = GatewayPublishedRoutes.Get(current).ToList();
        }
        else
        {
            // The primary route must normalize even when a list of routes is also given. Its
            // normalized form is used only when the list turns out empty. For example, a list of
            // A;A;;B gives the two routes A and B after normalization, and the primary route is
            // ignored.
            if (!PublishedRouteInput.TryNormalize(publishedSubnet, out var normalizedPrimaryRoute, out var routeError))
            {
                return (DeviceCommandResult.Failed, $"Некорректный IP или маршрут Gateway: {routeError}");
            }
            normalizedRoutes = new List<string>();
            foreach (var routeInput in (publishedSubnetsInput ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!PublishedRouteInput.TryNormalize(routeInput, out var normalizedRoute, out routeError))
                {
                    return (DeviceCommandResult.Failed, $"Некорректный IP или маршрут Gateway '{routeInput}': {routeError}");
                }
                if (!normalizedRoutes.Contains(normalizedRoute, StringComparer.OrdinalIgnoreCase))
                    normalizedRoutes.Add(normalizedRoute);
            }
            if (normalizedRoutes.Count == 0)
                normalizedRoutes.Add(normalizedPrimaryRoute);
        }

        // When automatic adapter validation is required, the chosen adapter must still be ready
        // for every route before anything changes. Combining this with a temporary address change
        // is rejected, so the address has to be set up as its own step first.
        if (GatewayNetworkActivationRequest.RequiresAutomaticAdapterValidation(arguments))
        {
            if (!GatewayNetworkActivationRequest.IsAdapterReady(
                    _clientLanManagementServices.FirstOrDefault()?.CaptureSnapshot(),
                    lanInterfaceId,
                    normalizedRoutes))
            {
                return (DeviceCommandResult.Failed,
                    "LAN-адаптер больше не доступен для всех выбранных маршрутов. Обновите адаптеры и повторите «Применить».");
            }
            if (bool.TryParse(applyTemporaryAddressInput, out var activationAppliesTemporaryAddress) &&
                activationAppliesTemporaryAddress)
            {
                return (DeviceCommandResult.Rejected,
                    "Сначала настройте IP клиента отдельно, затем включите сетевой доступ.");
            }
        }

        // An explicit broadcast or multicast flag wins. Without one, the discovery flag is used if
        // given, and otherwise the current setting. For example, only allowDiscoveryTraffic=false
        // turns both off. Only allowBroadcastTraffic=true, with multicast currently off, gives
        // broadcast on, multicast off and discovery on.
        var lease = _gatewaySessionConfigurationLeases.FirstOrDefault();
        var publishedProtocolsProvided = bool.TryParse(discoveryInput, out var allowDiscovery);
        var allowBroadcast = bool.TryParse(broadcastInput, out var broadcastInputValue)
            ? broadcastInputValue
            : publishedProtocolsProvided ? allowDiscovery : current.IsBroadcastTrafficAllowed();
        var allowMulticast = bool.TryParse(multicastInput, out var multicastInputValue)
            ? multicastInputValue
            : publishedProtocolsProvided ? allowDiscovery : current.IsMulticastTrafficAllowed();
        // A missing argument keeps the current value, while an argument given as an empty string
        // clears it, because the trimmed empty text is not null. The prefix length is clamped to
        // between 1 and 32, so 40 becomes 32 and 0 becomes 1.
        var settings = new GatewayLocalSettings
        {
            GatewayObjectName = current.GatewayObjectName,
            PublishedSubnet = normalizedRoutes.FirstOrDefault() ?? "",
            PublishedSubnets = normalizedRoutes,
            AllowDiscoveryTraffic = allowBroadcast || allowMulticast,
            AllowBroadcastTraffic = allowBroadcast,
            AllowMulticastTraffic = allowMulticast,
            LanProbeTarget = lanProbeTarget?.Trim() ?? current.LanProbeTarget,
            LanInterfaceId = lanInterfaceId?.Trim() ?? current.LanInterfaceId,
            LanTemporaryAddress = temporaryAddress?.Trim() ?? current.LanTemporaryAddress,
            LanTemporaryPrefixLength = int.TryParse(temporaryPrefixLengthInput, out var prefixLength)
                ? Math.Clamp(prefixLength, 1, 32)
                : current.LanTemporaryPrefixLength,
            KeepAwakeEnabled = store.Load().KeepAwakeEnabled
        };

        // Applying a temporary address needs an adapter id and an IPv4 address in the final
        // settings. Either may come from the current configuration when the arguments leave it
        // out.
        var applyTemporaryAddress = bool.TryParse(applyTemporaryAddressInput, out var shouldApply) && shouldApply;
        if (applyTemporaryAddress)
        {
            if (string.IsNullOrWhiteSpace(settings.LanInterfaceId) ||
                string.IsNullOrWhiteSpace(settings.LanTemporaryAddress))
            {
                return (DeviceCommandResult.Failed, "Для временной настройки укажите LAN-адаптер и IPv4-адрес.");
            }

        }
        var adapterService = applyTemporaryAddress
            ? _clientLanManagementServices.FirstOrDefault()
            : null;
        if (applyTemporaryAddress && adapterService is null)
            return (DeviceCommandResult.Unsupported, "Сервис управления LAN Client не зарегистрирован.");
        if (applyTemporaryAddress)
        {
            // The adapter must still appear in a fresh snapshot. An adapter that carries the
            // default gateway is changed only with explicit engineer consent; otherwise the
            // command returns RequiresConfirmation and the engineer is expected to send it again
            // with consent.
            var adapter = adapterService!.CaptureSnapshot().Adapters
                .FirstOrDefault(item => string.Equals(item.Id, settings.LanInterfaceId, StringComparison.OrdinalIgnoreCase));
            if (adapter is null)
                return (DeviceCommandResult.Failed, "Выбранный LAN-адаптер Client больше не найден. Обновите список адаптеров.");
            var internetModificationAuthorized = bool.TryParse(allowInternetAdapterModificationInput, out var allowInternetAdapterModification)
                && allowInternetAdapterModification;
            if (adapter.RequiresInternetDisruptionConfirmation && !internetModificationAuthorized)
            {
                return (DeviceCommandResult.RequiresConfirmation,
                    "Выбранный адаптер содержит основной шлюз и может использоваться для доступа Client в интернет. " +
                    "Изменение адреса разрешено только после явного подтверждения Engineer.");
            }
        }

        // The lease owner is the trimmed engineer device id, or a per-command placeholder when
        // none is given. On a conflict, the other owner's configuration is rolled back and
        // preparation is tried once more. A second conflict is thrown without rollback, because it
        // happens before the try block.
        string? sessionConfigurationOwner = null;
        if (lease is not null)
        {
            var owner = string.IsNullOrWhiteSpace(ownerMasterDeviceId)
                ? $"legacy-command-{command.CommandId}"
                : ownerMasterDeviceId!.Trim();
            sessionConfigurationOwner = owner;
            try
            {
                lease.PrepareForRemoteApply(sessionConfigurationOwner);
            }
            catch (GatewayConfigurationLeaseConflictException)
            {
                await lease.RollbackAsync("configuration-taken-over-by-another-engineer", cancellationToken);
                lease.PrepareForRemoteApply(sessionConfigurationOwner);
            }
        }

        try
        {
            // Session and adapter are checked again before any change, because the work above may
            // have taken time. Throwing here enters the catch below, so the just-prepared lease is
            // rolled back.
            if (GatewayNetworkActivationRequest.RequiresAutomaticAdapterValidation(arguments))
            {
                if (!await ScopedCommandSessionGuard.IsAllowedAsync(
                        command,
                        _identityProvider.GetIdentity().DeviceId,
                        _controlPlaneClients.FirstOrDefault(),
                        cancellationToken))
                {
                    throw new InvalidOperationException("Сессия завершена до применения сетевого профиля.");
                }
                if (!GatewayNetworkActivationRequest.IsAdapterReady(
                        _clientLanManagementServices.FirstOrDefault()?.CaptureSnapshot(),
                        lanInterfaceId,
                        normalizedRoutes))
                {
                    throw new InvalidOperationException(
                        "LAN-адаптер изменился до применения профиля. Обновите адаптеры и повторите «Применить».");
                }
            }
            if (applyTemporaryAddress)
            {
                await adapterService!.ApplyTemporaryAddressAsync(
                    settings.LanInterfaceId,
                    settings.LanTemporaryAddress,
                    settings.LanTemporaryPrefixLength ?? current.LanTemporaryPrefixLength,
                    cancellationToken);
            }

            // The store update keeps the stored KeepAwakeEnabled value that is current at write
            // time. runtimeConfiguration.Apply returns the effective options, which are then used
            // for the lease record, the handler resets and registration.
            settings = store.Update(currentLocal =>
            {
                settings.KeepAwakeEnabled = currentLocal.KeepAwakeEnabled;
                return settings;
            });
            var applied = runtimeConfiguration.Apply(settings);
            lease?.RecordAppliedSettings(settings);
            // Every packet handler drops its state, since connections tracked for the old routes
            // may no longer be valid.
            foreach (var packetHandler in _tcpGatewayLanPacketHandlers)
                packetHandler.ResetState($"Gateway configuration changed to {applied.PublishedSubnet}");
            await TryRegisterGatewayAsync(applied, cancellationToken);
            // Checked a third time after applying, right before network access is turned on. This
            // way a session that ended during apply or registration never gets activated.
            if (GatewayNetworkActivationRequest.RequiresAutomaticAdapterValidation(arguments))
            {
                if (!await ScopedCommandSessionGuard.IsAllowedAsync(
                        command,
                        _identityProvider.GetIdentity().DeviceId,
                        _controlPlaneClients.FirstOrDefault(),
                        cancellationToken))
                {
                    throw new InvalidOperationException("Сессия завершена до включения сетевого доступа.");
                }
                if (!GatewayNetworkActivationRequest.IsAdapterReady(
                        _clientLanManagementServices.FirstOrDefault()?.CaptureSnapshot(),
                        lanInterfaceId,
                        normalizedRoutes))
                {
                    throw new InvalidOperationException("LAN-адаптер изменился до включения сети. Повторите «Применить».");
                }
            }
            if (activateNetwork)
            {
                // The engineer id is passed with the activation only when the preferred adapter
                // named in the arguments is the one being applied; otherwise null is passed.
                var preferredAdapterId = arguments.TryGetValue("preferredLanInterfaceId", out var preferredAdapter) &&
                    string.Equals(preferredAdapter, lanInterfaceId, StringComparison.OrdinalIgnoreCase);
                ((IGatewayNetworkActivation)runtimeConfiguration).RequestNetwork(
                    activationSessionId,
                    preferredAdapterId ? ownerMasterDeviceId : null);
            }
            var lanResultMessage =
                $"Временная конфигурация Client применена для рабочей сессии: маршруты {string.Join(", ", GatewayPublishedRoutes.Get(applied))}, " +
                $"broadcast {(applied.AllowBroadcastTraffic ? "разрешён" : "запрещён")}, " +
                $"multicast {(applied.AllowMulticastTraffic ? "разрешён" : "запрещён")}, LAN probe {Friendly(applied.LanProbeTarget)}.";
            // The reply includes a fresh adapter snapshot as JSON when the LAN service is
            // registered, and plain text otherwise.
            var updatedSnapshot = _clientLanManagementServices.FirstOrDefault();
            return (DeviceCommandResult.Succeeded, updatedSnapshot is null
                ? lanResultMessage
                : JsonSerializer.Serialize(new ClientLanCommandResponse(
                    true,
                    lanResultMessage,
                    updatedSnapshot.CaptureSnapshot())));
        }
        catch (Exception)
        {
            // Rollback uses CancellationToken.None so that a cancelled command cannot interrupt
            // cleanup. The original exception is then rethrown for HandleCommandAsync to report as
            // Failed.
            if (lease is not null)
                await lease.RollbackAsync("configuration-apply-failed", CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Publishes this gateway's routes, services and access policy to the control plane, and does
    /// nothing when no control plane client is registered.
    /// </summary>
    private async Task TryRegisterGatewayAsync(
        GatewayOptions gatewayOptions,
        CancellationToken cancellationToken)
    {
        var controlPlaneClient = _controlPlaneClients.FirstOrDefault();
        if (controlPlaneClient is null) return;
        var identity = _identityProvider.GetIdentity();
        await GatewayRegistrationPublication.PublishAsync(
            controlPlaneClient,
            () =>
            {
                // The factory reads the runtime configuration at the time it runs rather than
                // capturing the applied options. The passed options are used only when no runtime
                // configuration is registered.
                var currentGateway = _gatewayRuntimeConfigurations.FirstOrDefault()?.Current ?? gatewayOptions;
                var currentPolicy = _gatewayAccessPolicyStores.FirstOrDefault()?.Current;
                // The first route is labelled as the gateway LAN and the rest as additional
                // routes. Salt, verifier and iteration count are sent only when the access policy
                // is enabled; otherwise null and zero are sent.
                return new(
                    identity.DeviceId,
                    identity.DisplayId,
                    currentGateway.GatewayObjectName,
                    GatewayPublishedRoutes.Get(currentGateway)
                        .Select((route, index) => new PublishedRouteDto(
                            route,
                            index == 0 ? "Gateway LAN" : "Additional route"))
                        .ToArray(),
                    BuildVersion.Current,
                    GatewayRegistrationPublication.ClientCapabilities(),
                    currentGateway.PublishedServices
                        .Select(service => new PublishedServiceDto(
                            service.Name,
                            service.Host,
                            service.Port,
                            service.Protocol))
                        .ToArray(),
                    currentPolicy?.Enabled ?? false,
                    currentPolicy?.Enabled == true ? currentPolicy.Salt : null,
                    currentPolicy?.Enabled == true ? currentPolicy.PasswordVerifier : null,
                    currentPolicy?.Enabled == true ? currentPolicy.Iterations : 0);
            },
            cancellationToken);
    }
    /// <summary>
    /// Gives placeholder text for a blank value so the result message always reads as a full
    /// sentence.
    /// </summary>
    private static string Friendly(string? value)
        => string.IsNullOrWhiteSpace(value) ? "не задан" : value.Trim();

    /// <summary>
    /// Copies every field of the current options into a new settings object except
    /// KeepAwakeEnabled, which callers fill from the local store. PublishedSubnets is copied into a
    /// new list, so edits to the result do not change the current options.
    /// </summary>
    private static GatewayLocalSettings CreateCompleteSettings(GatewayOptions current) => new()
    {
        GatewayObjectName = current.GatewayObjectName,
        PublishedSubnet = current.PublishedSubnet,
        PublishedSubnets = current.PublishedSubnets.ToList(),
        AllowDiscoveryTraffic = current.AllowDiscoveryTraffic,
        AllowBroadcastTraffic = current.AllowBroadcastTraffic,
        AllowMulticastTraffic = current.AllowMulticastTraffic,
        LanProbeTarget = current.LanProbeTarget,
        LanInterfaceId = current.LanInterfaceId,
        LanTemporaryAddress = current.LanTemporaryAddress,
        LanTemporaryPrefixLength = current.LanTemporaryPrefixLength
    };

    /// <summary>
    /// Sends the network tools request to RunNetworkToolsAsync when one is present; otherwise runs
    /// a plain four-ping check of a single target.
    /// </summary>
    private async Task<(DeviceCommandResult Result, string Message)> RunDiagnosticPingAsync(
        DeviceCommandDto command,
        CancellationToken cancellationToken)
    {
        if (command.Arguments?.TryGetValue(
                "networkToolsRequest",
                out var networkToolsJson) == true)
            return await RunNetworkToolsAsync(command, networkToolsJson, cancellationToken);

        if (command.Arguments is not null && command.Arguments.TryGetValue("target", out var target) &&
            !string.IsNullOrWhiteSpace(target))
        {
            var access = _accessPermits;
            // With permits enabled, the target must be allowed for a valid session id in the
            // command; otherwise the ping is rejected before any packet is sent.
            if (access is { Enabled: true } &&
                (!TrySessionId(command, out var sessionId) || !access.IsEquipmentAllowed(sessionId, target)))
                return (DeviceCommandResult.Rejected, "Этот IP оборудования не разрешён текущим уровнем доступа.");
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                var replies = new List<System.Net.NetworkInformation.PingReply>();
                // Four pings are sent one after another with a 1500 ms timeout each. Cancellation
                // is checked only between pings, so a stop can wait for one ping to time out.
                for (var attempts = 0; attempts < 4; attempts++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    replies.Add(await ping.SendPingAsync(target, 1500));
                }
                // Only successful replies count. For example, replies of 10, 12, a timeout and 20
                // ms give 3/4 with min/avg/max 10/14/20; the average is truncated to whole
                // milliseconds.
                var successful = replies
                    .Where(reply => reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    .ToArray();
                // No replies still counts as a successful command, because the check itself ran;
                // only an exception from Ping reports Failed.
                if (successful.Length == 0)
                    return (DeviceCommandResult.Succeeded, $"Ping с Gateway до {target}: нет ответов.");
                return (DeviceCommandResult.Succeeded,
                    $"Ping с Gateway до {target}: получено {successful.Length}/4, min/avg/max {successful.Min(r => r.RoundtripTime)}/{(long)successful.Average(r => r.RoundtripTime)}/{successful.Max(r => r.RoundtripTime)} мс.");
            }
            catch (Exception ex)
            {
                return (DeviceCommandResult.Failed, $"Ping с Gateway не выполнен: {ex.Message}");
            }
        }

        return (DeviceCommandResult.Failed, "Не указан target.");
    }

    /// <summary>
    /// Checks the session, the targets and the route scope, then runs the requested tool: a
    /// background monitor that reports results over time, a background job returned as a snapshot,
    /// or a foreground run whose result is awaited.
    /// </summary>
    private async Task<(DeviceCommandResult Result, string Message)> RunNetworkToolsAsync(
        DeviceCommandDto command, string requestJson, CancellationToken cancellationToken)
    {
        // Parsing and target resolution run outside the try below. Their exceptions reach
        // HandleCommandAsync and are reported as Failed, not Rejected.
        var request = NetworkToolsWire.ParseRequest(requestJson);
        if (!TrySessionId(command, out var logicalSession))
            return (DeviceCommandResult.Rejected, "Для работы инструментов нужна действующая рабочая сессия.");
        var targets = NetworkToolsService.ResolveTargets(request);
        if (targets.Count == 0)
            return (DeviceCommandResult.Failed, "Не указан ни один IPv4 target.");
        if (_accessPermits is { Enabled: true } &&
            targets.Any(target => !_accessPermits.IsEquipmentAllowed(logicalSession, target.ToString())))
            return (DeviceCommandResult.Rejected, "В задаче есть адреса, не разрешённые текущим уровнем доступа.");
        try
        {
            string[]? connectedRoutes = null;
            // For more than one target, the targets must fall within the client's connected LAN
            // routes plus the published gateway routes. A range search then cannot reach networks
            // this client does not serve. If the local routes cannot be read, the request is
            // rejected.
            if (targets.Count > 1)
            {
                try { connectedRoutes = NetworkToolsService.ConnectedLanRoutes(); }
                catch (System.Net.NetworkInformation.NetworkInformationException ex)
                {
                    return (DeviceCommandResult.Rejected, $"Локальные маршруты Client временно недоступны: {ex.Message}");
                }
            }
            if (targets.Count > 1)
            {
                var configuration = _gatewayRuntimeConfigurations.FirstOrDefault()?.Current;
                var effectiveRoutes = configuration is null ? connectedRoutes! : connectedRoutes!
                    .Concat(GatewayPublishedRoutes.Get(configuration)).ToArray();
                if (!NetworkToolsService.WithinRoutes(targets, effectiveRoutes))
                    return (DeviceCommandResult.Rejected, "Для поиска диапазона выберите локальную или опубликованную сеть клиента.");
            }
            if (_accessPermits is { Enabled: true } &&
                (!TrySessionId(command, out logicalSession) ||
                 targets.Any(address => !_accessPermits.IsEquipmentAllowed(logicalSession, address.ToString()))))
                return (DeviceCommandResult.Rejected, "Проверка разрешена только для выбранных IP оборудования в действующей сессии.");
        }
        catch (ArgumentException ex)
        {
            return (DeviceCommandResult.Rejected, ex.Message);
        }

        var service = _networkTools.Service;
        // The monitor is keyed by the command id and tied to the session token. Each result it
        // produces is reported as a further result for the same command, with the state the
        // monitor gives. The first snapshot becomes this command's reply.
        if (request.Tool == NetworkToolType.BackgroundMonitor)
        {
            var deviceId = _identityProvider.GetIdentity().DeviceId;
            var snapshot = await _networkTools.Monitors.StartAsync(
                command.CommandId,
                request,
                AccessTokenFor(command),
                async (result, state, token) => await _client.ReportResultAsync(new CommandResultRequest(
                    command.CommandId,
                    deviceId,
                    state,
                    result.CapturedAtUtc,
                    NetworkToolsWire.SerializeResult(result)), token));
            return (DeviceCommandResult.Succeeded, NetworkToolsWire.SerializeResult(snapshot));
        }
        // Background mode starts a job through the static Start method with the session token and
        // returns its first snapshot. Foreground mode awaits the shared service with the linked
        // token from ExecuteCommandAsync.
        var result = request.Mode == NetworkToolsExecutionMode.Background
            ? NetworkToolsService.Start(command.CommandId, request, AccessTokenFor(command)).Snapshot
            : await service.RunAsync(request, cancellationToken);
        return (DeviceCommandResult.Succeeded, NetworkToolsWire.SerializeResult(result));
    }

    /// <summary>
    /// True only when the sessionId argument exists, parses as a Guid and is not Guid.Empty. On
    /// false, sessionId is Guid.Empty.
    /// </summary>
    private static bool TrySessionId(DeviceCommandDto command, out Guid sessionId)
    {
        sessionId = Guid.Empty;
        return command.Arguments?.TryGetValue("sessionId", out var value) == true &&
            Guid.TryParse(value, out sessionId) && sessionId != Guid.Empty;
    }

    /// <summary>
    /// Passes when there is no permit store or it is disabled. Otherwise the command needs a valid
    /// session id that the store currently allows.
    /// </summary>
    private bool HasCurrentAccessPermit(DeviceCommandDto command)
        => _accessPermits is null || !_accessPermits.Enabled ||
           (TrySessionId(command, out var sessionId) && _accessPermits.IsSessionAllowed(sessionId));

    /// <summary>
    /// Unlike the permit checks, this only needs the store to exist, not to be enabled. With no
    /// valid session id, CancellationToken.None is returned, so linked tokens depend only on the
    /// caller.
    /// </summary>
    private CancellationToken AccessTokenFor(DeviceCommandDto command)
        => _accessPermits is not null &&
           TrySessionId(command, out var sessionId)
            ? _accessPermits.SessionToken(sessionId)
            : CancellationToken.None;
}
