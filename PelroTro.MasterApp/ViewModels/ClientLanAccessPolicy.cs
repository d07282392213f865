namespace PelroTro.MasterApp.ViewModels;

/// <summary>Client LAN settings are managed only over an active connection to that same Client.</summary>
public static class ClientLanAccessPolicy
{
    /// <summary>
    /// A non-blank connected id is required, so two missing ids never count as the same Client. Ids
    /// compare ignoring case.
    /// </summary>
    public static bool CanManage(bool isConnected, string? connectedGatewayId, string? selectedGatewayId) =>
        isConnected &&
        !string.IsNullOrWhiteSpace(connectedGatewayId) &&
        string.Equals(connectedGatewayId, selectedGatewayId, StringComparison.OrdinalIgnoreCase);
}
