using System.Threading;
using System.Threading.Tasks;

namespace PelroTro.Windows.Networking;

/// <summary>A tunnel adapter that carries IPv4 packets: null from a read means none is waiting.</summary>
public interface IPacketTunnelAdapter : ITunnelAdapter
{
    ValueTask<byte[]?> ReadPacketAsync(CancellationToken cancellationToken = default);

    Task WritePacketAsync(byte[] packet, CancellationToken cancellationToken = default);
}
