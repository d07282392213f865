using System.Diagnostics;
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Core.Sessions;
using PelroTro.Protocol.Sessions;
using PelroTro.Transport.ControlPlane;
using PelroTro.Transport.DataPlane;
using PelroTro.Transport.Sessions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Overlay;

/// <summary>
/// Gateway packet loop of this computer (embedded Gateway): polls the server for the sessions
/// engineers opened to it, renews their access permits and UDP credentials, and runs one packet
/// loop per active session through <see cref="GatewayOverlayPacketHandler"/>.
/// </summary>
public sealed class GatewayOverlayWorker : BackgroundService
{
    /// <summary>
    /// Server polling interval. It is also the pause after a failed refresh, so a session ended on
    /// the server stops within roughly one interval plus the request time.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private readonly IControlPlaneClient _controlPlaneClient;
    private readonly IDeviceIdentityProvider _identityProvider;
    private readonly GatewayOverlayPacketHandler _handler;
    private readonly IUdpSessionCredentialStore _credentials;
    private readonly IOptions<OverlayTransportOptions> _overlayOptions;
    private readonly IOptions<EngineerGatewayOptions> _gatewayOptions;
    private readonly ILogger<GatewayOverlayWorker> _logger;
    private readonly GatewayAccessPermitStore? _accessPermits;
    private readonly Dictionary<Guid, SessionLoop> _sessions = [];

    public GatewayOverlayWorker(
        IControlPlaneClient controlPlaneClient,
        IDeviceIdentityProvider identityProvider,
        GatewayOverlayPacketHandler handler,
        IUdpSessionCredentialStore credentials,
        IOptions<OverlayTransportOptions> overlayOptions,
        IOptions<EngineerGatewayOptions> gatewayOptions,
        ILogger<GatewayOverlayWorker> logger,
        GatewayAccessPermitStore? accessPermits = null)
    {
        _controlPlaneClient = controlPlaneClient;
        _identityProvider = identityProvider;
        _handler = handler;
        _credentials = credentials;
        _overlayOptions = overlayOptions;
        _gatewayOptions = gatewayOptions;
        _logger = logger;
        _accessPermits = accessPermits;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Both the embedded Gateway and the packet pump must be enabled; otherwise the worker
        // returns at once and no session is ever started.
        if (!_gatewayOptions.Value.Enabled || !_overlayOptions.Value.EnablePacketPump)
        {
            _logger.LogInformation(
                "Gateway overlay worker disabled. EmbeddedGateway={Enabled}; PacketPump={PacketPump}",
                _gatewayOptions.Value.Enabled,
                _overlayOptions.Value.EnablePacketPump);
            return;
        }

        var gatewayId = _identityProvider.GetIdentity().DeviceId;
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The 10-second limit covers only the server call. ApplySessionsAsync gets the
                    // bare stopping token, so starting or stopping sessions is never cut short by
                    // this timeout.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    var started = Stopwatch.GetTimestamp();
                    var sessions = await _controlPlaneClient.GetGatewaySessionsAsync(gatewayId, timeout.Token);
                    // The elapsed request time goes to the permit store together with the server's
                    // session list.
                    _accessPermits?.AcceptServerSessions(gatewayId, sessions, Stopwatch.GetElapsedTime(started));
                    await ApplySessionsAsync(gatewayId, sessions, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception)
                {
                    _logger.LogWarning("Gateway overlay sessions were not refreshed: {Error}", exception.Message);
                }

                await Task.Delay(PollInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            // This runs on every exit path. The keys are copied because StopSessionAsync removes
            // entries while the loop walks them.
            foreach (var sessionId in _sessions.Keys.ToArray())
            {
                await StopSessionAsync(sessionId, gatewayId, "worker stopped");
            }
        }
    }

