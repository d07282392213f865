/*
 * Polls the server every 30 seconds for a diagnostics request tied to the current active session,
 * builds a bundle for it and uploads it. The _pending field carries the last request id and bundle
 * path across ticks, so a later upload for the same request reuses the same file. The session is
 * checked again after each await, and failures are logged and retried on the next tick.
 */
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Core.Sessions;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Transport.Sessions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Diagnostics;

/// <summary>Отправляет диагностику по запросу engineer-а в текущем активном сеансе.</summary>
public sealed class EngineerDiagnosticRequestWorker(ISessionManager sessions, IDeviceIdentityProvider identities,
    IDiagnosticsBundleService bundles, HttpDiagnosticBundleClient client, IOptions<DiagnosticsOptions> options,
    ILogger<EngineerDiagnosticRequestWorker> logger) : BackgroundService
{
    /// <summary>
    /// Set when a bundle is built for a request and cleared when the server has no pending request;
    /// only this loop reads or writes it.
    /// </summary>
    private (string RequestKey, string FilePath)? _pending;

    /// <summary>Периодически проверяет сервер, пока сеанс остаётся активным.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            if (!options.Value.Enabled || !options.Value.UploadEnabled || !options.Value.BundleUploadEnabled) continue;
            var session = sessions.CurrentSession;
            if (session is not { State: SessionState.Active }) continue;
            using var operationCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            try
            {
                // Each tick is capped at two minutes and also stops with the service; hitting the
                // two-minute cap surfaces as an exception that is logged below.
                operationCts.CancelAfter(TimeSpan.FromMinutes(2));
                var request = await client.GetPendingRequestAsync(session.Id, operationCts.Token);
                if (request == null) { _pending = null; continue; }
                // The session may end or change while the request is awaited, so the check is
                // repeated against the session id captured at the start of the tick.
                if (!IsActive(session.Id)) continue;
                // A new bundle is built when none is pending, when the request id differs, or when
                // the earlier file is gone; otherwise the previous file is uploaded again.
                if (_pending is not (var key, var path) || key != request.Value.RequestId || !File.Exists(path))
                {
                    var identity = identities.GetIdentity();
                    var bundle = await bundles.CreateBundleAsync(new DiagnosticsBundleRequest("master", identity.DisplayId, identity.DeviceId, null,
                        session.Id.ToString("D"), null, "server_requested"), operationCts.Token);
                    _pending = (request.Value.RequestId, bundle.FilePath);
                }
                if (IsActive(session.Id)) await client.UploadAsync(_pending.Value.FilePath, request, operationCts.Token);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // Exceptions are swallowed only while the service runs; once stopping is requested
                // they propagate and end ExecuteAsync.
                logger.LogWarning(ex, "Requested diagnostics not delivered. SessionId={SessionId}; ErrorType={ErrorType}", session.Id, ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// True only if the current session is active and is still the one the tick started with.
    /// </summary>
    private bool IsActive(Guid sessionId)
    {
        var session = sessions.CurrentSession;
        return session is { State: SessionState.Active } && session.Id == sessionId;
    }
}
