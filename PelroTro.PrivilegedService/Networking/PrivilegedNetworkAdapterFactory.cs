/*
 * Builds the packet tunnel adapter for a privileged role: a Wintun adapter with fixed settings for
 * Client, or a WinDivert raw L3 adapter for Gateway that is built from the start request. Both
 * native DLLs are loaded from the trusted native root. Each Gateway adapter's live configuration
 * is kept in a weak table, so UpdateGatewayConfiguration can later push new request settings into
 * the same object that the adapter was built with.
 */
using System.Runtime.CompilerServices;
using PelroTro.Core.Configuration;
using PelroTro.Core.RawL3;
using PelroTro.Privileged;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Overlay;
using PelroTro.Windows.Networking;
using PelroTro.Windows.Networking.Wintun;
using PelroTro.Windows.Networking.WinDivert;
using PelroTro.Windows.Privileged;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.PrivilegedService.Networking;

public sealed class PrivilegedNetworkAdapterFactory : IPrivilegedNetworkAdapterFactory
{
    private readonly string _trustedNativeRoot;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IWindowsInterfaceConfigurator _interfaceConfigurator;
    /// <summary>
    /// Keys are compared by adapter reference. An entry does not keep its adapter alive and
    /// disappears once the adapter is collected.
    /// </summary>
    private readonly ConditionalWeakTable<IPacketTunnelAdapter,GatewayRuntimeConfiguration> _runtime = new();

    public PrivilegedNetworkAdapterFactory(
        string trustedNativeRoot,
        ILoggerFactory loggerFactory,
        IWindowsInterfaceConfigurator interfaceConfigurator)
    {
        _trustedNativeRoot = trustedNativeRoot;
        _loggerFactory = loggerFactory;
        _interfaceConfigurator = interfaceConfigurator;
    }

    public WintunRuntimeProbeResult ProbeWintun()
    {
        var path = Path.Combine(_trustedNativeRoot, "wintun.dll");
        // Only the DLL path is set; every other interface option keeps its default for the probe.
        return new WintunRuntimeProbe(Options.Create(new L3InterfaceOptions { WintunDllPath = path })).Probe();
    }

    public IPacketTunnelAdapter Create(PrivilegedRole role, NetworkStartRequest request)
    {
        if (role == PrivilegedRole.Client)
        {
            // The Client adapter ignores the request entirely; name, address, MTU and routing are
            // fixed here.
            var options = Options.Create(new L3InterfaceOptions
            {
                Backend = "Wintun", AdapterName = "PelroTro L3", TunnelType = "PelroTro",
                LocalAddressCidr = "100.64.0.2/30", Mtu = 1100, ApplyRoutes = true,
                CreateAdapterOnConnect = true, ConfigureAddressOnCreate = true,
                WintunDllPath = Path.Combine(_trustedNativeRoot, "wintun.dll"), EnableGatewayNat = false
            });
            return new WintunTunnelAdapter(
                options,
                Options.Create(new OverlayTransportOptions()),
                new WintunRuntimeProbe(options),
                _interfaceConfigurator,
                new NoopWindowsNatConfigurator(),
                _loggerFactory.CreateLogger<WintunTunnelAdapter>());
        }
        // Any role other than Client or Gateway is rejected before any Gateway objects are built.
        if (role != PrivilegedRole.Gateway) throw new UnauthorizedAccessException("Unknown network role.");

        var forwarder = Options.Create(new RawL3ForwarderOptions { Enabled = true, WinDivertDllPath = Path.Combine(_trustedNativeRoot, "WinDivert.dll") });
        var settings = new GatewayOptions
        {
            PublishedSubnet = request.Cidr,
            PublishedSubnets = request.PublishedRoutes?.ToList() ?? [request.Cidr],
            LanInterfaceId = request.LanInterfaceId,
            AllowBroadcastTraffic = request.AllowBroadcastTraffic,
            AllowMulticastTraffic = request.AllowMulticastTraffic
        };
        var live = new GatewayRuntimeConfiguration(Options.Create(settings));
        // The same NatTable instance is handed to both the translator and the adapter, so they
        // share NAT state.
        var nat = new NatTable();
        var adapter = new RawL3WinDivertAdapter(
            forwarder,
            new WinDivertSessionFactory(forwarder),
            new RawL3PacketTranslator(nat),
            nat,
            live,
            _loggerFactory.CreateLogger<RawL3WinDivertAdapter>());
        // Registers the adapter so later updates can find its configuration; Client adapters are
        // never added, so updating one throws.
        _runtime.Add(adapter, live);
        return adapter;
    }

    public void UpdateGatewayConfiguration(IPacketTunnelAdapter adapter, NetworkStartRequest request)
    {
        if (!_runtime.TryGetValue(adapter, out var configuration)) throw new InvalidOperationException("Adapter is not Gateway-owned.");
        // Maps the request exactly as Create does, including the single-Cidr fallback, onto the
        // configuration object that the adapter received.
        configuration.Apply(new GatewayLocalSettings
        {
            PublishedSubnet = request.Cidr,
            PublishedSubnets = request.PublishedRoutes?.ToList() ?? [request.Cidr],
            LanInterfaceId = request.LanInterfaceId,
            AllowBroadcastTraffic = request.AllowBroadcastTraffic,
            AllowMulticastTraffic = request.AllowMulticastTraffic
        });
    }
}