    private async Task ApplySessionsAsync(string gatewayId, IReadOnlyList<GatewaySessionDto> sessions, CancellationToken stoppingToken)
    {
        // Only Active sessions addressed to this Gateway id are kept, compared ordinally.
        var active = sessions
            .Where(session => session.State == SessionState.Active && string.Equals(session.GatewayId, gatewayId, StringComparison.Ordinal))
            .ToArray();
        foreach (var session in active)
        {
            // Expired credentials are not stored. Rejected ones are logged, and the session's
            // packet loops are still started.
            if (session.UdpDataPlane is { } udp && udp.ExpiresAtUtc > DateTimeOffset.UtcNow)
            {
                try
                {
                    _credentials.Set(session.SessionId, UdpEndpointRole.Client, udp);
                }
                catch (Exception exception) when (exception is InvalidOperationException or FormatException or ArgumentException)
                {
                    _logger.LogWarning("UDP credentials of session {SessionId} rejected: {Error}", session.SessionId, exception.Message);
                }
            }

            // A session whose loops ended because its lifetime was cancelled, for instance by its
            // permit token, is awaited and removed here once the permit store allows it again, so
            // the check below starts fresh loops. Without a permit store such a session stays
            // stopped until the server ends it.
            if (_sessions.TryGetValue(session.SessionId, out var ended)
                && ended.Lifetime.IsCancellationRequested
                && _accessPermits?.IsSessionAllowed(session.SessionId) == true)
            {
                _sessions.Remove(session.SessionId);
                await Task.WhenAll(ended.Loops);
                ended.Lifetime.Dispose();
            }

            if (!_sessions.ContainsKey(session.SessionId))
            {
                // In TransparentL3 mode the adapter is started again for every new session; a
                // failure there only switches the pipeline to PacketBridge.
                if (_overlayOptions.Value.GatewayMode == OverlayGatewayMode.TransparentL3)
                {
                    await _handler.StartL3AdapterAsync(stoppingToken);
                }

                _sessions[session.SessionId] = StartSession(session.SessionId, gatewayId, stoppingToken);
                _logger.LogInformation(
                    "Gateway overlay session started. SessionId={SessionId}; Engineer={Engineer}",
                    session.SessionId,
                    session.MasterDisplayId ?? session.MasterDeviceId);
            }
        }

        // Sessions missing from the active list are stopped. The keys are copied first because
        // StopSessionAsync removes entries.
        foreach (var sessionId in _sessions.Keys.Where(id => active.All(session => session.SessionId != id)).ToArray())
        {
            await StopSessionAsync(sessionId, gatewayId, "session ended on server");
        }
    }

    private SessionLoop StartSession(Guid sessionId, string gatewayId, CancellationToken stoppingToken)
    {
        // Cancelling either the worker's stopping token or the session's permit token ends all
        // loops of this session.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            stoppingToken,
            _accessPermits?.SessionToken(sessionId) ?? CancellationToken.None);
        var token = lifetime.Token;
        var loops = new List<Task>
        {
            RunLoopAsync(sessionId, "master", token, async () => await _handler.ProcessMasterPacketsAsync(sessionId, gatewayId, token) > 0),
            RunLoopAsync(sessionId, "drain", token, async () => await _handler.DrainToMasterAsync(sessionId, gatewayId, token) > 0)
        };
        if (_overlayOptions.Value.GatewayMode == OverlayGatewayMode.TransparentL3)
        {
            // The LAN capture loop exists only in TransparentL3 mode; otherwise the LAN handlers'
            // responses arrive through the drain loop.
            loops.Add(RunLoopAsync(sessionId, "lan", token, () => _handler.ForwardLanPacketAsync(sessionId, gatewayId, token)));
        }

        return new SessionLoop(lifetime, loops.ToArray());
    }

    private async Task RunLoopAsync(Guid sessionId, string name, CancellationToken cancellationToken, Func<Task<bool>> iteration)
    {
        // Yielding first lets RunLoopAsync return its task at once, so StartSession does not run a
        // first iteration on the poll thread.
        await Task.Yield();
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // An iteration returning false means idle and waits 10 ms; true loops again
                // immediately.
                if (!await iteration())
                {
                    await Task.Delay(10, cancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Gateway overlay {Loop} loop failed. SessionId={SessionId}", name, sessionId);
                try
                {
                    await Task.Delay(500, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    private async Task StopSessionAsync(Guid sessionId, string gatewayId, string reason)
    {
        if (!_sessions.Remove(sessionId, out var loop))
        {
            return;
        }

        // The loops are awaited before the token source is disposed, and credentials and the
        // transport session are closed only after that, so no loop is still sending into a closed
        // session.
        loop.Lifetime.Cancel();
        await Task.WhenAll(loop.Loops);
        loop.Lifetime.Dispose();
        _credentials.Remove(sessionId);
        await _handler.CloseSessionAsync(sessionId, gatewayId, reason);
        _logger.LogInformation("Gateway overlay session stopped. SessionId={SessionId}; Reason={Reason}", sessionId, reason);
    }

    private sealed record SessionLoop(CancellationTokenSource Lifetime, Task[] Loops);
}
