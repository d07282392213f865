using System.Threading;
using System.Threading.Tasks;

namespace PelroTro.Windows.Networking;

public interface IBatchPacketTunnelAdapter : IPacketTunnelAdapter
{
    Task WritePacketsAsync(IReadOnlyList<byte[]> packets, CancellationToken cancellationToken = default);
}
