/*
 * Holds the latest transport health snapshot and lets callers replace it whole, mark it ready or
 * fallback, or return it to Idle.
 */
namespace PelroTro.Transport.Overlay;

public sealed class NetworkTransportHealthStore : INetworkTransportHealthStore
{
    private NetworkTransportHealthSnapshot _current = NetworkTransportHealthSnapshot.Idle;

    /// <summary>
    /// Volatile read and write publish each new snapshot reference across threads; updates swap the
    /// record rather than mutating it.
    /// </summary>
    public NetworkTransportHealthSnapshot Current => Volatile.Read(ref _current);

    public void Set(NetworkTransportHealthSnapshot snapshot)
    {
        Volatile.Write(ref _current, snapshot);
    }

    public void SetReady(bool fallbackActive = false)
    {
        Set(new NetworkTransportHealthSnapshot(fallbackActive ? "Fallback" : "Ready", FallbackActive: fallbackActive));
    }

    public void Reset()
    {
        Set(NetworkTransportHealthSnapshot.Idle);
    }
}
