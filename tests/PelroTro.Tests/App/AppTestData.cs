using PelroTro.MasterApp.ViewModels;
using PelroTro.Protocol.Control;

namespace PelroTro.Tests.App;

internal static class AppTestData
{
    public static SiteStatusDto Site(
        string gatewayId = "gw_site1",
        bool online = true,
        string networkStatus = "Ready",
        string? networkErrorCode = null,
        bool fallback = false,
        bool requiresReboot = false,
        string? agentVersion = "1.0.0",
        IReadOnlyList<string>? capabilities = null,
        params string[] routes) =>
        new(
            Guid.Parse("6f0d7a52-8a64-4a55-9a4b-3d2a0c1f0001"),
            gatewayId,
            "123 456 789",
            "Котельная",
            online,
            (routes.Length == 0 ? ["192.168.1.0/24"] : routes).Select(route => new PublishedRouteDto(route)).ToArray(),
            new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero),
            LanProbeStatus.Healthy,
            TransportMode.Relay,
            LanProbeTarget: "192.168.1.20",
            LanProbeLatencyMs: 12,
            NetworkStatus: networkStatus,
            NetworkErrorCode: networkErrorCode,
            NetworkErrorMessage: networkErrorCode is null ? null : "WinDivert не запустился",
            NetworkFallbackActive: fallback,
            NetworkRequiresReboot: requiresReboot,
            AgentVersion: agentVersion,
            Capabilities: capabilities);

    public static SiteItemViewModel Item(SiteStatusDto dto, string localName = "", bool favorite = false, string thisComputer = "gw_engineer") =>
        new(dto, localName, favorite, null, null, thisComputer);
}
