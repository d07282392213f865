/*
 * Picks and builds the tunnel adapter backend named by the L3 interface options, so callers only
 * ever see ITunnelAdapter. The factory holds every dependency the Wintun and WinDivert backends
 * need and hands each backend only its own subset. Each Create call returns a new adapter
 * instance.
 */
using PelroTro.Core.Configuration;
using PelroTro.Core.RawL3;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.Overlay;
using PelroTro.Windows.Networking.Wintun;
using PelroTro.Windows.Networking.WinDivert;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Windows.Networking;

/// <summary>
/// Builds the configured Windows adapter backend behind a stable interface contract.
/// </summary>
public sealed class TunnelAdapterFactory
{
    private readonly IOptions<L3InterfaceOptions> _options;
    private readonly IOptions<OverlayTransportOptions> _overlayOptions;
    private readonly IOptions<RawL3ForwarderOptions> _rawOptions;
    private readonly IWintunRuntimeProbe _wintunRuntimeProbe;
    private readonly IWindowsInterfaceConfigurator _interfaceConfigurator;
    private readonly IWindowsNatConfigurator _natConfigurator;
    private readonly IWinDivertSessionFactory _winDivertSessionFactory;
    private readonly RawL3PacketTranslator _rawTranslator;
    private readonly NatTable _natTable;
    private readonly IGatewayRuntimeConfiguration _gatewayRuntimeConfiguration;
    /// <summary>
    /// The loggers are typed to the adapter classes, so each backend logs under its own category.
    /// </summary>
    private readonly ILogger<WintunTunnelAdapter> _wintunLogger;
    private readonly ILogger<RawL3WinDivertAdapter> _rawLogger;

    public TunnelAdapterFactory(
        IOptions<L3InterfaceOptions> options,
        IOptions<OverlayTransportOptions> overlayOptions,
        IOptions<RawL3ForwarderOptions> rawOptions,
        IWintunRuntimeProbe wintunRuntimeProbe,
        IWindowsInterfaceConfigurator interfaceConfigurator,
        IWindowsNatConfigurator natConfigurator,
        IWinDivertSessionFactory winDivertSessionFactory,
        RawL3PacketTranslator rawTranslator,
        NatTable natTable,
        IGatewayRuntimeConfiguration gatewayRuntimeConfiguration,
        ILogger<WintunTunnelAdapter> wintunLogger,
        ILogger<RawL3WinDivertAdapter> rawLogger)
    {
        _options = options;
        _overlayOptions = overlayOptions;
        _rawOptions = rawOptions;
        _wintunRuntimeProbe = wintunRuntimeProbe;
        _interfaceConfigurator = interfaceConfigurator;
        _natConfigurator = natConfigurator;
        _winDivertSessionFactory = winDivertSessionFactory;
        _rawTranslator = rawTranslator;
        _natTable = natTable;
        _gatewayRuntimeConfiguration = gatewayRuntimeConfiguration;
        _wintunLogger = wintunLogger;
        _rawLogger = rawLogger;
    }

    /// <summary>
    /// Backend names match without regard to case, so "wintun" or "WINTUN" yields the Wintun
    /// adapter and "rawl3windivert" yields the WinDivert adapter. Any other value, including null
    /// or empty, falls through to the stub, so a misspelled name produces a stub rather than an
    /// error.
    /// </summary>
    public ITunnelAdapter Create()
    {
        // The Wintun adapter receives the options wrappers rather than their values, and its final
        // constructor argument is passed as null.
        return string.Equals(_options.Value.Backend, "Wintun", StringComparison.OrdinalIgnoreCase)
            ? new WintunTunnelAdapter(
                _options,
                _overlayOptions,
                _wintunRuntimeProbe,
                _interfaceConfigurator,
                _natConfigurator,
                _wintunLogger,
                null)
            : string.Equals(_options.Value.Backend, "RawL3WinDivert", StringComparison.OrdinalIgnoreCase)
            ? new RawL3WinDivertAdapter(
                _rawOptions,
                _winDivertSessionFactory,
                _rawTranslator,
                _natTable,
                _gatewayRuntimeConfiguration,
                _rawLogger)
                : new StubTunnelAdapter(_options);
    }
}
