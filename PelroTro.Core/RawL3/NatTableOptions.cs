namespace PelroTro.Core.RawL3;

/// <summary>
/// Bounded NAT capacity and lifecycle options.
/// </summary>
public sealed record NatTableOptions
{
    /// <summary>
    /// Initializes bounded NAT options.
    /// </summary>
    public NatTableOptions(
        ushort PortStart = 40_000,
        ushort PortEnd = 59_999,
        int MaxMappingsPerSession = 65_536,
        int MaxMappingsTotal = 262_144,
        TimeSpan? TcpEstablishedIdleTimeout = null,
        TimeSpan? TcpFinishingIdleTimeout = null,
        TimeSpan? UdpIdleTimeout = null,
        TimeSpan? IcmpIdleTimeout = null)
    {
        // Nothing is validated here. NatTable rejects a PortStart below 1024 or a PortEnd below
        // PortStart, and the mapping caps are taken as given.
        this.PortStart = PortStart;
        this.PortEnd = PortEnd;
        this.MaxMappingsPerSession = MaxMappingsPerSession;
        this.MaxMappingsTotal = MaxMappingsTotal;
        this.TcpEstablishedIdleTimeout = TcpEstablishedIdleTimeout;
        this.TcpFinishingIdleTimeout = TcpFinishingIdleTimeout;
        this.UdpIdleTimeout = UdpIdleTimeout;
        this.IcmpIdleTimeout = IcmpIdleTimeout;
    }

    /// <summary>
    /// Gets the first translated port available for TCP or UDP.
    /// </summary>
    public ushort PortStart { get; init; }

    /// <summary>
    /// Gets the inclusive maximum translated transport port.
    /// </summary>
    public ushort PortEnd { get; init; }

    /// <summary>
    /// Gets the per-session mapping cap.
    /// </summary>
    public int MaxMappingsPerSession { get; init; }

    /// <summary>
    /// Gets the global mapping cap.
    /// </summary>
    public int MaxMappingsTotal { get; init; }

    /// <summary>
    /// Gets the idle timeout for established TCP state.
    /// </summary>
    public TimeSpan? TcpEstablishedIdleTimeout { get; init; }

    /// <summary>
    /// Gets the idle timeout for TCP finish packets.
    /// </summary>
    public TimeSpan? TcpFinishingIdleTimeout { get; init; }

    /// <summary>
    /// Gets UDP mapping idle timeout.
    /// </summary>
    public TimeSpan? UdpIdleTimeout { get; init; }

    /// <summary>
    /// Gets ICMP echo mapping idle timeout.
    /// </summary>
    public TimeSpan? IcmpIdleTimeout { get; init; }

    /// <summary>
    /// Gets effective TCP established timeout (default 12 hours).
    /// </summary>
    public TimeSpan EffectiveTcpEstablishedIdleTimeout =>
        TcpEstablishedIdleTimeout ?? TimeSpan.FromHours(12);

    /// <summary>
    /// Gets effective TCP finish timeout (default 2 minutes).
    /// </summary>
    public TimeSpan EffectiveTcpFinishingIdleTimeout =>
        TcpFinishingIdleTimeout ?? TimeSpan.FromMinutes(2);

    /// <summary>
    /// Gets effective UDP timeout (default 3 minutes).
    /// </summary>
    public TimeSpan EffectiveUdpIdleTimeout =>
        UdpIdleTimeout ?? TimeSpan.FromMinutes(3);

    /// <summary>
    /// Gets effective ICMP timeout (default 30 seconds).
    /// </summary>
    public TimeSpan EffectiveIcmpIdleTimeout =>
        IcmpIdleTimeout ?? TimeSpan.FromSeconds(30);
}
