/*
 * Applies route changes through the Windows interface configurator, always against the adapter
 * named in the L3 options.
 */
using System.Threading;
using System.Threading.Tasks;
using PelroTro.Core.Configuration;
using Microsoft.Extensions.Options;

namespace PelroTro.Windows.Networking;

public sealed class WindowsRouteManager : IRouteManager
{
    private readonly IWindowsInterfaceConfigurator _configurator;
    private readonly L3InterfaceOptions _options;

    public WindowsRouteManager(IOptions<L3InterfaceOptions> options, IWindowsInterfaceConfigurator configurator)
    {
        _configurator = configurator;
        // Both methods read the adapter name from this value, which is captured once at
        // construction.
        _options = options.Value;
    }

    public Task EnsureRouteAsync(string cidr, CancellationToken cancellationToken = default)
        => _configurator.EnsureRouteAsync(_options.AdapterName, cidr, cancellationToken);

    public Task RemoveRouteAsync(string cidr, CancellationToken cancellationToken = default)
        => _configurator.RemoveRouteAsync(_options.AdapterName, cidr, cancellationToken);
}
