using PelroTro.Privileged;
using PelroTro.Windows.Networking;
using PelroTro.Windows.Networking.Wintun;
using PelroTro.Windows.Privileged;

namespace PelroTro.PrivilegedService.Networking;

/// <summary>Builds the native adapter of a network lease: Wintun for <see cref="PrivilegedRole.Client"/>, WinDivert for Gateway.</summary>
public interface IPrivilegedNetworkAdapterFactory
{
    WintunRuntimeProbeResult ProbeWintun();

    IPacketTunnelAdapter Create(PrivilegedRole role, NetworkStartRequest request);

    void UpdateGatewayConfiguration(IPacketTunnelAdapter adapter, NetworkStartRequest request);
}
