/*
 * Contract for probing an IP address: ping and TCP port checks, each bounded by a caller-supplied
 * millisecond timeout and cancellation, plus name resolution returning a string.
 */
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using PelroTro.Protocol.Commands;

namespace PelroTro.Transport.Diagnostics;

public interface INetworkToolsProbe
{
    Task<NetworkToolsProbeResult> PingAsync(IPAddress address, int timeoutMilliseconds, CancellationToken cancellationToken);
    Task<NetworkToolsProbeResult> TcpAsync(IPAddress address, int port, int timeoutMilliseconds, CancellationToken cancellationToken);
    Task<string> ResolveNameAsync(IPAddress address, CancellationToken cancellationToken);
}
