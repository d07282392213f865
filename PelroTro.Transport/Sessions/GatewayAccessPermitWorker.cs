/*
 * On a gateway, polls the control plane for the gateway's sessions about every five seconds and
 * hands them to GatewayAccessPermitStore, which renews or revokes each session's permit. It does
 * nothing when the store is disabled or the overlay packet pump is on. Each call is timed so the
 * store can subtract the round trip from the permit's remaining time.
 */
using PelroTro.Core.Identity;
using PelroTro.Transport.ControlPlane;
using PelroTro.Transport.Overlay;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;
using System.Diagnostics;

namespace PelroTro.Transport.Sessions;

public sealed class GatewayAccessPermitWorker : BackgroundService
{
    private IControlPlaneClient control; private IDeviceIdentityProvider identity; private GatewayAccessPermitStore permits; private ILogger<GatewayAccessPermitWorker> logger; private IOptions<OverlayTransportOptions>? overlayOptions;
    public GatewayAccessPermitWorker(IControlPlaneClient control, IDeviceIdentityProvider identity, GatewayAccessPermitStore permits, ILogger<GatewayAccessPermitWorker> logger, IOptions<OverlayTransportOptions>? overlayOptions = null) => (this.control, this.identity, this.permits, this.logger, this.overlayOptions) = (control, identity, permits, logger, overlayOptions);
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!permits.Enabled) return;
        if (overlayOptions?.Value.EnablePacketPump == true) return;
        // The gateway's own device id is both the query key and the id AcceptServerSessions
        // matches sessions against.
        string gateway = identity.GetIdentity().DeviceId;
        while (!stoppingToken.IsCancellationRequested)
        {
            // The linked source fires on stop or after 10 s, and WaitAsync ends the wait then even
            // if the client call ignores the token; on any failure the store is not updated and
            // entries lapse on their own timers.
            try { using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken); timeout.CancelAfter(TimeSpan.FromSeconds(10)); long started = Stopwatch.GetTimestamp(); IReadOnlyList<PelroTro.Protocol.Sessions.GatewaySessionDto> sessions = await control.GetGatewaySessionsAsync(gateway, timeout.Token).WaitAsync(timeout.Token); permits.AcceptServerSessions(gateway, sessions, Stopwatch.GetElapsedTime(started)); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception exception) { logger.LogWarning("Gateway access authority was not renewed: {Error}", exception.Message); }
            // A 5 s pause keeps renewals far inside the store's 120 s cap.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
    }
}
