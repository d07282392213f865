/*
 * Placeholder adapter that creates no network device. Its availability follows the
 * EnableManagedStub option, and the only state it keeps is the last CIDR passed to ConfigureAsync,
 * which switches the status text it reports.
 */
using System.Threading;
using System.Threading.Tasks;
using PelroTro.Core.Configuration;
using Microsoft.Extensions.Options;

namespace PelroTro.Windows.Networking;

public sealed class StubTunnelAdapter : ITunnelAdapter
{
    private readonly L3InterfaceOptions _options;
    /// <summary>
    /// Null until ConfigureAsync runs; GetStatusAsync picks its status text from whether this is
    /// set.
    /// </summary>
    private string? _configuredCidr;

    public StubTunnelAdapter(IOptions<L3InterfaceOptions> options)
    {
        _options = options.Value;
    }

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(_options.EnableManagedStub);

    /// <summary>
    /// The adapter name and address come from options, not from the configured CIDR.
    /// </summary>
    public Task<TunnelAdapterStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new TunnelAdapterStatus(
            _options.EnableManagedStub,
            _options.AdapterName,
            _options.LocalAddressCidr,
            _configuredCidr is null ? "заглушка готова" : "заглушка настроена",
            "Текущий этап не создаёт реальный TUN/TAP-адаптер и не меняет маршруты Windows."));

    public Task ConfigureAsync(string cidr, CancellationToken cancellationToken = default)
    {
        _configuredCidr = cidr;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Start and stop do nothing, so they may be called in any order or repeatedly.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
