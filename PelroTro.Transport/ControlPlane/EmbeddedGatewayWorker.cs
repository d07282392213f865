/*
 * Background service that, when enabled, registers this machine as a gateway with the control
 * plane and then sends a heartbeat every 10 seconds. Each heartbeat carries LAN probe results and
 * the current transport health snapshot. The `_registered` flag drives re-registration: it is
 * false at start, after any failed iteration, after a rejected registration, and when a heartbeat
 * reply asks for it. FailureBackoffState chooses the wait and the log suppression after failures.
 * The published subnet and the probe target prefer options values and fall back to runtime
 * configuration.
 */
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Core.Versioning;
using PelroTro.Diagnostics.Network;
using PelroTro.Protocol.Control;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Overlay;
using PelroTro.Transport.Runtime;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.ControlPlane;

public sealed class EmbeddedGatewayWorker : BackgroundService
{
    private readonly IDeviceIdentityProvider _identityProvider;
    private readonly IControlPlaneClient _controlPlaneClient;
    private readonly ILanProbeService _lanProbeService;
    private readonly IGatewayRuntimeConfiguration _gatewayRuntimeConfiguration;
    private readonly INetworkTransportHealthStore _networkHealthStore;
    private readonly IOptions<EngineerGatewayOptions> _options;
    private readonly ILogger<EmbeddedGatewayWorker> _logger;
    /// <summary>
    /// Written by registration, failures and heartbeat replies, all from within the ExecuteAsync
    /// loop.
    /// </summary>
    private bool _registered;

    public EmbeddedGatewayWorker(
        IDeviceIdentityProvider identityProvider,
        IControlPlaneClient controlPlaneClient,
        ILanProbeService lanProbeService,
        IGatewayRuntimeConfiguration gatewayRuntimeConfiguration,
        INetworkTransportHealthStore networkHealthStore,
        IOptions<EngineerGatewayOptions> engineerGatewayOptions,
        ILogger<EmbeddedGatewayWorker> logger)
    {
        _identityProvider = identityProvider;
        _controlPlaneClient = controlPlaneClient;
        _lanProbeService = lanProbeService;
        _gatewayRuntimeConfiguration = gatewayRuntimeConfiguration;
        _networkHealthStore = networkHealthStore;
        _options = engineerGatewayOptions;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Returning here ends this worker's work for the process lifetime; the options are not
        // checked again.
        if (!_options.Value.Enabled)
        {
            _logger.LogInformation("Embedded Gateway worker disabled.");
            return;
        }

        // The identity is read once, and the same value is used for every registration and
        // heartbeat until the service restarts.
        var identity = _identityProvider.GetIdentity();
        _logger.LogInformation(
            "Embedded Gateway worker started. DeviceId={DeviceId}; DisplayId={DisplayId}; Machine={Machine}",
            identity.DeviceId,
            identity.DisplayId,
            identity.MachineName);

        var regularDelay = TimeSpan.FromSeconds(10);
        // The state object receives the 10-second regular delay plus one- and five-minute spans.
        // It returns the delay after a failure and decides whether that failure is logged.
        var failureBackoff = new FailureBackoffState(regularDelay, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5));
        while (!stoppingToken.IsCancellationRequested)
        {
            // Every iteration starts with the regular 10-second delay; only the failure branch
            // replaces it.
            var nextDelay = regularDelay;
            try
            {
                // A rejected registration does not throw, so the heartbeat is still sent.
                // `_registered` stays false, so registration is attempted again on the next
                // iteration.
                if (!_registered)
                    await RegisterAsync(identity, stoppingToken);
                await SendHeartbeatAsync(identity, stoppingToken);
                // A non-null result marks a recovery after earlier failures and carries their
                // counts for the log.
                if (failureBackoff.RecordSuccess() is { } recovery)
                {
                    _logger.LogInformation(
                        "Embedded Gateway connection recovered. Failures={Failures}; Suppressed={Suppressed}",
                        recovery.ConsecutiveFailures,
                        recovery.SuppressedFailures);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Cancellation caused by shutdown is rethrown so it skips the backoff and the
                // warning log.
                throw;
            }
            catch (Exception exception)
            {
                // Any exception, from either registration or heartbeat, forces a full
                // re-registration on the next iteration.
                _registered = false;
                // Repeated failures may be counted without being logged. The counts reported later
                // include the suppressed ones.
                var failure = failureBackoff.RecordFailure(DateTimeOffset.UtcNow);
                nextDelay = failure.RetryDelay;
                if (failure.ShouldLog)
                {
                    _logger.LogWarning(
                        exception,
                        "Embedded Gateway iteration failed. RetrySeconds={RetrySeconds}; ConsecutiveFailures={Failures}; SuppressedSincePreviousLog={Suppressed}",
                        failure.RetryDelay.TotalSeconds,
                        failure.ConsecutiveFailures,
                        failure.SuppressedFailures);
                }
            }

            // On shutdown this delay throws OperationCanceledException, which ends the loop.
            await Task.Delay(nextDelay, stoppingToken);
        }
    }

