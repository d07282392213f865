using Microsoft.Extensions.Logging;

namespace PelroTro.Transport.Relay;

/// <summary>
/// Отдельного relay-транспорта в продукте нет: пакеты идут через overlay (UDP data plane или WebSocket).
/// Запуск сообщает, что relay недоступен; остановка ничего не держит и поэтому всегда завершается.
/// </summary>
public sealed class StubRelayTransport : IRelayTransport
{
    private readonly ILogger<StubRelayTransport>? _logger;

    public StubRelayTransport(ILogger<StubRelayTransport>? logger = null)
    {
        _logger = logger;
    }

    public Task StartAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        _logger?.LogInformation("Relay transport is not available. SessionId={SessionId}", sessionId);
        // The failure comes back as a faulted task rather than a synchronous throw, so it surfaces
        // where the caller awaits.
        return Task.FromException(new NotSupportedException("Relay-транспорт недоступен в этой версии: используйте overlay-туннель."));
    }

    /// <summary>
    /// Succeeds whether or not StartAsync was called or failed.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}
