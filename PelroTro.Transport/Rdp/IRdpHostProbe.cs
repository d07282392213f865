namespace PelroTro.Transport.Rdp;

/// <summary>
/// In RdpCapabilityState below, Connected is the zero value, so a default-initialized state reads
/// as Connected.
/// </summary>
public interface IRdpHostProbe
{
    /// <summary>
    /// Returns RdpHostStatus, which is a different type from the per-capability RdpCapabilityState.
    /// </summary>
    Task<RdpHostStatus> CheckAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Describes local capabilities that may be published without assuming that a viewer is connected.
/// </summary>
public enum RdpCapabilityState
{
    /// <summary>
    /// A viewer is attached to a live local session.
    /// </summary>
    Connected,

    /// <summary>
    /// A non-critical capability is temporarily unavailable.
    /// </summary>
    Degraded,

    /// <summary>
    /// A brief input-desktop transition is being waited for before replacing the current capture.
    /// </summary>
    Reconnecting,

    /// <summary>
    /// A replacement capture session completed after a transient capture failure.
    /// </summary>
    Recovered,

    /// <summary>
    /// A host capability failed.
    /// </summary>
    Failed,

    /// <summary>
    /// The capability was intentionally closed.
    /// </summary>
    Closed
}
