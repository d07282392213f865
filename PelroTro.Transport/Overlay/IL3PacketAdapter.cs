/*
 * Contracts for a layer-3 packet adapter. ConfigureAsync takes an adapter address and a published
 * subnet, and Start and Stop control the adapter's lifetime. ReadPacketAsync returns one packet at
 * a time as a nullable byte array, and WritePacketAsync sends one. Optional interfaces add batched
 * writes, native discovery support and per-session route restoration.
 */
namespace PelroTro.Transport.Overlay;

public interface IL3PacketAdapter
{
    Task<PacketTunnelStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task ConfigureAsync(string adapterAddress, string publishedSubnet, CancellationToken cancellationToken = default);
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
    ValueTask<byte[]?> ReadPacketAsync(CancellationToken cancellationToken = default);
    Task WritePacketAsync(byte[] packet, CancellationToken cancellationToken = default);
}

public interface IBatchL3PacketAdapter
{
    Task WritePacketsAsync(IReadOnlyList<byte[]> packets, CancellationToken cancellationToken = default);
}

public interface IEngineerNetworkRecovery
{
    Task RestoreAsync(Guid sessionId, IReadOnlyList<string> routes, CancellationToken cancellationToken);
}

public interface INativeDiscoveryL3PacketAdapter
{
    bool SupportsNativeDiscovery { get; }
}
