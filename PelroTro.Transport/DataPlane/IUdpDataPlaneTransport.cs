/*
 * Declares the UDP data-plane transport for IPv4 packets. It starts with a session context and
 * sends single packets with a priority that defaults to Data, reporting the result as a bool. It
 * receives one packet or a batch capped by maxPackets, exposes statistics, stops, and is
 * disposable asynchronously.
 */
using PelroTro.Transport.Diagnostics;

namespace PelroTro.Transport.DataPlane;

public interface IUdpDataPlaneTransport : IAsyncDisposable
{
    Task StartAsync(UdpDataPlaneSessionContext context, CancellationToken cancellationToken = default);

    ValueTask<bool> SendIpv4Async(
        byte[] packet,
        UdpSendPriority priority = UdpSendPriority.Data,
        CancellationToken cancellationToken = default);

    ValueTask<byte[]> ReceiveIpv4Async(CancellationToken cancellationToken = default);

    ValueTask<IReadOnlyList<byte[]>> ReceiveIpv4BatchAsync(
        int maxPackets,
        CancellationToken cancellationToken = default);

    UdpDataPlaneStats GetStats();

    Task StopAsync();
}