    private async Task RegisterAsync(DeviceIdentity identity, CancellationToken cancellationToken)
    {
        var options = _options.Value;
        // A blank ObjectName falls back to a localized label containing the machine name.
        var objectName = string.IsNullOrWhiteSpace(options.ObjectName)
            ? "Этот компьютер (" + identity.MachineName + ")"
            : options.ObjectName;

        // A request factory is passed instead of a built request, so a publisher may rebuild the
        // request and pick up the current subnet.
        var response = await GatewayRegistrationPublication.PublishAsync(
            _controlPlaneClient,
            () =>
            {
                var subnet = ResolvePublishedSubnet();
                // A blank subnet publishes an empty route list rather than a route with an empty
                // prefix.
                var routes = string.IsNullOrWhiteSpace(subnet)
                    ? Array.Empty<PublishedRouteDto>()
                    : [new PublishedRouteDto(subnet, "Engineer embedded Gateway LAN")];
                return new RegisterGatewayRequest(
                    identity.DeviceId,
                    identity.DisplayId,
                    objectName,
                    routes,
                    BuildVersion.Current,
                    [
                        "registration",
                        "heartbeat",
                        "embedded-gateway",
                        "overlay-l3",
                        "udp-data-plane-v1",
                        "commands"
                    ]);
            },
            cancellationToken);

        // A rejection leaves the flag false. The retry then happens after the regular 10 seconds,
        // without backoff, because no exception was raised.
        _registered = response.Accepted;
        _logger.LogInformation(
            "Embedded Gateway registration finished. Accepted={Accepted}; SiteId={SiteId}; Message={Message}",
            response.Accepted,
            response.SiteId,
            response.Message);
    }

    private async Task SendHeartbeatAsync(DeviceIdentity identity, CancellationToken cancellationToken)
    {
        // The target is resolved on every heartbeat, so configuration changes take effect on the
        // next iteration.
        var lanProbeTarget = ResolveLanProbeTarget();
        var heartbeat = await _lanProbeService.ProbeAsync(lanProbeTarget, cancellationToken);
        // The health snapshot is read once, so every network field sent in one heartbeat comes
        // from the same object.
        var transportHealth = _networkHealthStore.Current;
        var response = await _controlPlaneClient.SendHeartbeatAsync(
            new HeartbeatRequest(
                identity.DeviceId,
                NodeRole.Gateway,
                DateTimeOffset.UtcNow,
                CurrentSessionId: null,
                Status: NodeConnectionStatus.Online,
                LanStatus: heartbeat.Status,
                LanProbeTarget: heartbeat.Target,
                LanProbeCheckedAtUtc: heartbeat.CheckedAtUtc,
                LanProbeLatencyMs: heartbeat.LatencyMs,
                LanProbeError: heartbeat.ErrorMessage,
                NetworkStatus: transportHealth.Status,
                NetworkErrorCode: transportHealth.ErrorCode,
                NetworkErrorStage: transportHealth.Stage,
                NetworkErrorMessage: transportHealth.UserMessage,
                NetworkErrorDetails: transportHealth.TechnicalDetails,
                NetworkErrorAtUtc: transportHealth.OccurredAtUtc,
                NetworkFallbackActive: transportHealth.FallbackActive,
                NetworkRequiresRestart: transportHealth.RequiresApplicationRestart,
                NetworkRequiresReboot: transportHealth.RequiresComputerRestart),
            cancellationToken);

        // Only the flag is cleared here. The actual registration happens at the start of the next
        // iteration, about 10 seconds later.
        if (response.NeedRegister)
        {
            _registered = false;
        }
    }

    /// <summary>
    /// A non-blank option value wins; otherwise the runtime configuration value is returned as is,
    /// even if it is blank.
    /// </summary>
    private string ResolvePublishedSubnet()
    {
        if (!string.IsNullOrWhiteSpace(_options.Value.PublishedSubnet))
        {
            return _options.Value.PublishedSubnet;
        }

        return _gatewayRuntimeConfiguration.Current.PublishedSubnet;
    }

    /// <summary>
    /// Same precedence as the subnet: a non-blank option value first, then the runtime
    /// configuration.
    /// </summary>
    private string ResolveLanProbeTarget()
    {
        if (!string.IsNullOrWhiteSpace(_options.Value.LanProbeTarget))
        {
            return _options.Value.LanProbeTarget;
        }

        return _gatewayRuntimeConfiguration.Current.LanProbeTarget;
    }
}
