using PelroTro.Core.Models;
using PelroTro.Core.Sessions;
using PelroTro.Protocol.Auth;
using PelroTro.Protocol.Control;
using PelroTro.Protocol.Sessions;

namespace PelroTro.Transport.ControlPlane;

/// <summary>
/// Демонстрационная реализация <see cref="IControlPlaneClient"/>:
/// возвращает фиксированные данные, сетевых запросов не выполняет.
/// </summary>
public sealed class StubControlPlaneClient : IControlPlaneClient
{
    /// <summary>
    /// Фиксированный идентификатор демонстрационного пользователя.
    /// </summary>
    private static readonly Guid DemoUserId =
        Guid.Parse("11111111-1111-1111-1111-111111111111");

    /// <summary>
    /// Фиксированный идентификатор демонстрационного Site.
    /// </summary>
    private static readonly Guid DemoSiteId =
        Guid.Parse("22222222-2222-2222-2222-222222222222");

    /// <summary>
    /// Заглушка входа: принимает любые учётные данные и возвращает
    /// демонстрационного пользователя.
    /// </summary>
    /// <param name="request">Учётные данные (сервером не проверяются).</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Ответ с демонстрационным jwt-токеном.</returns>
    public Task<LoginResponse> LoginAsync(
        LoginRequest request,
        CancellationToken cancellationToken = default)
    {
        var user = new UserAccount(DemoUserId, request.Login, "Демо-инженер");
        return Task.FromResult(new LoginResponse("stub-token", user));
    }

    /// <summary>
    /// Заглушка регистрации шлюза: всегда подтверждает регистрацию.
    /// </summary>
    /// <param name="request">Данные регистрации (сервером не проверяются).</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Положительный ответ на регистрацию.</returns>
    public Task<RegisterGatewayResponse> RegisterGatewayAsync(
        RegisterGatewayRequest request,
        CancellationToken cancellationToken = default)
    {
        var response = new RegisterGatewayResponse(
            DemoSiteId,
            request.GatewayId,
            true,
            "stub accepted");
        return Task.FromResult(response);
    }

    /// <summary>
    /// Заглушка heartbeat: всегда возвращает положительный ответ,
    /// обратного изменения роли нет.
    /// </summary>
    /// <param name="request">Данные heartbeat (сервером не проверяются).</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Положительный ответ без запроса смены роли.</returns>
    public Task<HeartbeatResponse> SendHeartbeatAsync(
        HeartbeatRequest request,
        CancellationToken cancellationToken = default)
    {
        var response = new HeartbeatResponse(
            request.NodeId,
            request.Role,
            DateTimeOffset.UtcNow,
            request.Status);
        return Task.FromResult(response);
    }

    /// <summary>
    /// Заглушка Engineer heartbeat: всегда подтверждает аутентификацию.
    /// </summary>
    public Task<EngineerHeartbeatResponse> SendEngineerHeartbeatAsync(
        EngineerHeartbeatRequest request,
        CancellationToken cancellationToken = default)
    {
        var response = new EngineerHeartbeatResponse(true, DemoUserId.ToString(), DateTimeOffset.UtcNow);
        return Task.FromResult(response);
    }

    /// <summary>
    /// Заглушка списка площадок: возвращает две демонстрационные
    /// площадки, одна в сети, другая нет.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Список демонстрационных площадок.</returns>
    public Task<IReadOnlyList<SiteStatusDto>> GetSitesAsync(
        CancellationToken cancellationToken = default)
    {
        var serviceAccess = new PublishedServiceDto(
            "Test S7",
            "10.10.20.10",
            102,
            "S7 TCP");

        var sites = new[]
        {
            new SiteStatusDto(
                DemoSiteId,
                "gateway-local",
                "000 000 001",
                "Demo PLC cabinet",
                true,
                [new PublishedRouteDto("192.168.1.0/24", "Demo LAN")],
                DateTimeOffset.UtcNow,
                LanProbeStatus.NotRun,
                PelroTro.Protocol.Control.TransportMode.Direct,
                CurrentSessionId: null,
                PublishedServices: []),
            new SiteStatusDto(
                Guid.Parse("33333333-3333-3333-3333-333333333333"),
                "gateway-offline",
                "000 000 002",
                "Test stand",
                false,
                [new PublishedRouteDto("10.10.20.0/24", "Test LAN")],
                DateTimeOffset.UtcNow.AddMinutes(-5),
                LanProbeStatus.NotRun,
                PelroTro.Protocol.Control.TransportMode.Direct,
                CurrentSessionId: null,
                PublishedServices: [serviceAccess]),
        };

        return Task.FromResult<IReadOnlyList<SiteStatusDto>>(sites);
    }

    /// <summary>
    /// Заглушка создания сеанса: возвращает активную Direct-сессию
    /// со сгенерированным идентификатором.
    /// </summary>
    /// <param name="request">Данные запроса (сервером не проверяются).</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Ответ с открытой демонстрационной сессией.</returns>
    public Task<CreateSessionResponse> CreateSessionAsync(
        CreateSessionRequest request,
        CancellationToken cancellationToken = default)
    {
        var response = new CreateSessionResponse(
            Guid.NewGuid(),
            SessionState.Active,
            PelroTro.Core.Models.TransportMode.Relay,
            request.GatewayId);
        return Task.FromResult(response);
    }

    /// <summary>
    /// Заглушка закрытия сеанса: всегда отвечает успешно.
    /// </summary>
    /// <param name="sessionId">
    /// Идентификатор сессии (сервером не проверяется).
    /// </param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Завершённая задача.</returns>
    public Task DisconnectSessionAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Заглушка телеметрии сеанса: данные отбрасываются.
    /// </summary>
    public Task SendSessionTelemetryAsync(
        Guid sessionId,
        SessionTelemetryRequest request,
        CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Заглушка отчёта о событии: отчёт отбрасывается.
    /// </summary>
    public Task ReportSessionEventAsync(
        Guid sessionId,
        SessionEventRequest request,
        CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<GatewaySessionDto>> GetGatewaySessionsAsync(
        string gatewayId,
        CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<GatewaySessionDto>>([]);

    /// <summary>
    /// Заглушка проверки связи: сервер всегда доступен.
    /// </summary>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Всегда <c>true</c>.</returns>
    public Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(true);
    }
}
