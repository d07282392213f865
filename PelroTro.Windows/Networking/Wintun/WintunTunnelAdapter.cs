using System.ComponentModel;
using System.Runtime.InteropServices;
using PelroTro.Core.Configuration;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Transport.Overlay;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PelroTro.Windows.Networking.Wintun;

/// <summary>
/// Wintun-backed L3 adapter: creates the adapter and its packet session, gives it its address,
/// routes the configured subnet through it and carries IPv4 packets both ways.
/// </summary>
public sealed class WintunTunnelAdapter : IBatchPacketTunnelAdapter, IDisposable
{
    private const uint RingCapacity = 0x400000;
    private const string NatName = "PelroTroNat";
    private static readonly TimeSpan ReadWait = TimeSpan.FromMilliseconds(250);
    private readonly L3InterfaceOptions _options;
    private readonly OverlayTransportOptions _overlayOptions;
    private readonly IWintunRuntimeProbe _probe;
    private readonly IWindowsInterfaceConfigurator _interfaceConfigurator;
    private readonly IWindowsNatConfigurator _natConfigurator;
    private readonly ILogger<WintunTunnelAdapter> _logger;
    private readonly IDiagnosticEventSink? _diagnostics;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WintunNative? _native;
    private IntPtr _adapterHandle;
    private WintunPacketSession? _session;
    private string? _configuredCidr;
    private string? _routedCidr;
    private string? _lastError;

    public WintunTunnelAdapter(
        IOptions<L3InterfaceOptions> options,
        IOptions<OverlayTransportOptions> overlayOptions,
        IWintunRuntimeProbe probe,
        IWindowsInterfaceConfigurator interfaceConfigurator,
        IWindowsNatConfigurator natConfigurator,
        ILogger<WintunTunnelAdapter> logger,
        IDiagnosticEventSink? diagnostics = null)
    {
        _options = options.Value;
        _overlayOptions = overlayOptions.Value;
        _probe = probe;
        _interfaceConfigurator = interfaceConfigurator;
        _natConfigurator = natConfigurator;
        _logger = logger;
        _diagnostics = diagnostics;
    }

    public bool IsRunning => _session is { IsStarted: true };

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(_probe.Probe().IsReady);

