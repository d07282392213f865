using System.Threading;
using System.Threading.Tasks;

namespace PelroTro.Windows.Networking;

public interface ITunnelAdapter
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);

    Task<TunnelAdapterStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    Task ConfigureAsync(string cidr, CancellationToken cancellationToken = default);

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