    public Task<TunnelAdapterStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var probe = _probe.Probe();
        var status = IsRunning ? "адаптер запущен" : _lastError is null ? "адаптер остановлен" : "ошибка адаптера";
        return Task.FromResult(new TunnelAdapterStatus(
            probe.IsReady,
            _options.AdapterName,
            _options.LocalAddressCidr,
            status,
            _lastError ?? probe.Message));
    }

    public async Task ConfigureAsync(string cidr, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _configuredCidr = string.IsNullOrWhiteSpace(cidr) ? null : cidr.Trim();
            if (IsRunning)
            {
                await ApplyRouteAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (IsRunning)
            {
                return;
            }

            var probe = _probe.Probe();
            if (!probe.IsReady)
            {
                throw new InvalidOperationException(probe.Message);
            }

            try
            {
                _native = WintunNative.Load(_options);
                if (_options.CreateAdapterOnConnect)
                {
                    _adapterHandle = _native.CreateAdapter(_options.AdapterName, _options.TunnelType);
                    if (_adapterHandle == IntPtr.Zero)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), $"Не удалось создать адаптер Wintun «{_options.AdapterName}».");
                    }
                }

                if (_adapterHandle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Адаптер Wintun не создан: включите CreateAdapterOnConnect.");
                }

                _session = new WintunPacketSession(_native, _adapterHandle, RingCapacity);
                if (!_session.IsStarted)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось запустить сессию Wintun.");
                }

                if (_options.ConfigureAddressOnCreate)
                {
                    await _interfaceConfigurator.ConfigureAddressAsync(_options.AdapterName, _options.LocalAddressCidr, _options.Mtu, cancellationToken).ConfigureAwait(false);
                }

                if (_options.EnableGatewayNat)
                {
                    await _natConfigurator.EnsureGatewayNatAsync(_options.AdapterName, _options.LocalAddressCidr, NatName, cancellationToken).ConfigureAwait(false);
                }

                await ApplyRouteAsync(cancellationToken).ConfigureAwait(false);
                _lastError = null;
                _logger.LogInformation("Wintun adapter {Adapter} started with {Address}", _options.AdapterName, _options.LocalAddressCidr);
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                ModuleHealth.ReportOperation(_diagnostics, "L3", "wintun.start", ex);
                _logger.LogWarning(ex, "Wintun adapter {Adapter} failed to start", _options.AdapterName);
                await TearDownAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await TearDownAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask<byte[]?> ReadPacketAsync(CancellationToken cancellationToken = default)
    {
        var session = _session;
        if (session is null || !session.IsStarted)
        {
            await Task.Delay(ReadWait, cancellationToken).ConfigureAwait(false);
            return null;
        }

        try
        {
            var packet = session.TryReadPacket();
            if (packet is not null)
            {
                return Accept(packet);
            }

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            wait.CancelAfter(ReadWait);
            if (!await session.WaitForPacketAsync(wait.Token).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                return null;
            }

            packet = session.TryReadPacket();
            return packet is null ? null : Accept(packet);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (ObjectDisposedException) when (!ReferenceEquals(session, _session))
        {
            // The adapter stopped while this read was waiting.
            return null;
        }
    }

    public Task WritePacketAsync(byte[] packet, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var session = _session ?? throw new InvalidOperationException("Адаптер Wintun не запущен.");
        if (packet.Length > _overlayOptions.MaxPacketBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(packet), "IP-пакет больше допустимого размера.");
        }

        if (!session.TryWritePacket(packet))
        {
            // Ring full: the packet is dropped, as a congested link would.
            _logger.LogDebug("Wintun send ring full; packet of {Length} bytes dropped", packet.Length);
        }

        return Task.CompletedTask;
    }

    public async Task WritePacketsAsync(IReadOnlyList<byte[]> packets, CancellationToken cancellationToken = default)
    {
        foreach (var packet in packets)
        {
            await WritePacketAsync(packet, cancellationToken).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        TearDownAsync(CancellationToken.None).GetAwaiter().GetResult();
        _gate.Dispose();
    }

    private byte[]? Accept(byte[] packet) =>
        packet.Length >= 20 && packet[0] >> 4 == 4 ? packet : null;

    private async Task ApplyRouteAsync(CancellationToken cancellationToken)
    {
        if (!_options.ApplyRoutes || string.Equals(_routedCidr, _configuredCidr, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_routedCidr is not null)
        {
            await _interfaceConfigurator.RemoveRouteAsync(_options.AdapterName, _routedCidr, cancellationToken).ConfigureAwait(false);
            _routedCidr = null;
        }

        if (_configuredCidr is not null)
        {
            await _interfaceConfigurator.EnsureRouteAsync(_options.AdapterName, _configuredCidr, cancellationToken).ConfigureAwait(false);
            _routedCidr = _configuredCidr;
        }
    }

    private async Task TearDownAsync(CancellationToken cancellationToken)
    {
        var hadAdapter = _adapterHandle != IntPtr.Zero;
        try
        {
            if (_routedCidr is not null)
            {
                await _interfaceConfigurator.RemoveRouteAsync(_options.AdapterName, _routedCidr, cancellationToken).ConfigureAwait(false);
            }

            if (hadAdapter && _options.EnableGatewayNat)
            {
                await _natConfigurator.RemoveGatewayNatAsync(NatName, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Wintun adapter {Adapter} cleanup of routes failed", _options.AdapterName);
        }
        finally
        {
            _routedCidr = null;
            _session?.Dispose();
            _session = null;
            _native?.CloseAdapter(_adapterHandle);
            _adapterHandle = IntPtr.Zero;
            _native?.Dispose();
            _native = null;
        }
    }
}
